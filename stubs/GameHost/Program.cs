// The game host: a stand-in for the game program (loads the mod, runs frames, carries out typed commands).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valrara.Multiplayer;
using Valrara.Multiplayer.Data;

public static class Program
{
    static readonly ConcurrentQueue<string> s_lines = new ConcurrentQueue<string>();
    static volatile bool s_endOfInput;
    static readonly Stopwatch s_clock = Stopwatch.StartNew();
    static double s_waitUntil;
    static Action s_afterFrame;   // a report printed once the next frame has run

    public static void Main()
    {
        GameScenes.Register();
        SceneManager.LoadScene("MainMenuScene");
        EngineLoop.RunFrame();
        ValraraInitialize.OnValraraInit();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                s_lines.Enqueue(line);
            s_endOfInput = true;
        });
        reader.IsBackground = true;
        reader.Start();

        long frame = 0, nextCommandFrame = 0;
        double start = s_clock.Elapsed.TotalSeconds;
        while (!EngineLoop.QuitRequested)
        {
            // Two frames between commands: a click is seen by the next frame's GUI, its result drawn in the one after.
            if (s_clock.Elapsed.TotalSeconds >= s_waitUntil && frame >= nextCommandFrame)
            {
                string line;
                if (s_lines.TryDequeue(out line))
                {
                    Run(line);
                    nextCommandFrame = frame + 2;
                }
                else if (s_endOfInput && s_lines.IsEmpty)
                    Application.Quit();
            }
            EngineLoop.RunFrame();
            if (s_afterFrame != null)
            {
                s_afterFrame();
                s_afterFrame = null;
            }
            frame++;
            double ahead = start + frame / 60.0 - s_clock.Elapsed.TotalSeconds;
            if (ahead > 0)
                Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
        Console.Out.Flush();
        Environment.Exit(0);
    }

    // One command line: echoed, then carried out; errors are printed and the game goes on.
    static void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#"))
            return;
        Console.WriteLine("> " + line);
        string rest;
        string cmd = First(line, out rest).ToLowerInvariant();
        string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (cmd)
            {
                case "wait": s_waitUntil = s_clock.Elapsed.TotalSeconds + F(a[0]); break;
                case "gui": Console.WriteLine(GuiRecorder.LastFrameText); break;
                case "click":
                    {
                        int n = 1;
                        string label = rest;
                        if (a.Length > 1 && int.TryParse(a[a.Length - 1], out n))
                            label = rest.Substring(0, rest.LastIndexOf(' ')).Trim();
                        else
                            n = 1;
                        Report(GuiRecorder.Click(Unquote(label), n), "no button " + label);
                        break;
                    }
                case "type":
                    {
                        string text;
                        string field = First(rest, out text);
                        Report(GuiRecorder.Type(field, text), "no field " + field);
                        break;
                    }
                case "toggle": Report(GuiRecorder.Toggle(Unquote(rest)), "no toggle " + rest); break;
                case "slider":
                    {
                        string label = Unquote(rest.Substring(0, rest.LastIndexOf(' ')).Trim());
                        Report(GuiRecorder.Slider(label, F(a[a.Length - 1])), "no slider " + label);
                        break;
                    }
                case "key": Input.PressKey(ParseEnum<KeyCode>(a[0])); break;
                case "hold": Input.SetKey(ParseEnum<KeyCode>(a[0]), a[1] == "on"); break;
                case "axis":
                    {
                        string value;
                        string axis = First(rest, out value);
                        Input.SetAxis(axis, F(value));
                        break;
                    }
                case "move":
                    LocalPlayer().position = new Vector3(F(a[0]), F(a[1]), F(a[2]));
                    Console.WriteLine("player at " + LocalPlayer().position);
                    break;
                case "turn":
                    {
                        Transform p = LocalPlayer();
                        p.rotation = p.rotation * Quaternion.Euler(0, F(a[0]), 0);
                        Console.WriteLine("player facing " + p.forward);
                        break;
                    }
                case "place": Place(ParseEnum<BlockType>(a[0]), new Vector3(F(a[1]), F(a[2]), F(a[3])), a.Length > 4 ? F(a[4]) : 0f); break;
                case "destroy":
                    {
                        Block block = Find(a[0]).GetComponent<Block>();
                        ValraraMaestro.m_maestro.OnBlockDestroy(block);
                        RemoveBlock(block);
                        break;
                    }
                case "bite":
                    {
                        Block block = Find(a[0]).GetComponent<Block>();
                        ValraraMaestro.m_maestro.OnSharkDamageBuilding(new ValraraBiteBlockData() { m_block = block, m_damage = 100, m_destroy = true });
                        RemoveBlock(block);
                        break;
                    }
                case "drop": Drop(Item(a[0]), a.Length > 1 ? int.Parse(a[1]) : 1); break;
                case "expire":
                    {
                        GameObject go = Find(a[0]);
                        if (go.GetComponent<DropItem>() == null)
                            throw new Exception(a[0] + " has no time-out here");
                        ValraraMaestro.m_maestro.OnDropTimeOut(go.GetComponent<DropItem>());
                        PickupItem pi = go.GetComponent<PickupItem>();
                        PoolManager.singleton.ReturnToPool(pi.iItem.index, go);
                        Console.WriteLine("drop " + a[0] + " timed out");
                        break;
                    }
                case "pickup":
                    {
                        PickupItem item = Find(a[0]).GetComponent<PickupItem>();
                        UnityEngine.Object.FindObjectOfType<Pickup>().PickUp(item);
                        Console.WriteLine("picked up " + a[0]);
                        PrintInventory();
                        break;
                    }
                case "hook":
                    {
                        ItemCollector collector = PlayerHook();
                        Report(EngineLoop.Invoke(collector, "OnTriggerEnter", new object[] { Find(a[0]).GetComponent<Collider>() }), "hook has no trigger");
                        Console.WriteLine("hook holds " + collector.pickedUpItems.Count + " item(s)");
                        break;
                    }
                case "reel":
                    {
                        ItemCollector collector = PlayerHook();
                        collector.AddCollectedItemsToInventory();
                        collector.ClearCollectedItems();
                        Console.WriteLine("hook reeled in");
                        break;
                    }
                case "net":
                    {
                        Net net = Find(a[0]).GetComponent<Net>();
                        for (int i = 1; i < a.Length; i++)
                        {
                            // A floating item of that name, else a new one of that item.
                            GameObject go = EngineLoop.AllObjects.FirstOrDefault(o => o != null && o.activeInHierarchy && o.name == a[i] && o.GetComponent<PickupItem>() != null);
                            if (go == null)
                                go = PoolManager.singleton.GetObjectFromPool(Item(a[i]));
                            go.transform.position = net.transform.position;
                            EngineLoop.Invoke(net.collector, "OnTriggerEnter", new object[] { go.GetComponent<Collider>() });
                        }
                        Console.WriteLine("net " + a[0] + " holds " + net.collector.pickedUpItems.Count + " item(s)");
                        break;
                    }
                case "netcollect":
                    {
                        Net net = Find(a[0]).GetComponent<Net>();
                        ValraraMaestro.m_maestro.OnICollectItemsForItemCollector(new ValraraItemCollectorData() { m_itemCollector = net.collector.transform });
                        ValraraMaestro.m_maestro.OnNetCollect(net);
                        Console.WriteLine("net " + a[0] + " emptied");
                        break;
                    }
                case "use":
                    {
                        GameObject go = Find(a[0]);
                        Input.PressButton("UseButton");
                        bool any = false;
                        foreach (Component c in go.GetComponents<Component>())
                            any |= EngineLoop.Invoke(c, "OnMouseOver", new object[0]);
                        Report(any, a[0] + " can't be used");
                        Chest chest = go.GetComponent<Chest>();
                        if (chest != null)
                            s_afterFrame = () => Console.WriteLine("chest " + go.name + (chest.inventoryReference.gameObject.activeSelf ? " is open" : " is closed"));
                        break;
                    }
                case "chest": Chest(Find(a[0]), int.Parse(a[1]), Item(a[2]), int.Parse(a[3])); break;
                case "die": ValraraMaestro.m_maestro.OnIDie(0); break;
                case "pause":
                    GameManager.IsInMenu = a[0] == "on";
                    ValraraMaestro.m_maestro.OnMainMenu(a[0] == "on");
                    break;
                case "give":
                    PlayerInventory.Singleton.AddItem(Item(a[0]), a.Length > 1 ? int.Parse(a[1]) : 1);
                    PrintInventory();
                    break;
                case "inventory": PrintInventory(); break;
                case "objects": PrintObjects(rest); break;
                case "menu": SceneManager.LoadScene("MainMenuScene"); break; // the pause menu's return to the main menu
                case "quit": Application.Quit(); break;
                default: Console.WriteLine("unknown command: " + cmd); break;
            }
        }
        catch (IndexOutOfRangeException)
        {
            Console.WriteLine("error: missing argument");
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
        }
    }

    // Builds a block as the game's builder does (turned about Y by the given degrees), then tells the mod.
    static void Place(BlockType type, Vector3 localPosition, float rotationY)
    {
        BlockMenu menu = GameObject.Find("_CanvasGame").GetComponentInChildren<BlockMenu>(true);
        Block prefab = menu.buildableBlocks.FirstOrDefault(b => b.type == type);
        if (prefab == null)
        {
            Console.WriteLine("no buildable block " + type);
            return;
        }
        GameObject go = UnityEngine.Object.Instantiate(prefab.prefab, Vector3.zero, Quaternion.identity);
        go.transform.SetParent(GameManager.singleton.globalRaftParent);
        go.transform.localPosition = localPosition;
        go.transform.localRotation = Quaternion.Euler(0, rotationY, 0);
        Block block = go.GetComponent<Block>();
        block.RefreshOverlapps();
        block.OnFinishedPlacement();
        UnityEngine.Object.FindObjectOfType<BlockPlacer>().allPlacedBlocks.Add(block);
        ValraraMaestro.m_maestro.OnBlockPleace(block);
        Console.WriteLine("placed " + type + " " + go.name + " at " + go.transform.position);
    }

    static void RemoveBlock(Block block)
    {
        UnityEngine.Object.FindObjectOfType<BlockPlacer>().allPlacedBlocks.Remove(block);
        UnityEngine.Object.Destroy(block.gameObject);
        Console.WriteLine("removed " + block.name);
    }

    // Takes items out of the inventory and throws them in front of the player as a drop.
    static void Drop(ItemIndex index, int amount)
    {
        if (PlayerInventory.Singleton.GetItemCount(index) < amount)
        {
            Console.WriteLine("not enough " + index);
            return;
        }
        PlayerInventory.Singleton.RemoveItem(index, amount);
        GameObject go = PoolManager.singleton.GetObjectFromPool(index);
        Transform player = LocalPlayer();
        go.transform.position = player.position + player.forward;
        PickupItem item = go.GetComponent<PickupItem>();
        item.amount = amount;
        if (go.GetComponent<DropItem>() == null)
            go.AddComponent<DropItem>();
        ValraraMaestro.m_maestro.OnDropItem(item);
        Console.WriteLine("dropped " + amount + " " + index + " as " + go.name + " at " + go.transform.position);
    }

    // Puts items into (amount > 0) or takes them out of (amount 0) a slot of an open chest.
    static void Chest(GameObject go, int slotIndex, ItemIndex index, int amount)
    {
        Chest chest = go.GetComponent<Chest>();
        Inventory inv = chest.inventoryReference;
        if (!inv.gameObject.activeSelf)
        {
            Console.WriteLine("chest " + go.name + " is not open");
            return;
        }
        Slot slot = inv.allSlots[slotIndex];
        ValraraSlotData data = new ValraraSlotData() { m_targetInventory = inv, m_inventoryTransform = inv.transform, m_slot = slot.transform, m_editMode = 0 };
        if (amount > 0)
        {
            if (!slot.IsEmpty())
            {
                Console.WriteLine("slot " + slotIndex + " is not empty");
                return;
            }
            if (PlayerInventory.Singleton.GetItemCount(index) < amount)
            {
                Console.WriteLine("not enough " + index);
                return;
            }
            PlayerInventory.Singleton.RemoveItem(index, amount);
            IItem item = Inventory.GetItemOfType(index);
            inv.AddItem(item, slot, amount);
            data.m_targetItem = item;
            data.m_targetAmmount = amount;
        }
        else
        {
            if (slot.IsEmpty())
            {
                Console.WriteLine("slot " + slotIndex + " is empty");
                return;
            }
            data.m_actualItem = slot.iItem;
            data.m_actualAmmount = slot.amount;
            PlayerInventory.Singleton.AddItem(slot.iItem.index, slot.amount);
            slot.RemoveItem(slot.amount);
        }
        ValraraMaestro.m_maestro.OnInventorySlotChange(data);
        Console.WriteLine("chest " + go.name + " slot " + slotIndex + ": " + SlotText(slot));
    }

    static void PrintInventory()
    {
        List<Slot> slots = PlayerInventory.Singleton.allSlots;
        for (int i = 0; i < slots.Count; i++)
            if (!slots[i].IsEmpty())
                Console.WriteLine("slot " + i + ": " + SlotText(slots[i]));
        Console.WriteLine("(" + slots.Count(s => !s.IsEmpty()) + " of " + slots.Count + " slots used)");
    }

    static string SlotText(Slot slot)
    {
        return slot.IsEmpty() ? "empty" : slot.iItem.index + " x" + slot.amount;
    }

    static void PrintObjects(string filter)
    {
        foreach (GameObject go in EngineLoop.AllObjects.ToList())
            if (go != null && go.activeInHierarchy && (go.name ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                Console.WriteLine(go.name + " " + go.transform.position + " rotation " + go.transform.eulerAngles);
    }

    static Transform LocalPlayer()
    {
        return GameManager.singleton.player.transform;
    }

    static ItemCollector PlayerHook()
    {
        return GameManager.singleton.player.GetComponentsInChildren<ItemCollector>(true).Last(c => c != null);
    }

    // Only objects in the live scene: the player can't touch what is inactive (picked up, reeled in, removed).
    static GameObject Find(string name)
    {
        GameObject go = EngineLoop.AllObjects.FirstOrDefault(o => o != null && o.activeInHierarchy && o.name == name);
        if (go == null)
            throw new ArgumentException("no object " + name);
        return go;
    }

    static ItemIndex Item(string s)
    {
        return ParseEnum<ItemIndex>(s);
    }

    static T ParseEnum<T>(string s) where T : struct
    {
        T v;
        if (Enum.TryParse(s, true, out v))
            return v;
        throw new ArgumentException("unknown " + typeof(T).Name + " " + s);
    }

    static float F(string s)
    {
        return float.Parse(s, CultureInfo.InvariantCulture);
    }

    static void Report(bool ok, string failure)
    {
        if (!ok)
            Console.WriteLine(failure);
    }

    // The first word of a line (or a "quoted" phrase) and the rest.
    static string First(string s, out string rest)
    {
        s = s.Trim();
        int end = s.StartsWith("\"") ? s.IndexOf('"', 1) : s.IndexOf(' ');
        if (end < 0)
        {
            rest = "";
            return Unquote(s);
        }
        rest = s.Substring(end + 1).Trim();
        return Unquote(s.Substring(0, end + 1).Trim());
    }

    static string Unquote(string s)
    {
        s = s.Trim();
        return s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\"") ? s.Substring(1, s.Length - 2) : s;
    }
}
