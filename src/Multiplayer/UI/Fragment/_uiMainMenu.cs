/*
 * Draws the multiplayer main menu as one immediate-mode GUI function, and static flags choose what
 * it shows. The choices are the nickname screen with Host, Connect and a connection test, a choice
 * between direct connect and the server browser, the host setup window and the direct connect
 * window. Nickname checks gate the Host and Connect buttons. The host window starts a Unity
 * Network server and registers it with the master server, and the connect window parses
 * "address:port" and calls Network.Connect. The connection test polls Network.TestConnection every
 * frame until it reaches a final result, then reports whether NAT should be used. All state is
 * static, so it lasts across frames and menu visits until ToDefault or Restart resets it.
 */
using Valrara.Multiplayer.Data;
using UnityEngine;

namespace Valrara.Multiplayer.UI.Fragment
{
  public static class _uiMainMenu
  {
    /// <summary>
    /// When either window flag is true, DoGUI skips the selection screens and draws only that
    /// window, with the host window taking precedence.
    /// </summary>
    public static bool m_hostWinow = false;
    public static bool m_connectTypeWindow = false;
    public static bool m_connectWindow = false;
    /// <summary>
    /// Evaluated once, when the class is first used: NAT starts enabled when the machine has no
    /// public address.
    /// </summary>
    public static bool m_useHostNat = !Network.HavePublicAddress();
    public static string m_connectHelpText = string.Empty;
    public static string m_hostHelpText = string.Empty;

    public static bool m_wrongNickname = false;
    public static bool m_enterNickname = false;

    /// <summary>
    /// Rejects an empty or null name, any ';', or more than 20 characters, and stores the verdict
    /// in m_wrongNickname. A 20-character name passes and a 21-character one fails. With no ';'
    /// allowed, the nickname cannot be confused with the ';' that separates it from the version in
    /// the master-server comment built when hosting.
    /// </summary>
    public static bool IsWrongNickname()
    {
      if (string.IsNullOrEmpty(ValraraInitializedPlayer.u_playerNickname))
      {
        m_wrongNickname = true;
      }
      else if (ValraraInitializedPlayer.u_playerNickname.Contains(";"))
      {
        m_wrongNickname = true;
      }
      else if (ValraraInitializedPlayer.u_playerNickname.Length > 20)
      {
        m_wrongNickname = true;
      }
      else
      {
        m_wrongNickname = false;
      }
      return m_wrongNickname;
    }
    /// <summary>
    /// Clears only the help texts and nickname messages; the window flags are left as they are.
    /// </summary>
    internal static void ToDefault()
    {
      m_connectHelpText = string.Empty;
      m_hostHelpText = string.Empty;
      m_wrongNickname = false;
      m_enterNickname = false;
    }

    // Test Client
    private static string testStatus = "Testing network connection capabilities.";
    private static string testMessage = "Test in progress";
    private static string shouldEnableNatMessage = "";
    private static bool doneTesting = false;
    private static bool probingPublicIP = false;
    /// <summary>
    /// Used here only in the blocked-port message; Restart reloads it from the hosting port.
    /// </summary>
    private static int serverPort = 9999;
    private static ConnectionTesterStatus connectionTestResult = ConnectionTesterStatus.Undetermined;
    private static bool useNat = false;
    /// <summary>
    /// Holds an absolute Time.time deadline for the NAT probe, not a duration.
    /// </summary>
    private static float timer = 0;
    public static bool m_testConnection = false;
    public static bool m_testClientConnection { get; private set; }

    public static void DoGUI(int _value)
    {
      // The selection screens are drawn only when neither the host window nor the connect window
      // is open.
      if(!m_hostWinow && !m_connectWindow)
      {
        if (m_connectTypeWindow)
        {
          if (GUILayout.Button("Direct", GUILayout.Height(35)))
          {
            m_connectWindow = true;
            SoundManager.Singleton.PlaySound("UIClick");
          }
            
          // Opening the browser leaves m_connectTypeWindow set, so this screen returns when the
          // browser flag is cleared.
          if (GUILayout.Button("Browser", GUILayout.Height(35)))
          {
            _uiMainBrowser.m_doBrowser = true;
            _uiMainBrowser.Clear();
            SoundManager.Singleton.PlaySound("UIClick");
          }
            
          GUILayout.FlexibleSpace();
          if (GUILayout.Button("Back", GUILayout.Height(35)))
          {
            m_connectTypeWindow = false;
            SoundManager.Singleton.PlaySound("UIClick");
          }
        }
        else if(!m_testConnection)
        {
          GUILayout.Label("Nickname: ");
          ValraraInitializedPlayer.u_playerNickname = GUILayout.TextField(ValraraInitializedPlayer.u_playerNickname);
          if (m_enterNickname)
          {
            GUI.skin.box.fontStyle = FontStyle.Bold;
            GUILayout.Box("Enter the nickname.", GUILayout.Height(30));
          }
          else if (m_wrongNickname)
          {
            GUI.skin.box.fontStyle = FontStyle.Bold;
            GUILayout.Box("Your nickname is invalid.", GUILayout.Height(30));
          }
          // The banned-word warning appears alongside the other messages. HaveBaned uses
          // case-sensitive Contains, so only the listed spelling and capitalisation match.
          if (ServerValraraPlayer.HaveBaned(ValraraInitializedPlayer.u_playerNickname))
          {
            GUI.skin.box.fontStyle = FontStyle.Bold;
            GUILayout.Box("Your nickname contains banned word.", GUILayout.Height(30));
          }
          // A disconnect reason set while leaving a game stays shown here until a button clears it.
          if (!string.IsNullOrEmpty(m_connectHelpText))
            GUILayout.Box(m_connectHelpText);
          GUILayout.Space(10);

          if (GUILayout.Button("Host", GUILayout.Height(45)))
          {
            // A banned nickname makes the click return before any other check, so the warning box
            // above is its only feedback.
            if (ServerValraraPlayer.HaveBaned(ValraraInitializedPlayer.u_playerNickname))
              return;
            // Reset on every click; an empty name sets it and skips IsWrongNickname, so only the
            // "Enter the nickname." box shows.
            m_enterNickname = false;
            if (string.IsNullOrEmpty(ValraraInitializedPlayer.u_playerNickname))
              m_enterNickname = true;
            else if (!IsWrongNickname())
            {
              m_hostWinow = true;
              // Once the name passes, old help texts and nickname messages are cleared before the
              // host window opens.
              ToDefault();
              SoundManager.Singleton.PlaySound("UIClick");
            }
          }
          if (GUILayout.Button("Connect", GUILayout.Height(45)))
          {
            if (ServerValraraPlayer.HaveBaned(ValraraInitializedPlayer.u_playerNickname))
              return;
            m_enterNickname = false;
            if (string.IsNullOrEmpty(ValraraInitializedPlayer.u_playerNickname))
              m_enterNickname = true;
            else if (!IsWrongNickname())
            {
              m_connectTypeWindow = true;
              ToDefault();
              SoundManager.Singleton.PlaySound("UIClick");
            }
          }

          GUILayout.FlexibleSpace();

          if (GUILayout.Button("Test client connection.", GUILayout.Height(30)))
          {
            // Only sets the flag; the test branch below is drawn from the next frame.
            m_testConnection = true;
          }

          GUILayout.Box("Singleplayer features has been disabled\nin this version of modification.", GUILayout.Height(60));
        }

        // Test client connection 
        else
        {
          if (!doneTesting)
          {
            // Called once per frame until a final result arrives, since Network.TestConnection is
            // polled and reports Undetermined until it finishes.
            TestConnection();
          }
          else
          {
            // Once testing is done, the NAT advice is rebuilt every frame from useNat.
            if (useNat)
              shouldEnableNatMessage = "When starting a server the NAT feature should be enabled!";
            else
              shouldEnableNatMessage = "NAT not needed.";

            testStatus = "Done testing!";
          }

          GUILayout.Label("Current Status: \n" + testStatus);
          GUILayout.Label("Test result: \n" + testMessage);
          GUILayout.Label("NAT status: \n" + shouldEnableNatMessage);
          GUILayout.FlexibleSpace();

          if (GUILayout.Button("Back"))
          {
            // All test state is reset before leaving, so the next test starts from the beginning.
            Restart();
            m_testConnection = false;
          }
        }
      }

      // Drawn after the code above, so on the frame a button opens a window that window is already
      // drawn below the selection buttons.
      if (m_hostWinow)
      {
        _hostWindow();
        return;
      }
      else if (m_connectWindow)
      {
        _connectWindow();
        return;
      }
    }

    private static void _hostWindow()
    {
      if (!string.IsNullOrEmpty(m_hostHelpText))
      {
        GUILayout.Box(m_hostHelpText);
        GUILayout.Space(15);
      }
      else
        GUILayout.Space(5);
      GUILayout.Label("Game name: ");
      ValraraInitializedPlayer.u_hostGameName = GUILayout.TextField(ValraraInitializedPlayer.u_hostGameName);
      GUILayout.Space(3);
      GUILayout.Label("Password: (Leave empty if you not want.)");
      ValraraInitializedPlayer.u_hostPassword = GUILayout.TextField(ValraraInitializedPlayer.u_hostPassword);
      GUILayout.Space(3);
      GUILayout.Label("Port: ");
      // TryParse writes its result straight into the settings field and writes 0 when the text is
      // not a whole number, for example "abc" or an empty field.
      int.TryParse(GUILayout.TextField(ValraraInitializedPlayer.u_hostText.ToString()), out ValraraConfiguration.m_used.m_hostText);
      GUILayout.Space(3);
      m_useHostNat = GUILayout.Toggle(m_useHostNat, "Use NAT.");
      GUILayout.Label("(For hamachi connection it should be\n always enabled.)");
      GUILayout.Space(3);
      GUILayout.Label("Max players: " + ValraraInitializedPlayer.u_hostPlayers);
      // The slider runs from 2 to 16 and is rounded to the nearest whole number, so 7.6 becomes 8.
      ValraraInitializedPlayer.u_hostPlayers = Mathf.RoundToInt(GUILayout.HorizontalSlider(ValraraInitializedPlayer.u_hostPlayers, 2f, 16f));
      if (GUILayout.Button("Host", GUILayout.Height(40)))
      {
        if (ServerValraraPlayer.HaveBaned(ValraraInitializedPlayer.u_hostGameName))
        {
          m_hostHelpText = "Your game name contains banned word :/";
          return;
        }
        // A port below 1 is replaced by the default 26656 before the server starts.
        if (ValraraInitializedPlayer.u_hostText < 1)
          ValraraInitializedPlayer.u_hostText = 26656;
        NetworkConnectionError networkConnectionError = NetworkConnectionError.NoError;
        if (string.IsNullOrEmpty(ValraraConfiguration.m_used.m_hostPassword)) // Without password.
        {
          networkConnectionError = Network.InitializeServer(ValraraInitializedPlayer.u_hostPlayers, ValraraInitializedPlayer.u_hostText, m_useHostNat);
        }
        else
        {
          // The server is started the same way in both branches; this one also sets
          // Network.incomingPassword, which clients must match in Network.Connect.
          networkConnectionError = Network.InitializeServer(ValraraInitializedPlayer.u_hostPlayers, ValraraInitializedPlayer.u_hostText, m_useHostNat);
          Network.incomingPassword = ValraraInitializedPlayer.u_hostPassword;
        }
        if (networkConnectionError == NetworkConnectionError.NoError)
        {
          ValraraMaestro.isSuccesRegisterMessageSended = false;
          // The comment carries the nickname and mod version joined by ';', for example "Player;"
          // followed by the version string.
          MasterServer.RegisterHost(ValraraMaestro.m_hostNamespace, ValraraConfiguration.m_used.m_hostGameName, $"{ValraraInitializedPlayer.u_playerNickname};{ValraraInitialize.m_valrara_version}");
        }
        else
        {
          // The error is shown at the top of the host window from the next frame on.
          m_hostHelpText = "Network host error: " + networkConnectionError.ToString();
        }

        SoundManager.Singleton.PlaySound("UIClick");
      }
      GUILayout.FlexibleSpace();
      if (GUILayout.Button("Back", GUILayout.Height(35)))
      {
        m_hostWinow = false;
        SoundManager.Singleton.PlaySound("UIClick");
      }
    }
    private static void _connectWindow()
    {
      if (!string.IsNullOrEmpty(m_connectHelpText))
      {
        GUILayout.Box(m_connectHelpText);
        GUILayout.Space(15);
      }
      else
        GUILayout.Space(5);
      GUILayout.Label("IP Address: ");
      ValraraInitializedPlayer.u_connectText = GUILayout.TextField(ValraraInitializedPlayer.u_connectText);
      GUILayout.Space(3);
      GUILayout.Label("Password: ");
      // Password
      ValraraConfiguration.m_used.m_connectPassword = GUILayout.PasswordField(ValraraConfiguration.m_used.m_connectPassword, '*');
      GUILayout.Space(3);
      if (GUILayout.Button("Connect", GUILayout.Height(40)))
      {
        string[] ipAndPort = ValraraInitializedPlayer.u_connectText.Split(':');
        int port;
        if (ipAndPort.Length == 2 && int.TryParse(ipAndPort[1], out port))
        {
          // NoError only means the attempt was started; Unity reports later, in separate
          // callbacks, whether the connection succeeded.
          NetworkConnectionError networkConnectionError = Network.Connect(ipAndPort[0], port, ValraraConfiguration.m_used.m_connectPassword);
          if (networkConnectionError == NetworkConnectionError.NoError)
          {
            ToDefault();
            ValraraInitializedPlayer._connectingToServer = true;
          }
          else
          {
            // Old help texts are cleared first, so the error set on the next line stays shown.
            ToDefault();
            m_connectHelpText = "Network connection error: " + networkConnectionError.ToString();
          }
        }
        else
        {
          // This message is not cleared first, so it replaces any earlier text until the next
          // ToDefault.
          m_connectHelpText = "Wrong ipaddress given.";
        }

        SoundManager.Singleton.PlaySound("UIClick");
      }
      GUILayout.FlexibleSpace();
      if (GUILayout.Button("Back", GUILayout.Height(35)))
      {
        m_connectWindow = false;
        SoundManager.Singleton.PlaySound("UIClick");
      }
    }

    /// <summary>
    /// Puts every test field back to its starting value; the port shown in messages is taken from
    /// the current hosting port.
    /// </summary>
    private static void Restart()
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

    /// <summary>
    /// Each call polls one result and updates the messages. Only the cases that set doneTesting end
    /// the polling. Undetermined, PublicIPNoServerStarted and unknown results leave it unchanged,
    /// so the next frame polls again.
    /// </summary>
    private static void TestConnection()
    {
      connectionTestResult = Network.TestConnection();
      switch (connectionTestResult)
      {
        case ConnectionTesterStatus.Error:
          testMessage = "Problem determining NAT capabilities";
          doneTesting = true;
          break;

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
          // On the first blocked result a NAT test starts with a ten-second deadline. If it starts
          // at Time.time 42, timer becomes 52, and a result that is still blocked after 52 sets
          // useNat and ends the test.
          testMessage = "Non-connectable public IP address (port " +
            serverPort + " blocked), running a server is impossible.";
          useNat = false;

          // If no NAT punchthrough test has been performed on this public 
          // IP, force a test
          if (!probingPublicIP)
          {
            connectionTestResult = Network.TestConnectionNAT();
            probingPublicIP = true;
            testStatus = "Testing if blocked public IP can be circumvented";
            timer = Time.time + 10;
          }
          // NAT punchthrough test was performed but we still get blocked
          else if (Time.time > timer)
          {
            probingPublicIP = false;     // reset
            useNat = true;
            doneTesting = true;
          }
          break;

        case ConnectionTesterStatus.PublicIPNoServerStarted:
          // doneTesting stays unchanged here, so polling goes on and this message keeps showing.
          testMessage = "Public IP address but server not initialized, " +
            "it must be started to check server accessibility. Go to Host -> Host -> Test server connection.";
          break;

        case ConnectionTesterStatus.LimitedNATPunchthroughPortRestricted:
          testMessage = "Limited NAT punchthrough capabilities. Cannot "
            + "connect to all types of NAT servers. Running a server "
            + "is ill advised as not everyone can connect.";
          useNat = true;
          doneTesting = true;
          break;

        case ConnectionTesterStatus.LimitedNATPunchthroughSymmetric:
          testMessage = "Limited NAT punchthrough capabilities. Cannot "
            + "connect to all types of NAT servers. Running a server "
            + "is ill advised as not everyone can connect.";
          useNat = true;
          doneTesting = true;
          break;

        case ConnectionTesterStatus.NATpunchthroughAddressRestrictedCone:
        case ConnectionTesterStatus.NATpunchthroughFullCone:
          testMessage = "NAT punchthrough capable. Can connect to all "
            + "servers and receive connections from all clients. Enabling "
            + "NAT punchthrough functionality.";
          useNat = true;
          doneTesting = true;
          break;

        default:
          // doneTesting is not set for an unknown result, so the test keeps polling.
          testMessage = "Error in test routine, got " + connectionTestResult;
          break;
      }   // End of switch
    }   // End of TestConnection
  }
}
