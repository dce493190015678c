using UnityEngine;

namespace Valrara.Multiplayer.Data
{
    /// <summary>
    /// What the game hands to the maestro's OnICollectItemsForItemCollector: the net's collector.
    /// </summary>
    public class ValraraItemCollectorData
    {
        public Transform m_itemCollector;
    }

    /// <summary>
    /// What the game hands to the maestro's OnSharkDamageBuilding.
    /// </summary>
    public class ValraraBiteBlockData
    {
        public Block m_block;
        public float m_damage;
        public bool m_destroy;
    }

    /// <summary>
    /// What the game hands to the maestro's OnInventorySlotChange.
    /// </summary>
    public class ValraraSlotData
    {
        public Inventory m_targetInventory;
        public Transform m_inventoryTransform;
        public Transform m_slot;
        public int m_editMode;
        public IItem m_targetItem;
        public int m_targetAmmount;
        public IItem m_actualItem;
        public int m_actualAmmount;
    }
}
