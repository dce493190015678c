/*
 * Each test starts one to three game host processes joined over loopback, drives them with typed
 * commands and checks what each peer prints: object lists, GUI text, inventories and save files. A
 * change made on one peer is mostly checked on another through Poll, which rereads until the check
 * passes or time runs out and returns the last text, so the following assertion fails with that
 * text instead of hanging. Object names are matched with a trailing space so that _ofp1 is not
 * found inside _ofp12. Positions are System.Numerics vectors and are NaN for a missing object,
 * which makes Near false.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Threading;
using Valrara.Multiplayer.Data;
using Xunit;
using static Valrara.Tests.JobsGame;

namespace Valrara.Tests
{
    public class JobsGameTests
    {
        [Fact]
        public void Job11_StartGameLoadsMainSceneWithCopiesOfTheOtherPlayer()
        {
            using (var game = Start("Alice", "Bob"))
            {
                for (int i = 0; i < 2; i++)
                {
                    Assert.Contains("OnLevelLoaded: MainScene", game[i].Output);
                    string objects = Objects(game[i], "");
                    // Peer i sees its own player, one copy of the other player's model, the other
                    // player's hook (index 1 - i, so peer 0 looks for hookOfPlayer_1) and one
                    // shark per player.
                    Assert.Contains("\nPlayer (", objects);
                    Assert.Equal(1, Count(objects, "m_playerModel(Clone)"));
                    Assert.Contains("hookOfPlayer_" + (1 - i), objects);
                    Assert.Equal(2, Count(objects, "sharkOfPlayer_"));
                }
            }
        }

        [Fact]
        public void Job12_TheOtherPlayersCopyFollowsTheHost()
        {
            using (var game = Start("Alice", "Bob"))
            {
                game[0].Run("move 3 1 4", "turn 90");
                // The host moved to (3, 1, 4), and its copy on Bob's side is expected 0.75 lower
                // at (3, 0.25, 4), within 0.2 and turned 90 degrees about y. The checks after the
                // poll repeat it so that a timeout shows the last list.
                string seen = Poll(() => Objects(game[1], "m_playerModel"), o => Near(o, "m_playerModel(Clone)", new Vector3(3, 0.25f, 4)) && Rotation(o, "m_playerModel(Clone)").Y == 90);
                Assert.True(Near(seen, "m_playerModel(Clone)", new Vector3(3, 0.25f, 4)), seen);
                Assert.Equal(new Vector3(0, 90, 0), Rotation(seen, "m_playerModel(Clone)"));
            }
        }

        [Fact]
        public void Job13_FloatingItemsAreSharedHookedAndPickedUp()
        {
            using (var game = Start("Alice", "Bob"))
            {
                // The host is polled for up to 30 seconds for a floating plank, and the first name
                // listed is used.
                string hosts = Poll(() => Objects(game[0], "_ofp"), o => o.Contains("_ofp"), 30);
                string plank = Find(hosts, @"(_ofp\d+) ");
                Assert.Contains(plank + " ", Poll(() => Objects(game[1], "_ofp"), o => o.Contains(plank + " ")));

                Vector3 before = Position(Objects(game[1], plank), plank);
                game[1].Run("hook " + plank, "wait 0.2");
                // The hooked plank must stay within 2 units of where Bob saw it during the 0.2
                // second wait.
                Assert.True(Vector3.Distance(before, Position(Objects(game[1], plank), plank)) < 2, "hooked plank moved away");
                game[1].Run("reel");
                Assert.Contains("(1 of 30 slots used)", game[1].Run("inventory"));
                Assert.DoesNotContain(plank + " ", Poll(() => Objects(game[0], "_ofp"), o => !o.Contains(plank + " ")));

                // Find gives an empty string when nothing matches, so this waits for any plank on
                // the host; the host then picks that plank up directly instead of hooking it.
                string next = Find(Poll(() => Objects(game[0], "_ofp"), o => Find(o, @"(_ofp\d+) ") != "", 30), @"(_ofp\d+) ");
                Poll(() => Objects(game[1], "_ofp"), o => o.Contains(next + " "));
                Assert.Contains("(1 of 30 slots used)", game[0].Run("pickup " + next));
                Assert.DoesNotContain(next + " ", Poll(() => Objects(game[1], "_ofp"), o => !o.Contains(next + " ")));
            }
        }

        [Fact]
        public void Job14_BlocksAndChestsAreBuiltRemovedAndFilledOnEveryPeer()
        {
            using (var game = Start("Alice", "Bob"))
            {
                string placed = game[0].Run("place Floor 0 0 2", "place Wall 1 0 2 90", "place Chest 2 0 2");
                // Each place command prints "placed <type> <name>", which gives the floor at x 0,
                // the wall at x 1 turned 90 degrees and the chest at x 2, all at z 2, in that
                // order. Block i is then expected at (i, 0, 2).
                string[] blocks = Regex.Matches(placed, @"placed \w+ (_blck\d+)").Select(m => m.Groups[1].Value).ToArray();
                string seen = Poll(() => Objects(game[1], "_blck"), o => Count(o, "_blck") == 3);
                for (int i = 0; i < 3; i++)
                    Assert.True(Near(seen, blocks[i], new Vector3(i, 0, 2)), seen);
                Assert.Equal(new Vector3(0, 90, 0), Rotation(seen, blocks[1]));

                // Bob removes the floor with destroy and the wall with bite, and the chest must be
                // the only block left on the host.
                game[1].Run("destroy " + blocks[0], "bite " + blocks[1]);
                seen = Poll(() => Objects(game[0], "_blck"), o => Count(o, "_blck") == 1);
                Assert.Equal(new[] { blocks[2] }, Regex.Matches(seen, @"(_blck\d+)").Select(m => m.Value));

                string chest = blocks[2];
                Assert.Contains("is open", game[1].Run("use " + chest, "wait 0.2"));
                Assert.True(game[0].WaitFor(">: True", 10));
                // Bob puts 3 of his 5 nails into slot 0 of the chest and uses it again. The pause
                // that follows lets the change reach the host, which then opens the chest and must
                // find the three nails in slot 0.
                game[1].Run("give Nail 5", "chest " + chest + " 0 Nail 3", "wait 0.2", "use " + chest);
                Thread.Sleep(1000);
                Assert.Contains("is open", game[0].Run("use " + chest, "wait 0.2"));
                Assert.Contains("slot 0: Nail x3", game[0].Run("chest " + chest + " 0 Nail 0", "inventory"));
            }
        }

        [Fact]
        public void Job15_DropsAppearTimeOutAndArePickedUpEverywhere()
        {
            using (var game = Start("Alice", "Bob"))
            {
                game[0].Run("give Nail 5");
                // Each drop prints "as <name> ", and the drop's object name is taken from that
                // text.
                string first = Find(game[0].Run("drop Nail 2"), @"as (_dp\d+) ");
                string second = Find(game[0].Run("drop Nail 1"), @"as (_dp\d+) ");
                string seen = Poll(() => Objects(game[1], "_dp"), o => o.Contains(first + " ") && o.Contains(second + " "));
                Assert.Contains(second + " ", seen);

                // The first drop expired by the host must vanish for Bob. Bob picks up the second;
                // a repeated pickup finds no such object, and the host loses it as well.
                game[0].Run("expire " + first);
                Assert.DoesNotContain(first + " ", Poll(() => Objects(game[1], "_dp"), o => !o.Contains(first + " ")));
                game[1].Run("pickup " + second);
                Assert.Contains("no object " + second, game[1].Run("pickup " + second));
                Assert.DoesNotContain(second + " ", Poll(() => Objects(game[0], "_dp"), o => !o.Contains(second + " ")));
            }
        }

        [Fact]
        public void Job16_DeathIsAnnouncedAndRespawnsWithTheHookOnly()
        {
            using (var game = Start("Alice", "Bob"))
            {
                // Bob gets 5 nails, moves to (4, 1, 4) and dies, and the host's GUI announces the
                // death.
                game[1].Run("give Nail 5", "move 4 1 4", "die", "wait 0.3");
                Assert.Contains("Bob died.", game[0].GuiWith("Bob died."));
                string inventory = game[1].Run("inventory");
                // After respawning, Bob's inventory holds only the hook in one slot, so the nails
                // are gone, and Bob stands near (0, 1, 0) again.
                Assert.Contains("slot 0: Hook x1", inventory);
                Assert.Contains("(1 of 30 slots used)", inventory);
                Assert.True(Near(Objects(game[1], "Player"), "Player", new Vector3(0, 1, 0)));
            }
        }

        [Fact]
        public void Job17_EachSharkReachesTheOtherPeersCopy()
        {
            using (var game = Start("Alice", "Bob"))
            {
                Thread.Sleep(3000); // the sharks swim away from where their copies were made
                for (int i = 0; i < 2; i++)
                {
                    // Each peer prints the name of its own shark, and the copy of that shark on
                    // the other peer must be within 3 units of it.
                    string shark = Find(game[i].Output, @"My shark: (sharkOfPlayer_\d+)");
                    Vector3 real = Position(Objects(game[i], shark), shark);
                    Vector3 copy = Position(Objects(game[1 - i], shark), shark);
                    Assert.True(Vector3.Distance(real, copy) < 3f, shark + ": " + real + " vs " + copy);
                }
            }
        }

        [Fact]
        public void Job18_F10TogglesAFreeCameraMovedByTheAxes()
        {
            using (var game = Start("Alice"))
            {
                string free = game[0].Run("key F10", "wait 0.2", "objects Camera", "gui");
                // F10 must give a cloned camera at (0, 1.6, 0), with no line for the original
                // camera (its name followed by " (") and no chat line.
                Assert.True(Near(free, "Main Camera(Clone)", new Vector3(0, 1.6f, 0)), free);
                Assert.DoesNotContain("Main Camera (", free);
                Assert.DoesNotContain("//Chat as", free);

                string moved = game[0].Run("axis Vertical 1", "wait 0.5", "axis Vertical 0", "objects Camera");
                // A Vertical axis of 1 held for half a second must carry the camera past z 2.
                // Mouse X must turn it more than 10 degrees about y, and holding Q must raise it
                // above y 2.
                Assert.True(Position(moved, "Main Camera(Clone)").Z > 2, moved);
                string turned = game[0].Run("axis \"Mouse X\" 1", "wait 0.3", "axis \"Mouse X\" 0", "objects Camera");
                Assert.True(Rotation(turned, "Main Camera(Clone)").Y > 10, turned);
                string up = game[0].Run("hold Q on", "wait 0.3", "hold Q off", "objects Camera");
                Assert.True(Position(up, "Main Camera(Clone)").Y > 2, up);

                string back = game[0].Run("key F10", "wait 0.2", "objects Camera", "gui");
                // The position pattern is the name followed by " (", so "Main Camera" does not
                // match the clone's line. A second F10 must bring back the original camera and the
                // chat line.
                Assert.True(Near(back, "Main Camera", new Vector3(0, 1.6f, 0)), back);
                Assert.DoesNotContain("Main Camera(Clone)", back);
                Assert.Contains("//Chat as Alice", back);
            }
        }

        [Fact]
        public void Job19_HostSavesEveryPlayerAndBlock()
        {
            using (var game = Start("Alice", "Bob", "Carol"))
            {
                string floor = Find(game[0].Run("place Floor 0 0 2", "give Plank 4"), @"placed \w+ (_blck\d+)");
                game[1].Run("give Nail 7");
                // A paused client's GUI must show the warning about the host not saving.
                Assert.Contains("If you leave and host will not save the game", game[1].Run("pause on", "wait 0.2", "gui"));
                game[0].Run("pause on", "wait 0.2", "type \"Save name\" mysave", "wait 0.1", "click Save game");
                Assert.Contains("A host saved the game.", game[1].GuiWith("A host saved the game."));
                Assert.Contains("A host saved the game.", game[0].GuiWith("A host saved the game."));
                game[0].Run("click Save game", "wait 3"); // a second round waits for every client again and saves once
                // The host's GUI must hold exactly two notices, one per save round.
                Assert.Equal(2, Count(game[0].Run("gui"), "A host saved the game."));

                ValraraGameSave save;
                // The file is named after the typed save name, lies under valrara/save in the
                // host's folder and is read with BinaryFormatter.
                using (var file = File.OpenRead(Path.Combine(game[0].Folder, "valrara", "save", "mysave.demps")))
                    save = (ValraraGameSave)new BinaryFormatter().Deserialize(file);
                // All three players are saved, with Bob's 7 nails and Alice's 4 planks, and the
                // floor is the only saved entity.
                Assert.Equal(new[] { "Alice", "Bob", "Carol" }, save.m_player.Select(p => p.m_nickName).OrderBy(n => n));
                Assert.Contains(save.m_player.Single(p => p.m_nickName == "Bob").m_items, x => x.m_itemID == (int)ItemIndex.Nail && x.m_itemCount == 7);
                Assert.Contains(save.m_player.Single(p => p.m_nickName == "Alice").m_items, x => x.m_itemID == (int)ItemIndex.Plank && x.m_itemCount == 4);
                Assert.Equal(new[] { floor }, save.m_entitys.Select(e => e.entitySting));
            }
        }

        [Fact]
        public void Job20_LoadSendsTheSaveAndRestoresBlocksAndPlayers()
        {
            // A fresh folder gets a save file named old.demps before any host starts and is passed
            // to JobsGame as the host's folder.
            string folder = Path.Combine(Path.GetTempPath(), "valrara-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "valrara", "save"));
            var save = new ValraraGameSave() { m_tagetName = "old", m_shark = new ValraraGameSave_Shark() { m_sharkPosition = new ValraraGameSave_Vector2(0, 0), health = 100 } };
            save.m_player.Add(SavedPlayer("Bob", 5, ItemIndex.Nail, 7));
            save.m_player.Add(SavedPlayer("Alice", 2, ItemIndex.Plank, 4));
            // 120 floors named _blck900000 to _blck900119 fill a grid 10 wide: block i sits at (i
            // % 10, 0, i / 10), so i = 119 gives (9, 0, 11).
            for (int i = 0; i < 120; i++)
                save.m_entitys.Add(new ValraraGameSave_Entity() { entityID = (int)BlockType.Floor, entitySting = "_blck" + (900000 + i), health = 100, m_position = new ValraraGameSave_Vector3(i % 10, 0, i / 10), m_eulerRotation = new ValraraGameSave_Vector3(0, 0, 0) });
            using (var file = File.Create(Path.Combine(folder, "valrara", "save", "old.demps")))
                new BinaryFormatter().Serialize(file, save);

            using (var game = new JobsGame(folder, "Alice", "Bob"))
            {
                // The host selects the save in the lobby, and Bob's GUI must name the file before
                // the game starts.
                game[0].Run("click Select save", "wait 0.2", "click Select");
                Assert.Contains("Save: old.demps", game[1].GuiWith("Save: old.demps"));
                game[0].Run("click Start game");
                Assert.Matches(@"\[ \d+ of 122 \] Bob", game[1].GuiWith(" of 122 ]", 10)); // 120 blocks, the shark and Bob
                game.WaitForGame();
                for (int i = 0; i < 2; i++)
                {
                    // The filter "_blck9" matches every loaded name, since all of them start with
                    // _blck900, and each peer must list all 120.
                    Assert.Equal(120, Count(Poll(() => Objects(game[i], "_blck9"), o => Count(o, "_blck9") == 120), "_blck9"));
                    Assert.True(Near(Objects(game[i], "_blck900119"), "_blck900119", new Vector3(9, 0, 11)));
                }
                // Saved at (5, 0.25, 5) and (2, 0.25, 2), Bob and Alice must stand at (5, 1, 5)
                // and (2, 1, 2) with their saved items back.
                Assert.True(Near(Objects(game[1], "Player"), "Player", new Vector3(5, 1, 5)), "Bob: " + Objects(game[1], "Player"));
                Assert.Contains("Nail x7", game[1].Run("inventory"));
                Assert.True(Near(Objects(game[0], "Player"), "Player", new Vector3(2, 1, 2)), "Alice: " + Objects(game[0], "Player"));
                Assert.Contains("Plank x4", game[0].Run("inventory"));
            }
        }

        // A save holds the network copy's position, 0.75 below a player standing at y 1.
        private static ValraraGameSave_Player SavedPlayer(string nickname, float at, ItemIndex item, int count)
        {
            // The one "at" value gives both x and z, so Bob's 5 is stored as (5, 0.25, 5).
            var player = new ValraraGameSave_Player() { m_nickName = nickname, m_position = new ValraraGameSave_Vector3(at, 0.25f, at), m_rotation = new ValraraGameSave_Vector3(0, 0, 0) };
            player.m_items.Add(new ValraraGameSave_PlayerInventoryItem() { m_itemID = (int)item, m_itemCount = count });
            return player;
        }

        [Fact]
        public void Job21_LeavingPlayersAreRemovedAndTheHostLeavingEndsTheGame()
        {
            using (var game = Start("Alice", "Bob", "Carol"))
            {
                // Carol leaves to the menu, and her GUI shows the nickname field again.
                Assert.Contains("<Nickname: Carol>", game[2].Run("menu", "wait 0.5", "gui"));
                for (int i = 0; i < 2; i++)
                {
                    // Alice and Bob must each announce that Carol left, keep two sharks but no
                    // hook for player 2, and hold one copy of a player model.
                    Assert.Contains("Carol disconnected form server.", game[i].GuiWith("Carol disconnected form server."));
                    string objects = Poll(() => Objects(game[i], "OfPlayer_"), o => Count(o, "sharkOfPlayer_") == 2);
                    Assert.Equal(2, Count(objects, "sharkOfPlayer_"));
                    Assert.DoesNotContain("hookOfPlayer_2", objects);
                    Assert.Equal(1, Count(Objects(game[i], "m_playerModel"), "m_playerModel"));
                }

                // Quitting the host ends the game for Bob, whose GUI must return to the main menu
                // with his nickname and a "Disconnected: " reason.
                game[0].Quit();
                string menu = game[1].GuiWith("[Connect]");
                Assert.Contains("<Nickname: Bob>", menu);
                Assert.Contains("Disconnected: ", menu);
            }
        }
    }
}
