/*
 * Replaces a game Chest component on the same object with this subclass, which tracks which
 * network players have the chest open and drives the lid animation and sounds from that. Opening
 * or closing locally sends RpcOnValraraChestOpenState to all peers, the sender included, through
 * ValraraSwap's NetworkView. Each peer's handler then calls SetOpenBy, and isOpen stays true while
 * any player has the chest open. The RPC names the chest by its transform name, which
 * MakeValraraChest also gives to the new inventory object.
 */
using System.Collections.Generic;
using UnityEngine;
using Valrara.Multiplayer.Player.Pleacer;
using Valrara.Multiplayer.Player.Movment;

namespace Valrara.Multiplayer.World
{
    public class ValraraChest : Chest
    {
        /// <summary>
        /// Per-player open flag. Closing sets an entry to false instead of removing it, so a player
        /// who has closed the chest stays in the dictionary.
        /// </summary>
        private Dictionary<NetworkPlayer, bool> m_open = new Dictionary<NetworkPlayer, bool>();
        /// <summary>
        /// Instantiates a fresh inventory from the prefab under Inventory.Parent with the prefab's
        /// local scale and position. It then destroys the old chest's inventory object and
        /// component, so callers must use the returned component from then on.
        /// </summary>
        public static ValraraChest MakeValraraChest(Chest chest)
        {
            // Add ValraraChest.
            ValraraChest _valraraChest    = chest.gameObject.AddComponent<ValraraChest>();

            // Copy Values.
            _valraraChest.anim             = chest.anim;
            _valraraChest.inventoryReference     = GameObject.Instantiate<Inventory>(chest.inventoryPrefab, Inventory.Parent);
            _valraraChest.inventoryReference.transform.localScale = chest.inventoryPrefab.transform.localScale;
            _valraraChest.inventoryReference.transform.localPosition = chest.inventoryPrefab.transform.localPosition;
            _valraraChest.inventoryReference.transform.name  = chest.transform.name;
            // Destroy.
            if (chest.inventoryReference != null)
                GameObject.Destroy(chest.inventoryReference.gameObject);
            // Destroy is deferred to the end of the frame, so reading chest.transform in the log
            // below still works.
            GameObject.Destroy(chest);

            // Log.
            DebugPlus.Log("Success to swap chest to valraraChest on object <" + chest.transform.name + ">.");

            return _valraraChest;
        }

        private void Awake()
        {
        }

        void Start()
        {
            // Every chest subscribes, so one menu close calls OnMenuClose on each of them.
            CanvasHelper.singleton.SubscribeToMenuClose(new CanvasHelper.OnMenuClose(this.OnMenuClose));
        }

        public void OnMenuClose()
        {
            // Only a chest this player has open is closed; others may have it open too.
            if (this != null && this.gameObject != null && this.gameObject.activeInHierarchy && m_open.ContainsKey(Network.player) && m_open[Network.player])
            {
                this.Close();
            }
        }

        public void SetOpenBy(NetworkPlayer player, bool value)
        {
            DebugPlus.Log("PlayerOpenChest <" + player.ipAddress + ":" + player.port + ">: " + value);

            if (this.m_open.ContainsKey(player))
            {
                this.m_open[player] = value;
            }
            else
            {
                this.m_open.Add(player, value);
            }

            // Example: A opens, B opens, then A closes. B's true keeps _isClose false, so the lid
            // stays open and the open sound plays again.
            bool _isClose = true;

            // Check if any player are using.
            foreach (KeyValuePair<NetworkPlayer, bool> keyValue in this.m_open)
            {
                if (keyValue.Value)
                {
                    _isClose = false;
                }
            }

            this.isOpen = !_isClose;
            this.anim.SetBool("IsOpen", this.isOpen);

            // A sound plays on every call, even when the open state did not change.
            if (_isClose)
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySoundCopy("ChestClose", this.transform.position, true, 0.8f, 1.2f);
            }
            else
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySoundCopy("ChestOpen", this.transform.position, true, 0.8f, 1.2f);
            }
        }

        /// <summary>
        /// Static, so it tells whether this peer has any ValraraChest open, not just this one.
        /// </summary>
        public static bool iChaveOpenChest { get; private set; }

        public new void Open()
        {
            iChaveOpenChest = true;
            // RPCMode.All includes this peer, so the local SetOpenBy and the animation run through
            // the RPC handler rather than being called directly.
            ValraraSwap._valraraSwap.m_networkView.RPC("RpcOnValraraChestOpenState", RPCMode.All, Network.player, transform.name, true);
            inventoryReference.Show();
            CanvasHelper.singleton.OpenMenus();
            // The short delay keeps the same UseButton press that opened the chest from closing it
            // again in Update.
            Invoke("AllowCloseWithUsebutton", 0.1f);
        }

        public new void Close()
        {
            iChaveOpenChest = false;
            ValraraSwap._valraraSwap.m_networkView.RPC("RpcOnValraraChestOpenState", RPCMode.All, Network.player, transform.name, false);
            canCloseWithUsebutton   = false;
            inventoryReference.Hide();
            Helper.SetCursorVisibleAndLockState(false, CursorLockMode.Locked);
        }

        private void OnDestroy()
        {
            if(inventoryReference != null)
            GameObject.Destroy(inventoryReference.gameObject);
        }


        private void OnMouseExit()
        {
            CanvasHelper.singleton.SetDisplayText(false);
        }

        private void OnMouseOver()
        {
            if (!GameManager.IsInMenu)
            {
                // Open is offered only while no player has the chest open, so a second player
                // cannot open it while someone else is using it.
                if (!this.isOpen && !PlayerItemManager.IsBusy && global::Player.IsWithingDistance(transform.position, global::Player.UseDistance + 0.5f))
                {
                    CanvasHelper.singleton.SetDisplayText("Open", true);
                    if (Input.GetButtonDown("UseButton"))
                    {
                        Open();
                    }
                }
                else
                {
                    CanvasHelper.singleton.SetDisplayText(false);
                }
            }
        }

        private new void AllowCloseWithUsebutton()
        {
            canCloseWithUsebutton   = true;
        }

        private new void Update()
        {
            if (this.isOpen && Input.GetButtonDown("UseButton") && this.canCloseWithUsebutton)
            {
                CanvasHelper.singleton.CloseMenus();
            }
        }

        private void OnGUI()
        {
            if (iChaveOpenChest)
            {
                GUILayout.Box("You are using " + ValraraInitialize.m_valrara_version + ", in this version chests are not yet finished.", GUILayout.Height(300));
            }
        }
    }
}
