/*
 * Keeps a shared, networked registry of floating planks and moves each peer's copy to match. Once
 * the network is up, Update swaps the scene's PlankSpawner for a ValraraPlankSpawnerInstance.
 * After that, the server spawns planks by broadcasting RpcSendToMakePlank, and each peer builds
 * its own pooled object and a PlankData entry in the static m_planks list. Each frame the server
 * reports moved, undragged planks, while clients ease toward those reports. Dragged planks instead
 * ease toward positions from RpcDragPlank, and RpcCollectPlank returns a plank to the pool and
 * drops its entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Valrara.Multiplayer.Plank
{
    public class ValraraPlankSpawner : MonoBehaviour
    {
        #region Awake Replace

        /// <summary>
        /// Set by Awake to the latest instance. Other classes send their plank RPCs through its
        /// m_networkView, so it has to exist before any of them send.
        /// </summary>
        internal static ValraraPlankSpawner _valraraPlankSpawner { get; private set; } = null;
        public NetworkView m_networkView { get; private set; }

        private void Awake()
        {
            _valraraPlankSpawner = this;

            m_networkView = GetComponent<NetworkView>();
            DebugPlus.Log("ValraraPlankSpawner Ready!");
        }

        #endregion

        #region Update Replace

        /// <summary>
        /// The replacement spawner created by Update. While it is null, Update performs the swap
        /// instead of moving planks.
        /// </summary>
        public static ValraraPlankSpawnerInstance m_valraraPlankSpawner { get; private set; }

        /// <summary>
        /// Static, so it outlives any one instance. Entries are matched either by m_plankString or
        /// by the plank object's name, which is "_ofp" followed by that string.
        /// </summary>
        internal static List<PlankData> m_planks = new List<PlankData>();

        /// <summary>
        /// Per-plank sync state. Positions are stored as Vector2 values holding world x and z. The
        /// Vector3 properties rebuild them with y set to 0, so height is not synced.
        /// </summary>
        public class PlankData
        {
            public string m_plankString = string.Empty;
            public ItemIndex m_plankItemIndex = ItemIndex.None;
            public Transform m_plankTransform = null;
            public Vector2 m_lastServerPosition = Vector3.zero;
            public Vector3 m_newLastServerPosition // For slerp only.
            {
                get
                {
                    return new Vector3(m_lastServerPosition.x, 0f, m_lastServerPosition.y);
                }
            }
            /// <summary>
            /// Set by RpcTagPlankAsDragged. While it is true, the server stops reporting this
            /// plank's position, and peers other than m_dragger follow m_dragPosition.
            /// </summary>
            public bool m_isDragged = false;
            public NetworkPlayer m_dragger = default(NetworkPlayer);
            public Vector2 m_dragPosition = Vector3.zero;
            public Vector3 m_newDragPosition // For slerp only.
            {
                get
                {
                    return new Vector3(m_dragPosition.x, 0, m_dragPosition.y);
                }
            }

            internal PlankData()
            {
            }
        }

        /// <summary>
        /// Does nothing until the network is running and the local player is initialized.
        /// </summary>
        private void Update()
        {
            // INTERFACE

            if (!Network.isClient && !Network.isServer)
            {
                return;
            }

            if (ValraraInitializedPlayer.r_initializedPlayer == null)
            {
                return;
            }

            // CODE

            if (m_valraraPlankSpawner == null)
            {
                // The swap happens once. The new component copies the spawn settings, and the
                // original is destroyed so that only the new one spawns.
                PlankSpawner ps = GameObject.Find("Spawner").GetComponent<PlankSpawner>();
                if (ps != null)
                {
                    DebugPlus.Log("PlankSpawner swap.");

                    // Added to the same object as the original PlankSpawner, so its transform is
                    // the one that planks are parented under and drifted by.
                    m_valraraPlankSpawner = ps.transform.gameObject.AddComponent<ValraraPlankSpawnerInstance>();

                    m_valraraPlankSpawner.dropper = ps.dropper;
                    m_valraraPlankSpawner.floatSpeed = ps.floatSpeed;
                    m_valraraPlankSpawner.spawnIntervalSec = ps.spawnIntervalSec;
                    m_valraraPlankSpawner.spawnMaxAmount = ps.spawnMaxAmount;
                    m_valraraPlankSpawner.spawnMinAmount = ps.spawnMinAmount;
                    m_valraraPlankSpawner.spawnWidth = ps.spawnWidth;
                    m_valraraPlankSpawner.spawnZ = ps.spawnZ;

                    Destroy(ps); // First destroy, by understanding that my script will spawn first.

                    if (m_valraraPlankSpawner != null)
                    {
                        DebugPlus.Log("Plankspawner swap done.");
                    }
                    else
                    {
                        DebugPlus.LogError("Failed to swap plankspawner.");
                    }

                }
            }
            else
            {
                for (int i = 0; i < m_planks.Count; i++)
                {
                    PlankData plank = m_planks[i];

                    if (plank != null)
                    {
                        if (plank.m_plankTransform != null)
                        {
                            // The plank's current world x and z, compared with the last value the
                            // server sent.
                            Vector2 lastPosition = new Vector2(plank.m_plankTransform.position.x, plank.m_plankTransform.position.z);

                            if (!plank.m_isDragged)
                            {

                                if (Network.isServer)
                                {
                                    // The 0.1 threshold limits traffic. A plank moving 0.05 per
                                    // frame is reported every third frame, once the gap from the
                                    // last report reaches 0.15.
                                    if (Vector2.Distance(plank.m_lastServerPosition, lastPosition) > 0.1f)
                                    {
                                        plank.m_lastServerPosition = lastPosition;

                                        // No RPC is sent while nobody is connected, but
                                        // m_lastServerPosition is still updated, so later reports
                                        // compare against the latest local position.
                                        if (Network.connections.Length > 0)
                                        {
                                            m_networkView.RPC("RpcSetPlankPosition", RPCMode.Others,
                                                              plank.m_plankString,
                                                              lastPosition.x, lastPosition.y);
                                        }
                                    }
                                }
                                else if (Network.isClient)
                                {
                                    // Clients ease toward the server's last report. With
                                    // smoothDeltaTime at 0.016 the factor is 0.08, so the plank
                                    // approaches gradually instead of jumping.
                                    plank.m_plankTransform.position = Vector3.Slerp(plank.m_plankTransform.position,
                                                                                    plank.m_newLastServerPosition,
                                                                                    Time.smoothDeltaTime * 5f);
                                }

                            }
                            else
                            {
                                // The dragging peer moves its own copy by parenting it under its
                                // collector, so only the other peers, the server included, ease
                                // toward the received drag position.
                                if (plank.m_dragger != Network.player)
                                {
                                    plank.m_plankTransform.position = Vector3.Slerp(plank.m_plankTransform.position,
                                                                                    plank.m_newDragPosition,
                                                                                    Time.smoothDeltaTime * 5f);
                                }
                            }
                        }
                    }
                    else if (plank == null)
                    {
                        m_planks.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a plank by spawn id for the create and position RPCs, returning the first match
        /// or null.
        /// </summary>
        public static PlankData GetPlank(string plankString)
        {
            foreach (PlankData data in m_planks)
            {
                if (data.m_plankString == plankString)
                {
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up a plank by object name ("_ofp" plus the id) for the collector and the drag and
        /// collect RPCs, returning the first match or null.
        /// </summary>
        public static PlankData GetPlankFromName(string plankName)
        {
            foreach (PlankData data in m_planks)
            {
                if (data.m_plankTransform.name == plankName)
                {
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Destroys each registered plank object and empties m_planks.
        /// </summary>
        internal static void _tryToClearData()
        {
            for (int i = 0; i < m_planks.Count; i++)
            {
                if (m_planks[i].m_plankTransform != null)
                {
                    Destroy(m_planks[i].m_plankTransform.gameObject);
                }
                m_planks.RemoveAt(i);
                // Stepping back after RemoveAt keeps i on the element that slid into the removed
                // slot.
                i--;
            }
        }

        #endregion

        #region RPC

        /// <summary>
        /// Runs on each peer for each spawned plank, building the local object from the pool and
        /// registering it.
        /// </summary>
        [RPC]
        private void RpcSendToMakePlank(string plankString, int plankItemID, Vector3 position, Quaternion rotation)
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
            {
                return;
            }

            // A spawn id that is already registered is refused, so a repeated id leaves the first
            // plank in place.
            if (GetPlank(plankString) != null)
            {
                DebugPlus.LogError("Failed to make plank. (Already registered (" + plankString + " /w " + (ItemIndex)plankItemID + " ) ) (SendToMakePlank)");
                return;
            }

            PlankData plankData = new PlankData()
            {
                m_plankString = plankString,
                m_plankItemIndex = (ItemIndex)plankItemID,
                m_lastServerPosition = new Vector2(position.x, position.z)
            };

            // An id that casts to ItemIndex.None is refused before anything is taken from the
            // pool.
            if (plankData.m_plankItemIndex == ItemIndex.None)
            {
                DebugPlus.LogError("Wrong plank index (None from " + plankItemID + ") (SendToMakePlank)");
                return;
            }

            GameObject objectFromPool = PoolManager.singleton.GetObjectFromPool(plankData.m_plankItemIndex);
            if (objectFromPool != null)
            {
                // This name is the key that GetPlankFromName and the collector's RPCs match on.
                objectFromPool.name = "_ofp" + plankString;
                objectFromPool.transform.position = position;
                objectFromPool.transform.rotation = rotation;

                // Parenting under the spawner makes ValraraPlankSpawnerInstance drift it each
                // frame.
                objectFromPool.transform.SetParent(m_valraraPlankSpawner.transform);
                plankData.m_plankTransform = objectFromPool.transform;

                Collider objColl = objectFromPool.GetComponent<Collider>();
                if (objColl != null)
                {
                    objColl.enabled = true; // просто на всякий.
                }
                else
                {
                    DebugPlus.LogError("Failed to ger collider from objectFromPool.");
                }

                // A plank is registered only when the pool returned an object, so each entry added
                // here starts with a transform.
                m_planks.Add(plankData);

                DebugPlus.Log("SendToMakePlank (EndOfPacket) [INDEX: " + plankData.m_plankItemIndex + " ] [POSITION: " + plankData.m_lastServerPosition.ToString() + " ]");
            }
            else
            {
                DebugPlus.LogError("Fatal to get objectFoomPool (SendToMakePlank) (" + plankData.m_plankItemIndex + ")");
            }
        }

        /// <summary>
        /// Only stores the target for Update's client-side easing. Unregistered ids are ignored.
        /// </summary>
        [RPC]
        private void RpcSetPlankPosition(string plankString, float x, float z)
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
            {
                return;
            }

            PlankData plank = GetPlank(plankString);
            if (plank == null)
            {
                return;
            }

            plank.m_lastServerPosition = new Vector2(x, z);
        }

        [RPC]
        private void RpcCollectPlank(string plankString, int index)
        {
            try
            {
                if (!ValraraBasePlayerManagment.m_gameStarted)
                {
                    return;
                }

                // Looked up by object name rather than spawn id, because the collector sends the
                // transform name.
                PlankData plank = GetPlankFromName(plankString);
                if (plank == null)
                {
                    return;
                }

                if (plank.m_plankTransform != null)
                {
                    // The object is returned under the item index that the sender supplied.
                    PoolManager.singleton.ReturnToPool((ItemIndex)index, plank.m_plankTransform.gameObject);
                }

                DebugPlus.Log("RpcCollectPlank [INDEX: " + plank.m_plankItemIndex + " ]");

                // Dropping the entry stops Update from moving the pooled object any further.
                m_planks.Remove(plank);
                
            }
            catch (System.Exception ex)
            {
                UI.ValraraChatWindow.SendInbuildMessage(true, "Error. CollectPlank.");
                DebugPlus.LogError("Error. CollectPlank.");
                DebugPlus.LogException(ex);
            }
        }

        /// <summary>
        /// Records who holds the plank. The collector sends this to all peers when it first grabs
        /// the plank.
        /// </summary>
        [RPC]
        private void RpcTagPlankAsDragged(string plankString, NetworkPlayer _player, float x, float z) // OnTriggerEnter.
        {
            try
            {
                if (!ValraraBasePlayerManagment.m_gameStarted)
                {
                    return;
                }

                PlankData plank = GetPlankFromName(plankString);
                if (plank == null)
                {
                    return;
                }

                plank.m_isDragged = true;
                plank.m_dragger = _player;
                // Sets the starting target for the other peers' easing, used until the first
                // RpcDragPlank arrives.
                plank.m_dragPosition = new Vector2(x, z);

                DebugPlus.Log("Plank tagged as dragged <" + plankString + "> <player: " + _player.guid + " >");
            }
            catch (System.Exception ex)
            {
                UI.ValraraChatWindow.SendInbuildMessage(true, "Error. TagPlankAsDragged.");
                DebugPlus.LogError("Error. TagPlankAsDragged.");
                DebugPlus.LogException(ex);
            }
        }

        [RPC]
        private void RpcDragPlank(string plankString, float x, float z) // ItemCollector.Update
        {
            try
            {
                if (!ValraraBasePlayerManagment.m_gameStarted)
                {
                    return;
                }

                PlankData plank = GetPlankFromName(plankString);
                if (plank == null)
                {
                    return;
                }

                // Only the target changes here; Update eases the non-dragging peers toward it.
                plank.m_dragPosition = new Vector2(x, z);
            }
            catch (System.Exception ex)
            {
                DebugPlus.LogError("Error. DragPlank.");
                DebugPlus.LogException(ex);
            }
        }

        #endregion
    }
}
