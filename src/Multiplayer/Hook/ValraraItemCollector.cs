/*
 * Collects floating pickup items that touch this trigger, drags them along, and syncs the drag to
 * the other peers. OnTriggerEnter claims an item, parents it under the collector and broadcasts
 * RpcTagPlankAsDragged. Update then sends RpcDragPlank whenever a held item's position changes.
 * AddCollectedItemsToInventory credits registered planks to the inventory, broadcasts
 * RpcCollectPlank and empties the held set. pickedUpItems and m_position are parallel lists, so
 * each add and remove has to touch both at the same index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Valrara.Multiplayer.Plank;

namespace Valrara.Multiplayer.Hook
{
    public class ValraraItemCollector : ItemCollector
    {
        /// <summary>
        /// Holds the last position sent over the network for each held item, at the same index as
        /// that item's entry in pickedUpItems.
        /// </summary>
        private List<Vector3> m_position = new List<Vector3>();

        /// <summary>
        /// Turns each held item's collider back on and returns still-active items to the pool. Only
        /// pickedUpItems is emptied here; clearing m_position is up to the caller.
        /// </summary>
        public override void ClearCollectedItems()
        {
            try
            {
                foreach (var item in pickedUpItems)
                {
                    if (item != null)
                    {
                        Collider itemColl = item.GetComponent<Collider>();
                        if (itemColl != null)
                        {
                            itemColl.enabled = true; // просто на всякий.
                        }

                        // Colliders disabled on pickup are enabled again before the object goes
                        // back to the pool. A collected plank is already back there (inactive)
                        // through RpcCollectPlank, and is not returned a second time.
                        if (item.gameObject.activeSelf)
                            PoolManager.singleton.ReturnToPool(item.iItem.index, item.gameObject);
                    }
                }
                pickedUpItems.Clear();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing while nothing is held. Only items whose transform name matches a registered
        /// plank are credited; any other item is only released by ClearCollectedItems.
        /// </summary>
        public override void AddCollectedItemsToInventory()
        {
            if (GetItemCount() != 0)
            {
                DebugPlus.Log("AddCollectedItemsToInventory();");
                foreach (PickupItem item in pickedUpItems)
                {
                    if (item != null && item.transform != null)
                    {
                        try
                        {
                            var plank = ValraraPlankSpawner.GetPlankFromName(item.transform.name);
                            if (plank != null)
                            {
                                // Adds one unit per pass, so an item with amount 3 adds three
                                // single units of its index.
                                for (int pieces = 0; pieces < item.amount; pieces++)
                                {
                                    IItem oItem = item.GetItem();
                                    PlayerInventory.Singleton.AddItem(oItem.index, 1);
                                }
                                // An item with amount 0 is neither credited nor removed from the
                                // shared plank list.
                                if (item.amount != 0)
                                {
                                    ValraraPlankSpawner._valraraPlankSpawner.m_networkView.RPC("RpcCollectPlank", RPCMode.All, item.transform.name, (int)item.GetItem().index);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            DebugPlus.LogError("Error. AddCollectedItemsToInventory.");
                            DebugPlus.LogException(ex);
                        }
                    }
                }
                ClearCollectedItems();
                // Cleared here because ClearCollectedItems empties only pickedUpItems, and Update
                // indexes both lists with the same i.
                m_position.Clear();
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // Tests the object's layer bit against the item mask. For example, an object on layer
            // 9 passes only if bit 9 (value 512) is set in MASK_item.
            if (((1 << other.transform.gameObject.layer) & LayerMasks.MASK_item) != 0)
            {
                PickupItem comp = other.transform.GetComponent<PickupItem>();
                if (comp != null)
                {
                    // With its collider off, the item no longer fires this trigger while it rides
                    // along; ClearCollectedItems turns the collider back on.
                    Collider objColl = comp.GetComponent<Collider>();
                    if (objColl != null)
                    {
                        objColl.enabled = false;
                    }

                    // Parenting makes the item follow the collector, and Update then sees that as
                    // movement and reports it.
                    other.transform.parent = base.transform;

                    // A repeated trigger for the same item re-parents it and replays the sound,
                    // but it does not duplicate the list entries or resend the tag RPC.
                    if (!pickedUpItems.Contains(comp))
                    {
                        m_position.Add(comp.transform.position);
                        pickedUpItems.Add(comp);

                        // Sent to all peers, including this one, so each peer marks the plank as
                        // dragged by this player at its current x and z.
                        ValraraPlankSpawner._valraraPlankSpawner.m_networkView.RPC("RpcTagPlankAsDragged", RPCMode.All,
                                                                             comp.transform.name,
                                                                             Network.player,
                                                                             comp.transform.position.x,
                                                                             comp.transform.position.z);
                    }

                    SingletonGeneric<SoundManager>.Singleton.PlaySoundCopy("ItemCollector", base.transform.position, true, 0.8f, 1.2f);
                    if (pickupParticles != null)
                    {
                        pickupParticles.transform.position = other.transform.position;
                        pickupParticles.Play();
                    }
                }
            }
        }

        /// <summary>
        /// Removes at most one vanished item per frame and then returns, so several destroyed items
        /// are cleared over several frames. The same index is removed from both lists.
        /// </summary>
        private void Update()
        {
            for (int i = 0; i < pickedUpItems.Count; i++)
            {
                if (pickedUpItems[i] == null || pickedUpItems[i].transform == null)
                {
                    pickedUpItems.RemoveAt(i);
                    m_position.RemoveAt(i);
                    return;
                }
                else
                {
                    // Sends only when the position has changed, and only to other peers, because
                    // this peer already moves the item through parenting.
                    if (m_position[i] != pickedUpItems[i].transform.position)
                    {
                        m_position[i] = pickedUpItems[i].transform.position;

                        ValraraPlankSpawner._valraraPlankSpawner.m_networkView.RPC("RpcDragPlank", RPCMode.Others,
                                                                             pickedUpItems[i].transform.name,
                                                                             pickedUpItems[i].transform.position.x,
                                                                             pickedUpItems[i].transform.position.z);
                    }
                }
            }
        }
    }
}
