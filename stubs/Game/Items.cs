// Stand-in for the game's item classes: items, inventories and slots, pickups, drops, the pool and the item collectors.
using System.Collections.Generic;
using UnityEngine;

public enum ItemIndex
{
    None = -1,
    Plank, Plastic, Thatch, Hook, Block, Rope, Nail, Scrap, Stone, Sand,
    Clay, Seaweed, Beet, Potato, Coconut, Pineapple, Mango, Watermelon, Raw_Fish, Cooked_Fish,
    Raw_Shark, Cooked_Shark, Cup_Empty, Cup_SaltWater, Cup_FreshWater, Axe, Spear, Fishingrod, Paddle, Bucket,
    Barrel, Seed_Palm, Seed_Flower, Metal_Ore, Metal_Ingot, Glass, Bolt, Hinge
}

// The settings of one kind of item; one shared instance per index.
public class IItem
{
    public ItemIndex index;
    public string name;
    public int stackSize;
}

public class AddResult
{
    public bool succeded, fullyAdded;
    public Slot slot;
    public AddResult(bool succeded, bool fullyAdded, Slot slot) { this.succeded = succeded; this.fullyAdded = fullyAdded; this.slot = slot; }
}

public class RemoveResult
{
    public bool succeded, fullyRemoved;
    public Slot slot;
    public RemoveResult(bool succeded, bool fullyRemoved, Slot slot) { this.succeded = succeded; this.fullyRemoved = fullyRemoved; this.slot = slot; }
}

public static class LayerMasks
{
    public const int LAYER_item = 9;
    public static readonly int MASK_item = 1 << LAYER_item;
}

public static class PlayerItemManager
{
    public static bool IsBusy;
}

public class Slot : MonoBehaviour
{
    public IItem iItem;
    public int amount;

    public bool IsEmpty() { return iItem == null || amount <= 0; }
    public void SetItem(IItem item, int amount)
    {
        if (item == null || amount <= 0) { Reset(); return; }
        iItem = item;
        this.amount = amount;
    }
    public void RemoveItem(int count) { SetItem(iItem, amount - count); }
    public void Reset() { iItem = null; amount = 0; }
}

public class Inventory : MonoBehaviour
{
    // Where the game's canvas keeps the inventories of chests.
    public static Transform Parent;
    private static IItem[] s_items;

    public List<Slot> allSlots { get { return new List<Slot>(GetComponentsInChildren<Slot>(true)); } }

    public static IItem GetItemOfType(ItemIndex index)
    {
        if (s_items == null)
        {
            s_items = new IItem[38];
            for (int i = 0; i < s_items.Length; i++)
            {
                ItemIndex ix = (ItemIndex)i;
                bool tool = ix == ItemIndex.Hook || ix == ItemIndex.Block || ix == ItemIndex.Axe || ix == ItemIndex.Spear
                    || ix == ItemIndex.Fishingrod || ix == ItemIndex.Paddle || ix == ItemIndex.Bucket;
                s_items[i] = new IItem { index = ix, name = ix.ToString(), stackSize = tool ? 1 : 20 };
            }
        }
        int n = (int)index;
        return n >= 0 && n < s_items.Length ? s_items[n] : null;
    }

    public AddResult AddItem(ItemIndex index, int amount) { return AddItem(GetItemOfType(index), amount); }

    // Fills the stacks of that item first, then empty slots.
    public virtual AddResult AddItem(IItem item, int amount)
    {
        if (item == null || amount <= 0) return new AddResult(false, false, null);
        int left = amount;
        Slot first = null;
        List<Slot> slots = allSlots;
        for (int pass = 0; pass < 2 && left > 0; pass++)
        {
            foreach (Slot slot in slots)
            {
                if (left == 0) break;
                if (pass == 0 ? slot.IsEmpty() || slot.iItem.index != item.index : !slot.IsEmpty()) continue;
                int added = Fill(slot, item, left);
                if (added > 0 && first == null) first = slot;
                left -= added;
            }
        }
        return new AddResult(left < amount, left == 0, first);
    }

    public virtual AddResult AddItem(IItem item, Slot slot, int amount)
    {
        if (item == null || slot == null || amount <= 0 || (!slot.IsEmpty() && slot.iItem.index != item.index)) return new AddResult(false, false, slot);
        int added = Fill(slot, item, amount);
        return new AddResult(added > 0, added == amount, slot);
    }

    private static int Fill(Slot slot, IItem item, int amount)
    {
        int have = slot.IsEmpty() ? 0 : slot.amount;
        int added = Mathf.Clamp(item.stackSize - have, 0, amount);
        if (added > 0) slot.SetItem(item, have + added);
        return added;
    }

    public RemoveResult RemoveItem(ItemIndex index, int amount) { return RemoveItem(GetItemOfType(index), amount); }

    public RemoveResult RemoveItem(IItem item, int amount)
    {
        if (item == null || amount <= 0) return new RemoveResult(false, false, null);
        int left = amount;
        Slot last = null;
        foreach (Slot slot in allSlots)
        {
            if (left == 0) break;
            if (slot.IsEmpty() || slot.iItem.index != item.index) continue;
            int taken = Mathf.Clamp(slot.amount, 0, left);
            slot.RemoveItem(taken);
            left -= taken;
            last = slot;
        }
        return new RemoveResult(last != null, left == 0, last);
    }

    public int GetItemCount(ItemIndex index)
    {
        int count = 0;
        foreach (Slot slot in allSlots)
        {
            if (!slot.IsEmpty() && slot.iItem.index == index) count += slot.amount;
        }
        return count;
    }

    public void Show() { gameObject.SetActive(true); }
    public void Hide() { gameObject.SetActive(false); }

    // The game's inventory screen (hover, drag) has nothing to do here.
    protected virtual void Update() { }
}

public class Hotbar
{
    private readonly Inventory m_inventory;
    public int selectedIndex;
    public IItem selectedItem;   // the item in the player's hand

    public Hotbar(Inventory inventory) { m_inventory = inventory; }

    public bool IsSelectedHotSlot(Slot slot)
    {
        List<Slot> slots = m_inventory.allSlots;
        return slot != null && selectedIndex < slots.Count && slots[selectedIndex] == slot;
    }

    public void ReselectCurrentSlot()
    {
        List<Slot> slots = m_inventory.allSlots;
        Slot slot = selectedIndex < slots.Count ? slots[selectedIndex] : null;
        selectedItem = slot == null || slot.IsEmpty() ? null : slot.iItem;
    }
}

public class PlayerInventory : Inventory
{
    public static PlayerInventory Singleton { get; private set; }
    public Hotbar hotbar;

    private void Awake()
    {
        Singleton = this;
        hotbar = new Hotbar(this);
    }
}

public class PickupItem : MonoBehaviour
{
    public IItem iItem;
    public int amount = 1;

    public IItem GetItem() { return iItem; }
}

// Marks an item the player dropped (the game removes it when it times out).
public class DropItem : MonoBehaviour { }

public class PoolManager : MonoBehaviour
{
    public static PoolManager singleton;
    public List<PickupItem> templates = new List<PickupItem>();   // inactive, one per item

    private void Awake() { singleton = this; }

    public GameObject GetObjectFromPool(ItemIndex index)
    {
        GameObject go = null;
        foreach (Transform child in transform)
        {
            PickupItem pooled = child.GetComponent<PickupItem>();
            if (pooled != null && !child.gameObject.activeSelf && pooled.iItem.index == index) { go = child.gameObject; break; }
        }
        if (go == null)
        {
            PickupItem template = templates.Find(t => t.iItem.index == index);
            if (template == null) return null;
            go = Instantiate(template.gameObject);
        }
        go.transform.SetParent(null);
        go.name = index.ToString();
        go.GetComponent<PickupItem>().amount = 1;
        go.SetActive(true);
        return go;
    }

    public void ReturnToPool(ItemIndex index, GameObject go)
    {
        if (go == null) return;
        DropItem drop = go.GetComponent<DropItem>();
        if (drop != null) Destroy(drop);
        Rigidbody body = go.GetComponent<Rigidbody>();
        if (body != null) { body.velocity = Vector3.zero; body.constraints = RigidbodyConstraints.None; body.freezeRotation = false; }
        Collider coll = go.GetComponent<Collider>();
        if (coll != null) coll.enabled = true;
        go.SetActive(false);
        go.transform.SetParent(transform);
    }
}

// Catches floating items that touch it (the hook, a net) and hands them over to the inventory.
public class ItemCollector : MonoBehaviour
{
    public List<PickupItem> pickedUpItems = new List<PickupItem>();
    public ParticleSystem pickupParticles;

    public int GetItemCount() { return pickedUpItems.Count; }

    public virtual void ClearCollectedItems()
    {
        foreach (PickupItem item in pickedUpItems)
        {
            if (item != null) PoolManager.singleton.ReturnToPool(item.iItem.index, item.gameObject);
        }
        pickedUpItems.Clear();
    }

    public virtual void AddCollectedItemsToInventory()
    {
        foreach (PickupItem item in pickedUpItems)
        {
            if (item != null) PlayerInventory.Singleton.AddItem(item.iItem, item.amount);
        }
        ClearCollectedItems();
    }

    private void OnTriggerEnter(Collider other)
    {
        if (((1 << other.gameObject.layer) & LayerMasks.MASK_item) == 0) return;
        PickupItem item = other.GetComponent<PickupItem>();
        if (item == null || pickedUpItems.Contains(item)) return;
        other.enabled = false;
        item.transform.SetParent(transform);
        pickedUpItems.Add(item);
        SoundManager.Singleton.PlaySoundCopy("ItemCollector", transform.position, true, 0.8f, 1.2f);
        if (pickupParticles != null) pickupParticles.Play();
    }
}

public class Net : MonoBehaviour
{
    public ItemCollector collector;
}

public class Pickup : MonoBehaviour
{
    public int pickupMask = LayerMasks.MASK_item;

    // What the game does when the player picks an item up.
    public virtual void PickUp(PickupItem item)
    {
        if (item == null || ((1 << item.gameObject.layer) & pickupMask) == 0) return;
        PlayerInventory.Singleton.AddItem(item.iItem, item.amount);
        PoolManager.singleton.ReturnToPool(item.iItem.index, item.gameObject);
    }
}
