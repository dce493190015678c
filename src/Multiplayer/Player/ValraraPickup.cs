using UnityEngine;
using Valrara.Multiplayer.Plank;

namespace Valrara.Multiplayer.Player
{
    /// <summary>
    /// The game's pickup; what it picks up is then removed on the other players too.
    /// </summary>
    public class ValraraPickup : Pickup
    {
        public override void PickUp(PickupItem item)
        {
            string _name = item.transform.name;
            ValraraPlankSpawner.PlankData _plank = null;
            try
            {
                _plank = ValraraPlankSpawner.GetPlankFromName(_name);
            }
            catch (System.Exception e)
            {
                DebugPlus.LogException(e);
            }
            int _index = (int)item.iItem.index;
            base.PickUp(item);
            // The game pools what it picked up; an item still active was not taken.
            if (item.gameObject.activeSelf)
            {
                return;
            }
            if (_plank != null)
            {
                ValraraPlankSpawner.m_planks.Remove(_plank);
                ValraraPlankSpawner._valraraPlankSpawner.m_networkView.RPC("RpcCollectPlank", RPCMode.Others, _name, _index);
                DebugPlus.Log("ValraraPickup plank [" + _name + "]");
            }
            else if (ValraraPlayerEvents.RemoveDrop(_name, false))
            {
                ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcServerDeleteDrop", RPCMode.Others, _name);
                DebugPlus.Log("ValraraPickup drop [" + _name + "]");
            }
            return;
        }
    }
}
