using Valrara.Multiplayer.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Valrara.Multiplayer.UI.Fragment
{
    public static class _uiLobbyMenu
    {
        public static List<string> m_saves = new List<string>();
        public static bool m_hostSellectingSave = false;
        public static bool m_isChangingColor { get; private set; }
        static Vector2 m_lobbyPlayerListScroll = Vector2.zero;
        static Vector2 m_hostSellectingSaveScroll = Vector2.zero;
        internal static float m_colorR = Color.white.r;
        internal static float m_colorG = Color.white.g;
        internal static float m_colorB = Color.white.b;

        public static bool m_testConnection { get; internal set; }

        static string testStatus = "Testing network connection capabilities.";
        static string testMessage = "Test in progress";
        static string shouldEnableNatMessage = "";
        static bool doneTesting = false;
        static bool probingPublicIP = false;
        static int serverPort = 9999;
        static ConnectionTesterStatus connectionTestResult = ConnectionTesterStatus.Undetermined;
        static bool useNat = false;
        static float timer = 0;

        /// <summary>
        /// Draws one of four views each GUI pass: colour picker, connection test, host save picker,
        /// or the main lobby; each earlier view returns early so only one shows at a time.
        /// </summary>
        public static void DoGUI(int _value)
        {
            if (m_isChangingColor)
            {
                GUILayout.Label("R: " + string.Format("{0:0.00}", m_colorR));
                m_colorR = GUILayout.HorizontalSlider(m_colorR, 0f, 1f);
                GUILayout.Label("G: " + string.Format("{0:0.00}", m_colorG));
                m_colorG = GUILayout.HorizontalSlider(m_colorG, 0f, 1f);
                GUILayout.Label("B: " + string.Format("{0:0.00}", m_colorB));
                m_colorB = GUILayout.HorizontalSlider(m_colorB, 0f, 1f);
                GUILayout.Space(10);
                // The preview box is tinted with the chosen colour; GUI.color and the box skin are
                // restored right after because they are shared by every later GUI call.
                GUI.color = new Color(m_colorR, m_colorG, m_colorB);
                GUI.skin.box.fontSize = 30;
                GUI.skin.box.fontStyle = FontStyle.Bold;
                GUILayout.Box("Your color", GUILayout.Height(80));
                // A font size of 0 makes the skin use the font's default size again.
                GUI.skin.box.fontSize = 0;
                GUI.skin.box.fontStyle = FontStyle.Normal;
                GUI.color = Color.white;

                GUILayout.FlexibleSpace();
                GUILayout.Box(string.Empty, GUILayout.Height(10));
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Accept", GUILayout.Height(30)))
                {
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                    m_isChangingColor = false;
                    // The colour is sent to all peers, including this one, and stored locally only
                    // on Accept; Cancel keeps the sliders' values but sends nothing.
                    ValraraMaestro.m_maestro.m_networkView.RPC("RpcUpdateMyColor", RPCMode.All, Network.player, m_colorR, m_colorG, m_colorB);
                    ValraraConfiguration.m_used.m_myColor = new Color(m_colorR, m_colorG, m_colorB);
                }

                if (GUILayout.Button("Cancel", GUILayout.Height(30)))
                {
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                    m_isChangingColor = false;
                }
                GUILayout.EndHorizontal();
                return;
            }

            if (m_testConnection)
            {
                if (!doneTesting)
                {
                    TestConnection();
                }
                else
                {
                    // Runs every pass after the test finishes, so the message always matches the
                    // latest useNat value.
                    shouldEnableNatMessage = useNat ? "When starting a server the NAT feature should be enabled!" : "NAT not needed.";
                    testStatus = "Done testing!";
                }

                GUILayout.Label("Current Status: \n" + testStatus);
                GUILayout.Label("Test result : \n" + testMessage);
                GUILayout.Label("NAT Status: \n" + shouldEnableNatMessage);

                GUILayout.FlexibleSpace();

                // The test runs only once; the Back button resets it.
                if (GUILayout.Button("Back", GUILayout.Height(30)))
                {
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                    m_testConnection = false;
                    Restart();
                }

                return;
            }


            // The save picker is shown only to the server; clients never see it even if the flag
            // is set.
            if (Network.isServer && m_hostSellectingSave)
            {
                GUILayout.Box("(You can not load a singleplayer game save!)");
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Back", GUILayout.Height(30)))
                {
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                    m_hostSellectingSave = false;
                }
                if (GUILayout.Button("New", GUILayout.Height(30), GUILayout.Width(200)))
                {
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                    m_hostSellectingSave = false;
                    // When no save is selected there is no map to reset, so the RPC is skipped;
                    // the picker still closes.
                    if (string.IsNullOrEmpty(ValraraBasePlayerManagment.m_receivedMapName))
                    {
                        GUILayout.EndHorizontal();
                        return;
                    }
                    ValraraSaveMaestro._valraraSaveMaestro.m_networkView.RPC("RpcDoNewMap", RPCMode.All);
                }
                GUILayout.EndHorizontal();

                m_hostSellectingSaveScroll = GUILayout.BeginScrollView(m_hostSellectingSaveScroll);
                for (int i = 0; i < m_saves.Count; i++)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(m_saves[i], GUILayout.Height(30));
                    if (GUILayout.Button("Select" + (ValraraBasePlayerManagment.m_receivedMapName == m_saves[i] ? " (Loaded)" : string.Empty), GUILayout.Height(30), GUILayout.Width(100)))
                    {
                        SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                        // Selecting the save already loaded does nothing; the row and the scroll
                        // view are closed before the return skips the rest of this frame's layout.
                        if (ValraraBasePlayerManagment.m_receivedMapName == m_saves[i])
                        {
                            GUILayout.EndHorizontal();
                            GUILayout.EndScrollView();
                            return;
                        }
                        // The list may be stale, so the file is checked on disk before its name is
                        // broadcast.
                        if (new FileInfo("valrara/save/" + m_saves[i]).Exists)
                        {
                            ValraraMaestro.m_maestro.m_networkView.RPC("RpcSendMapName", RPCMode.All, m_saves[i]);
                            m_hostSellectingSave = false;
                        }
                        else
                        {
                            DebugPlus.LogError("Save valrara/save" + m_saves[i]);
                        }
                    }
                    if (GUILayout.Button("Delete", GUILayout.Height(30), GUILayout.Width(100)))
                    {
                        SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                        // Deleting the loaded save first tells everyone to switch to a new map, so
                        // no peer keeps a name whose file is gone.
                        if (ValraraBasePlayerManagment.m_receivedMapName == m_saves[i])
                            ValraraSaveMaestro._valraraSaveMaestro.m_networkView.RPC("RpcDoNewMap", RPCMode.All);
                        File.Delete("valrara/save/" + m_saves[i]);
                        // The list is rebuilt while the loop still runs, so m_saves.Count is read
                        // again on each pass and the shorter list is used.
                        _makeSavesList();
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndScrollView();
                return;
            }

            GUILayout.BeginHorizontal();
            if (Network.isServer)
            {
                // The host's narrower boxes, 300 and 148 wide, leave room on the same row for the
                // host-only buttons.
                GUILayout.Box("You are host, using port " + ValraraInitializedPlayer.u_hostText + ".", GUILayout.Height(30), GUILayout.Width(300));
                GUILayout.Space(5);
            }
            // Colour, save, disconnect and connection test become plain boxes once starting
            // begins, which locks those actions for the rest of the start.
            if (!ValraraBasePlayerManagment.m_startingTheGame)
            {
                if (GUILayout.Button("Change color", GUILayout.Height(30), GUILayout.ExpandWidth(true)))
                    m_isChangingColor = true;
            }
            else
            {
                GUILayout.Box("Change color", GUILayout.Height(30), GUILayout.ExpandWidth(true));
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (string.IsNullOrEmpty(ValraraBasePlayerManagment.m_receivedMapName))
            {
                // Are we the server? If so reduce the width of the "save not selected" block so we have room for the "Select save" button.
                if (Network.isServer)
                {
                    GUILayout.Box("Save to load is not selected.", GUILayout.Height(30), GUILayout.Width(300));
                }
                else
                {
                    GUILayout.Box("Save to load is not selected.", GUILayout.Height(30));
                }
            }
            else
            {
                // Are we the server? If so do the same as above and reduce the width of the block, so we have room for the "Select save" button.
                if (Network.isServer)
                {
                    GUILayout.Box("Save: " + ValraraBasePlayerManagment.m_receivedMapName, GUILayout.Height(30), GUILayout.Width(300));
                }
                else
                {
                    GUILayout.Box("Save: " + ValraraBasePlayerManagment.m_receivedMapName, GUILayout.Height(30));
                }
            }
            if (Network.isServer)
            {
                if (!ValraraBasePlayerManagment.m_startingTheGame)
                {
                    if (GUILayout.Button("Select save", GUILayout.Height(30), GUILayout.ExpandWidth(true)))
                    {
                        m_hostSellectingSave = true;
                        _makeSavesList();
                    }
                }
                else
                {
                    GUILayout.Box("Select save", GUILayout.Height(30), GUILayout.ExpandWidth(true));
                }
            }
            GUILayout.EndHorizontal();

            bool isHost = Network.isServer;
            GUILayout.BeginHorizontal();
            if (isHost)
            {
                if (!ValraraBasePlayerManagment.m_startingTheGame)
                {
                    if (GUILayout.Button("Disconnect", GUILayout.Height(30), GUILayout.Width(148)))
                    {
                        SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                        ValraraMaestro.CloseConnection();
                    }
                }
                else
                {
                    GUILayout.Box("Disconnect", GUILayout.Height(30), GUILayout.Width(148));
                }
            }
            else
            {
                if (!ValraraBasePlayerManagment.m_startingTheGame)
                {
                    if (GUILayout.Button("Disconnect", GUILayout.Height(30)))
                    {
                        SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                        ValraraMaestro.CloseConnection();
                    }
                }
                else
                {
                    GUILayout.Box("Disconnect", GUILayout.Height(30));
                }
            }

            if (isHost)
            {
                // Start is also locked after the game has started, not only while it is starting.
                if (ValraraBasePlayerManagment.m_gameStarted || ValraraBasePlayerManagment.m_startingTheGame)
                {
                    GUILayout.Box("Start game", GUILayout.Height(30), GUILayout.Width(148));
                }
                else if (GUILayout.Button("Start game", GUILayout.Height(30), GUILayout.Width(148)))
                {
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                    _startButton();
                }

                if (!ValraraBasePlayerManagment.m_startingTheGame)
                {
                    if (GUILayout.Button("Test server connection.", GUILayout.Height(30)))
                    {
                        m_testConnection = true;
                    }
                }
                else
                {
                    GUILayout.Box("Test server connection.", GUILayout.Height(30));
                }
            }

            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUILayout.Box("Players in lobby: ");
            GUILayout.Space(5);
            m_lobbyPlayerListScroll = GUILayout.BeginScrollView(m_lobbyPlayerListScroll);
            for (int i = 0; i < ValraraBasePlayerManagment.m_players.Count; i++)
            {
                RealPlayer player = ValraraBasePlayerManagment.m_players[i];
                // Shows transfer progress only while a map is being sent to that player, for
                // example "[ 3 of 10 ]".
                string progress = player.m_mapIsSending ? "[ " + player.m_mapProgress + " of " + player.m_mapMaxProgress + " ]" : string.Empty;
                string host = player.m_isHost ? " [Host] " : " ";
                string isMe = Network.player.guid == player.ID ? "[You] " : " ";
                // The local player gets no ping because there is no connection to itself to
                // measure.
                string ping = isMe == "[You] " ? string.Empty : Network.GetAveragePing(player.m_networkPlayer) + " ms";
                GUI.color = player.m_color;
                GUILayout.Box(progress + " " + player.m_nickName + " " + host + isMe + ping);
                GUI.color = Color.white;
            }

            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Lists only .demps files in valrara/save/ and strips that directory prefix, so
        /// "valrara/save/a.demps" is stored as "a.demps".
        /// </summary>
        static void _makeSavesList()
        {
            m_saves.Clear();
            Directory.CreateDirectory("valrara/save/");
            var files = Directory.GetFiles("valrara/save/");
            for (int i = 0; i < files.Length; i++)
            {
                if (!files[i].EndsWith(".demps")) continue;
                m_saves.Add(files[i].Remove(0, ("valrara/save/").Length));
            }
        }

        static void _startButton()
        {
            if (ValraraBasePlayerManagment.m_startingTheGame)
                return;

            // Set before any RPC so a second click in the same or a later frame hits the guard
            // above and cannot start the game twice.
            ValraraBasePlayerManagment.m_startingTheGame = true;
            ValraraMaestro.m_maestro.m_networkView.RPC("RpcStartingGame", RPCMode.All, true);
            // Capping maxConnections at the current count shuts the lobby to newcomers once start
            // begins, so no player can join after the save is chosen for the current set of
            // connections.
            Network.maxConnections = Network.connections.Length;

            if (!string.IsNullOrEmpty(ValraraBasePlayerManagment.m_receivedMapName))
            {
                ValraraGameSave save = ValraraSaveMaestro._valraraSaveMaestro.LoadValraraGameSaveData(ValraraBasePlayerManagment.m_receivedMapName);
                // A null save means loading failed, and the starting flag is rolled back through
                // CancelStartingTheGame so the lobby buttons become usable again.
                if (save == null)
                {
                    ValraraChatWindow.SendHostMessage(ValraraChatWindow.HostMessageType.SYSTEM, true, "Failed to load save: Corrupted file.");
                    ValraraBasePlayerManagment.CancelStartingTheGame();
                    return;
                }
                ValraraInitializedPlayer.r_targetSaveToLoad = save;
                // With no clients connected there is nobody to send map data to, so the game
                // starts directly; otherwise the coroutine sends the save to every player first.
                if (Network.connections.Length > 0)
                {
                    DebugPlus.Log("Players: " + Network.connections.Length + ", scending map data.");
                    ValraraSaveMaestro._valraraSaveMaestro.StartCoroutine(ValraraSaveMaestro._valraraSaveMaestro.SendMapDataToAllPlayers(save));
                }
                else
                {
                    DebugPlus.Log("Players: " + Network.connections.Length + ", starting game.");
                    ValraraMaestro.m_maestro.m_networkView.RPC("RpcStartGame", RPCMode.All);
                }
            }
            else
            {
                ValraraMaestro.m_maestro.m_networkView.RPC("RpcStartGame", RPCMode.All);
            }
        }

        /// <summary>
        /// Resets every field of the connection test so the next run starts fresh; the port is
        /// taken from the host setting instead of the 9999 initial value.
        /// </summary>
        static void Restart()
        {
            testStatus = "Testing network connection capabilities.";
            testMessage = "Test in progress";
            shouldEnableNatMessage = "";
            doneTesting = false;
            probingPublicIP = false;
            serverPort = ValraraInitializedPlayer.u_hostText;
            connectionTestResult = ConnectionTesterStatus.Undetermined;
            useNat = false;
            timer = 0;
        }

        static void TestConnection()
        {
            // Start/Poll the connection test, report the results in a label and react to the results accordingly
            connectionTestResult = Network.TestConnection();
            switch (connectionTestResult)
            {
                case ConnectionTesterStatus.Error:
                    testMessage = "Problem determining NAT capabilities";
                    doneTesting = true;
                    break;

                // Undetermined leaves doneTesting false so the next GUI pass polls again.
                case ConnectionTesterStatus.Undetermined:
                    testMessage = "Undetermined NAT capabilities";
                    doneTesting = false;
                    break;

                case ConnectionTesterStatus.PublicIPIsConnectable:
                    testMessage = "Directly connectable public IP address.";
                    useNat = false;
                    doneTesting = true;
                    break;

                // This case is a bit special as we now need to check if we can
                // circumvent the blocking by using NAT punchthrough
                case ConnectionTesterStatus.PublicIPPortBlocked:
                    testMessage = "Non-connectable public IP address (port " + serverPort + " blocked), running a server is impossible.";
                    useNat = false;
                    // If no NAT punchthrough test has been performed on this public IP, force a test
                    if (!probingPublicIP)
                    {
                        // TestConnectionNAT is issued only once per probe; later frames keep
                        // polling TestConnection until the ten second window set below runs out.
                        connectionTestResult = Network.TestConnectionNAT();
                        probingPublicIP = true;
                        testStatus = "Testing if blocked public IP can be circumvented";
                        timer = Time.time + 10;
                    }
                    // NAT punchthrough test was performed but we still get blocked
                    else if (Time.time > timer)
                    {
                        probingPublicIP = false; 		// reset
                        useNat = true;
                        doneTesting = true;
                    }
                    break;

                // This case does not set doneTesting, so polling continues on every GUI pass until
                // the result changes.
                case ConnectionTesterStatus.PublicIPNoServerStarted:
                    testMessage = "Public IP address but server not initialized, it must be started to check server accessibility. Restart connection test when ready.";
                    break;

                case ConnectionTesterStatus.LimitedNATPunchthroughPortRestricted:
                    testMessage = "Limited NAT punchthrough capabilities. Cannot connect to all types of NAT servers. Running a server is ill advised as not everyone can connect.";
                    useNat = true;
                    doneTesting = true;
                    break;

                case ConnectionTesterStatus.LimitedNATPunchthroughSymmetric:
                    testMessage = "Limited NAT punchthrough capabilities. Cannot connect to all types of NAT servers. Running a server is ill advised as not everyone can connect.";
                    useNat = true;
                    doneTesting = true;
                    break;

                case ConnectionTesterStatus.NATpunchthroughAddressRestrictedCone:
                case ConnectionTesterStatus.NATpunchthroughFullCone:
                    testMessage = "NAT punchthrough capable. Can connect to all servers and receive connections from all clients. Enabling NAT punchthrough functionality.";
                    useNat = true;
                    doneTesting = true;
                    break;

                // Unlisted statuses also leave doneTesting false and keep polling.
                default:
                    testMessage = "Error in test routine, got " + connectionTestResult;
                    break;
            }
        }
    }
}
