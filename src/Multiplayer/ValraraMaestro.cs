/*
 * Coordinates a multiplayer layer over the game with Unity's legacy networking (Network,
 * MasterServer, NetworkView), acting as the single hub that the network, scene and game-event
 * callbacks go through. Start loads the configuration and asks the master server for hosts. When
 * OnResourcesLoaded runs, it attaches every feature component to this same GameObject and
 * subscribes to scene loads. The host browser goes through RefreshHostData, which turns each
 * listed host into a HostPingData entry in the static m_hostData list and starts a PingAddressIp
 * coroutine that writes its result back into that entry. The network callbacks reset shared static
 * state through ClearNetworkState and exchange RPCs, OnGUI picks which window to draw from static
 * flags, and the game hook methods forward local events to peers as RPCs once the game has
 * started.
 */
using UnityEngine;
using System;
using Valrara.Multiplayer.Plank;
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.UI;
using Valrara.Multiplayer.Player;
using Valrara.Multiplayer.Player.Hook;
using Valrara.Multiplayer.World;
using Valrara.Multiplayer.Player.Movment;
using Valrara.Multiplayer.Shark;
using Valrara.Multiplayer.Player.Pleacer;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.SceneManagement;

namespace Valrara.Multiplayer
{
    /// <summary>
    /// Expected to live on a GameObject kept alive across scenes (OnEnable calls
    /// DontDestroyOnLoad). Most of the state it reads and writes is static on other classes, so
    /// every component sees the same session state.
    /// </summary>
    public class ValraraMaestro : MonoBehaviour
    {
        #region stuff
        //Components.
        public NetworkView m_networkView;
        /// <summary>
        /// Component references are filled by OnResourcesLoaded, which adds each component to this
        /// maestro's own GameObject. Until then they are null.
        /// </summary>
        public UI.ValraraChatWindow m_chatWindow;
        public ValraraPingSync m_pingSync;
        private ValraraInitializedPlayer m_valraraInitializedPlayer;
        private ValraraBasePlayerManagment m_valraraBasePlayerManagment;
        private Player.Movment.ValraraMovment m_valraraMovment;
        private Player.Pleacer.ValraraBlockPleacer m_valraraBlockPleacer;
        private Shark.ValraraShark m_valraraShark;
        private Player.Hook.ValraraHook m_valraraHook;
        private Plank.ValraraPlankSpawner m_valraraPlankspanwer;
        private Player.ValraraPlayerEvents m_valraraPlayerEvent;
        public ValraraSaveMaestro m_valraraSaveMaestro;
        public Player.ValraraFreeCamera m_valraraFreeCamera;
        public World.ValraraSwap m_valraraSwap;

        //Maestro stuff.
        public static bool m_isInitialized
        {
            get;
            private set;
        }
        private static LogsCollector m_logsCollector = null;
        /// <summary>
        /// Game type string passed to MasterServer.RequestHostList in both Start and
        /// RefreshHostData. Only hosts registered under this name come back in the list.
        /// </summary>
        public static readonly string m_hostNamespace = "raft_valrara_mod_global";
        /// <summary>
        /// Last non-empty host list seen in OnMasterServerEvent. It stays null until the first
        /// HostListReceived event arrives.
        /// </summary>
        public static HostData[] m_initialHostData = null;
        public static bool m_isRefreshingHostData
        {
            // True while RefreshHostData is between its start and the end of its host loop. A
            // second refresh started during that window returns at once.
            get;private set;
        }
        /// <summary>
        /// Makes sure the "successfully registered" chat notice appears only once per hosting
        /// session. OnDisconnectedFromServer clears it again.
        /// </summary>
        internal static bool isSuccesRegisterMessageSended = false;
        /// <summary>
        /// Rebuilt from scratch by each RefreshHostData. PingAddressIp finds its entry by HostData
        /// reference, so the entries from an older refresh drop out of lookups as soon as the list
        /// is cleared.
        /// </summary>
        public static List<HostPingData> m_hostData = new List<HostPingData>();
        /// <summary>
        /// Sum of connectedPlayers over every host from the last refresh. The browser window title
        /// shows it.
        /// </summary>
        public static int m_totalPlayer = 0;
        /// <summary>
        /// Per-host record for the browser. While a ping is in progress both isPinged and
        /// failedtoPing are false. Afterwards exactly one of them is true. m_pingableAddressIP and
        /// time describe the first address that answered.
        /// </summary>
        public class HostPingData
        {
            public HostData m_data;
            public string m_pingableAddressIP = string.Empty;
            public bool isPinged;
            public bool failedtoPing = false;
            public float time;
            public string hostName;
            public string gameVersion;
        }
        /// <summary>
        /// Linear search comparing HostData by reference, not by content. Returns null when the
        /// host is not in the current list, for example after a newer refresh cleared it, so
        /// callers must check for null.
        /// </summary>
        public static ValraraMaestro.HostPingData GetPingData(HostData _data)
        {
	        foreach(ValraraMaestro.HostPingData i in m_hostData)
	        {
	            if(i.m_data == _data)
	            {
	                return i;
	            }
	        }
            return null;
        }
        /// <summary>
        /// Coroutine that re-requests the host list, waits, then polls it. For each host it builds
        /// a HostPingData entry and starts a ping. The refresh flag is cleared once the entries
        /// exist, which is before any ping has finished.
        /// </summary>
        public IEnumerator RefreshHostData()
        {
            // Guards against overlapping refreshes that would clear the list while the other
            // refresh fills it.
            if(m_isRefreshingHostData == true)
            {
                yield break;
            }
		    DebugPlus.Log("Refreshing host data.");
            m_isRefreshingHostData = true;
            // The count, the entries and the master server's cached list are reset before the new
            // request, so stale hosts cannot mix with fresh ones.
            m_totalPlayer = 0;
	        m_hostData.Clear();
		    MasterServer.ClearHostList();
            MasterServer.RequestHostList(m_hostNamespace);
		    // RequestHostList answers asynchronously. The fixed 1.5 s wait gives the reply time to
		    // arrive, and whatever has arrived by then is what gets polled, possibly an empty
		    // array.
		    yield return new WaitForSeconds(1.5f);
            HostData[] m_rawHostData = MasterServer.PollHostList();
            // Yielding a plain array is not a wait instruction, so the coroutine just resumes on
            // the next frame.
            yield return m_rawHostData;
            DebugPlus.Log("Refresh HostData==" + m_rawHostData.Length);
            if(m_rawHostData.Length != 0)
            {
                foreach(HostData _data in m_rawHostData)
                {
                    ValraraMaestro.HostPingData pd = new HostPingData() {m_data = _data};
                    // The host comment is read as name and version separated by ';'. For example
                    // "Island;1.4" gives hostName "Island" and gameVersion "1.4". "Island" alone
                    // gives gameVersion "unknown". Any parts after the second are ignored.
                    string[] _gameNameAndVersion = _data.comment.Split(';');
                    pd.hostName = _gameNameAndVersion[0];
                    if(_gameNameAndVersion.Length >= 2)
                    {
                        pd.gameVersion = _gameNameAndVersion[1];
                    }
                    else
                    {
                        pd.gameVersion = "unknown";
                    }
                    //Increment count.
                    m_totalPlayer += _data.connectedPlayers;
	                // The entry is added before its ping coroutine starts, because PingAddressIp
	                // looks the entry up right away.
	                m_hostData.Add(pd);
                    // Pings run concurrently, one coroutine per host, so results fill in over the
                    // following seconds while the browser is already showing the list.
                    StartCoroutine(PingAddressIp(_data));
                }
            }
            // Cleared here even though pings are still running. A new refresh may therefore clear
            // m_hostData under them, and the re-lookups in PingAddressIp handle that case.
            m_isRefreshingHostData = false;
            DebugPlus.Log("Total HostData initialized: " + m_hostData.Count);
        }
        /// <summary>
        /// Tries each address of the host in order after a 1 s delay. The first address that
        /// replies within two seconds is recorded and ends the coroutine. If none replies, the
        /// entry is marked failedtoPing.
        /// </summary>
        private IEnumerator PingAddressIp(HostData hostData)
        {
            // The entry was added just before this coroutine started, so this first synchronous
            // lookup finds it.
            ValraraMaestro.HostPingData m_aHost = GetPingData(hostData);
            yield return m_aHost;
            yield return new WaitForSeconds(1f);
            // Both flags are reset so the browser shows the host as still being pinged.
            m_aHost.isPinged = false;
            m_aHost.failedtoPing = false;
            for(int i=0;i<hostData.ip.Length;i++)
            {
                DebugPlus.Log("HostDataPing[" + i + "]: " + hostData.ip[i]);
                Ping pinger = new Ping(hostData.ip[i]);
                // A Ping is not a wait instruction, so this yield only skips one frame before the
                // timed wait below.
                yield return pinger;
                // The reply is waited for up to two seconds; an address silent that long is skipped.
                float _pingStart = Time.time;
                while (!pinger.isDone && Time.time < _pingStart + 2f)
                    yield return null;
                // Looked up again after each wait, since a newer refresh may have emptied
                // m_hostData. In that case the coroutine stops without writing into a list it no
                // longer belongs to.
                ValraraMaestro.HostPingData _targetHost = ValraraMaestro.GetPingData(hostData);
                if(_targetHost == null)
                {
                    yield break;
                }
                // isDone is true here only if the reply arrived before the two-second limit.
                // Otherwise the loop moves on to the host's next address.
                if(pinger.isDone)
                {
                    _targetHost.m_pingableAddressIP = hostData.ip[i];
                    _targetHost.time = pinger.time;
                    _targetHost.isPinged = true;
                    yield break;
                }
            }
            // Reached when every address timed out or the host listed no addresses. The entry is
            // marked failed, but only if it still belongs to the current list.
            ValraraMaestro.HostPingData targetHost = ValraraMaestro.GetPingData(hostData);
            if(targetHost != null)
            {
                targetHost.isPinged = false;
                targetHost.failedtoPing = true;
                yield break;
            }
        }
        #endregion
        #region initialize
        /// <summary>
        /// Keeps the player loop running while the window is unfocused, so network traffic and
        /// coroutines continue in the background.
        /// </summary>
        private void Awake()
        {
            Application.runInBackground = true;
        }
        /// <summary>
        /// The block inside the guard runs while m_isInitialized is false. That flag is set only in
        /// OnResourcesLoaded, so the block covers the start-up phase before resources are loaded.
        /// </summary>
        private void Start()
        {
            if(m_isInitialized == false)
            {
                Data.ValraraConfiguration.Load(); //Loaded first: the logs collector reads m_clearLogs.
                m_logsCollector = gameObject.AddComponent<LogsCollector>(); //Add logs collector.
                gameObject.AddComponent<Dev.Console.ServerConsole>().InitConsole(); //Add dev console.
                //Initialize here everything what is global for maestro!!!
                MasterServer.ClearHostList();
                MasterServer.RequestHostList(m_hostNamespace);
                DebugPlus.Log("Maestro Start!");
                SetActiveValraraWindow(true);
                // The loader is added last, after configuration, logging and the console exist.
                // OnGUI draws nothing while ValraraResourcesLoader.isLoadingResources is true.
                m_resourcesLoader = gameObject.AddComponent<ValraraResourcesLoader>();
            }
            //Set maestro global.
            m_maestro = this;
        }
        public ValraraResourcesLoader m_resourcesLoader;
        /// <summary>
        /// Written in OnEnable, Start and OnResourcesLoaded, so it refers to the maestro that most
        /// recently ran one of them. Static callers such as ClearNetworkState's peers reach the
        /// instance through it.
        /// </summary>
        public static ValraraMaestro m_maestro
        {
            get;
            private set;
        }
        /// <summary>
        /// OnEnable runs before Start, so m_maestro is set and the object is marked to survive
        /// scene loads before any start-up work happens. Every component later added to this
        /// GameObject survives with it.
        /// </summary>
        private void OnEnable()
        {
            DebugPlus.Log("OnMaestroEnabled!");
            DontDestroyOnLoad(gameObject);
            m_maestro = this;
            SetActiveValraraWindow(true);
        }
		/// <summary>
		/// Configuration changes made during the session (colour, accepted info, version) are
		/// written out only at quit.
		/// </summary>
		private void OnApplicationQuit()
		{
		    Data.ValraraConfiguration.Save();
		}
        /// <summary>
        /// One-time assembly of the multiplayer components. The m_isInitialized guard keeps the
        /// sceneLoaded subscription and the AddComponent calls from being repeated, which would
        /// double every handler and component.
        /// </summary>
        internal void OnResourcesLoaded()
        {
            if(m_isInitialized == false)
            {
                SetActiveValraraWindow(true);
                DebugPlus.Log("ValraraMaestroInitialize.");
                //Hook to loading game level.
                SceneManager.sceneLoaded += OnSceneWasLoaded;
                //Add all components.
                ValraraInitializedPlayer._customDisconnectionType = ValraraInitializedPlayer.CustomDisconnectionType.NONE;
		        // The NetworkView observes nothing and has state synchronisation off. It only
		        // carries the RPCs sent through m_networkView.
		        m_networkView = gameObject.AddComponent<NetworkView>();
		        m_networkView.observed = null;
		        m_networkView.stateSynchronization = NetworkStateSynchronization.Off;
	            m_valraraInitializedPlayer = gameObject.AddComponent<ValraraInitializedPlayer>();
                m_valraraBasePlayerManagment = gameObject.AddComponent<ValraraBasePlayerManagment>();
                m_chatWindow = gameObject.AddComponent<UI.ValraraChatWindow>();
		        m_pingSync = gameObject.AddComponent<ValraraPingSync>();
		        m_valraraMovment = gameObject.AddComponent<Player.Movment.ValraraMovment>();
		        m_valraraBlockPleacer = gameObject.AddComponent<Player.Pleacer.ValraraBlockPleacer>();
		        m_valraraShark = gameObject.AddComponent<Shark.ValraraShark>();
		        m_valraraHook = gameObject.AddComponent<Player.Hook.ValraraHook>();
                m_valraraPlankspanwer = gameObject.AddComponent<Plank.ValraraPlankSpawner>();
		        m_valraraPlayerEvent = gameObject.AddComponent<Player.ValraraPlayerEvents>();
				m_valraraFreeCamera = gameObject.AddComponent<Player.ValraraFreeCamera>();
	            // ValraraSaveMaestro is added near the end. WaitForPlayer later reaches it through
	            // its static instance to load saves.
	            m_valraraSaveMaestro = gameObject.AddComponent<ValraraSaveMaestro>();
                m_valraraSwap = gameObject.AddComponent<World.ValraraSwap>();
                DebugPlus.Log("ValraraMaestroInitialize. Done!");
                //Set as global.
                m_isInitialized = true;
                m_maestro = this;
                //Confirmation.
                if(ValraraConfiguration.m_used.m_cfgVersion != ValraraInitialize.m_valrara_version)
                {
                    ValraraConfiguration.m_used.m_cfgVersion = ValraraInitialize.m_valrara_version;
                    ValraraConfiguration.m_used.m_infoAccepted = false;
                }
            }
        }
        #endregion

        #region gui
        //Gui
        public static void SetActiveValraraWindow(bool value)
        {
            // Whatever value is passed, the flag is set to true and the start menu's standard
            // layout is hidden. The value only appears in the log line.
            DebugPlus.Log("SetActiveValraraWindow: " + value.ToString());
            ValraraInitializedPlayer._valraraWindowActive = true;
            FindObjectOfType<StartMenuScreen>().standardLayout.SetActive(false);
        }
        /// <summary>
        /// IMGUI callback, which can run several times per frame. The disconnection notices take
        /// precedence and return early. Otherwise the active scene and the static UI flags choose a
        /// single window to draw.
        /// </summary>
        private void OnGUI()
        {
            if(ValraraResourcesLoader.isLoadingResources == true)
            {
                return;
            }
			//Draw version.
		    GUI.skin.box.alignment = TextAnchor.MiddleCenter;
		    // The version label is drawn in a small font only once the game has started. The label
		    // font is then set to 14 for the rest of the pass.
		    if(ValraraBasePlayerManagment.m_gameStarted == true)
		    {
                GUI.skin.label.fontSize = 8;
            	GUI.Label(new Rect(0,0,150,30),"Valrara " + ValraraInitialize.m_valrara_version+ " developed by Zorvath.");
                GUI.skin.label.fontSize = 14;
		    }
            Scene activeScene = SceneManager.GetActiveScene();
            if(activeScene != default(Scene))
		    {
                // Dialog shown after the server rejects this client's version. A 1260x700 backdrop
                // and a 400x200 dialog are both centred. On a 1920x1080 screen the dialog starts
                // at (760,440), and its text box is 200-30-5 = 165 pixels tall.
                if(ValraraInitializedPlayer._customDisconnectionType == ValraraInitializedPlayer.CustomDisconnectionType.WRONG_VERSION)
                {
		            int width = 1260;
		            int height = 700;
		            int PRINT_HEIGHT = 30;
                    GUI.Box(new Rect(Screen.width/2 - width/2,Screen.height/2 - height/2,width,height), string.Empty);
                        //Server message
		                width = 400;
		                height = 200;
                        Rect _myRect = new Rect(Screen.width/2 - width/2,Screen.height/2 - height/2,width,height);
                        GUI.Box(_myRect,string.Empty);
                        GUILayout.BeginArea(_myRect);
                            GUILayout.Box("You have been disconnected from server by older client version. \n(Your: " + ValraraInitialize.m_valrara_version + " ) (Server: " + ValraraInitializedPlayer._serverVersion + " )",GUILayout.Height(height-PRINT_HEIGHT-5));
                            GUILayout.FlexibleSpace();
                            GUILayout.BeginHorizontal();
                                if(GUILayout.Button("OK"))
                                {
                                    // Pressing OK sets the type back to NONE, so the next pass
                                    // falls through to the normal menu windows.
                                    ValraraInitializedPlayer._customDisconnectionType = ValraraInitializedPlayer.CustomDisconnectionType.NONE;
                                    SoundManager.Singleton.PlaySound("UIClick", 1f, 1f);
                                }
                            GUILayout.EndHorizontal();
                        GUILayout.EndArea();
                        // Returning here keeps the menu windows from drawing on top of the
                        // disconnection notice.
                        return;
                }
                else if(ValraraInitializedPlayer._customDisconnectionType == ValraraInitializedPlayer.CustomDisconnectionType.USED_NIKCNAME)
                {
		            int width = 1260;
		            int height = 700;
		            int PRINT_HEIGHT = 30;
                    GUI.Box(new Rect(Screen.width/2 - width/2,Screen.height/2 - height/2,width,height), string.Empty);
                        //Server message
		                width = 400;
		                height = 200;
                        Rect _myRect = new Rect(Screen.width/2 - width/2,Screen.height/2 - height/2,width,height);
                        GUI.Box(_myRect,string.Empty);
                        GUILayout.BeginArea(_myRect);
                            GUILayout.Box("You have been disconnected from server by already used nickname.",GUILayout.Height(height-PRINT_HEIGHT-5));
                            GUILayout.FlexibleSpace();
                            GUILayout.BeginHorizontal();
                                if(GUILayout.Button("OK"))
                                {
                                    ValraraInitializedPlayer._customDisconnectionType = ValraraInitializedPlayer.CustomDisconnectionType.NONE;
                                    SoundManager.Singleton.PlaySound("UIClick", 1f, 1f);
                                }
                            GUILayout.EndHorizontal();
                        GUILayout.EndArea();
                        return;
                }
                else if(ValraraInitializedPlayer._customDisconnectionType == ValraraInitializedPlayer.CustomDisconnectionType.NONE) //If disconnected from server by client/server.
                {
                    //Show VALRARA GUI only when GUI is active.
		            if(ValraraInitializedPlayer._valraraWindowActive == true)
		            {
                        //Main menu scene.
                        if(activeScene.name == "MainMenuScene" && FindObjectOfType<StartMenuScreen>().standardLayout.activeSelf == false)
                        {
                            //window.
                            int width = 300;
                            int height = 400;
                            //Base Gui
                            //Window offsets = ( (width/2 ; height/2)-(width/2 ; height/2) ) 
                            if(Network.isClient || Network.isServer)
                            {
                                height = 500;
                                width = 500;
                                GUI.Window(0,new Rect(Screen.width/2 - width/2 /*x*/,Screen.height/2 - height/2 /*y*/,width,height),UI.Fragment._uiLobbyMenu.DoGUI,"//Valrara main menu.");
                            }
                            else if(ValraraInitializedPlayer._connectingToServer == true)
                            {
                                width = 290;
                                height = 150;
                                GUI.Window(0,new Rect(Screen.width/2 - width/2 /*x*/,Screen.height/2 - height/2 /*y*/,width,height),UI.Fragment._uiLobbyConnecting.DoGUI,"//Valrara main menu.");
                            }
                            else if(UI.Fragment._uiMainBrowser.m_doBrowser == true)
                            {
                                width = 1260;
                                height = 700;
                                // The browser window title shows m_totalPlayer as computed by the
                                // last RefreshHostData.
                                GUI.Window(0,new Rect(Screen.width/2 - width/2 /*x*/,Screen.height/2 - height/2 /*y*/,width,height),UI.Fragment._uiMainBrowser.DoGUI,"Total players in game: " + m_totalPlayer);
                            }
                            else if(UI.Fragment._uiMainMenu.m_connectWindow == true)
                            {
                                width = 400;
                                height = 300;
                                GUI.Window(0,new Rect(Screen.width/2 - width/2 /*x*/,Screen.height/2 - height/2 /*y*/,width,height),UI.Fragment._uiMainMenu.DoGUI,"//Valrara main menu.");
                            }
                            else if(UI.Fragment._uiMainMenu.m_hostWinow == true)
                            {
                                width = 350;
                                height = 550;
                                GUI.Window(0,new Rect(Screen.width/2 - width/2 /*x*/,Screen.height/2 - height/2 /*y*/,width,height),UI.Fragment._uiMainMenu.DoGUI,"//Valrara main menu.");
                            }
                            else if(UI.Fragment._uiMainMenu.m_connectTypeWindow == true)
                            {
                                width = 300;
                                height = 250;
                                GUI.Window(0,new Rect(Screen.width/2 - width/2 /*x*/,Screen.height/2 - height/2 /*y*/,width,height),UI.Fragment._uiMainMenu.DoGUI,"//Valrara main menu.");
                            }
                            else if(Data.ValraraConfiguration.m_used.m_infoAccepted == true)
                            {
                                //Log
                                height = width+50;
                                GUI.Window(0,new Rect(Screen.width/2 - width/2 /*x*/,Screen.height/2 - height/2 /*y*/,width,height),UI.Fragment._uiMainMenu.DoGUI,"//Valrara main menu.");
                                int _changeLogWidth = 300;
                                int _changeLogHeight = 500;
                                GUI.Window(15,new Rect(20,Screen.height/2 - _changeLogHeight/2,_changeLogWidth,_changeLogHeight),UI.Fragment._uiMainChangelog.DoGUI,"//Valrara change log.");
                                //Buttons show.
                                if(GUI.Button(new Rect(Screen.width/2 - 75,Screen.height - 100,150,30),"Report bug."))
                                {
                                    Application.OpenURL("https://bugs.example/valrara");
                                }
                            }
                            else if(Data.ValraraConfiguration.m_used.m_infoAccepted == false)
                            {
                                int _infoAcceptWidth = 350;
                                // The info window height follows the screen: on a 1080-pixel
                                // screen it is 980 tall, with its top 50 pixels down.
                                int _infoAcceptHeight = Screen.height - 100;
                                GUI.Window(15,new Rect(Screen.width/2 - width/2 /*x*/,Screen.height/2 - _infoAcceptHeight/2 /*y*/,_infoAcceptWidth,_infoAcceptHeight),UI.Fragment._uiMainInfoAccept.DoGUI,"//Valrara informations.");
                            }
                            // These two buttons use the label style, so they look like text. They
                            // sit in the bottom-right corner on every main-menu pass, whichever
                            // window is shown.
                            if(GUI.Button(new Rect(Screen.width-205,Screen.height-55,250,30),"Valrara (" + ValraraInitialize.m_valrara_version + ")",GUI.skin.label))
                            {
                                Application.OpenURL("https://zorvath.example/valrara-for-raft");
                            }
                            if(GUI.Button(new Rect(Screen.width-205,Screen.height-25,250,30),"Valrara is developed by Zorvath.",GUI.skin.label))
                            {
                                Application.OpenURL("https://social.example/zorvath");
                            }
                        }
                        else if(activeScene.name == "MainScene")
                        {
                            //Pause menu&& saving game.
                            if(ValraraInitializedPlayer._pauseMenu == true)
                            {
                                UI.Fragment.Game._uiPauseMenu.DoGUI();
                            }
                            // The saving overlay stays up while this side receives save data, runs
                            // the save process or sends data for another peer to save.
                            if(ValraraSaveMaestro.m_isRecivingDataToSaveGame == true || ValraraSaveMaestro.m_isSavingGameProcess == true || ValraraSaveMaestro.m_imSendingDataToSave==true)
                            {
                                UI.Fragment.Game._uiSavingGame.DoGUI();
                            }
                            //End.
                        }
                    }
                    else
                    {
                        if(activeScene.name == "MainMenuScene")
                        {
                            // Shown only while the game's own start menu layout is visible. The
                            // button switches to the multiplayer windows through
                            // SetActiveValraraWindow.
                            if(FindObjectOfType<StartMenuScreen>().standardLayout.activeSelf == true)
                            {
                                if(GUILayout.Button("Zorvath Multiplayer",GUILayout.Height(30)))
                                {
                                    SetActiveValraraWindow(true);
                                    SoundManager.Singleton.PlaySound("UIClick", 1f, 1f);
                                }
                                //Show change log.
                                int _changeLogWidth = 300;
                                int _changeLogHeight = 500;
                                GUI.Window(15,new Rect(20,Screen.height/2 - _changeLogHeight/2,_changeLogWidth,_changeLogHeight),UI.Fragment._uiMainChangelog.DoGUI,"//Valrara change log.");
                            }
                        }
                    }
                }
		    }
	    }
        //Recive
        private void OnFailedToConnectToMasterServer(NetworkConnectionError info)
        {
        	DebugPlus.LogError("Could not connect to master server (Inbuild call) (" + info.ToString() + " )");
        }
        /// <summary>
        /// Posts a local chat note. Both OnServerInitialized and OnConnectedToServer call it as
        /// their last step.
        /// </summary>
        public void ConnectGlobal()
        {
        	UI.ValraraChatWindow.SendInbuildMessage(false,"Connected to chat room.");
        }
        //Handle
        private void OnMasterServerEvent(MasterServerEvent msEvent)
        {
        	DebugPlus.LogWarning("OnMasterServerEvent (Inbuild call) (" + msEvent.ToString() + ")");
        	if(msEvent == MasterServerEvent.HostListReceived)
        	{
                //Happend twice.
                HostData[] _getData = MasterServer.PollHostList();
                // An existing non-empty list is replaced only by another non-empty one. For
                // example, polls of 0, then 3, then 0 hosts leave the 3-host list in place.
                if(m_initialHostData == null || m_initialHostData.Length == 0)
                {
                    //No provider
                    m_initialHostData = _getData;
                }
                else
                {
                    //Has
                    if(_getData.Length != 0)
                    {
                        m_initialHostData = _getData;
                    }
                }
                DebugPlus.LogWarning("HostData==" + _getData.Length);
        		return;
        	}
        	if(msEvent == MasterServerEvent.RegistrationSucceeded)
        	{
        		// Only a running server reports this, and only once until a disconnect resets the
        		// flag.
        		if(Network.isServer && isSuccesRegisterMessageSended == false)
        		{
        			isSuccesRegisterMessageSended = true;
        			UI.ValraraChatWindow.SendInbuildMessage(false,"Your server was successfully registered on list!");
        		}
        		return;
        	}
        }
        /// <summary>
        /// Runs on the host when its server starts. State is cleared, then the host registers
        /// itself as a server player. Its colour is copied into the lobby fields, and its player
        /// record is broadcast with RPCMode.All, which reaches this host too.
        /// </summary>
        private void OnServerInitialized()
        {
	        DebugPlus.Log("OnServerInitialized (Inbuild call)");
	        ClearNetworkState();
			ValraraInitializedPlayer._valraraWindowActive = true;
			ServerValraraPlayer serverPlayer = new ServerValraraPlayer(Network.player);
			if(string.IsNullOrEmpty(ValraraInitializedPlayer.u_playerNickname) == false)
			{
				serverPlayer.m_nickName = ValraraInitializedPlayer.u_playerNickname;
			}
			else
			{
				// Fallback nickname used when none was set, so the player record is still created
				// and sent.
				serverPlayer.m_nickName = "NICKNAME_ERROR_INIT";
			}
			ValraraBasePlayerManagment.m_serverPlayers.Add(serverPlayer);
			//Send my color.
			UI.Fragment._uiLobbyMenu.m_colorR = ValraraConfiguration.m_used.m_myColor.r;
			UI.Fragment._uiLobbyMenu.m_colorG = ValraraConfiguration.m_used.m_myColor.g;
			UI.Fragment._uiLobbyMenu.m_colorB = ValraraConfiguration.m_used.m_myColor.b;
			//End.
			//Send data to myself.
			m_networkView.RPC("RpcWriteRealPlayer",RPCMode.All,Network.player,serverPlayer.m_nickName,Convert.ToInt32(true),Convert.ToInt32(false),UI.Fragment._uiLobbyMenu.m_colorR,UI.Fragment._uiLobbyMenu.m_colorG,UI.Fragment._uiLobbyMenu.m_colorB);
	        //Reset ping.
			ValraraPingSync.SetUpdate(false,string.Empty);
			ConnectGlobal();
        }
        /// <summary>
        /// Client side of a successful connection. Local state is cleared and the colour is
        /// prepared. The client then sends its version to the server and points ping sync at its
        /// single connection.
        /// </summary>
        private void OnConnectedToServer()
        {
	        DebugPlus.Log("OnConnectedToServer (Inbuild call)");
            ClearNetworkState();
		    ValraraInitializedPlayer._valraraWindowActive = true;
			//Send my color.
			UI.Fragment._uiLobbyMenu.m_colorR = ValraraConfiguration.m_used.m_myColor.r;
			UI.Fragment._uiLobbyMenu.m_colorG = ValraraConfiguration.m_used.m_myColor.g;
			UI.Fragment._uiLobbyMenu.m_colorB = ValraraConfiguration.m_used.m_myColor.b;
			//End.
			m_networkView.RPC("RpcSendMyVersion",RPCMode.Server,Network.player,ValraraInitialize.m_valrara_version);
			// On a client, Network.connections holds only the connection to the server, so index 0
			// is the server's address.
			ValraraPingSync.SetUpdate(true,Network.connections[0].ipAddress);
	        ConnectGlobal();
        }
        /// <summary>
        /// A failed connect attempt returns the browser and main menu to their defaults and
        /// explains the failure through help text.
        /// </summary>
        private void OnFailedToConnect(NetworkConnectionError error)
        {
	        DebugPlus.Log("OnFailedToConnect (Inbuild call) (" + error.ToString() + ")");
		    ValraraInitializedPlayer._connectingToServer = false;
		    if(UI.Fragment._uiMainBrowser.m_targetConnectionData != null)
		    {
			    // The failure notice names the target game, so the target is kept past ToDefault.
			    HostData _target = UI.Fragment._uiMainBrowser.m_targetConnectionData;
			    // ToDefault resets the browser, so the target host is saved and restored around
			    // it.
			    UI.Fragment._uiMainBrowser.ToDefault();
			    UI.Fragment._uiMainBrowser.m_targetConnectionData = _target;
			    UI.Fragment._uiMainBrowser.m_failedConnectionMessage = error.ToString();
		    }
		    else
		    {
			    UI.Fragment._uiMainBrowser.ToDefault();
		    }
		    // This error gets its own wording, since the server refuses joins once it is full or
		    // the game has begun.
		    if(error == NetworkConnectionError.TooManyConnectedPlayers)
		    {
			    UI.Fragment._uiMainMenu.m_connectHelpText = "Failed to connect to server:\nToo many connected player or game started.";
		    }
		    else
		    {
			    UI.Fragment._uiMainMenu.m_connectHelpText = "Failed to connect to server:\n" + error.ToString();
		    }
		    ValraraPingSync.SetUpdate(false,string.Empty);
        }
        /// <summary>
        /// Runs when this side leaves a session, whether it is the client or the host. State is
        /// cleared and the cursor freed, and a player inside the game scene is sent back to the
        /// main menu. The host listing is also withdrawn from the master server.
        /// </summary>
        private void OnDisconnectedFromServer(NetworkDisconnection info)
        {
	        DebugPlus.Log("OnDisconnectedFromServer (Inbuild call) (" + info.ToString() + ")");
	        ClearNetworkState();
		    Helper.SetCursorVisibleAndLockState(true,CursorLockMode.None);
		    if(SceneManager.GetActiveScene().name == "MainScene")
		    {
			    ValraraInitializedPlayer._valraraWindowActive = true;
                // The flag is set before loading, so OnGUI shows the multiplayer windows as soon
                // as the main menu appears.
                SceneManager.LoadScene("MainMenuScene");
		    }
		    isSuccesRegisterMessageSended = false;
		    UI.Fragment._uiMainMenu.m_connectHelpText = "Disconnected: " + info.ToString();
		    ValraraPingSync.SetUpdate(false,string.Empty);
		    MasterServer.UnregisterHost();
        }
        /// <summary>
        /// Server only. The newly connected player gets one targeted RpcWriteRealPlayer for every
        /// other entry in m_players, with the joiner skipped, so the new player learns who is
        /// already present.
        /// </summary>
        private void OnPlayerConnected(NetworkPlayer player)
        {
	        DebugPlus.Log("OnPlayerConnected (ImServer: " + Network.isServer.ToString() + " ) (" + player.ipAddress + ":" + player.port + ")");
		    if(Network.isServer == false)
		    {
			    return;
		    }
		    for(int i=0;i<ValraraBasePlayerManagment.m_players.Count;i++)
		    {
                if(ValraraBasePlayerManagment.m_players[i].m_networkPlayer != player)
                {
    			    m_networkView.RPC("RpcWriteRealPlayer",player,ValraraBasePlayerManagment.m_players[i].m_networkPlayer,ValraraBasePlayerManagment.m_players[i].m_nickName,Convert.ToInt32(ValraraBasePlayerManagment.m_players[i].m_isHost),Convert.ToInt32(false),ValraraBasePlayerManagment.m_players[i].m_color.r,ValraraBasePlayerManagment.m_players[i].m_color.g,ValraraBasePlayerManagment.m_players[i].m_color.b);
                }
		    }
        }
        /// <summary>
        /// Server only. The leaving player's server record is removed and every peer is told to
        /// clear it.
        /// </summary>
        private void OnPlayerDisconnected(NetworkPlayer player)
        {
	        DebugPlus.Log("OnPlayerDisconnected (ImServer: " + Network.isServer.ToString() + " ) (" + player.ipAddress + ":" + player.port + ")");
		    if(Network.isServer == false)
		    {
			    return;
		    }
		    ServerValraraPlayer _get = ValraraBasePlayerManagment.GetServerPlayer(player);
		    if(_get != null)
		    {
			    ValraraBasePlayerManagment.m_serverPlayers.Remove(_get);
			    m_networkView.RPC("RpcClearRealPlayer",RPCMode.All,player);
		    }
		    if(ValraraBasePlayerManagment.m_gameStarted == true)
		    {
	            // After the game has started, the connection limit shrinks to one less than the
	            // current connection count. For example, 3 connections give a limit of 2, so the
	            // freed slot cannot be refilled mid-game.
	            Network.maxConnections = Network.connections.Length-1;
		    }
        }
	    /// <summary>
	    /// Static helper. The false it passes to SetActiveValraraWindow is only logged, so the
	    /// multiplayer window stays active after the disconnect.
	    /// </summary>
	    public static void CloseConnection()
        {
        	Network.Disconnect();
	        SetActiveValraraWindow(false);
        }
        #endregion window
        #region tools
        /// <summary>
        /// Resets the static session state shared by all components: ping, chat, player lists,
        /// cached scene references, each component's spawned data and the menu windows. It runs at
        /// the start of hosting, on connecting and on disconnect, so every session starts empty.
        /// </summary>
        internal void ClearNetworkState()
        {
        	DebugPlus.Log("> CLEAR NETWORK STATE <");
	        //Clear Ping
	        ValraraPingSync.SetUpdate(false,string.Empty);
        	//Clear chat
        	ValraraChatWindow.m_chatWindow.ClearChat();
			//Clear Player
			ValraraBasePlayerManagment.m_startingTheGame = false;
			ValraraBasePlayerManagment.m_gameStarted = false;
			ValraraBasePlayerManagment.m_serverPlayers.Clear();
            ValraraBasePlayerManagment.m_players.Clear();
		    ValraraInitializedPlayer._valraraWindowActive = true;
		    ValraraInitializedPlayer._connectingToServer = false;
            // Cached scene references are dropped because they belong to the previous game scene.
            // WaitForPlayer and OnSceneWasLoaded fill them again.
            ValraraInitializedPlayer.r_initializedPlayer = null;
            ValraraInitializedPlayer.r_initializedController = null;
            ValraraInitializedPlayer.r_inventory = null;
	        ValraraInitializedPlayer.r_targetSaveToLoad = null;
            //Clear Data
	        ValraraPlankSpawner._tryToClearData();
	        ValraraShark._tryToClearShark();
            ValraraBlockPleacer._tryToClearPleacer();
            ValraraHook._tryToClearHook();
            ValraraMovment.__tryToDestroyAllViews();
            ValraraPlayerEvents._tryToClearDrop();
	        //Clear GUI
	        UI.Fragment._uiMainMenu.m_hostWinow = false;
	        UI.Fragment._uiMainMenu.m_connectWindow = false;
	        UI.Fragment._uiMainMenu.m_connectTypeWindow = false;
	        // The window flags are cleared before ToDefault, so the main menu falls back to its
	        // base window.
	        UI.Fragment._uiMainMenu.ToDefault();
	        UI.Fragment._uiMainBrowser.ToDefault();
            DebugPlus.Log("> END OF CLEAR NETWORK STATE <");
        }
        /// <summary>
        /// Subscribed to sceneLoaded by OnResourcesLoaded. In the main menu it ends a session left
        /// running from a started game. In the game scene it caches the inventory and block menu,
        /// then waits for the player.
        /// </summary>
        private void OnSceneWasLoaded(Scene scene, LoadSceneMode loadType)
        {
            DebugPlus.Log("OnLevelLoaded: " + scene.name + " /w type: " + loadType);
		    if(scene.name == "MainMenuScene")
		    {
                SetActiveValraraWindow(true);
				// A main menu reached while the game had started means the session is over, so any
				// live connection is closed here.
				if(ValraraBasePlayerManagment.m_gameStarted == true)
				{
					if(Network.isClient || Network.isServer)
					{
						CloseConnection();
					}
	                SetActiveValraraWindow(true);
				}
		    }
		    else if(scene.name == "MainScene")
		    {
				// Game-scene setup happens only for multiplayer games that have started. Any other
				// load of the game scene is left alone.
				if(ValraraBasePlayerManagment.m_gameStarted == true)
				{
				    DebugPlus.Log("Initializing main scene.");
                    try
	                {
	                    // Each required object is checked in turn. If one is missing, the
	                    // application quits instead of running a session with null references.
	                    ValraraInitializedPlayer.r_inventory = FindObjectOfType<Inventory>();
	                    if(ValraraInitializedPlayer.r_inventory == null)
	                    {
	                        DebugPlus.LogError("Failed to get inventory.");
	                        Application.Quit();
	                        return;
	                    }
	                    GameObject _canvasGame = GameObject.Find("_CanvasGame");
	                    if(_canvasGame == null)
	                    {
	                        DebugPlus.LogError("Failed to get canvas");
	                        Application.Quit();
	                        return;
	                    }
	                    // The true argument includes inactive children, so the block menu is found
	                    // even while it is hidden.
	                    BlockMenu _blockMenu = _canvasGame.GetComponentInChildren<BlockMenu>(true);
	                    if(_blockMenu != null)
	                    {
	                        ValraraInitializedPlayer.r_blockMenu = _blockMenu;
	                    }
	                    else
	                    {
	                        DebugPlus.LogError("Failed to get blockMenu. (OnSceneWasLoaded) (Global/Initialize)");
	                        Application.Quit();
	                        return;
	                    }
	                }
	                catch(System.Exception e)
	                {
	                    DebugPlus.LogError("Fatal to initialize valrara scene.");
	                    DebugPlus.LogException(e);
	                    Application.Quit();
	                    return;
	                }
					DebugPlus.Log("Main scene initializations done.");
					// The player object may not exist yet when the scene finishes loading, so the
					// rest of the setup waits in a coroutine.
					StartCoroutine(WaitForPlayer());
				}
		    }
        } 
        /// <summary>
        /// Polls once per frame until the game's Player object exists, or until the active scene
        /// captured at the start is no longer the game scene. It then caches the controller,
        /// replaces the pickup component, and announces this player's capsule and shark to every
        /// peer.
        /// </summary>
        private IEnumerator WaitForPlayer()
        {
		    // When the player is already cached, this only waits one frame. The loop below is then
		    // skipped.
		    if(ValraraInitializedPlayer.r_initializedPlayer != null)
		    {
		    	yield return null;
		    }
		    Scene _activeScene = SceneManager.GetActiveScene();
	        while(_activeScene.name == "MainScene" && ValraraInitializedPlayer.r_initializedPlayer == null)
	        {
		        ValraraInitializedPlayer.r_initializedPlayer = FindObjectOfType<global::Player>();
		        yield return null;
		    }
		    ValraraInitializedPlayer.r_initializedController = FindObjectOfType<PersonController>();
	        if(ValraraInitializedPlayer.r_initializedController != null)
	        {
	            DebugPlus.Log("PersonController OK.");
	        }
	        else
	        {
	            DebugPlus.LogError("Failed to get personController. (WaitForPlayer) (Global/Initialize)");
	        }
		    //Change pickup.
	        Pickup _getPickup = FindObjectOfType<Pickup>();
		    if(_getPickup != null)
		    {
			    ValraraPickup _valraraPickup = _getPickup.gameObject.AddComponent<ValraraPickup>();
		        _valraraPickup.pickupMask = _getPickup.pickupMask;
			    Destroy(_getPickup);
	            DebugPlus.Log("Swap to demppickup OK.");
		    }
		    else
		    {
	            DebugPlus.LogError("Failed to swap pickup. (WaitForPlayer) (Global/Initialize)");
		    }
		    //End of changing.
		    //Now spanw myself capsule and shark.
		    if(ValraraInitializedPlayer.r_targetSaveToLoad != null)
		    {
		        ValraraSaveMaestro._valraraSaveMaestro.StartCoroutine(ValraraSaveMaestro._valraraSaveMaestro.LoadValraraSave(ValraraInitializedPlayer.r_targetSaveToLoad,() =>
		        {
			        //On callback.
			        m_networkView.RPC("RpcMakeMyCapsule",RPCMode.All,Network.player,ValraraInitializedPlayer.r_initializedController.transform.position);
			        ValraraShark._shark.m_networkView.RPC("RpcMakeSharkForPlayer",RPCMode.All,Network.player,ValraraShark.m_myShark.transform.position,ValraraShark.m_myValraraShark.transform.name);
		        }));
		    }
		    else
		    {
		        m_networkView.RPC("RpcMakeMyCapsule",RPCMode.All,Network.player,ValraraInitializedPlayer.r_initializedController.transform.position);
		        ValraraShark._shark.m_networkView.RPC("RpcMakeSharkForPlayer",RPCMode.All,Network.player,ValraraShark.m_myShark.transform.position,ValraraShark.m_myValraraShark.transform.name);
		    }
		    yield break;
        }
	    #endregion
        #region functions
	    /// <summary>
	    /// Before a game starts, the sky time is held at 14 every frame and the start menu's
	    /// standard layout is hidden again whenever it shows. During a networked game, the time
	    /// scale is forced back to 1 each frame.
	    /// </summary>
	    private void Update()
	    {
	        if(ValraraBasePlayerManagment.m_gameStarted == false)
	        {
	            //Update game light if not loaded.
	            if(GameManager.singleton != null)
	            {
	                // GameManager.singleton is tried first. Without it, any AzureSky_Controller in
	                // the scene is searched for and set instead.
	                GameManager.singleton.skyController.TIME_of_DAY = 14;
	            }
	            else
	            {
	                AzureSky_Controller _get = FindObjectOfType<AzureSky_Controller>();
	                if(_get != null)
	                {
                        _get.TIME_of_DAY = 14;
	                }
	            }
                //Skip Intro.
	            StartMenuScreen _findedScreen = FindObjectOfType<StartMenuScreen>();
	            if(_findedScreen != null)
	            {
	                if(_findedScreen.standardLayout.activeSelf == true)
	                {
	                    _findedScreen.standardLayout.SetActive(false);
	                }
	            }
	            return;
	        }
	        //If I'm client or server.
	        if(Network.isClient == false && Network.isServer == false)
	        {
	            return;
	        }
		    //Make time normal		    
		    Time.timeScale = 1;
		    if(ValraraInitializedPlayer.r_initializedPlayer == null)
		    {
		    	return;
		    }
	    }
        #endregion
        #region Game Fun
        //Game drop item.
        public void OnDropItem(PickupItem item)
        {
            try
            {
                if(ValraraBasePlayerManagment.m_gameStarted == false)
                {
                    return;
                }
        	    //Set drop item for network.
        	    item.transform.name = "_dp" + UnityEngine.Random.Range(9999,999999);
			    //Make randomization for position
        	    Vector3 targetPos = GameManager.singleton.player.transform.position + GameManager.singleton.player.transform.forward;
			    item.transform.position = targetPos;
			    item.transform.GetComponent<Rigidbody>().velocity = Vector3.zero;
			    // Freezing X and Z and the rotation lets gravity move the item only vertically, so
			    // it stays where the other peers were told it is.
			    item.transform.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
			    item.transform.GetComponent<Rigidbody>().freezeRotation = true;
                DebugPlus.Log("OnDropItem (Global) (Global) [Index: " + item.iItem.index + " ][Ammount: " + item.amount + " ][String: " + item.transform.name + "]");
                //Send drop to all players.
                ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcMakeDrop",RPCMode.All,Network.player,item.transform.name,(int)item.iItem.index,item.amount,targetPos);
            }
            catch(System.Exception e)
            {
                UI.ValraraChatWindow.SendInbuildMessage(true,"Error. OnDropItem fatal.");
                DebugPlus.LogError("Error. OnDropItem fatal.");
                DebugPlus.LogException(e);
            }
		}
		//Item net collect.
		public void OnNetCollect(Net _net)
		{
		    try
			{
		        if(ValraraBasePlayerManagment.m_gameStarted == false)
		        {
		            return;
		        }

		        _net.collector.AddCollectedItemsToInventory();
		    }
		    catch(System.Exception e)
		    {
                UI.ValraraChatWindow.SendInbuildMessage(true,"Error. OnNetCollect fatal.");
                DebugPlus.LogError("Error. OnNetCollect fatal.");
                DebugPlus.LogException(e);
		    }
		}
        //Item collect.
        public void OnICollectItemsForItemCollector(ValraraItemCollectorData data)
        {
            try
            {
                if(ValraraBasePlayerManagment.m_gameStarted == false)
                {
                    return;
                }
                ItemCollector _itemCollector = data.m_itemCollector.GetComponent<ItemCollector>();
                DebugPlus.Log("OnICollectItemsForItemCollector (Global) (Others) [Name: " + data.m_itemCollector.parent.name + " ] (ItemsCount: " + _itemCollector.pickedUpItems.Count + ")");
                string _str = string.Empty;
                // Names are joined with a trailing ';'. For example, items "_pl1" and "_pl2" give
                // "_pl1;_pl2;".
                for(int i=0;i<_itemCollector.pickedUpItems.Count;i++)
                {
                    //Append with ;
                    _str = _str + _itemCollector.pickedUpItems[i].name + ";";
                }
                // The condition holds on a client, or on a server that has at least one client. A
                // server playing alone sends nothing.
                if(Network.connections.Length != 0 || Network.isClient)
                {
                    //Send data to remove items from others.
                    ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcToCollectItemsFromNet",RPCMode.Others,Network.player,data.m_itemCollector.parent.name,_str);
                }
                //Blocksim: Planks.
                for(int i=0;i<_itemCollector.pickedUpItems.Count;i++)
                {
                    // Names without plank data are logged and skipped. Each matching entry is
                    // removed from ValraraPlankSpawner.m_planks.
                    ValraraPlankSpawner.PlankData _planks = ValraraPlankSpawner.GetPlankFromName(_itemCollector.pickedUpItems[i].name);
                    if(_planks == null)
                    {
                        DebugPlus.LogError("Failed to get plankData (OnICollectItemsForItemCollector) (" + _itemCollector.pickedUpItems[i].name + ")");
                        continue;
                    }
                    else
                    {
                        ValraraPlankSpawner.m_planks.Remove(_planks);
                        continue;
                    }
                }
            }
            catch(System.Exception e)
            {
                UI.ValraraChatWindow.SendInbuildMessage(true,"Error. OnICollectItemsForItemCollector fatal.");
                DebugPlus.LogError("Error. OnICollectItemsForItemCollector fatal.");
                DebugPlus.LogException(e);
            }
        }
        //Item time out.
        public void OnDropTimeOut(DropItem item)
        {
            try
            {
                if(ValraraBasePlayerManagment.m_gameStarted == false)
                {
                    return;
                }
                DebugPlus.Log("OnDropTimeOut (Server) (Others) [Name: " + item.name + " ]");
                // A connected client always has its server connection here, so this check passes
                // on clients as well as on a server with clients.
                if(Network.connections.Length != 0)
                {
                    ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcServerDeleteDrop",RPCMode.Others,item.transform.name);
                }
            }
            catch(System.Exception e)
            {
                UI.ValraraChatWindow.SendInbuildMessage(true,"Error. OnDropTimeOut fatal.");
                DebugPlus.LogError("Error. OnDropTimeOut fatal.");
                DebugPlus.LogException(e);
            }
        }
        //Building
        public void OnBlockPleace(Block block)
        {
            try
            {
                if(ValraraBasePlayerManagment.m_gameStarted == false)
                {
                    return;
                }
                if(block == null)
                {
                    DebugPlus.LogError("OnBlockPleace (block == null)");
                    return;
                }
                Transform trans = block.transform;
                // Local position and rotation are relative to the block's parent, so peers are
                // expected to place the block under a matching parent.
                Vector3 forSendPosition = trans.localPosition;
                Quaternion forSendRotattion = trans.localRotation;
                //Set name.
                string blockString = "_blck" + UnityEngine.Random.Range(9999,9999999);
                trans.name = blockString;
                BlockType forSendType = block.type;
	            // A type unknown to ValraraBlockPleacer is reported to chat, and the block is
	            // neither registered nor sent.
	            if(ValraraBlockPleacer.GetBlockFromType(forSendType) == null)
	            {
	                DebugPlus.LogError("Failed to get blockFromType. (OnBlockPleace) (Global)");
	                UI.ValraraChatWindow.SendInbuildMessage(true,"OnBlockPleace (InternalPacketError) (" + forSendType + ")");
	                return;
	            }
	            // The swap is done before the BlockData entry is made, and the entry stores the
	            // same transform reference.
	            ValraraSwap.TryToSwapBlock(forSendType,trans.gameObject);
                //Add.
                ValraraBlockPleacer.BlockData _bData = new ValraraBlockPleacer.BlockData() {blockString = blockString,m_blockTransform = trans,m_type = forSendType};
                ValraraBlockPleacer.m_blockData.Add(_bData);
                DebugPlus.Log("OnBlockPleace (Global) (Others) [GhostName: " + trans.name + " ][Name: " + forSendType.ToString() + " ][BlockString: " + blockString + " ][Position: " + forSendPosition.ToString() + "][Rotation: " + forSendRotattion.ToString() + "]");
                //Send local sync.
                if(Network.connections.Length != 0 || Network.isClient)
                {
                    ValraraBlockPleacer._valraraBlockPleacer.m_networkView.RPC("RpcToPleaceBlock",RPCMode.Others,Network.player,(int)forSendType,blockString,forSendPosition,forSendRotattion);
                }
            }
            catch(System.Exception e)
            {
                UI.ValraraChatWindow.SendInbuildMessage(true,"Error. OnBlockPleace fatal.");
                DebugPlus.LogError("Error. OnBlockPleace fatal.");
                DebugPlus.LogException(e);
            }
        }
        /// <summary>
        /// Tells other peers to remove a locally destroyed block, identified by its transform name,
        /// as assigned in OnBlockPleace for blocks placed here.
        /// </summary>
        public void OnBlockDestroy(Block block)
        {
            try
            {
                if(ValraraBasePlayerManagment.m_gameStarted == false)
                {
                    return;
                }
                DebugPlus.Log("OnBlockDestry (Global) (Others) [Name: " + block.name + " ]");
                //Send data from clients and server.
                if(Network.connections.Length != 0 || Network.isClient)
                {
                    ValraraBlockPleacer._valraraBlockPleacer.m_networkView.RPC("RpcToDestroyBlock",RPCMode.Others,Network.player,block.transform.name);
                }
                return;
            }
		    catch(System.Exception e)
		    {
                UI.ValraraChatWindow.SendInbuildMessage(true,"Error. OnBlockDestroy fatal.");
                DebugPlus.LogError("Error. OnBlockDestroy fatal.");
                DebugPlus.LogException(e);
		    }
        }
        //Shark
        public void OnSharkDamageBuilding(ValraraBiteBlockData _data)
        {
            try
            {
                if(ValraraBasePlayerManagment.m_gameStarted == false)
                {
                    return;
                }
                if(_data == null)
                {
                    DebugPlus.LogError("OnSharkDamageBuilding <NO> _data == null.");
                    return;
                }
                if(_data.m_block == null)
                {
                    DebugPlus.LogError("OnSharkDamageBuilding <NO> _data.m_block == null.");
                    return;
                }
                if(_data.m_block.name == null)
                {
                    DebugPlus.LogError("OnSharkDamageBuilding <NO> _data.m_block.name == null.");
                    return;
                }
                //Log
                DebugPlus.Log("OnSharkDamageBuilding (Server) [NAME: " + _data.m_block.name + "][DAMAGE: " + _data.m_damage + "][DESTROY: " + _data.m_destroy + " ]");
                //Send event to other clients to destroy building.
                if(_data.m_destroy == true)
                {
                    DebugPlus.LogError("Sending destroyBlock message. (OnSharkDamageBuilding) (OnServer) (Others)");
                    if(Network.connections.Length != 0 || Network.isClient)
                    {
		                ValraraBlockPleacer._valraraBlockPleacer.m_networkView.RPC("RpcToDestroyBlock",RPCMode.Others,Network.player,_data.m_block.name);
                    }
                }
            }
		    catch(System.Exception e)
		    {
                UI.ValraraChatWindow.SendInbuildMessage(true,"Error. OnSharkDamageBuilding fatal.");
                DebugPlus.LogError("Error. OnSharkDamageBuilding fatal.");
                DebugPlus.LogException(e);
		    }
        }
        //Player
        public static bool IDied
        {
            get;private set;
        }
        /// <summary>
        /// Puts the local player back into a starting state. Stats are reset through
        /// PlayerStats.Start, the controller moves to (0,1,0) with no rotation, every slot is
        /// emptied, and one unit of ItemIndex 3 is added. A missing PlayerStats disconnects from
        /// the session.
        /// </summary>
        public static void MakeDefaultCharacter()
        {
            try
            {
                if(ValraraBasePlayerManagment.m_gameStarted == false)
                {
                    return;
                }
            	// Returns early before a game starts. It relies on the controller and inventory
            	// cached by OnSceneWasLoaded and WaitForPlayer.
            	PlayerStats _stats = FindObjectOfType<PlayerStats>();
            	if(_stats == null)
            	{
                	DebugPlus.LogError("Failed to get playerStats. (MakeDefaultCharacter) (Global) (Global)");
                	Network.Disconnect();
                	return;
            	}
            	//Default player : Heal.
            	_stats.Start();
            	//Teleport.
	            ValraraInitializedPlayer.r_initializedController.transform.position = new Vector3(0,1,0);
	            ValraraInitializedPlayer.r_initializedController.transform.rotation = Quaternion.identity;
	            //Remove all items
	            for(int i=0;i<ValraraInitializedPlayer.r_inventory.allSlots.Count;i++)
	            {
	                Slot _slot = ValraraInitializedPlayer.r_inventory.allSlots[i];
	                if(_slot.IsEmpty() == false)
	                {
	                    ValraraInitializedPlayer.r_inventory.RemoveItem(_slot.iItem,_slot.amount);
	                }
	            }
	            ValraraInitializedPlayer.r_inventory.AddItem((ItemIndex)3, 1);
                DebugPlus.Log("MakeDefaultCharacter. Done!");
            }
            catch(System.Exception e)
            {
                UI.ValraraChatWindow.SendInbuildMessage(true,"Error. MakeDefaultCharacter fatal.");
                DebugPlus.LogError("Error. MakDefaultCharacter fatal.");
                DebugPlus.LogException(e);
            }
        }
        /// <summary>
        /// Clears IDied. When it is already false, the method returns without changes.
        /// </summary>
        public static void ResetDie()
        {
            if(IDied == false)
            {
                return;
            }
            IDied = false;
        }
        //Handle player die event.
        public void OnIDie(int code)
        {
            try
            {
                if(ValraraBasePlayerManagment.m_gameStarted == false)
                {
                    return;
                }
                if(IDied == false)
                {
                    IDied = true;
                    DebugPlus.Log("I died. <Code: " + code + " >");
                    //Inform other players.
                    ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcOnPlayerDie",RPCMode.All,Network.player);
                    //Make default.
                    MakeDefaultCharacter();
                    ResetDie(); //Cause it's again issue for respawning shark.
                }
            }
            catch(System.Exception e)
            {
                UI.ValraraChatWindow.SendInbuildMessage(true,"Error. OnIDie fatal.");
                DebugPlus.LogError("Error. OnIDie fatal.");
                DebugPlus.LogException(e);
            }
        }
        /// <summary>
        /// Stores whether the pause menu is open. OnGUI draws it in the game scene while the flag
        /// is set. A repeated value is ignored, so the log shows only changes.
        /// </summary>
        public void OnMainMenu(bool value)
        {
	        if(ValraraInitializedPlayer._pauseMenu == value)
	        {
	            return;
	        }
            DebugPlus.Log("OnMainMenu [Value: " + value.ToString() + " ]");
	        ValraraInitializedPlayer._pauseMenu = value;
        }
	    /// <summary>
	    /// Mirrors chest slot changes to other peers while a chest is open. The chest is identified
	    /// by its object name and the slot by its index in allSlots.
	    /// </summary>
	    public void OnInventorySlotChange(ValraraSlotData data)
	    {
		    if(ValraraChest.iChaveOpenChest == false)
		    {
		    	return;
		    }
		    //Get target block.
		    string blockString = null;
		    if(data.m_targetInventory != null)
		    {
		    	blockString = data.m_targetInventory.transform.name;
		    }
		    else if(data.m_inventoryTransform != null)
		    {
		    	blockString = data.m_inventoryTransform.name;
		    }
		    if(string.IsNullOrEmpty(blockString))
		    {
		    	DebugPlus.LogError("OnInventorySlotChanfe [ Block==null ]");
		    	return;
		    }
		    DebugPlus.Log("OnInventorySlotChange [" + blockString + "] [EditMode: " + data.m_editMode + " ]");
		    // Only edit modes up to 5 are mirrored, and changes to the player's own inventory are
		    // only logged.
		    if(data.m_editMode <= 5)
		    {
			    if(blockString == "Inventory_Player")
			    {
			    	DebugPlus.Log("OnInventorySlotChange from Inventory_Player");
			    }
			    else
			    {
                    //Get target slot
                    int targetSlot = 0;
                    // The slot index is what is sent; if the slot is not found, index 0 is used.
                    // Without the inventory itself, the one on the inventory transform is searched.
                    Inventory _inventory = data.m_targetInventory != null ? data.m_targetInventory : data.m_inventoryTransform.GetComponent<Inventory>();
                    // The last slot whose transform matches wins. If none matches, slot 0 is sent.
                    for(int i=0;i<_inventory.allSlots.Count;i++)
                    {
                        if(_inventory.allSlots[i].transform == data.m_slot)
                        {
                            targetSlot = i;
                        }
                    }
				    // The last RPC argument encodes the kind of change: 0 when an item goes into
				    // an empty slot, 1 when a slot's item is removed. For example, 5 of an item
				    // placed into empty slot 2 sends slot 2, that item's index, target amount 5,
				    // the actual amount and 0.
				    if(data.m_targetItem != null && data.m_actualItem == null)
				    {
				    	DebugPlus.Log("ChestSet");
				        ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcSendToWriteChestItem",RPCMode.Others,Network.player,blockString,targetSlot,(int)data.m_targetItem.index,data.m_targetAmmount,data.m_actualAmmount,0);
				    }
				    else if(data.m_targetItem == null && data.m_actualItem != null)
				    {
				    	DebugPlus.Log("ChestRemove");
				        ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcSendToWriteChestItem",RPCMode.Others,Network.player,blockString,targetSlot,(int)data.m_actualItem.index,data.m_targetAmmount,data.m_actualAmmount,1);
				    }
				    else if(data.m_targetItem != null && data.m_actualItem != null)
				    {
				    	DebugPlus.Log("ChestEdit <none?>");
				    }
                    DebugPlus.Log("OnInventorySlotChage [EditMode: " + data.m_editMode +" ][Slot: " + targetSlot + " ][BlockName: " + blockString + " ][TargetItem: " + (data.m_targetItem == null ? "null" : data.m_targetItem.index.ToString()) + " ][TargetAmmount: " + data.m_targetAmmount + " ][ActualItem: " + (data.m_actualItem==null?"null":data.m_actualItem.index.ToString()) + " ][ActualAmmount: " + data.m_actualAmmount + " ]");
			    }
		    }
	    }
    }
    #endregion
}
