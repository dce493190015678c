// In-process tests of the rules the jobs rest on: nicknames and banned words, the host list comment and
// ping, config fallbacks, broken saves, save content types, lookups, RPC sender checks, the save button,
// the camera sent, chest slot changes and ValraraInventory.RemoveItem.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using Valrara.Multiplayer;
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Plank;
using Valrara.Multiplayer.Player.Movment;
using Valrara.Multiplayer.Player.Pleacer;
using Valrara.Multiplayer.Shark;
using Valrara.Multiplayer.UI;
using Valrara.Multiplayer.UI.Fragment;
using Valrara.Multiplayer.UI.Fragment.Game;
using Valrara.Multiplayer.World;
using Xunit;
using E = Valrara.Tests.InProcessEngine;

namespace Valrara.Tests
{
    /// <summary>
    /// The class joins the InProcess collection, so xUnit runs its tests one at a time with the
    /// other classes in that collection, which share the same in-process engine.
    /// </summary>
    [Collection("InProcess")]
    public class RulesMenuTests : InProcessTest
    {
        /// <summary>
        /// Twenty-one characters are refused as invalid. Banned words match case, so lowercase
        /// "vodka" passes while "Vodka" inside "MyVodka" is refused.
        /// </summary>
        [Theory]
        [InlineData("aaaaaaaaaaaaaaaaaaaaa", "Your nickname is invalid.", false)] // 21 characters
        [InlineData("MyVodka", "Your nickname contains banned word.", false)]
        [InlineData("vodka_aaaaaaaaaaaaaa", null, true)] // 20 characters, banned words match case
        public void HostButtonChecksTheNickname(string nickname, string warning, bool opensHostWindow)
        {
            E.InMenu();
            Assert.True(GuiRecorder.Type("Nickname", nickname));
            Assert.True(GuiRecorder.Click("Host", 1));
            E.Frames(2);
            string gui = GuiRecorder.LastFrameText;
            Assert.Equal(opensHostWindow, gui.Contains("Game name:"));
            // Each of the three warnings must show exactly when it is the expected one, so no
            // other warning appears next to it.
            foreach (string w in new[] { "Enter the nickname.", "Your nickname is invalid.", "Your nickname contains banned word." })
                Assert.Equal(w == warning, gui.Contains(w));
        }

        /// <summary>
        /// An empty or broken file falls back to the nickname Player and the port 26656, and a
        /// valid file keeps its own values. In every case the loaded values are written back to
        /// cfg.json.
        /// </summary>
        [Theory]
        [InlineData("", "Player", 26656)]     // empty file
        [InlineData("{\"m_nickName\": ", "Player", 26656)] // broken JSON
        [InlineData("{\"m_nickName\":\"Ann\",\"m_hostText\":7}", "Ann", 7)]
        public void ConfigLoadFallsBackToDefaultsAndWritesThem(string content, string nickname, int port)
        {
            // The configuration in use is kept so that the finally block can put it back.
            ValraraConfiguration used = ValraraConfiguration.m_used;
            string folder = Path.Combine(Path.GetTempPath(), "valrara-cfg-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "valrara"));
            File.WriteAllText(Path.Combine(folder, "valrara", "cfg.json"), content);
            // The cfg file is written under the temp folder, and the current directory is moved
            // there so Load finds it.
            Directory.SetCurrentDirectory(folder);
            try
            {
                ValraraConfiguration.Load();
                Assert.Equal(nickname, ValraraConfiguration.m_used.m_nickName);
                Assert.Equal(port, ValraraConfiguration.m_used.m_hostText);
                var written = JsonUtility.FromJson<ValraraConfiguration>(File.ReadAllText(Path.Combine(folder, "valrara", "cfg.json")));
                Assert.Equal(nickname, written.m_nickName);
            }
            finally
            {
                // Restores the kept configuration through reflection, runs Boot again, and then
                // removes the temp folder.
                typeof(ValraraConfiguration).GetProperty("m_used").SetValue(null, used);
                InProcessEngine.Boot();
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not a save")]
        public void LoadOfMissingOrBrokenSaveGivesNull(string content)
        {
            // With null the file is deleted so the load finds none, and other content makes a file
            // that is not a save. Both must load as null.
            Directory.CreateDirectory("valrara/save");
            File.Delete("valrara/save/rules_broken.demps");
            if (content != null)
                File.WriteAllText("valrara/save/rules_broken.demps", content);
            Assert.Null(ValraraSaveMaestro._valraraSaveMaestro.LoadValraraGameSaveData("rules_broken.demps"));
        }

        [Fact]
        public void SaveContentFromTheNetworkMakesOnlySaveStructures()
        {
            ValraraSaveMaestro saves = ValraraSaveMaestro._valraraSaveMaestro;
            var player = new ValraraGameSave_Player() { m_nickName = "Ann", m_position = new ValraraGameSave_Vector3(1, 2, 3) };
            player.m_items.Add(new ValraraGameSave_PlayerInventoryItem() { m_itemID = 6, m_itemCount = 7 });
            // A player record survives the round trip through bytes.
            ValraraGameSave_Player back = saves.ByteArrayToObject<ValraraGameSave_Player>(saves.ObjectToByteArray(player));
            Assert.Equal("Ann", back.m_nickName);
            Assert.Equal(7, back.m_items.Single().m_itemCount);
            // An unrelated type such as System.Version is refused with SerializationException.
            Assert.Throws<SerializationException>(() => saves.ByteArrayToObject(saves.ObjectToByteArray(new System.Version(1, 2))));
        }
    }

    [Collection("InProcess")]
    public class RulesGameTests : InProcessTest
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test here starts from E.InGame().
        /// </summary>
        public RulesGameTests() { E.InGame(); }

        /// <summary>
        /// A comment with no version part gives the whole comment as the name and "unknown" as the
        /// version.
        /// </summary>
        [Theory]
        [InlineData("Ann", "Ann", "unknown")]
        public void HostListSplitsCommentIntoNameAndVersion(string comment, string name, string version)
        {
            MasterServer.RegisterHost(ValraraMaestro.m_hostNamespace, "Rules game", comment);
            // The list is cleared so the wait below only passes on data from a fresh refresh.
            ValraraMaestro.m_hostData.Clear();
            ValraraMaestro.m_maestro.StartCoroutine(ValraraMaestro.m_maestro.RefreshHostData());
            // Waits until this process's own registered host appears in the list.
            E.RunUntil(() => ValraraMaestro.m_hostData.Any(h => h.m_data.guid == Network.player.guid));
            ValraraMaestro.HostPingData data = ValraraMaestro.m_hostData.Single(h => h.m_data.guid == Network.player.guid);
            Assert.Equal(name, data.hostName);
            Assert.Equal(version, data.gameVersion);
            // Frames back to back: the reply is waited for, however few frames it takes.
            System.DateTime end = System.DateTime.UtcNow.AddSeconds(10);
            // Loops until a ping result or a ping failure, for at most 10 seconds; only a success
            // passes.
            while (!data.isPinged && !data.failedtoPing && System.DateTime.UtcNow < end)
                EngineLoop.RunFrame();
            Assert.True(data.isPinged);
        }

        [Fact]
        public void SaveButtonWorksAgainAfterAFailedSave()
        {
            var players = (List<RealPlayer>)E.Field(typeof(ValraraBasePlayerManagment), "m_players");
            RealPlayer host = ValraraBasePlayerManagment.GetPlayer(Network.player);
            ValraraConfiguration.m_used.m_hostGameName = "rules_resave";
            Directory.CreateDirectory("valrara/save");
            File.Delete("valrara/save/rules_resave.demps");
            // The finally block puts the host back at index 0 even if the failed save throws, so
            // the second click sees the usual list.
            players.Remove(host); // the host's lookup finds nothing: the save fails
            try { E.Call(typeof(_uiPauseMenu), "_saveGameButton"); }
            finally { players.Insert(0, host); }
            E.Call(typeof(_uiPauseMenu), "_saveGameButton");
            // Passes once the file exists and the saving flag is cleared, which shows that the
            // first failure did not leave saving stuck.
            E.RunUntil(() => File.Exists("valrara/save/rules_resave.demps") && !ValraraSaveMaestro.m_isSavingGameProcessUI);
        }

        [Fact]
        public void OwnCameraRotationIsSent()
        {
            // A 20 degree rotation about x is set on the main camera and must be read back from
            // this player's view data after three frames.
            Quaternion look = Quaternion.Euler(20, 0, 0);
            Camera.main.transform.localRotation = look;
            E.Frames(3);
            Assert.Equal(look, ValraraMovment.GetViewData(Network.player).m_cameraRotation);
        }

        [Fact]
        public void ChestSlotChangeFindsTheInventoryFromItsTransform()
        {
            var inventory = new GameObject("rules_chest_inventory").AddComponent<Inventory>();
            var slot = new GameObject("rules_slot").AddComponent<Slot>();
            // The slot is a child of the inventory object, and only the transforms are handed to
            // OnInventorySlotChange.
            slot.transform.SetParent(inventory.transform);
            System.Reflection.PropertyInfo open = typeof(ValraraChest).GetProperty("iChaveOpenChest");
            // The chest-open flag is set through reflection and reset in the finally block. The
            // test passes if the call does not throw.
            open.SetValue(null, true);
            try
            {
                ValraraMaestro.m_maestro.OnInventorySlotChange(new ValraraSlotData() { m_inventoryTransform = inventory.transform, m_slot = slot.transform,
                    m_targetItem = Inventory.GetItemOfType(ItemIndex.Nail), m_targetAmmount = 1 });
            }
            finally
            {
                open.SetValue(null, false);
                Object.Destroy(inventory.gameObject);
            }
        }

        /// <summary>
        /// Gives the first buildable block type whose name does not start with "Chest".
        /// </summary>
        private static BlockType PlainBlock()
        {
            return ValraraInitializedPlayer.r_blockMenu.buildableBlocks.First(b => !b.type.ToString().StartsWith("Chest")).type;
        }

        /// <summary>
        /// Places a block as if player 7 had sent the placement RPC.
        /// </summary>
        private static void PlaceRemoteBlock(BlockType type, string name, Vector3 at)
        {
            E.Call(ValraraBlockPleacer._valraraBlockPleacer, "RpcToPleaceBlock", E.Player(7), (int)type, name, at, Quaternion.identity);
        }

        [Theory]
        [InlineData("_ofp4242", true)]
        [InlineData("4242", false)]
        public void PlankIsFoundByItsObjectName(string name, bool found)
        {
            // The plank "4242" is made only when missing, so repeated runs reuse it. A lookup by
            // object name needs the "_ofp" prefix, and the bare string is not found.
            if (ValraraPlankSpawner.GetPlank("4242") == null)
                E.Call(Object.FindObjectOfType<ValraraPlankSpawner>(), "RpcSendToMakePlank", "4242", (int)ItemIndex.Plank, new Vector3(0, 0, 30), Quaternion.identity);
            ValraraPlankSpawner.PlankData plank = ValraraPlankSpawner.GetPlankFromName(name);
            Assert.Equal(found, plank != null);
            if (found)
                Assert.Equal("4242", plank.m_plankString);
        }

        [Fact]
        public void OwnSharkCopyIsFoundByNameOnly()
        {
            string mine = ValraraShark.m_myValraraShark.name;
            Assert.Equal(Network.player, ValraraShark.GetShark(mine).m_player);
            // The name prefix alone matches no shark.
            Assert.Null(ValraraShark.GetShark("sharkOfPlayer_"));
        }

        [Fact]
        public void BlocksAreFoundByTypeAndByName()
        {
            BlockType type = PlainBlock();
            Assert.Equal(type, ValraraBlockPleacer.GetBlockFromType(type).type);
            // A type cast from 9999 has no buildable block, so the lookup gives null.
            Assert.Null(ValraraBlockPleacer.GetBlockFromType((BlockType)9999));
            // The named block is placed only when missing, and a name that was never placed gives
            // null.
            if (ValraraBlockPleacer.GetBlock("rules_named") == null)
                PlaceRemoteBlock(type, "rules_named", Vector3.one);
            ValraraBlockPleacer.BlockData data = ValraraBlockPleacer.GetBlock("rules_named");
            Assert.Equal(type, data.m_type);
            Assert.Equal("rules_named", data.m_blockTransform.name);
            Assert.Null(ValraraBlockPleacer.GetBlock("rules_unnamed"));
        }

        [Theory]
        [InlineData(5, 5, true)]   // a client writes its own data
        [InlineData(5, 6, false)]  // another client claims to be player 5
        [InlineData(5, -1, false)] // a local call for a client
        [InlineData(0, -1, true)]  // the host's own local call
        public void WriteDataIsTakenOnlyFromThePlayerItself(int player, int sender, bool accepted)
        {
            var serverPlayers = (List<ServerValraraPlayer>)E.Field(typeof(ValraraBasePlayerManagment), "m_serverPlayers");
            var players = (List<RealPlayer>)E.Field(typeof(ValraraBasePlayerManagment), "m_players");
            ServerValraraPlayer p = ValraraBasePlayerManagment.GetServerPlayer(E.Player(player));
            // When no server entry exists for the player, one is made through the non-public
            // constructor and added to the list.
            if (p == null)
            {
                p = (ServerValraraPlayer)System.Activator.CreateInstance(typeof(ServerValraraPlayer),
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { E.Player(player) }, null);
                serverPlayers.Add(p);
            }
            string before = p.m_nickName, nickname = "rules" + player + "x" + sender;
            bool wasAuthorized = p.authoryzed;
            p.authoryzed = true; // the host's own entry is never marked; only the sender check is under test
            try
            {
                E.Call(ValraraBasePlayerManagment._valraraBasePlayerManagment, "RpcWriteData", E.Player(player), nickname, 1f, 1f, 1f, E.From(sender));
                // A rejected call leaves the nickname as it was before.
                Assert.Equal(accepted ? nickname : before, p.m_nickName);
            }
            finally
            {
                // Restores the nickname and the flag, then removes any player 5 entries this test
                // may have added to either list.
                p.m_nickName = before;
                p.authoryzed = wasAuthorized;
                serverPlayers.RemoveAll(s => s.m_networkPlayer == E.Player(5));
                players.RemoveAll(r => r.m_networkPlayer == E.Player(5));
            }
        }

        [Theory]
        [InlineData(0, 5, 0, "ERROR.DATA.NICKNAME")] // chat: named after the real sender, not the claimed one
        [InlineData(5, 5, 2, null)]                  // SYSTEM notice from a client: dropped
        [InlineData(5, 5, 1, null)]                  // NORMAL notice from a client: dropped
        [InlineData(0, -1, 2, "SYSTEM")]             // the host's own notice
        public void ChatPacketTakesNoticesOnlyFromTheServer(int claimed, int sender, int type, string shownAs)
        {
            ValraraChatWindow chat = ValraraChatWindow.m_chatWindow;
            string text = "rules chat " + claimed + "/" + sender + "/" + type;
            // The packet claims to come from the claimed player but is delivered as sent by
            // sender, where -1 is a local call.
            E.Call(chat, "SendChatPacket", E.Player(claimed), type, 0, text, E.From(sender));
            // Takes the last item with this exact text; null means the packet was dropped.
            ValraraChatWindow.ChatItem item = chat.m_items.LastOrDefault(i => i.value == text);
            Assert.Equal(shownAs, item == null ? null : item.sender);
        }

        [Theory]
        [InlineData(ItemIndex.Plank, 3, true, true, 2, 5, 5)]
        [InlineData(ItemIndex.Plank, 12, true, true, 0, 0, 3)]
        [InlineData(ItemIndex.Plank, 17, true, false, 0, 0, 0)]
        [InlineData(ItemIndex.Hinge, 1, false, false, 5, 5, 5)]
        public void RemoveItemTakesAcrossSlotsAndReselects(ItemIndex item, int amount, bool succeeded, bool fully, int left0, int left1, int left2)
        {
            // Three slots hold 5 planks each, and slot 2 is selected. For 3 planks, slot 0 drops
            // to 2. For 12 planks, slots 0 and 1 empty and slot 2 keeps 3. For 17 planks, all 15
            // go and the result reports success without full removal. Hinges are absent, so
            // nothing changes.
            PlayerInventory player = PlayerInventory.Singleton;
            List<Slot> slots = player.allSlots;
            foreach (Slot s in slots)
                s.Reset();
            IItem plank = Inventory.GetItemOfType(ItemIndex.Plank);
            for (int i = 0; i < 3; i++)
                slots[i].SetItem(plank, 5);
            player.hotbar.selectedIndex = 2;
            player.hotbar.selectedItem = plank;
            ValraraInventory inventory = ValraraInventory.MakeValraraInventory(player);
            try
            {
                RemoveResult result = inventory.RemoveItem(item, amount);
                Assert.Equal(succeeded, result.succeded);
                Assert.Equal(fully, result.fullyRemoved);
                Assert.Equal(new[] { left0, left1, left2 }, new[] { slots[0].amount, slots[1].amount, slots[2].amount });
                // The plank stays selected only while the selected slot 2 still holds some.
                Assert.Equal(left2 > 0 ? plank : null, player.hotbar.selectedItem);
            }
            finally
            {
                Object.DestroyImmediate(inventory);
            }
        }
    }
}
