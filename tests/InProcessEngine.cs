// Test helper: runs the engine stand-in, the game's scenes and the mod inside the test process.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valrara.Multiplayer;
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Plank;
using Valrara.Multiplayer.Shark;
using Valrara.Multiplayer.UI.Fragment;
using Xunit;

namespace Valrara.Tests
{
    /// <summary>
    /// Boots the mod once into a shared temporary folder, then drives engine frames until a
    /// condition holds. Tests in the InProcess collection run one after another because they share
    /// static engine state and the current directory. InMenu and InGame bring that state to a known
    /// menu or a hosted game. Call, Field, Player and From reach private members and build network
    /// values through reflection.
    /// </summary>
    [CollectionDefinition("InProcess", DisableParallelization = true)]
    public class InProcessCollection { }

    /// <summary>Base of the in-process tests: the mod's folder is the current directory while a test runs.</summary>
    public abstract class InProcessTest : IDisposable
    {
        /// <summary>
        /// The field is read before the base constructor runs Boot, which moves into the shared
        /// folder, so Dispose restores the directory from before the test.
        /// </summary>
        private readonly string m_oldDirectory = Directory.GetCurrentDirectory();
        protected InProcessTest() { InProcessEngine.Boot(); }
        public void Dispose() { Directory.SetCurrentDirectory(m_oldDirectory); }
    }

    internal static class InProcessEngine
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static string s_folder;

        /// <summary>Once per process: a fresh folder, the main menu scene, the mod started, the first-start notice accepted.</summary>
        public static void Boot()
        {
            // A set folder means the boot already ran in this process, so later tests only move
            // back into it.
            if (s_folder != null)
            {
                Directory.SetCurrentDirectory(s_folder);
                return;
            }
            s_folder = Path.Combine(Path.GetTempPath(), "valrara-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(s_folder);
            Directory.SetCurrentDirectory(s_folder);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(s_folder, true); } catch (IOException) { } };
            Environment.SetEnvironmentVariable("VALRARA_MASTER_DIR", Path.Combine(s_folder, "master"));
            GameScenes.Register();
            SceneManager.LoadScene("MainMenuScene");
            EngineLoop.RunFrame();
            ValraraInitialize.OnValraraInit();
            RunUntil(() => GuiRecorder.LastFrameText.Contains("== //Valrara informations. =="));
            Assert.True(GuiRecorder.Click("OK", 1));
            RunUntil(() => ValraraConfiguration.m_used.m_infoAccepted);
        }

        /// <summary>The main menu with no connection and every menu window closed.</summary>
        public static void InMenu()
        {
            if (Network.isServer || Network.isClient)
                Network.Disconnect();
            _uiMainMenu.m_hostWinow = _uiMainMenu.m_connectWindow = _uiMainMenu.m_connectTypeWindow = false;
            _uiMainMenu.m_wrongNickname = _uiMainMenu.m_enterNickname = false;
            _uiMainMenu.m_hostHelpText = string.Empty;
            // The wait also requires the test client button in the last drawn GUI.
            RunUntil(() => SceneManager.GetActiveScene().name == "MainMenuScene" && !Network.isServer
                && GuiRecorder.LastFrameText.Contains("[Test client connection.]"));
        }

        /// <summary>A started game hosted by this process: player, own shark copy and plank spawner in place.</summary>
        public static void InGame()
        {
            // An already started hosted game is reused. Otherwise a server for 4 connections opens
            // on a port chosen by binding port 0, and the start RPC goes to everyone once this
            // process's own player is registered.
            if (!ValraraBasePlayerManagment.m_gameStarted || !Network.isServer)
            {
                InMenu();
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Assert.Equal(NetworkConnectionError.NoError, Network.InitializeServer(4, port, false));
                RunUntil(() => ValraraBasePlayerManagment.GetPlayer(Network.player) != null);
                ValraraMaestro.m_maestro.m_networkView.RPC("RpcStartGame", RPCMode.All);
            }
            RunUntil(() => ValraraShark.m_myValraraShark != null && ValraraShark.GetShark(ValraraShark.m_myValraraShark.name) != null
                && ValraraPlankSpawner.m_valraraPlankSpawner != null && PlayerInventory.Singleton != null);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                EngineLoop.RunFrame();
        }

        public static void RunUntil(Func<bool> done, double seconds = 15)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // done is checked before each frame, so a condition already met runs no frame; each
            // pass runs one frame and then sleeps 5 ms.
            while (!done())
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Condition not met; last GUI:\n" + GuiRecorder.LastFrameText);
                EngineLoop.RunFrame();
                Thread.Sleep(5);
            }
        }

        /// <summary>Calls a (private) method of the mod by name and argument count.</summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            // Single throws when no method, or more than one, has this name and argument count.
            MethodInfo m = type.GetMethods(Any).Single(x => x.Name == name && x.GetParameters().Length == args.Length);
            // A Type target is called as static with a null instance; the invocation wrapper is
            // removed so the test sees the mod's own exception.
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// Only static fields are read, since GetValue is given no instance.
        /// </summary>
        public static object Field(Type type, string name) { return type.GetField(name, Any).GetValue(null); }

        /// <summary>A connection's player as the network would name it (server 0, clients 1, 2, ...; -1 a local call).</summary>
        public static NetworkPlayer Player(int index)
        {
            return (NetworkPlayer)Activator.CreateInstance(typeof(NetworkPlayer), Any, null,
                new object[] { index, "guid" + index, "127.0.0.1", 26000 + index }, null);
        }

        public static NetworkMessageInfo From(int sender)
        {
            // The struct is boxed first so SetValue changes the boxed value that is then unboxed;
            // setting the field on an unboxed struct would change only a temporary copy.
            object info = default(NetworkMessageInfo);
            typeof(NetworkMessageInfo).GetField("m_Sender", Any).SetValue(info, Player(sender));
            return (NetworkMessageInfo)info;
        }
    }
}
