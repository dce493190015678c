/*
 * The entry point for start-up. OnValraraInit creates a hidden manager GameObject that survives
 * scene loads and adds ValraraMaestro to it. The application quits if that component cannot be
 * added, and any exception is logged. The class also holds the version strings and a wrapper
 * around the Windows MessageBox from user32.
 */
using System.Runtime.InteropServices;
using Valrara.Multiplayer;
using UnityEngine;

public class ValraraInitialize
{
    public static readonly string m_targetRaft = "v1.05";
    /// <summary>
    /// RpcSendMyVersion compares this against a client's version as an exact string match.
    /// </summary>
    public static readonly string m_valrara_version = "v1.02d_dev";
    [DllImport("User32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(System.IntPtr h, string m, string c, int type);
    [DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
    private static extern System.IntPtr GetActiveWindow();
    /// <summary>
    /// Type 0 shows a box with only an OK button, owned by the calling thread's active window. The
    /// call blocks until the user closes it.
    /// </summary>
    public static void ShowMessageBox(string Message, string Title)
    {
        MessageBox(GetWindowHandle(), Message, Title, 0);
        return;
    }
    public static System.IntPtr GetWindowHandle()
    {
        return GetActiveWindow();
    }
    public static void OnValraraInit()
    {
        try
        {
            Debug.Log("Valrara Initialize start!");
            GameObject gobj = new GameObject();
            // Kept across scene loads, so the manager survives the load of MainScene when the game
            // starts.
            Object.DontDestroyOnLoad(gobj);
            gobj.name = "_valraraManager";
            gobj.isStatic = true;
            if (gobj.AddComponent<ValraraMaestro>() != null)
            {
                Debug.Log("End of valrara Initialize.");
            }
            else
            {
                Debug.LogError("Fatal to initialize valrara. m_maestro == null");
                Application.Quit();
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError("An fatal initialization error. <StartMaestro>");
            Debug.LogException(ex);
        }
    }
}
