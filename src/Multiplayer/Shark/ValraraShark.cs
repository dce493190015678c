/*
 * Shares each player's shark over the network. Update looks for an unclaimed Shark, tags it with
 * ValraraSharkLocal and a "sharkOfPlayer_" name, and then broadcasts its position and rotation
 * whenever they change. RpcMakeSharkForPlayer clones that local shark for a named player and
 * removes its Shark script from the clone. The pose RPCs set targets that ValraraSharkLocal eases
 * each copy toward. Copies are kept in the static m_sharks list and looked up by name.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Valrara.Multiplayer.Shark
{
    public class ValraraShark : MonoBehaviour
    {
        #region Awake Replace

        /// <summary>
        /// Set by Awake to the latest instance.
        /// </summary>
        internal static ValraraShark _shark = null;
        public NetworkView m_networkView { get; private set; }

        private void Awake()
        {
            _shark = this;

            m_networkView = GetComponent<NetworkView>();
            DebugPlus.Log("ValraraShark Ready!");
        }

        #endregion

        #region Update Replace

        /// <summary>
        /// The shark this peer controls and its sync component. Both must be set for Update to
        /// broadcast, and RpcMakeSharkForPlayer clones m_myShark.
        /// </summary>
        public static global::Shark m_myShark { get; private set; }
        public static ValraraSharkLocal m_myValraraShark { get; private set; }

        internal static List<PlayerShark> m_sharks = new List<PlayerShark>();

        /// <summary>
        /// One shark copy: its owner, its sync component, and the name that the pose RPCs are
        /// matched on.
        /// </summary>
        public class PlayerShark
        {
            public NetworkPlayer m_player;
            public ValraraSharkLocal m_localShark = null;
            public string name = string.Empty;
        }

        /// <summary>
        /// Returns the first entry with the given name, or null.
        /// </summary>
        public static PlayerShark GetShark(string sharkName)
        {
            foreach (PlayerShark player_shark in m_sharks)
            {
                if (player_shark.name == sharkName)
                {
                    return player_shark;
                }
            }
            return null;
        }

        /// <summary>
        /// Destroys and unregisters each copy owned by the player. Looping over an array copy
        /// allows removing from the list during the loop.
        /// </summary>
        internal static void _tryToClearPlayerShark(NetworkPlayer player)
        {
            foreach (PlayerShark player_shark in m_sharks.ToArray())
            {
                if (player_shark.m_player == player)
                {
                    if (player_shark.m_localShark != null)
                    {
                        Destroy(player_shark.m_localShark.gameObject);
                    }
                    m_sharks.Remove(player_shark);
                }
            }
        }

        /// <summary>
        /// Forgets the local shark so that Update searches for one again, and destroys all copies
        /// before emptying the list.
        /// </summary>
        internal static void _tryToClearShark()
        {
            m_myShark = null;
            m_myValraraShark = null;
            foreach (PlayerShark player_shark in m_sharks)
            {
                if (player_shark.m_localShark != null)
                {
                    Destroy(player_shark.m_localShark.gameObject);
                }
            }
            m_sharks.Clear();
        }


        private void Update()
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
            {
                return;
            }

            if ((!Network.isClient && !Network.isServer))
            {
                return;
            }

            if (ValraraInitializedPlayer.r_initializedPlayer == null)
            {
                return;
            }

            if (m_myShark != null && m_myValraraShark != null)
            {
                #region Position and Rotation

                // Poses are sent only when they change and are keyed by the transform name. The
                // last sent values are kept on the ValraraSharkLocal component.
                if (m_myValraraShark.m_position != m_myValraraShark.transform.position)
                {
                    m_myValraraShark.m_position = m_myValraraShark.transform.position;
                    m_networkView.RPC("RpcSendSharkPosition", RPCMode.All,
                                      m_myValraraShark.transform.name,
                                      m_myValraraShark.m_position);
                }

                if (m_myValraraShark.m_rotation != m_myValraraShark.transform.rotation)
                {
                    m_myValraraShark.m_rotation = m_myValraraShark.transform.rotation;
                    m_networkView.RPC("RpcSendSharkRotation", RPCMode.All,
                                      m_myValraraShark.transform.name,
                                      m_myValraraShark.m_rotation);
                }

                #endregion

                if (Input.GetKeyDown(KeyCode.Keypad7)) // FOR DEBUG ONLY!
                {
                    m_myShark.Damage(10000);
                }

            }
            else
            {
                // We have not yet found our shark, and we are not removing it.

                m_myShark = FindObjectOfType<global::Shark>();

                // Skip a shark that already belongs to a player.
                if (m_myShark != null && m_myShark.name.StartsWith("sharkOfPlayer_"))
                {
                    m_myShark = null;
                }

                if (m_myShark != null)
                {
                    // The isMine flag set below stops ValraraSharkLocal from interpolating the
                    // shark this client drives.
                    m_myValraraShark = m_myShark.transform.gameObject.AddComponent<ValraraSharkLocal>();
                    if (m_myValraraShark != null)
                    {
                        DebugPlus.Log("ValraraShark OK.");
                        m_myValraraShark.isMine = true;
                        // The prefix marks the shark as claimed so that the search above skips it.
                        // The number is a random value from 33 to 3333332.
                        m_myValraraShark.transform.name = "sharkOfPlayer_" + Random.Range(33, 3333333);
                        DebugPlus.Log("My shark: " + m_myValraraShark.transform.name);
                    }
                    else
                    {
                        DebugPlus.Log("ValraraShark NO.");
                    }
                }

            }
        }

        #endregion

        #region RPC

        [RPC]
        private void RpcMakeSharkForPlayer(NetworkPlayer player, Vector3 position, string sharkName)
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
            {
                return;
            }

            // A name that is already registered is refused.
            if (GetShark(sharkName) != null)
            {
                DebugPlus.LogError("Shark " + sharkName + " already exist.");
                return;
            }

            // Requires m_myShark, since the copy is cloned from the local shark.
            GameObject newSharkIdealWaifu = Instantiate(m_myShark.gameObject, position, Quaternion.identity);
            newSharkIdealWaifu.name = sharkName;

            // Once the Shark component is removed, only ValraraSharkLocal moves the copy, and
            // FindObjectOfType<Shark> no longer returns it after destruction.
            global::Shark sharkGetOut = newSharkIdealWaifu.GetComponent<global::Shark>();
            if (sharkGetOut != null)
            {
                Destroy(sharkGetOut); // Без перенатягиваний при повторном спавне.
            }
            else
            {
                DebugPlus.LogError("Failed to destroy old shark script.");
            }

            PlayerShark newShark = new PlayerShark()
            {
                m_player = player,
                name = sharkName
            };

            newShark.m_localShark = newSharkIdealWaifu.AddComponent<ValraraSharkLocal>();
            // The starting target is the spawn position, so the copy stays put until the first
            // position RPC arrives.
            newShark.m_localShark.m_position = position;
            newShark.m_localShark.isMine = false;

            // A copy made for this peer's own player is hidden, because that player's shark is
            // already shown locally as m_myShark.
            if (Network.player == player)
            {
                newSharkIdealWaifu.SetActive(false);
            }

            m_sharks.Add(newShark);
            DebugPlus.Log("Player shark [" + sharkName + "] was successfuly created! [Player: " + player.guid + " ]");
        }

        [RPC]
        private void RpcSendSharkRotation(string name, Quaternion _rotation)
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
            {
                return;
            }

            // Unknown names are logged and ignored.
            PlayerShark player_shark = GetShark(name);
            if (player_shark == null)
            {
                DebugPlus.LogError("Failed to find shark of player [" + name + "] (rotationset)");
                return;
            }

            // Only the target is set here; ValraraSharkLocal eases the copy toward it.
            player_shark.m_localShark.m_rotation = _rotation;
        }

        [RPC]
        private void RpcSendSharkPosition(string name, Vector3 _position)
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
            {
                return;
            }

            PlayerShark player_shark = GetShark(name);
            if (player_shark == null)
            {
                DebugPlus.LogError("Failed to find shark of player [" + name + "] (positionset)");
                return;
            }

            player_shark.m_localShark.m_position = _position;
        }

        #endregion

    }
}
