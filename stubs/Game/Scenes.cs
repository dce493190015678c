// Stand-in for the contents of the game's two scenes, "MainMenuScene" and "MainScene".
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameScenes
{
    public static void Register()
    {
        SceneManager.RegisterSceneBuilder("MainMenuScene", BuildMainMenu);
        SceneManager.RegisterSceneBuilder("MainScene", BuildMainScene);
    }

    private static GameObject Make(string name, Transform parent, params Type[] components)
    {
        GameObject go = new GameObject(name, components);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    private static void BuildMainMenu()
    {
        StartMenuScreen screen = Make("StartMenuScreen", null, typeof(StartMenuScreen)).GetComponent<StartMenuScreen>();
        screen.standardLayout = Make("StandardLayout", screen.transform);
        Make("AzureSky", null, typeof(AzureSky_Controller));
        Make("SoundManager", null, typeof(SoundManager));
    }

    private static void BuildMainScene()
    {
        // Templates of blocks and items stay under inactive holders, out of the live scene.
        Transform prefabs = Make("_Prefabs", null).transform;
        prefabs.gameObject.SetActive(false);

        // The player.
        GameObject playerGo = Make("Player", null, typeof(Player), typeof(PersonController), typeof(CharacterController),
            typeof(PlayerStats), typeof(Pickup), typeof(MouseLook));
        playerGo.transform.position = new Vector3(0, 1, 0);
        GameObject cameraGo = Make("Main Camera", playerGo.transform, typeof(Camera));
        cameraGo.transform.localPosition = new Vector3(0, 0.6f, 0);
        cameraGo.tag = "MainCamera";
        GameObject hook = Make("Hook", playerGo.transform, typeof(ItemCollector));
        hook.transform.localPosition = new Vector3(0, -1f, 3f);
        hook.GetComponent<ItemCollector>().pickupParticles = Make("PickupParticles", hook.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>();

        // The game canvas: the player's inventory, the chests' inventories and the (closed) block menu.
        GameObject canvas = Make("_CanvasGame", null, typeof(Canvas), typeof(CanvasHelper));
        Inventory.Parent = canvas.transform;
        AddSlots(Make("Inventory_Player", canvas.transform, typeof(PlayerInventory)), 30);
        BlockMenu menu = Make("BlockMenu", canvas.transform, typeof(BlockMenu)).GetComponent<BlockMenu>();
        menu.gameObject.SetActive(false);

        GameObject chestInventory = Make("Inventory_Chest", prefabs, typeof(Inventory));
        AddSlots(chestInventory, 20);
        chestInventory.SetActive(false);
        foreach (BlockType type in Enum.GetValues(typeof(BlockType)))
        {
            GameObject go = Make(type.ToString(), prefabs, typeof(Block), typeof(OverlappingComponent));
            Block block = go.GetComponent<Block>();
            block.type = type;
            block.prefab = go;
            block.overlappingComponent = go.GetComponent<OverlappingComponent>();
            if (type.ToString().StartsWith("Chest"))
            {
                Chest chest = go.AddComponent<Chest>();
                chest.anim = go.AddComponent<Animator>();
                chest.inventoryPrefab = chestInventory.GetComponent<Inventory>();
            }
            else if (type == BlockType.Net)
            {
                go.AddComponent<Net>().collector = Make("Collector", go.transform, typeof(ItemCollector)).GetComponent<ItemCollector>();
            }
            menu.buildableBlocks.Add(block);
        }

        // Floating items, the pool they come from and go back to.
        PoolManager pool = Make("PoolManager", null, typeof(PoolManager)).GetComponent<PoolManager>();
        Transform templates = Make("Templates", pool.transform).transform;
        templates.gameObject.SetActive(false);
        for (int i = 0; i < 38; i++)
        {
            GameObject go = Make(((ItemIndex)i).ToString(), templates, typeof(PickupItem), typeof(Collider), typeof(Rigidbody));
            go.layer = LayerMasks.LAYER_item;
            go.GetComponent<PickupItem>().iItem = Inventory.GetItemOfType((ItemIndex)i);
            pool.templates.Add(go.GetComponent<PickupItem>());
        }
        PlankSpawner spawner = Make("Spawner", null, typeof(PlankSpawner)).GetComponent<PlankSpawner>();
        spawner.dropper.items.AddRange(new[] { ItemIndex.Plank, ItemIndex.Plank, ItemIndex.Plank, ItemIndex.Plastic,
            ItemIndex.Plastic, ItemIndex.Thatch, ItemIndex.Thatch, ItemIndex.Barrel });

        Make("Shark", null, typeof(Shark)).transform.position = new Vector3(12, -1.5f, 0);
        Make("BlockPlacer", null, typeof(BlockPlacer));
        GameManager manager = Make("GameManager", null, typeof(GameManager)).GetComponent<GameManager>();
        manager.player = playerGo.GetComponent<Player>();
        manager.globalRaftParent = Make("Raft", manager.transform).transform;
        manager.skyController = Make("AzureSky", null, typeof(AzureSky_Controller)).GetComponent<AzureSky_Controller>();
        Make("SoundManager", null, typeof(SoundManager));
    }

    private static void AddSlots(GameObject inventory, int count)
    {
        for (int i = 0; i < count; i++) Make("Slot" + i, inventory.transform, typeof(Slot));
    }
}
