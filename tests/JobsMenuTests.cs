using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Valrara.Tests
{
    /// <summary>The menu jobs (2-10, 22, 23), each run through game hosts as a player would.</summary>
    public class JobsMenuTests
    {
        /// <summary>
        /// Builds a temp path with a fresh GUID in its name, so every call gives a different path.
        /// The tests pass it to GameHostProcess as the master.
        /// </summary>
        static string NewMaster()
        {
            return Path.Combine(Path.GetTempPath(), "valrara-master-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Goes from the main menu to a hosted lobby. With a nickname it first reaches the main
        /// menu; with null it expects the caller to be there already, as in Job04 after leaving a
        /// test screen. The game name is typed only when one is given, so otherwise the field keeps
        /// whatever the window shows. The name field is looked for before any typing, and the lobby
        /// GUI text is returned.
        /// </summary>
        static string Host(GameHostProcess host, string nickname, int port, string gameName = null)
        {
            if (nickname != null) host.ToMainMenu(nickname);
            host.Run("click Host");
            host.GuiWith("<Game name");
            if (gameName != null) host.Run("type \"Game name\" " + gameName);
            host.Run("type Port " + port, "click Host");
            return host.GuiWith("Players in lobby");
        }

        /// <summary>
        /// Joins by direct address to a host on this machine at the given port and returns the
        /// lobby GUI text. Unlike Host, it always starts by setting a nickname at the main menu.
        /// </summary>
        static string Join(GameHostProcess client, string nickname, int port)
        {
            client.ToMainMenu(nickname);
            client.Run("click Connect", "click Direct", "type IP 127.0.0.1:" + port, "click Connect");
            return client.GuiWith("Players in lobby");
        }

        /// <summary>
        /// The same keystrokes send plain chat lines and host commands such as /give, which Job10
        /// relies on.
        /// </summary>
        static void Chat(GameHostProcess host, string text)
        {
            host.Run("key Return", "type ChatTextField " + text, "key Return");
        }

        [Fact]
        public void Job02_VersionNoticeIsShownUntilAccepted()
        {
            string master = NewMaster();
            string folder;
            // The first process starts with the notice not yet accepted. The information text and
            // its OK button must show, and the nickname field must stay hidden until OK is
            // clicked.
            using (var first = new GameHostProcess(master))
            {
                folder = first.Folder;
                string gui = first.GuiWith("[OK]");
                Assert.Contains("== //Valrara informations. ==", gui);
                Assert.Contains("Game save from multiplayer does not work on singleplayer.", gui);
                Assert.Contains("Each shark attacks only his player.", gui);
                Assert.DoesNotContain("<Nickname", gui);
                first.Run("click OK");
                Assert.Contains("<Nickname", first.GuiWith("<Nickname"));
            }
            // The acceptance is stored in cfg.json under the process folder. The second process is
            // given that same folder, so it shows the change log instead of the notice.
            Assert.Contains("\"m_infoAccepted\":true", File.ReadAllText(Path.Combine(folder, "valrara", "cfg.json")));
            using (var second = new GameHostProcess(master, folder))
            {
                string gui = second.GuiWith("<Nickname");
                Assert.Contains("== //Valrara change log. ==", gui);
                Assert.DoesNotContain("//Valrara informations.", gui);
            }
        }

        [Fact]
        public void Job03_MainMenuRefusesBadNicknamesAndOpensReportBug()
        {
            using (var host = new GameHostProcess(NewMaster()))
            {
                host.ToMainMenu("Alice");
                // An empty nickname is refused on Host.
                Assert.Contains("Enter the nickname.", host.Run("type Nickname ", "click Host", "gui"));
                // A semicolon makes the nickname invalid, and the connect window with its Direct
                // button does not open.
                string gui = host.Run("type Nickname Al;ce", "click Connect", "gui");
                Assert.Contains("Your nickname is invalid.", gui);
                Assert.DoesNotContain("[Direct]", gui);
                // Twenty characters are accepted and the connect window opens; RulesMenuTests
                // checks that 21 characters are refused.
                gui = host.Run("type Nickname " + new string('a', 20), "click Connect", "gui");
                Assert.Contains("[Direct]", gui);
                host.Run("click Back");
                // After a short wait, the report button's click shows up as an OpenURL line in the
                // text that Run returns.
                Assert.Contains("OpenURL: https://bugs.example/valrara", host.Run("click Report bug.", "wait 0.1"));
            }
        }

        [Fact]
        public void Job04_ConnectionTestsShowResultAndStartOverOnBack()
        {
            using (var host = new GameHostProcess(NewMaster()))
            {
                host.ToMainMenu("Alice");
                host.Run("click Test client connection.");
                string gui = host.GuiWith("Done testing!");
                // Carriage returns are dropped so the patterns can match the line break after each
                // label. Here \S requires some text right after the result label.
                Assert.Matches("Test result: \n\\S", gui.Replace("\r", ""));
                // Either NAT message is accepted.
                Assert.Matches("NAT status: \n(NAT not needed\\.|When starting a server the NAT feature should be enabled!)", gui.Replace("\r", ""));
                host.Run("click Back");
                host.GuiWith("<Nickname");
                // After Back, a second client test starts over with its testing message instead of
                // keeping the old result.
                Assert.Contains("Testing network connection capabilities.", host.Run("click Test client connection.", "gui"));
                host.GuiWith("Done testing!");
                host.Run("click Back");
                // Host is called with a null nickname, so it continues from the main menu the
                // process already shows.
                Host(host, null, GameHostProcess.FreePort());
                host.Run("click Test server connection.");
                gui = host.GuiWith("Done testing!").Replace("\r", "");
                // The server test spells its label "NAT Status" with a capital S, while the client
                // test uses "NAT status"; each pattern follows its own screen.
                Assert.Matches("NAT Status: \n(NAT not needed\\.|When starting a server the NAT feature should be enabled!)", gui);
                host.Run("click Back");
                // Back from the server test returns to the lobby, not to the main menu.
                Assert.Contains("Players in lobby", host.GuiWith("Players in lobby"));
            }
        }

        [Fact]
        public void Job05_HostStartsRegistersAndReportsTakenPort()
        {
            // takenPort is bound by a TcpListener before the game tries it, so the host attempt on
            // that port fails.
            int port = GameHostProcess.FreePort(), takenPort = GameHostProcess.FreePort();
            var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, takenPort);
            taken.Start();
            using (var host = new GameHostProcess(NewMaster()))
            {
                host.ToMainMenu("Alice");
                host.Run("click Host");
                host.GuiWith("<Game name");
                // "Vodka" in the game name is refused as a banned word, and no port is tried.
                string gui = host.Run("type \"Game name\" Vodka raft", "click Host", "gui");
                Assert.Contains("Your game name contains banned word :/", gui);
                gui = host.Run("type \"Game name\" Raft", "type Port " + takenPort, "click Host", "gui");
                // The listener is stopped once the failure text has been read, which frees the
                // port again.
                taken.Stop();
                Assert.Contains("Network host error: ", gui);
                Assert.DoesNotContain("Players in lobby", gui);
                // Retrying from the same window with the free port starts hosting. The lobby names
                // the port, and the registration notice follows.
                host.Run("type Port " + port, "click Host");
                Assert.Contains("You are host, using port " + port + ".", host.GuiWith("Players in lobby"));
                Assert.Contains("[SYSTEM]: Your server was successfully registered on list!", host.GuiWith("successfully registered"));
            }
        }

        [Fact]
        public void Job06_DirectConnectReportsBadAddressAndFailureThenJoins()
        {
            int port = GameHostProcess.FreePort();
            string master = NewMaster();
            using (var host = new GameHostProcess(master))
            using (var client = new GameHostProcess(master))
            {
                Host(host, "Alice", port);
                client.ToMainMenu("Bob");
                client.Run("click Connect", "click Direct");
                // The address "localhost" is refused before any connection is tried.
                Assert.Contains("Wrong ipaddress given.", client.Run("type IP localhost", "click Connect", "gui"));
                // A fresh free port has nothing listening on it, so the connection fails and the
                // IP field stays on screen for another try.
                client.Run("type IP 127.0.0.1:" + GameHostProcess.FreePort(), "click Connect");
                string gui = client.GuiWith("Failed to connect to server:");
                Assert.Contains("<IP Address", gui);
                client.Run("type IP 127.0.0.1:" + port, "click Connect");
                Assert.Contains("Alice", client.GuiWith("Players in lobby"));
            }
        }

        [Fact]
        public void Job07_HandshakeListsPlayersAndRefusesUsedNickname()
        {
            int port = GameHostProcess.FreePort();
            string master = NewMaster();
            using (var host = new GameHostProcess(master))
            using (var client = new GameHostProcess(master))
            using (var twin = new GameHostProcess(master))
            {
                Host(host, "Alice", port);
                Join(client, "Bob", port);
                // Each side lists the other, and the client sees Alice marked as host.
                Assert.Contains("Alice  [Host]", client.GuiWith("Bob connected to server."));
                Assert.Contains(" Bob  ", host.GuiWith("Bob connected to server."));
                // A third process using the nickname already taken gets the used-nickname
                // disconnect notice.
                twin.ToMainMenu("Bob");
                twin.Run("click Connect", "click Direct", "type IP 127.0.0.1:" + port, "click Connect");
                Assert.Contains("You have been disconnected from server by already used nickname.",
                    twin.GuiWith("already used nickname"));
                // After a wait the host still lists Bob exactly once, so the refused twin never
                // took a place in the list.
                Assert.Single(Regex.Matches(host.Run("wait 0.5", "gui"), " Bob  "));
            }
        }

        [Fact]
        public void Job08_BrowserListsRegisteredGameAndConnects()
        {
            int port = GameHostProcess.FreePort();
            string master = NewMaster();
            using (var host = new GameHostProcess(master))
            using (var client = new GameHostProcess(master))
            {
                client.ToMainMenu("Bob");
                // An address left in the direct-connect field is not the browsed game's.
                client.Run("click Connect", "click Direct", "type IP nohost:abc", "click Back", "click Browser");
                // Nothing is registered on this master yet, so the browser shows its empty
                // message.
                client.GuiWith("Sorry, but there is no servers online.");
                Host(host, "Alice", port, "Browsed raft");
                // The client refreshes only after the host has shown its registration notice.
                host.GuiWith("successfully registered");
                client.Run("click Refresh");
                // A line ending in " ms" is taken as the sign that the list holds a pinged entry.
                string gui = client.GuiWith(" ms\n");
                Assert.Contains("Browsed raft", gui);
                // The player count stands alone on its line as 1/max, and the ping has its own
                // line too.
                Assert.Matches("(?m)^1/\\d+$", gui);
                Assert.Contains("Alice", gui);
                Assert.Contains("v1.02d_dev", gui);
                Assert.Matches("(?m)^\\d+ ms$", gui);
                // Back and then Browser reopen the list. The Connect click then joins the listed
                // game, not the nohost:abc address left in the direct field.
                client.Run("click Back");
                Assert.Contains("[Direct]", client.GuiWith("[Direct]"));
                client.Run("click Browser");
                client.GuiWith(" ms\n");
                client.Run("click Connect");
                Assert.Contains("Alice  [Host]", client.GuiWith("Players in lobby"));
                Assert.Matches("Ping: \\d+ ms", client.GuiWith("Ping: "));
            }
        }

        [Fact]
        public void BrowserConnectFailureShowsItsNoticeUntilOk()
        {
            int port = GameHostProcess.FreePort();
            string master = NewMaster();
            using (var host = new GameHostProcess(master))
            using (var client = new GameHostProcess(master))
            {
                host.ToMainMenu("Alice");
                host.Run("click Host");
                host.GuiWith("<Game name");
                // The game is hosted with a password, so the browser connect below asks for one.
                host.Run("type \"Game name\" Locked raft", "type Password secret", "type Port " + port, "click Host");
                host.GuiWith("successfully registered");
                client.ToMainMenu("Bob");
                client.Run("click Connect", "click Browser");
                client.GuiWith(" ms\n");
                client.Run("click Connect", "type \"Enter password\" wrong", "click Connect 2");
                // The failure notice names the game and the reason, and it stays on screen until
                // OK is clicked.
                Assert.Contains("Failed to connect < Locked raft > : \n\nInvalidPassword", client.GuiWith("InvalidPassword"));
                client.Run("click OK");
                Assert.DoesNotContain("Failed to connect", client.Run("gui"));
            }
        }

        [Fact]
        public void Job09_LobbyShowsPlayersColorSavesAndDisconnects()
        {
            using (var game = new JobsGame(null, "Alice", "Bob"))
            {
                // JobsGame gives the host at index 0 and the joined client at index 1.
                GameHostProcess host = game[0], client = game[1];
                string gui = host.GuiWith("Bob connected to server.");
                // The host marks itself with both [Host] and [You]; other players are listed with
                // their ping.
                Assert.Contains("Alice  [Host] [You]", gui);
                Assert.Matches(" Bob +\\d+ ms", gui);
                Assert.Contains(" Bob  [You]", client.GuiWith(" Bob  [You]"));
                // With R set to 0.5 and G to 0, and B left at 1, the host shows Bob as (color 0.50
                // 0.00 1.00).
                client.Run("click Change color", "slider R 0.5", "slider G 0", "click Accept");
                Assert.Matches(" Bob +\\d+ ms \\(color 0.50 0.00 1.00\\)", host.GuiWith("(color 0.50 0.00 1.00)"));
                Assert.Contains("[New]", host.Run("click Select save", "gui")); // no valrara/save folder yet
                Assert.DoesNotContain("Exception", host.Output);
                host.Run("click New", "wait 0.2", "click Select save", "wait 0.2", "click Back"); // New with no save selected
                // One .demps file and one .txt file are made in the save folder, and only the
                // .demps file may be listed.
                Directory.CreateDirectory(Path.Combine(host.Folder, "valrara", "save"));
                File.WriteAllText(Path.Combine(host.Folder, "valrara", "save", "old.demps"), "");
                File.WriteAllText(Path.Combine(host.Folder, "valrara", "save", "notes.txt"), "");
                gui = host.Run("click Select save", "gui");
                Assert.Contains("old.demps", gui);
                Assert.DoesNotContain("notes.txt", gui);
                host.Run("click Select");
                // Selecting the save on the host shows it as the chosen save on the client.
                Assert.Contains("Save: old.demps", client.GuiWith("Save: old.demps"));
                // Clicking the already loaded save again must not write a GUI Error to the output.
                host.Run("click Select save", "wait 0.2", "click \"Select (Loaded)\"", "wait 0.2", "click Back");
                Assert.DoesNotContain("GUI Error", host.Output);
                host.Run("click Start game"); // old.demps is empty: the start is cancelled
                client.GuiWith("Failed to load save: Corrupted file.");
                // After the cancelled start, both processes show their lobby buttons again.
                Assert.Contains("[Start game]", host.GuiWith("[Start game]", 5));
                Assert.Contains("[Disconnect]", client.GuiWith("[Disconnect]", 5));
                client.Run("click Disconnect");
                Assert.Contains("<Nickname", client.GuiWith("<Nickname"));
                Assert.Contains("Bob disconnected form server.", host.GuiWith("Bob disconnected"));
                // After the wait, the save folder holds exactly the two files made here, so the
                // failed start and the disconnect neither removed nor added any file.
                host.Run("wait 1.5");
                Assert.Equal(new[] { "notes.txt", "old.demps" }, Directory.GetFiles(Path.Combine(host.Folder, "valrara", "save")).Select(Path.GetFileName).OrderBy(f => f));
            }
        }

        [Fact]
        public void Job10_ChatSendsToAllAndHostGives()
        {
            using (var game = new JobsGame(null, "Alice", "Bob"))
            {
                GameHostProcess host = game[0], client = game[1];
                Chat(client, "hello there");
                // The sender sees its own line marked (You), and the host sees the same line
                // without that mark.
                Assert.Contains("(You) [Bob]: hello there", client.GuiWith("[Bob]: hello there"));
                string gui = host.GuiWith("[Bob]: hello there");
                Assert.DoesNotContain("(You) [Bob]", gui);
                Assert.Contains("== //Chat as Alice ==", gui);
                // The /give commands are sent only after StartGame.
                game.StartGame();
                // "/give 5 2" gives two of item 5, which both the client's notice and the host's
                // inventory show as Rope.
                Chat(host, "/give 5 2");
                Assert.Contains("Host gives 2 Rope to his equipment.", client.GuiWith("Host gives 2 "));
                Assert.Contains("Rope x2", host.Run("inventory"));
                Chat(host, "/give");
                Assert.Contains("This command needs one more argument.", host.GuiWith("needs one more argument"));
                // 99 is an id with no item.
                Chat(host, "/give 99");
                Assert.Contains("Item not exist.", host.GuiWith("Item not exist."));
                // A non-numeric id also counts as a missing item. The message count rises to 2,
                // and the command text itself is not shown in chat.
                Chat(host, "/give abc");
                gui = host.Run("wait 0.3", "gui");
                Assert.Equal(2, JobsGame.Count(gui, "Item not exist."));
                Assert.DoesNotContain("/give abc", gui);
                // A valid id with a non-numeric count gets its own message.
                Chat(host, "/give 5 x");
                Assert.Contains("Item count is not a number.", host.GuiWith("not a number"));
            }
        }

        [Fact]
        public void Job22_SettingsSavedOnQuitAndLogOptionsRead()
        {
            string master = NewMaster();
            string folder = Path.Combine(Path.GetTempPath(), "valrara-test-" + Guid.NewGuid().ToString("N"));
            string logs = Path.Combine(folder, "valrara", "_logs");
            // A stale log file is made before the first run; with the default settings it is gone
            // after that process closes.
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "old1.txt"), "");
            using (var first = new GameHostProcess(master, folder))
            {
                first.ToMainMenu("Zed");
                first.Run("wait 0.1");
            }
            Assert.False(File.Exists(Path.Combine(logs, "old1.txt")));
            string cfgPath = Path.Combine(folder, "valrara", "cfg.json");
            string cfg = File.ReadAllText(cfgPath);
            Assert.Contains("\"m_nickName\":\"Zed\"", cfg);
            // With the default settings, no log-Log-* file exists anywhere under _logs.
            Assert.Empty(Directory.GetFiles(logs, "log-Log-*", SearchOption.AllDirectories));
            // The saved cfg is edited by plain string replacement to turn off log clearing and
            // turn on the extra logs. This only works if the written JSON has no spaces around its
            // colons.
            File.WriteAllText(cfgPath, cfg.Replace("\"m_clearLogs\":true", "\"m_clearLogs\":false").Replace("\"m_logPlus\":false", "\"m_logPlus\":true"));
            File.WriteAllText(Path.Combine(logs, "old2.txt"), "");
            using (var second = new GameHostProcess(master, folder))
            {
                Assert.True(second.WaitFor("ValraraMaestroInitialize. Done!"));
                // The second run shows the nickname saved on the first run's quit.
                Assert.Contains("<Nickname: Zed>", second.GuiWith("<Nickname"));
            }
            // With clearing off, the old file survives and the extra logs are written under
            // plus/Log.
            Assert.True(File.Exists(Path.Combine(logs, "old2.txt")));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(logs, "plus", "Log"), "log-Log-*.txt"));
        }

        [Fact]
        public void Job23_ClientShowsPing()
        {
            int port = GameHostProcess.FreePort();
            string master = NewMaster();
            using (var host = new GameHostProcess(master))
            using (var client = new GameHostProcess(master))
            {
                Host(host, "Alice", port);
                // The host shows no ping line; only the connected client does.
                Assert.DoesNotContain("Ping: ", host.Run("gui"));
                Join(client, "Bob", port);
                Assert.Matches("Ping: \\d+ ms", client.GuiWith("Ping: "));
            }
        }
    }
}
