/*
 * Draws a multiplayer server browser with Unity's immediate-mode GUI and connects to a host the
 * player picks. DoGUI runs on every GUI pass. It draws a header row with a name filter and sort
 * buttons, one row per entry in ValraraMaestro.m_hostData, Refresh and Back buttons, and then any
 * modal overlays. All state lives in static fields that persist between passes. Clicking a row's
 * connect button stores the host in m_targetConnectionData, which the warning, password and
 * failure overlays then read and clear. DoHostConnect makes the actual Network.Connect call and
 * either raises the failure notice or sets the connecting flag.
 */
using System.Linq;
using UnityEngine;
using Valrara;
using Valrara.Multiplayer;
using Valrara.Multiplayer.UI;

namespace Valrara.Multiplayer.UI.Fragment
{
    public static class _uiMainBrowser
    {
        /// <summary>
        /// Cleared by the Back button; nothing in this class sets it to true.
        /// </summary>
        public static bool m_doBrowser = false;
        /// <summary>
        /// Set by the first Clear call and never reset, so Clear starts the automatic refresh only
        /// once for the life of the process.
        /// </summary>
        static bool m_refreshStarted = false;

        /// <summary>
        /// The first call starts the RefreshHostData coroutine on ValraraMaestro.m_maestro and
        /// returns true without touching the scroll. Every later call only scrolls the list back to
        /// the top and returns false.
        /// </summary>
        public static bool Clear()
        {
            if (!m_refreshStarted)
            {
                m_refreshStarted = true;
                ValraraMaestro.m_maestro.StartCoroutine(ValraraMaestro.m_maestro.RefreshHostData());
                return true;
            }

            m_scrollPosition = Vector2.zero;
            return false;
        }
        /// <summary>
        /// Closes the password prompt and the unpingable warning and forgets the target host.
        /// Setting the failure message to empty hides the failure notice, just as the OK button's
        /// null does, because the check uses IsNullOrEmpty.
        /// </summary>
        public static void ToDefault()
        {
            m_enterPasswordText = string.Empty;
            m_enterPasswordWindow = false;

            m_connectToUnPingable = false;
            m_targetConnectionData = null;
            m_failedConnectionMessage = string.Empty;
        }

        /// <summary>
        /// Scroll offset of the server list. It is passed back into BeginScrollView on every pass,
        /// so the position is kept between passes.
        /// </summary>
        private static Vector2 m_scrollPosition = Vector2.zero;
        /// <summary>
        /// When true, rows whose ping failed are skipped. Rows still being pinged stay visible.
        /// </summary>
        public static bool m_hideUnpingableServers = false;

        /// <summary>
        /// Any non-empty value shows the failure overlay. DoHostConnect writes it when a connect
        /// call returns an error.
        /// </summary>
        public static string m_failedConnectionMessage = null;

        /// <summary>
        /// True shows the warning overlay for a host that could not be pinged. The Connect* button
        /// sets it, and Continue or Cancel clears it.
        /// </summary>
        public static bool m_connectToUnPingable = false;
        /// <summary>
        /// Host chosen from the list. The overlays and DoHostConnect read it, and both Cancel
        /// buttons set it to null.
        /// </summary>
        public static HostData m_targetConnectionData = null;

        /// <summary>
        /// True draws the password prompt. Connect or Cancel inside the prompt sets it back to
        /// false.
        /// </summary>
        public static bool m_enterPasswordWindow = false;
        public static string m_enterPasswordText = string.Empty;

        /// <summary>
        /// Substring filter on the game name. String.Contains is ordinal and case-sensitive, so
        /// "abc" does not match "ABC".
        /// </summary>
        public static string m_gameNameFilter = string.Empty;
        /// <summary>
        /// Builds the whole browser in one pass; the int parameter is not read. The overlays are
        /// drawn after the list so they paint over it, in the order warning, failure, password,
        /// which puts a later overlay on top of an earlier one.
        /// </summary>
        public static void DoGUI(int _value)
        {
            // Column widths are shared by the header buttons and every row, so the headers line up
            // with the cells below them.
            int columnWidthName = 450;
            int columnWidthSlots = 150;
            int columnWidthNAT = 50;
            int columnWidthPassword = 100;
            int columnWidthPing = 60;
            int columnWidthHost = 150;
            int columnWidthVersion = 100;
            GUILayout.BeginHorizontal();

            //Filter ------------------------------------------------------------------------------
            int columnHeight = 30;
            // The empty 45-wide box sits above the 40-wide index column. The filter field and the
            // Name button each take 450/2-4 = 221 pixels, so together they roughly span the name
            // column.
            GUILayout.Box(string.Empty,GUILayout.Height(columnHeight),GUILayout.Width(45f));
            m_gameNameFilter = GUILayout.TextField(m_gameNameFilter, GUILayout.Height(columnHeight), GUILayout.Width(columnWidthName / 2 - 4));

            //Sort by Name ------------------------------------------------------------------------------
            if (GUILayout.Button("Name", GUILayout.Height(columnHeight), GUILayout.Width(columnWidthName / 2 - 4)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                // List.Sort reorders m_hostData in place, so the order holds until another sort or
                // a refresh replaces the list. String CompareTo gives culture-aware ascending
                // order by game name.
                ValraraMaestro.m_hostData.Sort((ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) =>
                {
                    return (i1.m_data.gameName.CompareTo(i2.m_data.gameName));
                });
            }

            //Sort by Slots ------------------------------------------------------------------------------
            if (GUILayout.Button("Players", GUILayout.Height(columnHeight), GUILayout.Width(columnWidthSlots)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                ValraraMaestro.m_hostData.Sort((ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) =>
                {
                    // The arguments are swapped (i2 before i1), so the sort is descending: a host
                    // with 8 players comes before one with 3.
                    return (i2.m_data.connectedPlayers.CompareTo(i1.m_data.connectedPlayers));
                });
            }

            //Sort by NAT ------------------------------------------------------------------------------
            if (GUILayout.Button("NAT", GUILayout.Height(columnHeight), GUILayout.Width(columnWidthNAT)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                ValraraMaestro.m_hostData.Sort((ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) =>
                {
                    // bool.CompareTo orders false before true, so hosts without NAT come first.
                    return (i1.m_data.useNat.CompareTo(i2.m_data.useNat));
                });
            }

            //Sort by Password ------------------------------------------------------------------------------
            if (GUILayout.Button("Password", GUILayout.Height(columnHeight), GUILayout.Width(columnWidthPassword)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                ValraraMaestro.m_hostData.Sort((ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) =>
                {
                    // The same false-before-true order puts hosts without a password first.
                    return (i1.m_data.passwordProtected.CompareTo(i2.m_data.passwordProtected));
                });
            }

            if (GUILayout.Button("Ping", GUILayout.Height(columnHeight), GUILayout.Width(columnWidthPing)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                ValraraMaestro.m_hostData.Sort((ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) =>
                {
                    // The swapped arguments order hosts by ping time from highest to lowest, so
                    // 250 ms comes before 40 ms.
                    return (i2.time.CompareTo(i1.time));
                });
            }

            if (GUILayout.Button("Host name", GUILayout.Height(columnHeight), GUILayout.Width(columnWidthHost)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                ValraraMaestro.m_hostData.Sort((ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) =>
                {
                    // Ascending order by host name, using the culture-aware string comparison.
                    return (i1.hostName.CompareTo(i2.hostName));
                });
            }
            if (GUILayout.Button("Version", GUILayout.Height(columnHeight), GUILayout.Width(columnWidthVersion)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                ValraraMaestro.m_hostData.Sort((ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) =>
                {
                    // The swapped arguments give descending order by gameVersion.
                    return (i2.gameVersion.CompareTo(i1.gameVersion));
                });
            }

            m_hideUnpingableServers = GUILayout.Toggle(m_hideUnpingableServers, "Hide unpingable (*)");

            GUILayout.EndHorizontal();


            // Only the rows are inside the scroll view, so the header row stays fixed above them.
            m_scrollPosition = GUILayout.BeginScrollView(m_scrollPosition);

            // For a null or empty list, FlexibleSpace before and after the status box centres it
            // vertically. The text depends on whether a refresh is still running.
            if (ValraraMaestro.m_hostData == null || ValraraMaestro.m_hostData.Count == 0)
            {
                GUILayout.FlexibleSpace();
                if (ValraraMaestro.m_isRefreshingHostData)
                {
                    GUILayout.Box("Refreshing servers list...", GUILayout.Height(36));
                }
                else
                {
                    GUILayout.Box("Sorry, but there is no servers online.", GUILayout.Height(36));
                }
                
                GUILayout.FlexibleSpace();
            }
            else
            {
                int columnHei = 25;
                // The loop runs over the full list, so filtered or hidden rows leave gaps in the
                // "#" numbering. If the filter matches only entries 0 and 3, the rows show #0 and
                // #3.
                for (int i = 0; i < ValraraMaestro.m_hostData.Count; i++)
                {
                    // An empty filter shows every host. Otherwise the game name must contain the
                    // filter text.
                    if (string.IsNullOrEmpty(m_gameNameFilter) || ValraraMaestro.m_hostData[i].m_data.gameName.Contains(m_gameNameFilter))
                    {
                        if (m_hideUnpingableServers && ValraraMaestro.m_hostData[i].failedtoPing)
                        {
                            continue;
                        }

                        ValraraMaestro.HostPingData indexData = ValraraMaestro.m_hostData[i];
                        HostData _data = indexData.m_data;

                        GUILayout.BeginHorizontal();
                        GUILayout.Box("#" + i, GUILayout.Height(columnHei), GUILayout.Width(40f));
                        GUILayout.Box(_data.gameName, GUILayout.Height(columnHei), GUILayout.Width(columnWidthName));
                        GUILayout.Box(_data.connectedPlayers + "/" + _data.playerLimit, GUILayout.Height(columnHei), GUILayout.Width(columnWidthSlots));
                        GUILayout.Box(_data.useNat ? "Yes" : "No", GUILayout.Height(columnHei), GUILayout.Width(columnWidthNAT));
                        GUILayout.Box(_data.passwordProtected ? "Yes" : "No", GUILayout.Height(columnHei), GUILayout.Width(columnWidthPassword));
                        // The ping cell shows the measured time only after a successful ping and
                        // an ellipsis otherwise.
                        GUILayout.Box(indexData.isPinged ? (indexData.time + " ms") : "...", GUILayout.Height(columnHei), GUILayout.Width(columnWidthPing));
                        GUILayout.Box(indexData.hostName, GUILayout.Height(columnHei), GUILayout.Width(columnWidthHost));
                        GUILayout.Box(indexData.gameVersion, GUILayout.Height(columnHei), GUILayout.Width(columnWidthVersion));

                        // The action cell has three states. A pinged host gets Connect. A host
                        // whose ping failed gets Connect*, which goes through the warning overlay.
                        // A host still being pinged gets a Pinging... box that cannot be clicked.
                        if (indexData.isPinged)
                        {
                            if (GUILayout.Button("Connect", GUILayout.Height(columnHei)))
                            {
                                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                                m_targetConnectionData = _data;
                                // An unprotected host is connected at once. A protected host opens
                                // the password prompt with an empty field, and DoHostConnect runs
                                // from that prompt.
                                if (_data.passwordProtected == false)
                                {
                                    DoHostConnect(m_targetConnectionData);
                                }
                                else
                                {
                                    m_enterPasswordWindow = true;
                                    m_enterPasswordText = string.Empty;
                                }
                            }
                        }
                        else if (indexData.failedtoPing)
                        {
                            if (GUILayout.Button("Connect*", GUILayout.Height(columnHei)))
                            {
                                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                                m_targetConnectionData = _data;
                                // Only raises the warning; the connection waits for the warning's
                                // Continue button.
                                m_connectToUnPingable = true;
                            }
                        }
                        else
                        {
                            GUILayout.Box("Pinging...", GUILayout.Height(columnHei));
                        }

                        GUILayout.EndHorizontal();

                    }
                }
            }
            GUILayout.EndScrollView();
            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal();
            GUILayout.Box(string.Empty, GUILayout.Height(10f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // While a refresh runs, the Refresh button is replaced by a plain box, so a second
            // refresh cannot be started from here.
            if (ValraraMaestro.m_isRefreshingHostData)
            {
                // Changes the shared skin's box alignment, and the change persists for every later
                // box drawn with this skin.
                GUI.skin.box.alignment = TextAnchor.MiddleCenter;
                GUILayout.Box("Refreshing.",GUILayout.Width(100f), GUILayout.Height(30f));
            }
            else if (GUILayout.Button("Refresh", GUILayout.Width(100f), GUILayout.Height(30f)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                ValraraMaestro.m_maestro.StartCoroutine(ValraraMaestro.m_maestro.RefreshHostData());
            }

            GUILayout.FlexibleSpace();

            if (GUILayout.Button("Back", GUILayout.Width(100f), GUILayout.Height(30f)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                // Only clears the flag; no other browser state is reset here.
                m_doBrowser = false;
            }
            GUILayout.EndHorizontal();

            // Warning overlay: a 1260x700 backdrop and a 400x200 dialog, both centred with integer
            // maths. On a 1920x1080 screen the dialog's corner lands at (960-200, 540-100) = (760,
            // 440).
            if (m_connectToUnPingable)
            {
                int width1 = 1260;
                int height1 = 700;
                int columnHei = 30;
                GUI.Box(new Rect(Screen.width / 2 - width1 / 2, Screen.height / 2 - height1 / 2, width1, height1), string.Empty);
                int width = 400;
                int height = 200;
                Rect dial = new Rect(Screen.width / 2 - width / 2, Screen.height / 2 - height / 2, width, height);
                GUI.Box(dial, string.Empty);
                GUILayout.BeginArea(dial);
                GUI.skin.label.fontStyle = FontStyle.Bold;
                // A box height of 200-30-5 = 165 leaves room for the 30-high button row below it.
                GUILayout.Box("You are trying to connect to server who is probably unconnectable\n or have problems with it. (because we could not ping this person)\nIt's means that you probably will got 'failed to connect' message.", GUILayout.Height(height - columnHei - 5));
                GUI.skin.label.fontStyle = FontStyle.Normal;

                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Continue", GUILayout.Height(columnHei), GUILayout.Width(100f)))
                {
                    m_connectToUnPingable = false;
                    // Continue repeats the row's Connect logic: it first clears the warning flag,
                    // then connects directly or opens the password prompt.
                    if (m_targetConnectionData.passwordProtected == false)
                    {
                        DoHostConnect(m_targetConnectionData);
                    }
                    else
                    {
                        m_enterPasswordWindow = true;
                        m_enterPasswordText = string.Empty;
                    }
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                }

                GUILayout.FlexibleSpace();

                if (GUILayout.Button("Cancel", GUILayout.Height(columnHei), GUILayout.Width(100f)))
                {
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                    m_connectToUnPingable = false;
                    // Cancel drops the chosen host so no later dialog acts on it.
                    m_targetConnectionData = null;
                }

                GUILayout.EndHorizontal();
                GUILayout.EndArea();
            }

            //Failed connect notice
            if(string.IsNullOrEmpty(m_failedConnectionMessage) == false)
            {
                // The failure overlay stays up while a message is set and includes the target
                // host's game name in its text.
                int width1 = 1260;
                int height1 = 700;
                int columnHei = 30;
                GUI.Box(new Rect(Screen.width / 2 - width1 / 2, Screen.height / 2 - height1 / 2, width1, height1), string.Empty);
                int width = 400;
                int height = 200;
                Rect dial = new Rect(Screen.width / 2 - width / 2, Screen.height / 2 - height / 2, width, height);
                GUI.Box(dial, string.Empty);
                GUILayout.BeginArea(dial);

                GUILayout.Box("Failed to connect < " + m_targetConnectionData.gameName  + " > : \n\n" + m_failedConnectionMessage, GUILayout.Height(height - columnHei - 5));

                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("OK"))
                {
                    // Null hides the notice on the next pass. The target host is kept.
                    m_failedConnectionMessage = null;
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                }
                GUILayout.EndHorizontal();
                GUILayout.EndArea();
            }

            //Password
            if(m_enterPasswordWindow)
            {
                //A darker background behind the box
                int width1 = 1260;
                int height1 = 700;
                GUI.Box(new Rect(Screen.width / 2 - width1 / 2, Screen.height / 2 - height1 / 2, width1, height1), string.Empty);

                //Our dialog box
                int width = 250;
                int height = 150;
                // The password dialog is smaller (250x150) but is centred the same way as the
                // other overlays.
                Rect dial = new Rect(Screen.width / 2 - width / 2,Screen.height / 2 - height / 2,width,height);
                GUI.Box(dial, string.Empty);
                GUILayout.BeginArea(dial);
                GUILayout.Label("Enter password:");
                // PasswordField masks the input with '*'. The typed text stays in
                // m_enterPasswordText, which DoHostConnect reads.
                m_enterPasswordText = GUILayout.PasswordField(m_enterPasswordText,'*');

                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Connect", GUILayout.Height(30f)))
                {
                    // The prompt closes before connecting. The text is not cleared here because
                    // DoHostConnect reads it.
                    m_enterPasswordWindow = false;
                    DoHostConnect(m_targetConnectionData);
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                }

                GUILayout.FlexibleSpace();

                if (GUILayout.Button("Cancel", GUILayout.Height(30f)))
                {
                    // Cancel clears the typed password and the chosen host along with the prompt
                    // flag.
                    m_enterPasswordWindow = false;
                    m_enterPasswordText = string.Empty;
                    m_targetConnectionData = null;
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);
                }
                GUILayout.EndHorizontal();

                GUILayout.EndArea();
            }

        }

        /// <summary>
        /// Connects with Unity's legacy Network.Connect, passing m_enterPasswordText for protected
        /// hosts. Any result other than NoError becomes the failure text, such as "Network
        /// connection error: " plus the error name. On success it only sets
        /// ValraraInitializedPlayer._connectingToServer and does not wait for the connection's
        /// outcome.
        /// </summary>
        static void DoHostConnect(HostData m_data)
        {
            DebugPlus.Log("Im trying to connect by host data (CTUP: " + m_connectToUnPingable + ")");
            // This starting value is always overwritten by one of the two branches below.
            NetworkConnectionError _error = NetworkConnectionError.EmptyConnectTarget;
            if (m_data.passwordProtected == true)
            {
                _error = Network.Connect(m_data, m_enterPasswordText);
            }
            else
            {
                _error = Network.Connect(m_data);
            }
            if (_error != NetworkConnectionError.NoError)
            {
                m_failedConnectionMessage = "Network connection error: " + _error;
                return;
            }

            ValraraInitializedPlayer._connectingToServer = true;
        }
    }
}
