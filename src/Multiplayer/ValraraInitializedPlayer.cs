/*
 * Keeps shared client state in static form: the connection and window flags, why the last
 * disconnect happened, the server's version, and references to gameplay objects. The u_ properties
 * pass reads and writes straight through to ValraraConfiguration.m_used, so they need a loaded
 * configuration and change it directly.
 */
using UnityEngine;
using Valrara.Multiplayer.Player.Hook;
using Valrara.Multiplayer.UI;
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Shark;
using Valrara.Multiplayer.Player.Movment;

namespace Valrara.Multiplayer
{
    public class ValraraInitializedPlayer : MonoBehaviour
    {
        public static bool _connectingToServer { get; internal set; }
        public static bool _valraraWindowActive { get; internal set; }
        /// <summary>
        /// ValraraBasePlayerManagment sets WRONG_VERSION when the server rejects the version and
        /// USED_NIKCNAME when the chosen nickname is taken.
        /// </summary>
        public enum CustomDisconnectionType
        {
            NONE,
            WRONG_VERSION,
            USED_NIKCNAME,
            UNKNOWN
        }
        public static CustomDisconnectionType _customDisconnectionType { get; internal set; }
        /// <summary>
        /// Set by RpcVersionOK to the version the server reported, whether or not the handshake
        /// succeeded.
        /// </summary>
        public static string _serverVersion { get; internal set; }
        public static bool _pauseMenu { get; internal set; }
        public static string u_playerNickname { get { return ValraraConfiguration.m_used.m_nickName; } set { ValraraConfiguration.m_used.m_nickName = value; } }
        public static string u_connectText { get { return ValraraConfiguration.m_used.m_connectText; } set { ValraraConfiguration.m_used.m_connectText = value; } }
        public static int u_hostText { get { return ValraraConfiguration.m_used.m_hostText; } set { ValraraConfiguration.m_used.m_hostText = value; } }
        public static string u_hostGameName { get { return ValraraConfiguration.m_used.m_hostGameName; } set { ValraraConfiguration.m_used.m_hostGameName = value; } }
        public static string u_hostPassword { get { return ValraraConfiguration.m_used.m_hostPassword; } set { ValraraConfiguration.m_used.m_hostPassword = value; } }
        /// <summary>
        /// CancelStartingTheGame reads this to restore the server's maximum number of connections.
        /// </summary>
        public static int u_hostPlayers { get { return ValraraConfiguration.m_used.m_hostPlayers; } set { ValraraConfiguration.m_used.m_hostPlayers = value; } }
        public static global::Player r_initializedPlayer { get; internal set; }
        public static PersonController r_initializedController { get; internal set; }
        public static BlockMenu r_blockMenu { get; internal set; }
        public static Inventory r_inventory { get; internal set; }
        /// <summary>
        /// Returns null when no inventory is set. Otherwise it looks up the component on each
        /// access, so the result can change if the component is added or removed.
        /// </summary>
        public static PlayerInventory r_playerInventory
        {
            get
            {
                if (r_inventory == null) return null;
                else
                    return r_inventory.GetComponent<PlayerInventory>();
            }
        }
        public static ValraraGameSave r_targetSaveToLoad { get; internal set; }
    }

}
