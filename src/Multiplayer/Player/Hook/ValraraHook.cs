/*
 * Keeps one small capsule per networked player as that player's hook model and moves it each frame
 * to the hand position and view rotation that ValraraMovment reports for that player. The local
 * player's capsule is made but hidden. Once the game has started, it also replaces the
 * ItemCollector under the local player with a ValraraItemCollector, carrying over the pickup
 * particles, and publishes it in m_itemCollector. _tryToClearHook destroys every model and resets
 * that reference, so the swap runs again in the next game.
 */
using System.Collections.Generic;
using UnityEngine;
using Valrara.Multiplayer.Hook;
using Valrara.Multiplayer.Player.Movment;

namespace Valrara.Multiplayer.Player.Hook
{
    /// <summary>
    /// Keeps a hook model at every player's hand and swaps the local hook's collector for the
    /// networked ValraraItemCollector.
    /// </summary>
    public class ValraraHook : MonoBehaviour
    {
        /// <summary>
        /// Keyed by player; MakeHookForPlayer removes any existing entry first, so Add never meets
        /// a duplicate key.
        /// </summary>
        internal static Dictionary<NetworkPlayer, Transform> m_hooks = new Dictionary<NetworkPlayer, Transform>();
        public static ValraraItemCollector m_itemCollector { get; private set; }

        private void Awake()
        {
            DebugPlus.Log("ValraraHook Ready!");
            return;
        }

        /// <summary>
        /// Makes a hook model for that player; one's own stays hidden.
        /// </summary>
        public static void MakeHookForPlayer(NetworkPlayer _player)
        {
            __tryToDestroyPlayerHook(_player);
            Transform _hook = GameObject.CreatePrimitive(PrimitiveType.Capsule).transform;
            // The collider is turned off so the capsule takes no part in collisions.
            _hook.GetComponent<CapsuleCollider>().enabled = false;
            _hook.localScale = new Vector3(0.1f, 0.2f, 0.1f);
            _hook.name = "hookOfPlayer_" + _player.ToString();
            if (_player == Network.player)
            {
                _hook.gameObject.SetActive(false);
            }
            m_hooks.Add(_player, _hook);
            DebugPlus.Log("Hook for player [" + _player.ToString() + "] made.");
            return;
        }

        internal static void __tryToDestroyPlayerHook(NetworkPlayer _player)
        {
            Transform _hook;
            if (m_hooks.TryGetValue(_player, out _hook))
            {
                if (_hook != null)
                {
                    Destroy(_hook.gameObject);
                }
                // The entry is removed even when its Transform was already destroyed, so no dead
                // entry is left behind.
                m_hooks.Remove(_player);
            }
            return;
        }

        internal static void _tryToClearHook()
        {
            foreach (Transform _hook in m_hooks.Values)
            {
                if (_hook != null)
                {
                    Destroy(_hook.gameObject);
                }
            }
            // Cleared after the loop, because changing a dictionary while enumerating it throws.
            m_hooks.Clear();
            m_itemCollector = null;
            return;
        }

        private void Update()
        {
            if (!ValraraBasePlayerManagment.m_gameStarted || ValraraInitializedPlayer.r_initializedPlayer == null)
            {
                return;
            }
            // Swap the local hook's collector once, copying its settings.
            if (m_itemCollector == null)
            {
                // The true argument includes inactive children, so a collector on a hidden object
                // is still found.
                ItemCollector _old = ValraraInitializedPlayer.r_initializedPlayer.GetComponentInChildren<ItemCollector>(true);
                // A collector that is already a ValraraItemCollector is reused as it is. While
                // none is found, m_itemCollector stays null and the search repeats next frame.
                if (_old != null && !(_old is ValraraItemCollector))
                {
                    m_itemCollector = _old.gameObject.AddComponent<ValraraItemCollector>();
                    m_itemCollector.pickupParticles = _old.pickupParticles;
                    Destroy(_old);
                    DebugPlus.Log("Hook itemCollector swap done.");
                }
                else if (_old != null)
                {
                    m_itemCollector = (ValraraItemCollector)_old;
                }
            }
            foreach (KeyValuePair<NetworkPlayer, Transform> _hook in m_hooks)
            {
                ValraraMovment.ViewData _view = ValraraMovment.GetViewData(_hook.Key);
                if (_hook.Value != null && _view != null && _view.m_trasfrom != null)
                {
                    _hook.Value.position = _view.m_handPosition;
                    _hook.Value.rotation = _view.m_trasfrom.rotation;
                }
            }
            return;
        }
    }
}
