/*
 * Holds the single ValraraSwap instance and its NetworkView and swaps newly spawned chest blocks
 * for ValraraChest. It also receives the chest open-state RPC that ValraraChest sends and passes
 * it to the named chest on this peer.
 */
using UnityEngine;
using Valrara.Multiplayer.Player.Movment;
using Valrara.Multiplayer.Player.Pleacer;

namespace Valrara.Multiplayer.World
{
    public class ValraraSwap : MonoBehaviour
    {
        public static ValraraSwap _valraraSwap { get; private set; }
        public NetworkView m_networkView { get; private set; }

        void Awake()
        {
            // The last Awake wins. ValraraChest sends its RPC through this static, so a
            // ValraraSwap with a NetworkView must exist before any chest is opened or closed.
            _valraraSwap = this;
            this.m_networkView = this.GetComponent<NetworkView>();
        }

        /// <summary>
        /// Other block types pass through unchanged. For the three chest types the returned
        /// ValraraChest is not kept here, since it stays on the spawned object.
        /// </summary>
        public static void TryToSwapBlock(BlockType _type, GameObject _spawned)
        {
            switch(_type)
            {
                case BlockType.Chest:
                case BlockType.ChestOpen:
                case BlockType.ChestTroll:
                    ValraraChest.MakeValraraChest(_spawned.GetComponent<Chest>());
                    break;
            }
        }

        [RPC]
        void RpcOnValraraChestOpenState(NetworkPlayer _player, string blockName, bool value)
        {
            // Looks up the chest by the transform name sent from Open or Close. It plays the drop
            // trigger on that player's model before updating the chest's open state.
            ValraraBlockPleacer.BlockData _blockData = ValraraBlockPleacer.GetBlock(blockName);
            if (_blockData != null)
            {
                // Get playerView.
                ValraraMovment.ViewData _view = ValraraMovment.GetViewData(_player);
                // Set player animation cast and drop.
                _view.m_animator.SetTrigger("drop");

                // Change state.
                _blockData.m_blockTransform.GetComponent<ValraraChest>().SetOpenBy(_player, value);
            }
            else
            {
                DebugPlus.LogError("Failed to get blockData (OnValraraChestOpenState) <" + blockName + ">");
            }
        }
    }
}
