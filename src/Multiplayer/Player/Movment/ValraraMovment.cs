/*
 * Keeps a shared static list of per-player view records and uses Unity's legacy networking RPCs to
 * mirror each player's pose to every peer. RpcMakeMyCapsule builds a record and a model, or a
 * capsule when the asset is missing, for one player and adds it to the list. The RpcWrite handlers
 * only have something to update after that, because each one drops calls for players without a
 * record. On the local side, FixedUpdate compares the local player's transform, camera and input
 * with that player's own record and sends an RPC to the others only for values that changed. On
 * every peer it then moves each remote model toward the last received position and rotation, while
 * the destroy helpers take records and their objects out again.
 */
using System.Collections.Generic;
using UnityEngine;
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Player.Hook;

namespace Valrara.Multiplayer.Player.Movment
{
    public class ValraraMovment : MonoBehaviour
    {
        /// <summary>
        /// Shared by every ValraraMovment instance and by the static helpers. Lookups scan it in
        /// order and stop at the first record whose player matches, and RpcMakeMyCapsule refuses to
        /// add a second record for a player who already has one.
        /// </summary>
        internal static List<ViewData> m_playersView = new List<ViewData>();

        /// <summary>
        /// Per-player record holding the scene objects for the model plus the last known position,
        /// rotations and movement states. For the local player these are the values last sent; for
        /// remote players they are the values last received through the RPC handlers.
        /// </summary>
        public class ViewData
        {
            public Animator             m_animator;
            public ValraraCharAnimationController m_animControll;
            /// <summary>
            /// Set only by the constructor and used as the lookup key in GetViewData.
            /// </summary>
            public NetworkPlayer   m_networkPlayer { get; private set; }
            public Transform            m_trasfrom;

            /// <summary>
            /// Target that FixedUpdate moves a remote model toward. In the local record it holds
            /// the last position sent, which is used to skip sends for changes of 0.05 units or
            /// less.
            /// </summary>
            public Vector3              m_position = Vector3.zero;
            public Quaternion           m_rotation = Quaternion.identity;
            public Quaternion           m_cameraRotation = Quaternion.identity;

            /// <summary>
            /// Sent over the network as its int value and cast back when received, so every peer
            /// must use the same member order.
            /// </summary>
            public enum MovmentState : int
            {
                IDLE,
                SWIM,
                WALLK,
                SPRINT
            }
            public MovmentState m_movmentState = MovmentState.IDLE;

            public enum MovmentSubState : int
            {
                IDLE,
                FORWARD,
                BACKWARD,
                LEFTSIDE,
                RIGHTSIDE
            }
            /// <summary>
            /// 01 carries the forward/backward axis and 02 the left/right axis; FixedUpdate fills
            /// them from the Vertical and Horizontal inputs.
            /// </summary>
            public MovmentSubState m_movmentSubState01 = MovmentSubState.IDLE;
            public MovmentSubState m_movmentSubState02 = MovmentSubState.IDLE;

            internal ViewData(NetworkPlayer _player)
            {
                this.m_networkPlayer = _player;
            }

            /// <summary>
            /// Tries the right-hand bone first, then the right lower arm bone, then the model root.
            /// The capsule fallback has no Animator, so for it this always returns the root
            /// position.
            /// </summary>
            public Vector3 m_handPosition
            {
                get
                {
                    if (this.m_animator == null)
                        return this.m_trasfrom.position;
                    else if(this.m_animator.GetBoneTransform(HumanBodyBones.RightHand) != null)
                        return this.m_animator.GetBoneTransform(HumanBodyBones.RightHand).position;
                    else if(this.m_animator.GetBoneTransform(HumanBodyBones.RightLowerArm) != null)
                        return this.m_animator.GetBoneTransform(HumanBodyBones.RightLowerArm).position;
                    else
                        return this.m_trasfrom.position;
                }
            }

            /// <summary>
            /// True when this record belongs to the peer running the code; RpcMakeMyCapsule uses it
            /// to hide the local player's own model.
            /// </summary>
            public bool IsMine
            {
                get
                {
                    if (this.m_networkPlayer == Network.player)
                        return true;
                    return false;
                }
            }
        }

        public NetworkView   m_networkView      { get; private set; }

        private void Awake()
        {
            // The RPC sends in FixedUpdate go through this NetworkView, so one must sit on the
            // same GameObject.
            this.m_networkView = this.GetComponent<NetworkView>();
            DebugPlus.Log("ValraraMovment Ready!");
        }

        /// <summary>
        /// Will get the live data of a player.
        /// </summary>
        public static ViewData GetViewData(NetworkPlayer _player)
        {
            // Returns null when no record exists yet, and every RPC handler below treats that as a
            // reason to ignore the call.
            foreach(ViewData _view in ValraraMovment.m_playersView)
                if (_view.m_networkPlayer == _player)
                    return _view;
            return null;
        }

        /// <summary>
        /// Attempts to destroy a players model data -
        /// and trasform.
        /// </summary>
        public static void __tryToDestroyView(NetworkPlayer _player)
        {
            ViewData _view = ValraraMovment.GetViewData(_player);
            if (_view == null)
                return;
            // Destroy gameobbject if IsValid.
            GameObject.Destroy(_view.m_trasfrom.gameObject); // Useless to varify aready.
            // Remove it form our array.
            ValraraMovment.m_playersView.Remove(_view);
        }

        /// <summary>
        /// Attempts to destroy ALL player model -
        /// and trasform.
        /// </summary>
        public static void __tryToDestroyAllViews()
        {
            // For eatch view.
            for (int x = 0; x < ValraraMovment.m_playersView.Count; x++)
            {
                // If IsValid.
                var _data =  ValraraMovment.m_playersView[x];
                // A record whose transform is already gone is still removed from the list.
                if (_data.m_trasfrom != null)
                {
                    // Destroy gameObject.
                    GameObject.Destroy(_data.m_trasfrom.gameObject);
                }
                // Remove cotentVariable.
                ValraraMovment.m_playersView.RemoveAt(x);
                // Stepping back after RemoveAt keeps the element that shifted down into index x
                // from being skipped, so the loop ends with the list empty.
                x--;
            }
        }

        /// <summary>
        /// Will generate a player capsule -
        /// Model wich other playrs use to.
        /// </summary>
        [RPC]
        void RpcMakeMyCapsule(NetworkPlayer _player, Vector3 start)
        {
            // Capsule requests that arrive before the game starts are dropped, not queued.
            if (!ValraraBasePlayerManagment.m_gameStarted)
                return;
            // Check if is valid view.
            if (ValraraMovment.GetViewData(_player) != null)
                return;

            // A player with no entry in the player manager ends the application, because the view
            // would have no color to take.
            RealPlayer _rp = ValraraBasePlayerManagment.GetPlayer(_player);
            if (_rp == null)
            {
                Debug.LogError("Fatal to get realplayer.");
                Application.Quit();
                return;
            }

            // Generate Default ViewData.
            ViewData   newView = new ViewData(_player);

            //Check if our model exists.
            GameObject asset = (GameObject)ValraraResourcesLoader.getAsset("m_playerModel");
            // The loaded model becomes an Animator-driven character whose new animation controller
            // is linked back to this record. Without the asset, a plain capsule with its collider
            // turned off is used and m_animator stays null.
            if(asset != null)
            {
                GameObject charModel = Instantiate(asset, start, Quaternion.identity);
                newView.m_trasfrom = charModel.transform;
                newView.m_animator = charModel.GetComponent<Animator>();
                newView.m_animator.SetBool("move", false);
                newView.m_animControll = charModel.AddComponent<ValraraCharAnimationController>();
                newView.m_trasfrom.localScale = new Vector3(0.7f, 0.7f, 0.7f);
                newView.m_animControll.m_myViewData = newView;
                // The local player's own view is hidden but still kept in the list: the whole
                // model object is deactivated, while for the capsule only its renderer is turned
                // off.
                if (newView.IsMine)
                    charModel.SetActive(false);
            }
            else
            {
                // Create one capsule.
                newView.m_trasfrom = GameObject.CreatePrimitive(PrimitiveType.Capsule).transform;
                newView.m_trasfrom.GetComponent<CapsuleCollider>().enabled = false;
                if (newView.IsMine)
                    newView.m_trasfrom.GetComponent<MeshRenderer>().enabled = false;
            }

            // Tint the model based on the player uinque color.
            Renderer[] _renders = newView.m_trasfrom.GetComponentsInChildren<Renderer>(true);
            // Passing true to GetComponentsInChildren includes inactive children, so the hidden
            // local model is tinted too. Each renderer's material and every entry of its materials
            // array get the player's color.
            if(_renders.Length > 0)
            {
                foreach(Renderer _render in _renders)
                {
                    _render.material.color = _rp.m_color;
                    foreach(Material _mats in _render.materials)
                    {
                        _mats.color = _rp.m_color;
                    }
                }
            }
            else
            {
                // Some problems with the player model.
                DebugPlus.LogError("Failed to find any enderer on player model.");
            }
            // Set it position to spawn place.
            newView.m_trasfrom.position = start;
            // Setting the parent keeps the world position just set. From then on localPosition,
            // which FixedUpdate sends and interpolates, is relative to this parent.
            newView.m_trasfrom.parent = GameManager.singleton.globalRaftParent;

            // Generate.
            ValraraMovment.m_playersView.Add(newView);
            // We have to make an model to range weapons.
            ValraraHook.MakeHookForPlayer(_player);
        }

        /// <summary>
        /// User to update all position and things that required inside
        /// a framerate.
        /// </summary>
        void FixedUpdate()
        {
            // Runs only in a started game while this peer is a server or a client.
            if (!ValraraBasePlayerManagment.m_gameStarted)
                return;
            if (!Network.isServer && !Network.isClient)
                return;

            // Get MyViewData.
            ValraraMovment.ViewData _myView = ValraraMovment.GetViewData(Network.player);
            // Get my playerInstance.
            global::Player _myInstance = ValraraInitializedPlayer.r_initializedPlayer;
            // The local part needs the peer's own record and the local player instance. It is
            // skipped while the free camera is on, so free-camera motion is not broadcast.
            if(_myView != null && _myInstance != null && !ValraraFreeCamera.m_doFreeCamera)
            {
                // Log player position.
                Vector3 newPosition = _myInstance.transform.localPosition - new Vector3(0, 0.75f, 0);
                // The 0.75 offset is subtracted before the comparison. A move of 0.05 units or
                // less is not sent; for example, going from (0,1,0) to (0,1.04,0) is a distance of
                // 0.04 and produces no RPC.
                if(Vector3.Distance(newPosition, _myView.m_position) > 0.05f)
                {
                    _myView.m_position = newPosition;
                    this.m_networkView.RPC("RpcWritePlayerPosition", RPCMode.Others, Network.player, _myView.m_position);
                }


                // Unity's Quaternion equality is approximate, so only rotations that differ
                // noticeably from the stored one are sent.
                if (_myInstance.transform.rotation != _myView.m_rotation)
                {
                    _myView.m_rotation = _myInstance.transform.rotation;
                    this.m_networkView.RPC("RpcWritePlayerRoration", RPCMode.Others, Network.player, _myView.m_rotation);
                }

                Transform _camera = Camera.main.transform;
                if(_camera.localRotation != _myView.m_cameraRotation)
                {
                    _myView.m_cameraRotation = _camera.localRotation;
                    this.m_networkView.RPC("RpcWritePlayerCameraRoration", RPCMode.Others, Network.player, _camera.localRotation);
                }

                // Later checks override earlier ones, so water wins over sprint and sprint wins
                // over walk. For example, moving while sprinting out of water gives SPRINT, and
                // inWater gives SWIM whether the player is moving or not.
                ViewData.MovmentState MovmentState = ViewData.MovmentState.IDLE;
                PersonController PersonController = ValraraInitializedPlayer.r_initializedController;
                if(PersonController.moving)
                    MovmentState = ViewData.MovmentState.WALLK;
                if (PersonController.inWater)
                    MovmentState = ViewData.MovmentState.SWIM;
                else if (PersonController.sprinting)
                    MovmentState = ViewData.MovmentState.SPRINT;

                ViewData.MovmentSubState MovmentSubState01 = ViewData.MovmentSubState.IDLE;
                // Axis values within ±0.1 count as IDLE, so a slight stick drift does not change
                // either sub-state.
                Vector3 KeyMovment = new Vector3(Input.GetAxis ("Horizontal"), 0, Input.GetAxis ("Vertical"));
                if (KeyMovment.z > 0.1f)
                    MovmentSubState01 = ViewData.MovmentSubState.FORWARD;
                else if (KeyMovment.z < -0.1f)
                    MovmentSubState01 = ViewData.MovmentSubState.BACKWARD;

                ViewData.MovmentSubState MovmentSubState02 = ViewData.MovmentSubState.IDLE;
                if (KeyMovment.x < -0.1f)
                    MovmentSubState02 = ViewData.MovmentSubState.LEFTSIDE;
                else if (KeyMovment.x > 0.1f)
                    MovmentSubState02 = ViewData.MovmentSubState.RIGHTSIDE;

                // Each of the three states is sent only when it changes, with the enum cast to int
                // for the RPC.
                if(_myView.m_movmentState != MovmentState)
                {
                    _myView.m_movmentState = MovmentState;
                    this.m_networkView.RPC("RpcWritePlayerSetMoveState", RPCMode.Others, Network.player, (int)_myView.m_movmentState);
                }
                if(_myView.m_movmentSubState01 != MovmentSubState01)
                {
                    _myView.m_movmentSubState01 = MovmentSubState01;
                    this.m_networkView.RPC("RpcWritePlayerSetMoveSubState01", RPCMode.Others, Network.player, (int)_myView.m_movmentSubState01);
                }
                if(_myView.m_movmentSubState02 != MovmentSubState02)
                {
                    _myView.m_movmentSubState02 = MovmentSubState02;
                    this.m_networkView.RPC("RpcWritePlayerSetMoveSubState02", RPCMode.Others, Network.player, (int)_myView.m_movmentSubState02);
                }
            }


            // Update all player positions.
            float SpeedofLerp = 15;
            // Every peer smooths every other player's model toward its stored target. Inside
            // FixedUpdate, Time.deltaTime equals the fixed step, so a step of 0.02 gives a blend
            // factor of 0.3 per step.
            for (int x = 0; x < ValraraMovment.m_playersView.Count; x++)
            {
                var _value = ValraraMovment.m_playersView[x];
                if(_value.m_networkPlayer != Network.player)
                {
                    // localPosition is used here to match the local position the sender reads
                    // before it sends.
                    _value.m_trasfrom.localPosition = Vector3.Slerp(_value.m_trasfrom.localPosition, _value.m_position, Time.deltaTime * SpeedofLerp);
                    _value.m_trasfrom.rotation = Quaternion.Slerp(_value.m_trasfrom.rotation, _value.m_rotation, Time.deltaTime * SpeedofLerp);
                }
            }
        }

        /// <summary>
        /// Will write in other instance of player's fake players -
        /// The current player state.
        /// </summary>
        [RPC]
        void RpcWritePlayerSetMoveState(NetworkPlayer _player, int _value)
        {
            // All write handlers follow this shape: ignore calls before the game starts, ignore
            // unknown players, then only store the value.
            if (!ValraraBasePlayerManagment.m_gameStarted)
                return;
            ValraraMovment.ViewData _view    = ValraraMovment.GetViewData(_player);
            if(_view == null)
            {
                return;
            }
            _view.m_movmentState = (ViewData.MovmentState)_value;
        }

        /// <summary>
        /// Will write in other instance of player's fake players -
        /// The current player state.
        /// </summary>
        [RPC]
        void RpcWritePlayerSetMoveSubState01(NetworkPlayer _player, int _value)
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
                return;
            ValraraMovment.ViewData _view = ValraraMovment.GetViewData(_player);
            if (_view == null)
            {
                return;
            }
            _view.m_movmentSubState01 = (ViewData.MovmentSubState)_value;
        }

        /// <summary>
        /// Will write in other instance of player's fake players -
        /// The current player state.
        /// </summary>
        [RPC]
        void RpcWritePlayerSetMoveSubState02(NetworkPlayer _player, int _value)
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
                return;
            ValraraMovment.ViewData _view = ValraraMovment.GetViewData(_player);
            if (_view == null)
            {
                return;
            }
            _view.m_movmentSubState02 = (ViewData.MovmentSubState)_value;
        }

        /// <summary>
        /// Will write in other instance of player's fake players. -
        /// The current player position.
        /// </summary>
        [RPC]
        void RpcWritePlayerPosition(NetworkPlayer _player, Vector3 position)
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
                return;
            ValraraMovment.ViewData _view = ValraraMovment.GetViewData(_player);
            if (_view == null)
                return;
            // The change from the previous target is scaled by 3 and turned from the model's local
            // axes into world space. For example, a step from (0,0,0) to (0.05,0,0) on an
            // unrotated model gives (0.15,0,0), whose x above 0.1 sets vely to 1.
            var distanceToDificuleteRotation = (position - _view.m_position) * 3;
            // Stored only after the difference is taken, because the difference needs the previous
            // target.
            _view.m_position = position;
            var directionRelativeToMe = _view.m_trasfrom.transform.TransformDirection(distanceToDificuleteRotation);
            // Testing to fix rotation problems.
            if (directionRelativeToMe.x > 0.1f)
            {
                // vely is pushed to 1 only when it is below 0.1, and to -1 only when it is above
                // -0.1, so a value already at that extreme is left alone.
                if(_view.m_animControll.m_animator.GetFloat("vely") < 0.1f)
                {
                    _view.m_animControll.m_animator.SetFloat("vely", 1f);
                }
            }
            else if (directionRelativeToMe.y < -0.1f)
            {
                if (_view.m_animControll.m_animator.GetFloat("vely") > -0.1f)
                {
                    _view.m_animControll.m_animator.SetFloat("vely", -1f);
                }
            }
        }

        /// <summary>
        /// Will write in other instance of player's fake players -
        /// The current player roration.
        /// </summary>
        [RPC]
        void RpcWritePlayerRoration(NetworkPlayer _player, Quaternion rotation)
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
                return;
            ValraraMovment.ViewData _view = ValraraMovment.GetViewData(_player);
            if(_view == null)
                return;
            // Not set on the transform here; the Slerp in FixedUpdate turns the model toward it
            // over several steps.
            _view.m_rotation = rotation;
        }

        /// <summary>
        /// Will write in other instance of player's fake players -
        /// The current player camera roration.
        /// </summary>
        [RPC]
        void RpcWritePlayerCameraRoration(NetworkPlayer _player, Quaternion rotation)
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
                return;
            // If is is Valid.
            ValraraMovment.ViewData _view = ValraraMovment.GetViewData(_player);
            if (_view == null)
                return;
            // Only stored; FixedUpdate does not apply the camera rotation to the remote model.
            _view.m_cameraRotation = rotation;
        }
    }
}
