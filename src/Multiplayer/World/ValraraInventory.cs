/*
 * Adds a subclass of the game's Inventory whose overrides call the base class unchanged. It also
 * adds RemoveItem overloads that take an amount of one item type out of the slots in slot order
 * and report whether any of it, and all of it, was removed.
 */
using UnityEngine;

namespace Valrara.Multiplayer.World
{
    public class ValraraInventory : Inventory
    {
        public static ValraraInventory MakeValraraInventory(Inventory inventory)
        {
            return inventory.gameObject.AddComponent<ValraraInventory>();
        }

        void Awake()
        {

        }

        private void Start()
        {

        }

        protected override void Update()
        {
            base.Update();
        }

        public override AddResult AddItem(IItem item, int amount)
        {
            return base.AddItem(item, amount);
        }

        public override AddResult AddItem(IItem item, Slot slot, int amount)
        {
            return base.AddItem(item, slot, amount);
        }

        /// <summary>
        /// Takes from each matching slot until the running total reaches amount, and result.slot
        /// ends as the last matching slot touched. For example, amount 5 with matching slots of 3
        /// and 4 takes 3, then 2, and stops with fullyRemoved true. With amount 0, the loop stops
        /// at the first non-empty slot with fullyRemoved true.
        /// </summary>
        public RemoveResult RemoveItem(IItem item, int amount)
        {
            RemoveResult      _result       = new RemoveResult(false, false, null);
            int               _addedAmount  = 0;
            bool              _reselect     = false;

            Slot[] _allSlots = this.allSlots.ToArray();
            for (int x = 0; x < _allSlots.Length; x++)
            {
                Slot _slot = _allSlots[x];
                if(!_slot.IsEmpty())
                {
                    if(_slot.iItem.index == item.index)
                    {
                        // Result fill.
                        _result.succeded = true;
                        _result.slot = _slot;
                        // Any selected hotbar slot taken from is reselected, not only the last one.
                        _reselect |= PlayerInventory.Singleton.hotbar.IsSelectedHotSlot(_slot);
                        // Do remove.
                        int _remaining = amount - _addedAmount;
                        // _remaining is what is still owed, and a slot holding at least that much
                        // ends the removal.
                        if(_slot.amount >= _remaining)
                        {
                            _slot.RemoveItem(_remaining);
                            _addedAmount = amount;
                        }else
                        {
                            int _slotAmount = _slot.amount;
                            _slot.RemoveItem(_slotAmount);
                             _addedAmount += _slotAmount;
                        }
                    }
                    if (_addedAmount == amount)
                    {
                        // Fully fill.
                        _result.fullyRemoved = true;
                        break;
                    }
                }
            }
            // Reselecting once, after the loop, refreshes the hotbar only after every slot has
            // changed.
            if (_reselect)
            {
                PlayerInventory.Singleton.hotbar.ReselectCurrentSlot();
            }
            // Return.
            return _result;
        }

        /// <summary>
        /// An index with no item type gives a result that is neither successful nor fully removed
        /// and has no slot.
        /// </summary>
        public RemoveResult RemoveItem(ItemIndex index, int amount)
        {
            IItem item = Inventory.GetItemOfType(index);
            if (item != null)
            {
                return this.RemoveItem(item, amount);
            }
            return new RemoveResult(false, false, null);
        }
    }
}
