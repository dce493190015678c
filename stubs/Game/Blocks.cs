// Stand-in for the game's building classes, chests, the floating-item spawner and the shark.
using System.Collections.Generic;
using UnityEngine;

public enum BlockType { Foundation, Floor, Wall, Pillar, Stairs, Net, Chest, ChestOpen, ChestTroll, Chest_T2, Chest_T3 }

// Marks a block that overlaps another one (the game tints it).
public class OverlappingComponent : MonoBehaviour
{
    public bool overlapping;

    public void RestoreToDefaultMaterial() { overlapping = false; }
}

public class Block : MonoBehaviour
{
    public BlockType type;
    public GameObject prefab;
    public OverlappingComponent overlappingComponent;
    public bool placed;

    public void RefreshOverlapps()
    {
        bool overlaps = false;
        BlockPlacer placer = FindObjectOfType<BlockPlacer>();
        if (placer != null)
        {
            foreach (Block other in placer.allPlacedBlocks)
            {
                if (other != null && other != this && Vector3.Distance(other.transform.position, transform.position) < 0.1f) overlaps = true;
            }
        }
        if (overlappingComponent != null) overlappingComponent.overlapping = overlaps;
    }

    public void OnFinishedPlacement() { placed = true; }
}

public class BlockPlacer : MonoBehaviour
{
    public List<Block> allPlacedBlocks = new List<Block>();
}

public class BlockMenu : MonoBehaviour
{
    public List<Block> buildableBlocks = new List<Block>();
}

public class Chest : MonoBehaviour
{
    public Animator anim;
    public Inventory inventoryPrefab;
    public Inventory inventoryReference;
    public bool isOpen;
    public bool canCloseWithUsebutton;

    private void Start()
    {
        if (inventoryReference == null && inventoryPrefab != null)
        {
            inventoryReference = Instantiate(inventoryPrefab, Inventory.Parent);
            inventoryReference.transform.name = transform.name;
        }
        CanvasHelper.singleton.SubscribeToMenuClose(OnMenuClose);
    }

    private void OnMenuClose()
    {
        if (this != null && isOpen) Close();
    }

    public void Open()
    {
        isOpen = true;
        anim.SetBool("IsOpen", true);
        inventoryReference.Show();
        CanvasHelper.singleton.OpenMenus();
        Invoke("AllowCloseWithUsebutton", 0.1f);
    }

    public void Close()
    {
        isOpen = false;
        canCloseWithUsebutton = false;
        anim.SetBool("IsOpen", false);
        inventoryReference.Hide();
        Helper.SetCursorVisibleAndLockState(false, CursorLockMode.Locked);
    }

    public void AllowCloseWithUsebutton() { canCloseWithUsebutton = true; }

    public void Update()
    {
        if (isOpen && Input.GetButtonDown("UseButton") && canCloseWithUsebutton) CanvasHelper.singleton.CloseMenus();
    }

    private void OnMouseOver()
    {
        if (GameManager.IsInMenu) return;
        if (!isOpen && !PlayerItemManager.IsBusy && Player.IsWithingDistance(transform.position, Player.UseDistance))
        {
            CanvasHelper.singleton.SetDisplayText("Open", true);
            if (Input.GetButtonDown("UseButton")) Open();
        }
        else
        {
            CanvasHelper.singleton.SetDisplayText(false);
        }
    }

    private void OnMouseExit() { CanvasHelper.singleton.SetDisplayText(false); }

    private void OnDestroy()
    {
        if (inventoryReference != null) Destroy(inventoryReference.gameObject);
    }
}

// Picks what floats by: each entry is one equal chance.
public class ItemDropper
{
    public List<ItemIndex> items = new List<ItemIndex>();

    public ItemIndex GetItemToSpawn()
    {
        return items.Count == 0 ? ItemIndex.None : items[Random.Range(0, items.Count)];
    }
}

// Spawns floating items ahead of the raft that drift past it.
public class PlankSpawner : MonoBehaviour
{
    public ItemDropper dropper = new ItemDropper();
    public float floatSpeed = 1f;
    public float spawnIntervalSec = 8f;
    public int spawnMinAmount = 1;
    public int spawnMaxAmount = 4;
    public float spawnWidth = 10f;
    public float spawnZ = 30f;
    public float spawnTimer;

    private void Update()
    {
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Transform child = transform.GetChild(i);
            child.position -= Vector3.forward * floatSpeed * Time.deltaTime;
            if (child.position.z < -spawnZ) PoolManager.singleton.ReturnToPool(child.GetComponent<PickupItem>().iItem.index, child.gameObject);
        }
        spawnTimer += Time.deltaTime;
        if (spawnTimer >= spawnIntervalSec)
        {
            spawnTimer -= spawnIntervalSec;
            SpawnItems();
        }
    }

    public virtual void SpawnItems()
    {
        Vector3 center = new Vector3(Random.Range(-spawnWidth, spawnWidth), 0, spawnZ);
        int count = Random.Range(spawnMinAmount, spawnMaxAmount);
        for (int i = 0; i < count; i++)
        {
            ItemIndex index = dropper.GetItemToSpawn();
            if (index == ItemIndex.None) continue;
            GameObject go = PoolManager.singleton.GetObjectFromPool(index);
            go.transform.SetParent(transform);
            go.transform.position = center + new Vector3(Random.Range(-3, 3), -0.45f, Random.Range(-3, 3));
            go.transform.rotation = Quaternion.Euler(Random.Range(-5, 5), Random.Range(0, 360), Random.Range(-5, 5));
        }
    }
}

// Swims in circles around the raft.
public class Shark : MonoBehaviour
{
    public float maxHealth = 100f;
    public float health = 100f;
    public float swimRadius = 12f;
    public float swimSpeed = 0.3f;
    private float m_angle;

    private void Update()
    {
        m_angle += swimSpeed * Time.deltaTime;
        transform.position = new Vector3((float)System.Math.Cos(m_angle) * swimRadius, -1.5f, (float)System.Math.Sin(m_angle) * swimRadius);
        transform.rotation = Quaternion.Euler(0, -m_angle * Mathf.Rad2Deg, 0);
    }

    // A killed shark is replaced by a new one on the far side.
    public void Damage(float damage)
    {
        health -= damage;
        if (health > 0) return;
        health = maxHealth;
        m_angle += (float)System.Math.PI;
    }
}
