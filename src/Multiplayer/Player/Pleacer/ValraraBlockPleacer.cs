/*
 * Mirrors other players' building. Incoming RPCs either build a block from the block menu's prefab
 * under the raft parent or destroy one. m_blockData records each networked block by name, so later
 * RPCs, including the net and chest handlers in ValraraPlayerEvents, can find it. Both RPCs ignore
 * calls made before the game starts and calls sent by the local player. The game's BlockPlacer is
 * found lazily and kept in step through its allPlacedBlocks list. _tryToClearPleacer empties both
 * caches.
 */
using System.Collections.Generic;
using UnityEngine;
using Valrara.Multiplayer.World;

namespace Valrara.Multiplayer.Player.Pleacer
{
    /// <summary>
    /// Keeps every networked block by its name and builds or removes the blocks the other players
    /// place or destroy.
    /// </summary>
    public class ValraraBlockPleacer : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if several instances exist, the last one to wake wins.
        /// </summary>
        public static ValraraBlockPleacer _valraraBlockPleacer { get; private set; }
        public NetworkView m_networkView { get; private set; }
        /// <summary>
        /// Found lazily by RpcToPleaceBlock through FindObjectOfType. While it is null, both RPCs
        /// skip the allPlacedBlocks update.
        /// </summary>
        public static BlockPlacer m_blockPleacer { get; set; }

        public class BlockData
        {
            /// <summary>
            /// The name every player uses for this block; GetBlock matches it by exact string
            /// comparison.
            /// </summary>
            public string blockString = string.Empty;
            public Transform m_blockTransform = null;
            public BlockType m_type;
        }
        /// <summary>
        /// Because this is a list, GetBlock scans it in order. Duplicate names are kept out only by
        /// RpcToPleaceBlock's existence check.
        /// </summary>
        internal static List<BlockData> m_blockData = new List<BlockData>();

        private void Awake()
        {
            _valraraBlockPleacer = this;
            m_networkView = GetComponent<NetworkView>();
            DebugPlus.Log("ValraraBlockPleacer Ready!");
            return;
        }

        /// <summary>
        /// The buildable prefab of that type from the block menu; null when unknown.
        /// </summary>
        public static Block GetBlockFromType(BlockType _type)
        {
            if (ValraraInitializedPlayer.r_blockMenu == null)
            {
                return null;
            }
            // Returns the first buildable block whose type matches, skipping null menu entries.
            foreach (Block _block in ValraraInitializedPlayer.r_blockMenu.buildableBlocks)
            {
                if (_block != null && _block.type == _type)
                {
                    return _block;
                }
            }
            return null;
        }

        public static BlockData GetBlock(string name)
        {
            foreach (BlockData _data in m_blockData)
            {
                if (_data.blockString == name)
                {
                    return _data;
                }
            }
            return null;
        }

        internal static void _tryToClearPleacer()
        {
            m_blockData.Clear();
            m_blockPleacer = null;
            return;
        }

        /// <summary>
        /// Builds the block another player placed, the same way LoadValraraSave builds a saved one.
        /// </summary>
        [RPC]
        private void RpcToPleaceBlock(NetworkPlayer _player, int _type, string _name, Vector3 localPosition, Quaternion localRotation)
        {
            try
            {
                if (!ValraraBasePlayerManagment.m_gameStarted || _player == Network.player)
                {
                    return;
                }
                // A name that is already recorded means the block was built before, so a repeated
                // RPC is ignored instead of making a second copy.
                if (GetBlock(_name) != null)
                {
                    DebugPlus.LogError("Block already exist. (RpcToPleaceBlock) (" + _name + ")");
                    return;
                }
                Block _block = GetBlockFromType((BlockType)_type);
                if (_block == null)
                {
                    DebugPlus.LogError("Failed to get block. (RpcToPleaceBlock) (" + (BlockType)_type + ")");
                    return;
                }
                if (m_blockPleacer == null)
                {
                    m_blockPleacer = FindObjectOfType<BlockPlacer>();
                }
                // The block is created at the origin and then parented to the raft, so the
                // received local position and rotation are taken relative to the raft rather than
                // to world space.
                GameObject _blockInstance = GameObject.Instantiate(_block.prefab, Vector3.zero, Quaternion.identity);
                _blockInstance.transform.SetParent(GameManager.singleton.globalRaftParent);
                _blockInstance.transform.localRotation = localRotation;
                _blockInstance.transform.localPosition = localPosition;
                _blockInstance.name = _name;
                Block _blockComponent = _blockInstance.GetComponent<Block>();
                // Clears any overlap tint, recomputes overlaps and then marks the block as placed.
                // This block is not yet in allPlacedBlocks while its overlaps are computed.
                if (_blockComponent.overlappingComponent != null)
                {
                    _blockComponent.overlappingComponent.RestoreToDefaultMaterial();
                }
                _blockComponent.RefreshOverlapps();
                _blockComponent.OnFinishedPlacement();
                ValraraSwap.TryToSwapBlock((BlockType)_type, _blockInstance);
                // Recorded under the sender's name so that later destroy, net and chest RPCs can
                // find it.
                m_blockData.Add(new BlockData() { blockString = _name, m_blockTransform = _blockInstance.transform, m_type = (BlockType)_type });
                if (m_blockPleacer != null)
                {
                    m_blockPleacer.allPlacedBlocks.Add(_blockComponent);
                }
                DebugPlus.Log("RpcToPleaceBlock [Name: " + _name + " ][Type: " + (BlockType)_type + " ][Position: " + localPosition.ToString() + " ]");
            }
            catch (System.Exception e)
            {
                UI.ValraraChatWindow.SendInbuildMessage(true, "Error. RpcToPleaceBlock fatal.");
                DebugPlus.LogError("Error. RpcToPleaceBlock fatal.");
                DebugPlus.LogException(e);
            }
            return;
        }

        [RPC]
        private void RpcToDestroyBlock(NetworkPlayer _player, string _name)
        {
            try
            {
                if (!ValraraBasePlayerManagment.m_gameStarted || _player == Network.player)
                {
                    return;
                }
                BlockData _data = GetBlock(_name);
                if (_data == null)
                {
                    DebugPlus.LogError("Failed to get blockData (RpcToDestroyBlock) <" + _name + ">");
                    return;
                }
                // The record is dropped before the object is destroyed, so a block whose Transform
                // is already gone is still forgotten.
                m_blockData.Remove(_data);
                if (_data.m_blockTransform != null)
                {
                    Block _block = _data.m_blockTransform.GetComponent<Block>();
                    if (m_blockPleacer != null && _block != null)
                    {
                        m_blockPleacer.allPlacedBlocks.Remove(_block);
                    }
                    Destroy(_data.m_blockTransform.gameObject);
                }
                DebugPlus.Log("RpcToDestroyBlock [Name: " + _name + " ]");
            }
            catch (System.Exception e)
            {
                UI.ValraraChatWindow.SendInbuildMessage(true, "Error. RpcToDestroyBlock fatal.");
                DebugPlus.LogError("Error. RpcToDestroyBlock fatal.");
                DebugPlus.LogException(e);
            }
            return;
        }
    }
}
