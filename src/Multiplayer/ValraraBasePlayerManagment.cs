/*
 * Runs the connection handshake and the player list over Unity's legacy NetworkView RPCs. When a
 * client sends its version, the server answers RpcVersionOK with 1 or 0 and closes the connection
 * on a mismatch. After a 1, the client sends its nickname and colour through RpcWriteData. The
 * server checks the sender, the authorisation and that the nickname is unique, then broadcasts
 * RpcWriteRealPlayer to everyone and sends the map name. m_serverPlayers holds the connections the
 * server has authorised, while m_players is the player list kept on every peer. Static flags track
 * the received map and the game-start phases.
 */
using System.Collections.Generic;
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Player.Hook;
using Valrara.Multiplayer.Player.Movment;
using Valrara.Multiplayer.Shark;
using Valrara.Multiplayer.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Valrara.Multiplayer
{
    public class ValraraBasePlayerManagment : MonoBehaviour
    {
        /// <summary>
        /// Filled only on the server, in RpcSendMyVersion. RpcWriteData looks an entry up here to
        /// confirm that the version check passed before the player is accepted.
        /// </summary>
        internal static List<ServerValraraPlayer> m_serverPlayers = new List<ServerValraraPlayer>();
        /// <summary>
        /// The player list on every peer. It is added to by RpcWriteRealPlayer and removed from by
        /// RpcClearRealPlayer, and it is searched by network player or nickname.
        /// </summary>
        internal static List<RealPlayer> m_players = new List<RealPlayer>();
        public static bool m_isMapReceived { get; private set; }
        public static string m_receivedMapName { get; private set; }
        public static bool m_startingTheGame { get; internal set; }
        public static bool m_gameStarted { get; internal set; }
        public static ValraraBasePlayerManagment _valraraBasePlayerManagment { get; private set; }
        /// <summary>
        /// Taken from the same GameObject in Awake. Every RPC in this class is sent through it, so
        /// Awake must run before any call.
        /// </summary>
        public NetworkView m_networkView { get; private set; }
        private void Awake()
        {
            _valraraBasePlayerManagment = this;
            m_networkView = GetComponent<NetworkView>();
            return;
        }
        /// <summary>
        /// Searches the list in order and returns null when the connection was never authorised.
        /// </summary>
        public static ServerValraraPlayer GetServerPlayer(NetworkPlayer _player)
        {
            foreach (ServerValraraPlayer m_serverPlayer in m_serverPlayers)
            {
                if (m_serverPlayer.m_networkPlayer == _player) return m_serverPlayer;
            }
            return null;
        }
        [RPC]
        void RpcSendMyVersion(NetworkPlayer player, string version)
        {
            if (ValraraInitialize.m_valrara_version != version)
            {
                DebugPlus.LogWarning("Server received wrong valrara version from connection (client: " + version + ") (your: " + ValraraInitialize.m_valrara_version + " )");
                m_networkView.RPC("RpcVersionOK", player, 0, ValraraInitialize.m_valrara_version);
                Network.CloseConnection(player, true);
                ValraraChatWindow.SendHostMessage(ValraraChatWindow.HostMessageType.SYSTEM, true, "Host rejected new connection because has an incorrect version (" + version + ").");
            }
            else
            {
                DebugPlus.Log("New connection accepted. Version of new client == " + version + " (your: " + ValraraInitialize.m_valrara_version + " )");
                m_networkView.RPC("RpcVersionOK", player, 1, ValraraInitialize.m_valrara_version);
                ServerValraraPlayer p = new ServerValraraPlayer(player);
                p.authoryzed = true;
                m_serverPlayers.Add(p);
                return;
            }
            return;
        }
        [RPC]
        void RpcVersionOK(int _is, string _version)
        {
            if (_is == 1)
            {
                DebugPlus.Log("Server&&Client version OK.");
                m_networkView.RPC("RpcWriteData", RPCMode.Server, Network.player, ValraraInitializedPlayer.u_playerNickname, UI.Fragment._uiLobbyMenu.m_colorR, UI.Fragment._uiLobbyMenu.m_colorG, UI.Fragment._uiLobbyMenu.m_colorB);
            }
            else
            {
                DebugPlus.LogError("Got disconnected by wrong version (your: " + ValraraInitialize.m_valrara_version + " ) (server: " + _version + " )");
                ValraraInitializedPlayer._customDisconnectionType = ValraraInitializedPlayer.CustomDisconnectionType.WRONG_VERSION;
            }
            ValraraInitializedPlayer._serverVersion = _version;
            return;
        }
        [RPC]
        void RpcWriteData(NetworkPlayer _player, string _nickname, float colorR, float colorG, float colorB, NetworkMessageInfo info)
        {
            // The call is accepted when the named player is the actual sender. It is also accepted
            // when the named player is this machine and the sender reads as "-1", which is the
            // case that lets the host register its own data.
            if (info.sender != _player && !(_player == Network.player && info.sender.ToString() == "-1"))
            {
                return;
            }
            ServerValraraPlayer p = GetServerPlayer(_player);
            if (p == null)
            {
                Network.CloseConnection(_player, true);
                return;
            }
            if (!p.authoryzed)
            {
                Network.CloseConnection(_player, true);
                return;
            }
            // Nicknames are compared case-sensitively against the player list. A duplicate is told
            // why before its connection is closed.
            if (GetPlayer(_nickname) != null)
            {
                m_networkView.RPC("RpcIDisconnectedByNick", _player, _nickname);
                Network.CloseConnection(_player, true);
                return;
            }
            p.m_nickName = _nickname;
            // isHost is 1 only when the new player is this machine. isNew is always 1 here, so
            // every peer posts a "connected" chat line.
            m_networkView.RPC("RpcWriteRealPlayer", RPCMode.All, _player, _nickname, System.Convert.ToInt32(Network.player == _player), System.Convert.ToInt32(true), colorR, colorG, colorB);
            // A late joiner gets the map name only if the server has already received one.
            if (!string.IsNullOrEmpty(m_receivedMapName))
            {
                m_networkView.RPC("RpcSendMapName", _player, m_receivedMapName);
            }
            return;
        }
        [RPC]
        void RpcIDisconnectedByNick(string nickname)
        {
            ValraraInitializedPlayer._customDisconnectionType = ValraraInitializedPlayer.CustomDisconnectionType.USED_NIKCNAME;
            return;
        }
        public static RealPlayer GetPlayer(NetworkPlayer m_player)
        {
            foreach (RealPlayer m_p in m_players)
            {
                if (m_p.m_networkPlayer == m_player) return m_p;
            }
            return null;
        }
        public static RealPlayer GetPlayer(string m_nick)
        {
            foreach (RealPlayer m_p in m_players)
            {
                if (m_p.m_nickName == m_nick) return m_p;
            }
            return null;
        }
        [RPC]
        void RpcWriteRealPlayer(NetworkPlayer _player, string _nickname, int isHost, int isNew, float colorR, float colorG, float colorB)
        {
            // A player who is already listed is ignored, so a repeated broadcast adds no duplicate
            // entry.
            if (GetPlayer(_player) != null)
            {
                return;
            }
            RealPlayer p = new RealPlayer(_player);
            p.m_nickName = _nickname;
            p.m_isHost = System.Convert.ToBoolean(isHost);
            p.m_color = new Color(colorR, colorG, colorB);
            m_players.Add(p);
            if (System.Convert.ToBoolean(isNew)) ValraraChatWindow.SendInbuildMessage(false, _nickname + " connected to server.");
            return;
        }
        [RPC]
        void RpcClearRealPlayer(NetworkPlayer _player)
        {
            RealPlayer p = GetPlayer(_player);
            if (p == null)
            {
                return;
            }
            m_players.Remove(p);
            ValraraChatWindow.SendInbuildMessage(false, p.m_nickName + " disconnected form server.");
            // The player's view, hook and shark are cleaned up after the player leaves the list.
            ValraraMovment.__tryToDestroyView(_player);
            ValraraHook.__tryToDestroyPlayerHook(_player);
            ValraraShark._tryToClearPlayerShark(_player);
            // While the game is starting, the server saves only if every remaining non-host player
            // has finished sending items. If several players have not finished, the last one found
            // is the one named; with A finished and B and C not, the log names C.
            if (Network.isServer && m_startingTheGame)
            {
                RealPlayer notDone = null;
                RealPlayer host = GetPlayer(Network.player);
                foreach (RealPlayer item in m_players)
                {
                    if (!item.m_sendingItemsDone && item != host)
                    {
                        notDone = item;
                    }
                }
                if (notDone == null)
                {
                    DebugPlus.Log("Saving. (ByDisconnectedPlayer)");
                    ValraraSaveMaestro._valraraSaveMaestro.StartCoroutine(ValraraSaveMaestro._valraraSaveMaestro.SaveValraraGame(ValraraConfiguration.m_used.m_hostGameName));
                }
                else
                {
                    DebugPlus.Log("Player " + notDone.m_nickName + " is still not done with sending. (ByDisconnectedPlayer)");
                }
            }
            return;
        }
        [RPC]
        void RpcUpdateMyColor(NetworkPlayer _player, float colorR, float colorG, float colorB)
        {
            RealPlayer p = GetPlayer(_player);
            if (p == null)
            {
                return;
            }
            p.m_color = new Color(colorR, colorG, colorB);
            return;
        }
        [RPC]
        void RpcSendMapName(string _name)
        {
            // A null or empty name counts as no map received.
            if (string.IsNullOrEmpty(_name)) m_isMapReceived = false;
            else m_isMapReceived = true;
            m_receivedMapName = _name;
            return;
        }
        [RPC]
        void RpcDoNewMap()
        {
            m_isMapReceived = false;
            m_receivedMapName = string.Empty;
            return;
        }
        /// <summary>
        /// Only the server can cancel, and only during the starting phase. It restores
        /// maxConnections from the configured player count and tells the other peers to clear their
        /// flag.
        /// </summary>
        public static void CancelStartingTheGame()
        {
            if (!Network.isServer) return;
            if (!m_startingTheGame) return;
            Network.maxConnections = ValraraInitializedPlayer.u_hostPlayers;
            m_startingTheGame = false;
            _valraraBasePlayerManagment.m_networkView.RPC("RpcStartingGame", RPCMode.Others, false);
            return;
        }
        [RPC]
        void RpcStartingGame(bool value)
        {
            // A true is ignored while already starting, but a false is always applied.
            if (m_startingTheGame && value) return;
            m_startingTheGame = value;
            return;
        }
        [RPC]
        void RpcStartGame()
        {
            // A repeated call does nothing. Otherwise the start flag is cleared, a new game is
            // marked with a fixed save file name, and MainScene is loaded.
            if (m_gameStarted) return;
            m_startingTheGame = false;
            m_gameStarted = true;
            GameManager.CurrentGameFileName = "valraraSave.rgd";
            GameManager.IsInNewGame = true;
            SceneManager.LoadScene("MainScene");
            ValraraChatWindow.SendInbuildMessage(false, "The game started!");
            return;
        }
    }
}
