/*
 * Receives the RPCs that replay player actions on each machine: item drops and their removal,
 * items taken out of a net, deaths shown in chat and writes to a chest slot. m_drops ties each
 * networked drop's shared name to its local PickupItem. RpcMakeDrop fills it, and RemoveDrop,
 * called from RpcServerDeleteDrop and ValraraPickup, empties it. Nets and chests are found by name
 * through ValraraBlockPleacer's records, so the block must be recorded there first. Every handler
 * except RpcOnPlayerDie does nothing before the game starts, and the net and chest handlers also
 * skip calls sent by the local player.
 */
using System.Collections.Generic;
using UnityEngine;
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Plank;
using Valrara.Multiplayer.Player.Pleacer;
using Valrara.Multiplayer.UI;

namespace Valrara.Multiplayer.Player
{
    /// <summary>
    /// Player events other players must see: drops, items emptied from a net, deaths and chest
    /// slot writes.
    /// </summary>
    public class ValraraPlayerEvents : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake; other classes send their RPCs through its m_networkView.
        /// </summary>
        public static ValraraPlayerEvents _valraraPlayerEvents { get; private set; }
        public NetworkView m_networkView { get; private set; }

        // Every networked drop by its name.
        internal static Dictionary<string, PickupItem> m_drops = new Dictionary<string, PickupItem>();

        private void Awake()
        {
            _valraraPlayerEvents = this;
            m_networkView = GetComponent<NetworkView>();
            DebugPlus.Log("ValraraPlayerEvents Ready!");
            return;
        }

        internal static void _tryToClearDrop()
        {
            // Only forgets the names; the drop objects are not returned to the pool here.
            m_drops.Clear();
            return;
        }

        /// <summary>
        /// Returns that drop to the pool and forgets it; false when it is not a networked drop.
        /// </summary>
        internal static bool RemoveDrop(string name, bool returnToPool)
        {
            PickupItem _drop;
            // An unknown name gives false and changes nothing. ValraraPickup uses that result to
            // decide whether to pass the removal on.
            if (!m_drops.TryGetValue(name, out _drop))
            {
                return false;
            }
            m_drops.Remove(name);
            // ValraraPickup passes false because the game has already pooled the item it picked
            // up. RpcServerDeleteDrop passes true so that the copy still lying in the world is
            // pooled.
            if (returnToPool && _drop != null)
            {
                PoolManager.singleton.ReturnToPool(_drop.iItem.index, _drop.gameObject);
            }
            return true;
        }

        /// <summary>
        /// Sent to all: the dropper keeps its own item, the others take that item from the pool.
        /// </summary>
        [RPC]
        private void RpcMakeDrop(NetworkPlayer _player, string name, int item, int amount, Vector3 position)
        {
            try
            {
                if (!ValraraBasePlayerManagment.m_gameStarted)
                {
                    return;
                }
                PickupItem _drop = null;
                // The dropper already has its own object, found by its shared name, so it only
                // records it. Every other machine builds a copy.
                if (_player == Network.player)
                {
                    GameObject _mine = GameObject.Find(name);
                    if (_mine != null)
                    {
                        _drop = _mine.GetComponent<PickupItem>();
                    }
                }
                else
                {
                    // The pooled object's kind comes from the sent item index. It is renamed to
                    // the shared name so that every machine uses the same key.
                    GameObject _objectFromPool = PoolManager.singleton.GetObjectFromPool((ItemIndex)item);
                    if (_objectFromPool == null)
                    {
                        DebugPlus.LogError("Fatal to get objectFromPool (RpcMakeDrop) (" + (ItemIndex)item + ")");
                        return;
                    }
                    _objectFromPool.name = name;
                    _objectFromPool.transform.position = position;
                    _drop = _objectFromPool.GetComponent<PickupItem>();
                    _drop.amount = amount;
                    // The host times every drop out, so its copy is a drop of the game too.
                    if (Network.isServer && _objectFromPool.GetComponent<DropItem>() == null)
                    {
                        _objectFromPool.AddComponent<DropItem>();
                    }
                    Collider _collider = _objectFromPool.GetComponent<Collider>();
                    if (_collider != null)
                    {
                        _collider.enabled = true;
                    }
                    // Falls straight down like the dropper's own item.
                    Rigidbody _body = _objectFromPool.GetComponent<Rigidbody>();
                    if (_body != null)
                    {
                        // Velocity is zeroed before X and Z are frozen, so the copy starts from
                        // rest.
                        _body.velocity = Vector3.zero;
                        _body.constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
                        _body.freezeRotation = true;
                    }
                }
                if (_drop == null)
                {
                    DebugPlus.LogError("Failed to get drop (RpcMakeDrop) <" + name + ">");
                    return;
                }
                // Unlike Add, the indexer overwrites an entry with the same name instead of
                // throwing, so a repeated RPC replaces the earlier entry.
                m_drops[name] = _drop;
                DebugPlus.Log("RpcMakeDrop [Name: " + name + " ][Index: " + (ItemIndex)item + " ][Ammount: " + amount + " ][Position: " + position.ToString() + " ]");
            }
            catch (System.Exception e)
            {
                ValraraChatWindow.SendInbuildMessage(true, "Error. RpcMakeDrop fatal.");
                DebugPlus.LogError("Error. RpcMakeDrop fatal.");
                DebugPlus.LogException(e);
            }
            return;
        }

        [RPC]
        private void RpcServerDeleteDrop(string name)
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
            {
                return;
            }
            // ValraraPickup sends this to the other players after a local pickup, and each
            // receiver pools its own copy.
            if (RemoveDrop(name, true))
            {
                DebugPlus.Log("RpcServerDeleteDrop [Name: " + name + " ]");
            }
            else
            {
                DebugPlus.LogError("Failed to get drop (RpcServerDeleteDrop) <" + name + ">");
            }
            return;
        }

        /// <summary>
        /// Removes the items another player emptied from a net, planks included.
        /// </summary>
        [RPC]
        private void RpcToCollectItemsFromNet(NetworkPlayer _player, string net, string items)
        {
            try
            {
                if (!ValraraBasePlayerManagment.m_gameStarted || _player == Network.player)
                {
                    return;
                }
                ItemCollector _collector = null;
                ValraraBlockPleacer.BlockData _net = ValraraBlockPleacer.GetBlock(net);
                if (_net != null && _net.m_blockTransform != null)
                {
                    // _collector stays null when the net is not recorded; the names are then still
                    // looked up among the planks.
                    _collector = _net.m_blockTransform.GetComponentInChildren<ItemCollector>(true);
                }
                // items is a list of names separated by ';'. For example, "plank_3;;barrel_7"
                // gives plank_3 and barrel_7, and the empty middle entry is skipped.
                foreach (string _name in items.Split(';'))
                {
                    if (string.IsNullOrEmpty(_name))
                    {
                        continue;
                    }
                    PickupItem _item = null;
                    if (_collector != null)
                    {
                        // Matches by object name. When nothing matches, Find gives null and
                        // Remove(null) simply returns false.
                        _item = _collector.pickedUpItems.Find(x => x != null && x.name == _name);
                        _collector.pickedUpItems.Remove(_item);
                    }
                    // A plank is removed from the spawner's list whether or not the net held it.
                    // If the net had no matching item, the plank's own transform supplies the
                    // PickupItem to pool.
                    ValraraPlankSpawner.PlankData _plank = ValraraPlankSpawner.GetPlankFromName(_name);
                    if (_plank != null)
                    {
                        ValraraPlankSpawner.m_planks.Remove(_plank);
                        if (_item == null && _plank.m_plankTransform != null)
                        {
                            _item = _plank.m_plankTransform.GetComponent<PickupItem>();
                        }
                    }
                    if (_item != null)
                    {
                        // Each name pools at most one object, whichever way that object was found.
                        PoolManager.singleton.ReturnToPool(_item.iItem.index, _item.gameObject);
                    }
                    DebugPlus.Log("RpcToCollectItemsFromNet [Net: " + net + " ][Item: " + _name + " ][Found: " + (_item != null) + " ]");
                }
            }
            catch (System.Exception e)
            {
                ValraraChatWindow.SendInbuildMessage(true, "Error. RpcToCollectItemsFromNet fatal.");
                DebugPlus.LogError("Error. RpcToCollectItemsFromNet fatal.");
                DebugPlus.LogException(e);
            }
            return;
        }

        [RPC]
        private void RpcOnPlayerDie(NetworkPlayer _player)
        {
            RealPlayer _rp = ValraraBasePlayerManagment.GetPlayer(_player);
            // Falls back to "A player" when the sender is not in the player list; this handler
            // runs even before the game starts.
            string _nick = _rp == null ? "A player" : _rp.m_nickName;
            ValraraChatWindow.SendInbuildMessage(false, _nick + " died.");
            DebugPlus.Log("RpcOnPlayerDie [" + _nick + "]");
            return;
        }

        /// <summary>
        /// Action 0 puts targetAmount of the item in that slot of the chest, action 1 takes what
        /// was there.
        /// </summary>
        [RPC]
        private void RpcSendToWriteChestItem(NetworkPlayer _player, string chest, int slot, int item, int targetAmount, int actualAmount, int action)
        {
            try
            {
                if (!ValraraBasePlayerManagment.m_gameStarted || _player == Network.player)
                {
                    return;
                }
                ValraraBlockPleacer.BlockData _blockData = ValraraBlockPleacer.GetBlock(chest);
                Chest _chest = _blockData == null || _blockData.m_blockTransform == null ? null : _blockData.m_blockTransform.GetComponent<Chest>();
                if (_chest == null || _chest.inventoryReference == null)
                {
                    DebugPlus.LogError("Failed to get chest (RpcSendToWriteChestItem) <" + chest + ">");
                    return;
                }
                Inventory _inventory = _chest.inventoryReference;
                // A slot number out of range throws, and the catch below reports it.
                Slot _slot = _inventory.allSlots[slot];
                // actualAmount is only logged. An action other than 0 or 1, or action 1 on an
                // empty slot, changes nothing.
                if (action == 0)
                {
                    _inventory.AddItem(Inventory.GetItemOfType((ItemIndex)item), _slot, targetAmount);
                }
                else if (action == 1 && !_slot.IsEmpty())
                {
                    // Removes the slot's whole amount, whatever counts the sender sent.
                    _slot.RemoveItem(_slot.amount);
                }
                DebugPlus.Log("RpcSendToWriteChestItem [Chest: " + chest + " ][Slot: " + slot + " ][Item: " + (ItemIndex)item + " ][TargetAmmount: " + targetAmount + " ][ActualAmmount: " + actualAmount + " ][Action: " + action + " ]");
            }
            catch (System.Exception e)
            {
                ValraraChatWindow.SendInbuildMessage(true, "Error. RpcSendToWriteChestItem fatal.");
                DebugPlus.LogError("Error. RpcSendToWriteChestItem fatal.");
                DebugPlus.LogException(e);
            }
            return;
        }
    }
}
