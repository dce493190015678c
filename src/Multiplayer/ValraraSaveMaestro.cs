/*
 * Coordinates saving, loading and network transfer of a shared game save held in a serializable
 * ValraraGameSave container. To save, each peer that gets RpcReceiveSaveMessage sends its
 * inventory to the server, and the host writes the file once every non-host player has reported
 * done. SaveValraraGame collects player views, carried-over players from the last loaded save,
 * placed blocks and a shark record, then writes them with BinaryFormatter under valrara/save/.
 * LoadValraraGameSaveData reads a file back, and LoadValraraSave spawns its blocks and restores
 * the local player. SendMapDataToAllPlayers streams the save piece by piece to each client as
 * typed byte arrays; clients rebuild it, report progress, and the host starts the game when all
 * are ready. The static instance set in Awake, the static process flags and the per-player fields
 * on RealPlayer are the shared state tying these steps together.
 */
using UnityEngine;
using Valrara.Multiplayer.UI;
using Valrara.Multiplayer.Data;
using System;
using System.Collections;
using Valrara.Multiplayer.Player.Pleacer;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Valrara.Multiplayer.Player.Movment;

namespace Valrara.Multiplayer
{


    /// <summary>
    /// Every method marked [RPC] is called by name through m_networkView, so renaming one breaks
    /// the matching string in the RPC calls below.
    /// </summary>
    public class ValraraSaveMaestro : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; RpcOnIDoneSending starts the save coroutine through it, so if it is still
        /// null that call throws and is caught by its catch block.
        /// </summary>
        public static ValraraSaveMaestro _valraraSaveMaestro { get; private set; }
        /// <summary>
        /// Every RPC sent here goes through this component, fetched from the same GameObject in
        /// Awake.
        /// </summary>
        public NetworkView m_networkView { get; private set; }

        private void Awake()
        {
            // If more than one instance exists, the one whose Awake runs last becomes the static
            // instance.
            _valraraSaveMaestro = this;

            m_networkView = GetComponent<NetworkView>();
        }

        // HOST SIDE METHODS

        // If server(host) side exist a valid save data to load
        public static bool MapExist(string name)
        {
            // The folder is relative to the process working directory, and calling this method
            // creates it if missing even though it only checks for a file.
            string _relFolder = "valrara/save/";
            if (!Directory.Exists(_relFolder))
                Directory.CreateDirectory(_relFolder);

            // For name "world" this checks valrara/save/world.demps.
            if (File.Exists(_relFolder + name + ".demps"))
                return true;

            return false;
        }

        // Check how many bytes this save file has
        public static bool MapBytes(string name, out long value)
        {
            // Get size of save file in bytes
            string _relFolder = "valrara/save/";
            if(!Directory.Exists(_relFolder))
                Directory.CreateDirectory(_relFolder);

            if (File.Exists(_relFolder + name + ".demps"))
            {
                FileInfo _info = new FileInfo(_relFolder + name + ".demps");
                // FileInfo.Length is the file size in bytes.
                value = _info.Length;
                return true;
            }

            // An out parameter must be set on every path; 0 together with false means the file
            // does not exist.
            value = 0;
            return false;

        }

        // This process can not be dynamic
        public static bool m_isRecivingDataToSaveGame { get; internal set; }
#region Multiplayr save data reciver
        // Player can start a process of saving data, but only one player not must
        public static bool m_isSavingGameProcess { get; internal set; }
        /// <summary>
        /// Set and cleared at the same points as m_isSavingGameProcess inside SaveValraraGame.
        /// </summary>
        public static bool m_isSavingGameProcessUI { get; internal set; }
        /// <summary>
        /// True only while RpcReceiveSaveMessage is looping over this peer's inventory.
        /// </summary>
        public static bool m_imSendingDataToSave { get; private set; }
        /// <summary>
        /// Runs on the peer that receives the save request: one RpcSendMyItemData goes to the
        /// server per non-empty slot, and the finally block always follows with RpcOnIDoneSending,
        /// so the server still counts this peer as done if the loop throws.
        /// </summary>
        [RPC]
        void RpcReceiveSaveMessage()
        {
            m_imSendingDataToSave = true;
            try
            {
                for (int i = 0; i < ValraraInitializedPlayer.r_inventory.allSlots.Count; i++)
                {
                    if (!ValraraInitializedPlayer.r_inventory.allSlots[i].IsEmpty())
                    {
                        // Sends this peer's NetworkPlayer, the slot's item index as an int and its
                        // amount; a slot holding 5 of an item produces one message with amount 5.
                        m_networkView.RPC("RpcSendMyItemData", RPCMode.Server, Network.player, (int)ValraraInitializedPlayer.r_inventory.allSlots[i].iItem.index, ValraraInitializedPlayer.r_inventory.allSlots[i].amount);
                    }
                }
            } catch(Exception x)
            {
                ValraraChatWindow.SendInbuildMessage(true, "Error. RpcReceiveSaveMessage fatal.");
                DebugPlus.LogError("Error. RpcReceiveSaveMessage fatal.");
                DebugPlus.LogException(x);
            }
            finally
            {
                m_networkView.RPC("RpcOnIDoneSending", RPCMode.Server, Network.player);
                m_imSendingDataToSave = false;
            }

        }
        /// <summary>
        /// Server side: appends one item entry to the sender's m_staticItemsList, which
        /// SaveValraraGame later writes as that player's items; senders GetPlayer cannot find are
        /// ignored.
        /// </summary>
        [RPC]
        void RpcSendMyItemData(NetworkPlayer player, int itemID, int itemAmmount)
        {
            try
            {
                RealPlayer _realPlayer = ValraraBasePlayerManagment.GetPlayer(player);
                if (_realPlayer != null)
                {
                    _realPlayer.m_staticItemsList.Add(new ValraraGameSave_PlayerInventoryItem()
                    {
                        m_itemID = itemID,
                        m_itemCount = itemAmmount
                    });
                }

            }catch(Exception x)
            {
                ValraraChatWindow.SendInbuildMessage(true, "Error. RpcSendMyItemData <Receive> fatal.");
                DebugPlus.LogError("Error. RcpSendMyItemData <Receive> fatal.");
                DebugPlus.LogException(x);
                // A failure here clears the receiving flag, which is otherwise cleared in
                // RpcOnIDoneSending.
                m_isRecivingDataToSaveGame = false;
            }
        }

        /// <summary>
        /// Server side: marks the sender done, then scans all players and returns on the first
        /// non-host not yet done, so only the message that completes the set starts the save. With
        /// host A and clients B and C, B's message returns on C; C's message reaches the save. The
        /// done flags are not reset here.
        /// </summary>
        [RPC]
        void RpcOnIDoneSending(NetworkPlayer player)
        {
            try
            {
                DebugPlus.Log("RpcOmImDoneSending player: " + player.ipAddress + ":" + player.port);

                RealPlayer _realPlayer = ValraraBasePlayerManagment.GetPlayer(player);
                if(_realPlayer == null)
                {
                    DebugPlus.LogError("Failed to get playerData (RpcOnImDoneSending)");
                    return;
                }
                _realPlayer.m_sendingItemsDone = true;

                // Host ignition
                RealPlayer _host = ValraraBasePlayerManagment.GetPlayer(Network.player);
                // The host's own entry is excluded from the check so it never holds back the save.
                foreach (var item in ValraraBasePlayerManagment.m_players)
                {
                    if (item.m_sendingItemsDone == false && item != _host)
                    {
                        DebugPlus.Log("Player " + item.m_nickName + " is still not done with sending.");
                        return;
                    }
                }

                // The save runs as a coroutine on the static instance, using the configured host
                // game name as the file name.
                DebugPlus.Log("Saving.");

                // After we recive data from player save this map
                m_isRecivingDataToSaveGame = false;

                // Save game
                _valraraSaveMaestro.StartCoroutine(_valraraSaveMaestro.SaveValraraGame(ValraraConfiguration.m_used.m_hostGameName));

            }
            catch (Exception x)
            {
                ValraraChatWindow.SendInbuildMessage(true, "Error. OnDropItem fatal.");
                DebugPlus.LogError("Error. OnDropItem fatal.");
                DebugPlus.LogException(x);

                // After we recive data from player save this map
                m_isRecivingDataToSaveGame = false;
            }
        }
#endregion

#region Save data
        // Valrara save process
        internal IEnumerator SaveValraraGame(string m_fileName)
        {
            // Both flags stay true for the whole coroutine, including the one-second pause, and
            // are cleared together after the file is written.
            m_isSavingGameProcess = true;
            m_isSavingGameProcessUI = true;

            // Everything below reads game state as it is one second after the coroutine starts.
            yield return new WaitForSeconds(1);

            // Path
            string _relPath = "valrara/save/";
            // For "myworld" this is valrara/save/myworld.demps.
            string _rel_fierName = _relPath + m_fileName + ".demps";

            // An existing file is deleted first; the folder is created only when the file is
            // missing.
            if (!File.Exists(_rel_fierName))
            {
                if (!Directory.Exists(_relPath))
                    Directory.CreateDirectory(_relPath);
            }
            else
            {
                File.Delete(_rel_fierName);
            }

            // This class must be Serializable
            ValraraGameSave _valraraGameSave = new ValraraGameSave();
            // The save name is stored inside the container as well; SendMapDataToAllPlayers passes
            // it on to clients.
            _valraraGameSave.m_tagetName = m_fileName;

            // Write player data
            foreach (var item in ValraraMovment.m_playersView)
            {
                // One entry per player view: position and rotation come from the view, items from
                // the server-side list filled by RpcSendMyItemData. If GetPlayer returns null,
                // reading its nickname throws, and that player is logged and skipped.
                try
                {
                    RealPlayer _player = ValraraBasePlayerManagment.GetPlayer(item.m_networkPlayer);

                    ValraraGameSave_Player _player_data = new ValraraGameSave_Player()
                    {
                        m_nickName = _player.m_nickName,
                        m_position = new ValraraGameSave_Vector3(item.m_position),
                        m_rotation = new ValraraGameSave_Vector3(item.m_rotation.eulerAngles),
                        m_items = _player.m_staticItemsList
                    };
                    _valraraGameSave.m_player.Add(_player_data);
                }
                catch (Exception x)
                {
                    DebugPlus.LogError("Failed to write player data: " + x.Message);
                    DebugPlus.LogException(x);
                }
            }

            // Write to save container old player data
            if (m_loadedSaveData != null)
            {
                // Players from the last loaded save who have no entry yet are carried over by
                // nickname: if the save held Ann and Bob and only Ann is in the current views, Ann
                // gets a fresh entry and Bob's old one is copied.
                foreach (var item in m_loadedSaveData.m_player)
                {
                    try
                    {
                        bool _added = false;
                        for (int i = 0; i < _valraraGameSave.m_player.Count; i++)
                        {
                            // The scan does not stop at the first match; any matching nickname
                            // marks the old entry as present.
                            if (_valraraGameSave.m_player[i].m_nickName == item.m_nickName)
                                _added = true;
                        }
                        // Add data to container
                        if (!_added)
                        {
                            ValraraGameSave_Player _player_data = new ValraraGameSave_Player()
                            {
                                m_nickName = item.m_nickName,
                                m_position = item.m_position,
                                m_rotation = item.m_rotation,
                                m_items = item.m_items
                            };
                            _valraraGameSave.m_player.Add(_player_data);
                        }
                    }
                    catch (Exception x)
                    {
                        DebugPlus.LogError("Failed to write oldplayer data: " + x.Message);
                        DebugPlus.LogException(x);
                    }
                }
            }

            // Write block data
            foreach (var item in ValraraBlockPleacer.m_blockData)
            {
                // The transform name serves as the block's identifier, so entries without it are
                // skipped; a destroyed block's transform compares equal to null under Unity's
                // overloaded ==.
                try
                {
                    // If block array is not avalible
                    if (item.m_blockTransform == null || (String.IsNullOrEmpty(item.m_blockTransform.name)))
                        continue;

                    // Is Chest
                    if (item.m_type == BlockType.Chest || item.m_type == BlockType.Chest_T2 || item.m_type == BlockType.Chest_T3)
                    {
                        // The three chest types are stored as chest records with an empty item
                        // list, placed in the same m_entitys list as other blocks.
                        ValraraGameSave_EntityChest _entity = new ValraraGameSave_EntityChest()
                        {
                            entityID = (int)item.m_type,
                            // the name if uid
                            entitySting = item.m_blockTransform.name,
                            health = 100,
                            m_position = new ValraraGameSave_Vector3(item.m_blockTransform.transform.localPosition),
                            m_eulerRotation = new ValraraGameSave_Vector3(item.m_blockTransform.transform.localRotation.eulerAngles),
                            m_items = new List<ValraraGameSave_PlayerInventoryItem>()
                        };
                        _valraraGameSave.m_entitys.Add(_entity);
                    }
                    // is entity
                    else
                    {
                        // Any other block type is stored as a plain entity, with health fixed at
                        // 100.
                        ValraraGameSave_Entity _entity = new ValraraGameSave_Entity()
                        {
                            entityID = (int)item.m_type,
                            // the name if uid
                            entitySting = item.m_blockTransform.name,
                            health = 100,
                            m_position = new ValraraGameSave_Vector3(item.m_blockTransform.transform.localPosition),
                            m_eulerRotation = new ValraraGameSave_Vector3(item.m_blockTransform.transform.localRotation.eulerAngles)
                        };
                        _valraraGameSave.m_entitys.Add(_entity);
                    }
                }
                catch(Exception x)
                {
                    // A failing block is logged and skipped; the rest are still written.
                    DebugPlus.LogError("Failed to write block data: " + x.Message);
                    DebugPlus.LogException(x);
                }
            }

            // Write shark data
            try
            {
                // The shark record is always a fixed placeholder with 100 health and zero
                // position.
                _valraraGameSave.m_shark = new ValraraGameSave_Shark()
                {
                    health = 100,
                    m_sharkPosition = new ValraraGameSave_Vector2(Vector2.zero),
                };
            }
            catch(Exception x)
            {
                DebugPlus.LogError("Failed to write shark data: " + x.Message);
                DebugPlus.LogException(x);
            }

            // Create and write serialized container
            FileStream file = File.Create(_rel_fierName);
            // Only SerializationException is logged here; any other exception leaves the
            // coroutine, but the finally block still closes the file.
            try
            {
                BinaryFormatter _binaryFormatter = new BinaryFormatter();
                _binaryFormatter.Serialize(file, _valraraGameSave);
                DebugPlus.Log("Make " + m_fileName + " save.");
            }
            catch (SerializationException x)
            {
                DebugPlus.LogError("Failed to serialize valrara save. Reason: " + x.Message);
                DebugPlus.LogException(x);
            }
            finally
            {
                file.Close();
            }

            // Reached only when serialization did not throw past the catch above.
            m_isSavingGameProcess = false;
            m_isSavingGameProcessUI = false;

            // Done! Ancounce to all players that game savedata has been saved
            if (Network.isServer)
            {
               // The chat announcement goes out only on the server and only once the game has
               // started.
               if(ValraraBasePlayerManagment.m_gameStarted)
                   ValraraChatWindow.SendHostMessage(ValraraChatWindow.HostMessageType.NORMAL, false, "A host saved the game.");
            }
        }

#endregion
#region Load save data
        // Process
        public static bool m_loadingDataProcess { get; private set; }

        // Save data
        public static ValraraGameSave m_loadedSaveData { get; private set; }
        /// <summary>
        /// Returns the deserialized save, or null when the file is missing or any step fails. The
        /// name is appended to valrara/save/ exactly as given, with no extension added. A
        /// SerializationException is logged, rethrown after the file is closed, and then caught by
        /// the outer catch, which returns null.
        /// </summary>
        public ValraraGameSave LoadValraraGameSaveData(string m_fileName)
        {
            // Firs check if any save exist
            try
            {
                ValraraGameSave _loadedObject = null;
                string _path = "valrara/save/" + m_fileName;
                if (File.Exists(_path))
                {
                    // Open
                    var binaryFormatter = new BinaryFormatter();

                    // Read
                    FileStream file = File.Open(_path, FileMode.Open);
                    try
                    {
                        _loadedObject = (ValraraGameSave)binaryFormatter.Deserialize(file);
                    }
                    catch (SerializationException x)
                    {
                        DebugPlus.LogError("Failed to serialize valrara save. Reason: " + x.Message);
                        throw;
                    }
                    finally
                    {
                        file.Close();
                    }
                    // return loaded object
                }
                else
                    DebugPlus.LogError("Save " + _path + " not exists.");

                return _loadedObject;
            }
            catch(Exception x)
            {
                DebugPlus.Log("Fatal to load dempsavedata <" + m_fileName + ">");
                DebugPlus.LogException(x);
                return null;
            }
        }

        /// <summary>
        /// Spawns the saved blocks and restores the local player, then publishes the data as
        /// m_loadedSaveData and calls onDone. Null data, a load already in progress or a missing
        /// block placer end the coroutine without calling onDone. m_loadedSaveData stays null while
        /// loading runs.
        /// </summary>
        internal IEnumerator LoadValraraSave(ValraraGameSave m_valrara, Action onDone)
        {
            // Valrara saving position
            if (m_valrara == null)
            {
                DebugPlus.LogError("Loaded valrara data corrupted.");
                yield break;
            }
            // Load process started
            if (m_loadingDataProcess)
                yield break;
            m_loadingDataProcess = true;
            m_loadedSaveData = null;
            DebugPlus.Log("LoadValraraSave. Start!");

            // Waits for a BlockPlacer for up to 5 seconds: started at time 12.0, it polls once a
            // frame until 17.0.
            float _loadBlockPleacerStart = Time.time;

            // Wait for block pleacer to be loaded
            while (FindObjectOfType<BlockPlacer>() == null && Time.time < _loadBlockPleacerStart + 5)
                yield return null;

            // Try to find pleacer again
            if (ValraraBlockPleacer.m_blockPleacer == null)
                ValraraBlockPleacer.m_blockPleacer = FindObjectOfType<BlockPlacer>();

            // Hard close
            if (ValraraBlockPleacer.m_blockPleacer == null)
            {
                // Without a block placer the application quits; yield break then ends the
                // coroutine.
                DebugPlus.LogError("Fatal to load game data <ValraraBlockPleacer.m_blockPleacer == null>");
                Application.Quit();
                yield break;
            }

            // ##################################### Restore state of the game for host #########################################

            // Here spawn entitys
            DebugPlus.Log("LoadValraraSave. Process [Entitys: " + m_valrara.m_entitys.Count + " ]");

            // Load raft blocks, bed's and much more
            foreach (var item in m_valrara.m_entitys)
            {
                // spawn block
                Block _block = ValraraBlockPleacer.GetBlockFromType((BlockType)item.entityID);

                // Types GetBlockFromType cannot resolve are logged and skipped.
                if (_block != null)
                {

                    // The block is spawned at the origin and parented first, and its local
                    // rotation and position are set afterwards, so they end up relative to the
                    // raft parent as saved.
                    GameObject _blockInstance = GameObject.Instantiate(_block.prefab, Vector3.zero, Quaternion.identity);
                    _blockInstance.transform.SetParent(GameManager.singleton.globalRaftParent);
                    _blockInstance.transform.localRotation = Quaternion.Euler(item.m_eulerRotation.ToVector3());
                    _blockInstance.transform.localPosition = item.m_position.ToVector3();
                    // Restoring the saved name keeps the identifier that SaveValraraGame requires
                    // to write the block again.
                    _blockInstance.name = item.entitySting;

                    // The spawned prefab is expected to carry a Block component; the overlap
                    // refresh and placement finish below run on it.
                    Block _blockComponent = _blockInstance.GetComponent<Block>();

                    if (_blockComponent.overlappingComponent != null)
                    {
                        _blockComponent.overlappingComponent.RestoreToDefaultMaterial();
                    }

                    _blockComponent.RefreshOverlapps();
                    _blockComponent.OnFinishedPlacement();

                    // Make data for the pleacer
                    ValraraBlockPleacer.BlockData _blockData = new ValraraBlockPleacer.BlockData()
                    {
                        m_blockTransform = _blockInstance.transform,
                        blockString = item.entitySting,
                        m_type = (BlockType)item.entityID
                    };

                    // add
                    ValraraBlockPleacer.m_blockData.Add(_blockData);

                    // The block is registered in both the pleacer's data list, which the next save
                    // reads, and the placer's list of placed blocks.
                    ValraraBlockPleacer.m_blockPleacer.allPlacedBlocks.Add(_blockComponent);
                }
                else
                {
                    DebugPlus.LogError("LoadProcess Failed to get block. (ToPleaceBlock) (" + (BlockType)item.entityID + ")");
                }
            }
            // Same steps as the entity loop, for the m_chest list, which RpcWriteSaveContent fills
            // from type-2 messages; saves written by SaveValraraGame keep their chests in
            // m_entitys instead.
            foreach (var item in m_valrara.m_chest)
            {
                // spawn block
                Block _block = ValraraBlockPleacer.GetBlockFromType((BlockType)item.entityID);

                if (_block != null)
                {
                    // spawn
                    GameObject _blockInstance = GameObject.Instantiate(_block.prefab, Vector3.zero, Quaternion.identity);
                    _blockInstance.transform.SetParent(GameManager.singleton.globalRaftParent);
                    _blockInstance.transform.localRotation = Quaternion.Euler(item.m_eulerRotation.ToVector3());
                    _blockInstance.transform.localPosition = item.m_position.ToVector3();
                    _blockInstance.name = item.entitySting;

                    Block _blockComponent = _blockInstance.GetComponent<Block>();

                    if (_blockComponent.overlappingComponent != null)
                    {
                        _blockComponent.overlappingComponent.RestoreToDefaultMaterial();
                    }

                    _blockComponent.RefreshOverlapps();
                    _blockComponent.OnFinishedPlacement();

                    // Make data for the pleacer
                    ValraraBlockPleacer.BlockData _blockData = new ValraraBlockPleacer.BlockData()
                    {
                        m_blockTransform = _blockInstance.transform,
                        blockString = item.entitySting,
                        m_type = (BlockType)item.entityID
                    };

                    // add
                    ValraraBlockPleacer.m_blockData.Add(_blockData);

                    ValraraBlockPleacer.m_blockPleacer.allPlacedBlocks.Add(_blockComponent);
                }
                else
                {
                    DebugPlus.LogError("LoadProcess Failed to get block. (ToPleaceBlock) (" + (BlockType)item.entityID + ")");
                }
            }

            // Spawn player
            DebugPlus.Log("LoadValraraSave. Process [PlayerArray: " + m_valrara.m_player.Count + " ]");
            // Each player takes the saved entry of its own nickname.
            ValraraGameSave_Player _player = m_valrara.m_player.Find(p => p != null && p.m_nickName == ValraraInitializedPlayer.u_playerNickname);
            if (_player != null)
            {
                // The save holds the network copy's position, 0.75 below the player (ValraraMovment).
                ValraraInitializedPlayer.r_initializedPlayer.transform.localPosition = _player.m_position.ToVector3() + new Vector3(0, 0.75f, 0);
                // Rotation is applied as saved, with no offset.
                ValraraInitializedPlayer.r_initializedPlayer.transform.localRotation = Quaternion.Euler(_player.m_rotation.ToVector3());
                // Block items are added only if the inventory holds none: with 10 saved and 4
                // already held, none are added; with 0 held, 10 are added. All other items are
                // always added.
                for (int i = 0; i < _player.m_items.Count; i++)
                {
                    // Block
                    if(_player.m_items[i].m_itemID == (int)ItemIndex.Block)
                    {
                        // Recicing head problem
                        if (ValraraInitializedPlayer.r_inventory.GetItemCount(ItemIndex.Block) == 0)
                            ValraraInitializedPlayer.r_inventory.AddItem((ItemIndex)_player.m_items[i].m_itemID, _player.m_items[i].m_itemCount);
                    }
                    else
                    {
                        ValraraInitializedPlayer.r_inventory.AddItem((ItemIndex)_player.m_items[i].m_itemID, _player.m_items[i].m_itemCount);
                    }

                }

            }

            yield return new WaitForSeconds(1); // I think i need some wait to store entitys

            // The flag is cleared and the data stored only after the pause; the next
            // SaveValraraGame reads m_loadedSaveData to carry over absent players.
            m_loadingDataProcess = false;
            m_loadedSaveData = m_valrara;

            DebugPlus.Log("LoadValraraSave. Done!");

            // Done
            if(onDone != null)
                onDone.Invoke();
        }

        // Convent array bytes to a save structure class; the bytes come from the network, so no other type is made
        public T ByteArrayToObject<T>(byte[] arrayBytes)
        {
            // If the bytes hold another allowed type, for example a player entry read as an
            // entity, the cast throws InvalidCastException.
            return (T)ByteArrayToObject(arrayBytes);
        }
        /// <summary>
        /// Copies the bytes into a memory stream and rewinds it to the start before deserializing,
        /// because Write leaves the position at the end.
        /// </summary>
        public object ByteArrayToObject(byte[] arrBytes)
        {
            MemoryStream memStream = new MemoryStream();
            BinaryFormatter binForm = new BinaryFormatter();
            binForm.Binder = new SaveContentBinder();
            memStream.Write(arrBytes, 0, arrBytes.Length);
            memStream.Seek(0, SeekOrigin.Begin);
            return binForm.Deserialize(memStream);
        }
        // Binds only the save structure classes and lists of them; any other type is refused.
        private sealed class SaveContentBinder : SerializationBinder
        {
            /// <summary>
            /// Only the save classes listed here, or lists of them, pass the binder.
            /// </summary>
            private static readonly Type[] m_saveTypes = { typeof(ValraraGameSave), typeof(ValraraGameSave_Shark), typeof(ValraraGameSave_Player),
                typeof(ValraraGameSave_Entity), typeof(ValraraGameSave_EntityChest), typeof(ValraraGameSave_PlayerInventoryItem),
                typeof(ValraraGameSave_Vector3), typeof(ValraraGameSave_Vector2) };

            /// <summary>
            /// Resolves the named type; for a List&lt;T&gt; it checks the element type, so a list
            /// of ValraraGameSave_Player passes. A name that does not resolve or is not listed
            /// throws SerializationException, which aborts the whole Deserialize call.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                Type item = type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : type;
                if (item == null || Array.IndexOf(m_saveTypes, item) < 0)
                    throw new SerializationException("Type not allowed in save content: " + typeName);
                // Returns the resolved type itself, the list type rather than its element when a
                // list was named.
                return type;
            }
        }
        // Convert any serialized class to array bytes
        public byte[] ObjectToByteArray(System.Object obj)
        {
            if (obj == null)
                return null;
            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, obj);

            return ms.ToArray();
        }

        // Multiplayer save data sender and reciver
        public IEnumerator SendMapDataToAllPlayers(ValraraGameSave m_save)
        {
            // Wait for another process
            if (m_isRecivingDataToSaveGame)
                yield break;

            // Server side: clients are served one after another, each getting a start message with
            // its total, every entity, chest, the shark and its own player entry as typed byte
            // arrays, then an end message. The host is skipped. A null save cancels the game
            // start.
            if (m_save == null)
            {
                DebugPlus.LogError("m_save == null");
                ValraraBasePlayerManagment.CancelStartingTheGame();
                yield break;
            }

            // Counts the entities, the chests and the shark, if present; each player's own entries
            // are added per client.
            int toSend = 0;
            toSend += m_save.m_entitys.Count;
            toSend += m_save.m_chest.Count;
            // The shark and each player's own entry are sent and counted too.
            if (m_save.m_shark != null)
                toSend++;
            DebugPlus.Log("SendMapToAll. Start! [Data to send: " + toSend);

            // Send initial message to clients about how many datay we send them
            float _waitTick = 0.01f;
            for (int p = 0; p < ValraraBasePlayerManagment.m_players.Count; p++)
            {
                RealPlayer _player = ValraraBasePlayerManagment.m_players[p];

                // Host dont need load, he have it
                if (_player.m_networkPlayer != Network.player)
                {
                    // Each client's total adds the save entries matching its nickname: 40
                    // entities, 2 chests and a shark give 43, plus 1 for a client with one entry
                    // gives 44.
                    DebugPlus.Log("SendmapToAll. Process. Sending to next player <" + _player.m_networkPlayer.ipAddress + ":" + _player.m_networkPlayer.port + "> (" + toSend + ")");

                    // Send message
                    m_networkView.RPC("RpcStarToWriteSaveContent", _player.m_networkPlayer, m_save.m_tagetName, toSend + m_save.m_player.FindAll(x => x != null && x.m_nickName == _player.m_nickName).Count);

#region SendingTask

                    // Serialize save data and sended to clients
                    for (int i = 0; i < m_save.m_entitys.Count; i++)
                    {
                        // Type code 1 marks an entity; these codes must match the dispatch in
                        // RpcWriteSaveContent.
                        if (m_save.m_entitys[i] != null)
                        {
                            // Comvert serialized object to bytes
                            byte[] binary = ObjectToByteArray(m_save.m_entitys[i]);

                            // Send binary code to client
                            m_networkView.RPC("RpcWriteSaveContent", _player.m_networkPlayer, 1, binary);

                            yield return new WaitForSeconds(_waitTick);
                        }
                    }

                    for (int i = 0; i < m_save.m_chest.Count; i++)
                    {
                        // Type code 2 marks a chest.
                        if (m_save.m_chest[i] != null)
                        {
                            // Comvert serialized object to bytes
                            byte[] binary = ObjectToByteArray(m_save.m_chest[i]);

                            // Send binary code to client
                            m_networkView.RPC("RpcWriteSaveContent", _player.m_networkPlayer, 2, binary);

                            yield return new WaitForSeconds(_waitTick);
                        }
                    }

                    // Send shark, anyway its serialized
                    if (m_save.m_shark != null)
                    {
                        // Comvert serialized object to bytes
                        byte[] binary = ObjectToByteArray(m_save.m_shark);

                        // Send binary code to client
                        m_networkView.RPC("RpcWriteSaveContent", _player.m_networkPlayer, 3, binary);

                        yield return new WaitForSeconds(_waitTick);
                    }

                    // Send player data
                    for (int i = 0; i < m_save.m_player.Count; i++)
                    {
                        // Only the entries whose nickname matches this client are sent, with type
                        // code 4, so no client receives another player's entry.
                        if (m_save.m_player[i] != null && m_save.m_player[i].m_nickName == _player.m_nickName)
                        {
                            // Comvert serialized object to bytes
                            byte[] binary = ObjectToByteArray(m_save.m_player[i]);

                            // Send binary code to client
                            m_networkView.RPC("RpcWriteSaveContent", _player.m_networkPlayer, 4, binary);

                            yield return new WaitForSeconds(_waitTick);
                        }
                    }

#endregion

                    // Done
                    m_networkView.RPC("RpcEndOfSaveContent", _player.m_networkPlayer);
                } // End if not host block
            } // End player for
        }

        // Entitys to receive from server
        ValraraGameSave m_receivedSaveDataFromServer;
        /// <summary>
        /// The total announced by the server in the start message.
        /// </summary>
        int m_objectsToReceiveFromServer = 0;
        /// <summary>
        /// Counts the pieces received so far, including any with an unknown type code.
        /// </summary>
        int m_objectsReceivedFromServer = 0;

        /// <summary>
        /// Client side: resets the counters and starts a new container for the named save; any
        /// failure quits the application.
        /// </summary>
        [RPC]
        void RpcStarToWriteSaveContent(string saveName, int totalToReceive)
        {
            try
            {
                m_objectsReceivedFromServer = 0;
                m_objectsToReceiveFromServer = totalToReceive;
                m_receivedSaveDataFromServer = new ValraraGameSave();
                m_receivedSaveDataFromServer.m_tagetName = saveName;

                DebugPlus.Log("RpcStartToWriteSaveContent. Start. [SaveName: " + saveName + " ] [To receive: " + totalToReceive + " ]");
            }
            catch (Exception x)
            {
                DebugPlus.LogError("An fatal error at start to write save content from server.");
                DebugPlus.LogException(x);
                Application.Quit();
            }
        }

        /// <summary>
        /// Client side: ignores pieces that arrive before a start message, decodes the rest through
        /// the restricting binder by type code, counts them, and broadcasts progress to every peer,
        /// this one included. A type code other than 1 to 4 adds nothing but is still counted. Any
        /// decoding failure quits the application.
        /// </summary>
        [RPC]
        void RpcWriteSaveContent(int _type, byte[] array)
        {
            try
            {
                if (m_receivedSaveDataFromServer == null)
                    return;

                // Entity
                if(_type == 1)
                {
                    ValraraGameSave_Entity _data = ByteArrayToObject<ValraraGameSave_Entity>(array);
                    m_receivedSaveDataFromServer.m_entitys.Add(_data);

                }
                // Chest
                else if(_type == 2)
                {
                    ValraraGameSave_EntityChest _data = ByteArrayToObject<ValraraGameSave_EntityChest>(array);
                    m_receivedSaveDataFromServer.m_chest.Add(_data);
                }
                // Shark
                else if(_type == 3)
                {
                    ValraraGameSave_Shark _data = ByteArrayToObject<ValraraGameSave_Shark>(array);
                    m_receivedSaveDataFromServer.m_shark = _data;
                }
                // Player
                else if(_type == 4)
                {
                    ValraraGameSave_Player _data = ByteArrayToObject<ValraraGameSave_Player>(array);
                    m_receivedSaveDataFromServer.m_player.Add(_data);
                }

                m_objectsReceivedFromServer++;

                // Send message to server and to rest of clients about my progress
                m_networkView.RPC("RpcSendMyDataProgress", RPCMode.All, Network.player, m_objectsReceivedFromServer, m_objectsToReceiveFromServer);

            }
            catch(Exception x)
            {
                DebugPlus.LogError("An fatal error at receive save content.");
                DebugPlus.LogException(x);
                Application.Quit();
            }
        }

        /// <summary>
        /// Client side: hands the rebuilt save to ValraraInitializedPlayer for loading, or closes
        /// the connection if no start message created one, then tells the server this map is ready.
        /// </summary>
        [RPC]
        void RpcEndOfSaveContent()
        {
            try
            {
                ValraraInitializedPlayer.r_targetSaveToLoad = m_receivedSaveDataFromServer;

                if(ValraraInitializedPlayer.r_targetSaveToLoad == null)
                {
                    DebugPlus.LogError("ValraraInitializedPlayer.r_targetSaveToLoad == null <fatal!>");
                    ValraraMaestro.CloseConnection();
                    return;
                }

                m_networkView.RPC("RpcImReadyMap", RPCMode.Server, Network.player);

                // Logs how many entities arrived against the total announced for all pieces.
                DebugPlus.Log("RpcEndOfSaveContent(); [FinalEntityArray: " + ValraraInitializedPlayer.r_targetSaveToLoad.m_entitys.Count + " of " + m_objectsToReceiveFromServer + " ]");
            }
            catch(Exception x)
            {
                DebugPlus.LogError("An fatal error at ending of receiving savedata content process.");
                DebugPlus.LogException(x);
                Application.Quit();
            }
        }

        /// <summary>
        /// Runs on every peer, so each one tracks every player's transfer progress on its
        /// RealPlayer entry; unknown players are ignored.
        /// </summary>
        [RPC]
        void RpcSendMyDataProgress(NetworkPlayer player, int progress, int progressMax)
        {
            try
            {
                RealPlayer _player = ValraraBasePlayerManagment.GetPlayer(player);
                if(_player == null)
                {
                    return;
                }
                _player.m_mapIsSending = true;
                _player.m_mapProgress = progress;
                _player.m_mapMaxProgress = progressMax;
            }
            catch (Exception x)
            {
                DebugPlus.LogError("An fatal error at update player progress");
                DebugPlus.LogException(x);
            }
        }

        /// <summary>
        /// Server side: an unknown sender is disconnected; otherwise it is marked ready with
        /// progress at maximum. Only the message that leaves no non-host player unready sends
        /// RpcStartGame to all peers through ValraraMaestro's network view.
        /// </summary>
        [RPC]
        void RpcImReadyMap(NetworkPlayer player)
        {
            try
            {
                if (!Network.isServer)
                    return;

                DebugPlus.Log("RpcImReadyMap. Start. [Player: " + player.ipAddress + ":" + player.port + " ]");

                RealPlayer _realPlayer = ValraraBasePlayerManagment.GetPlayer(player);
                if (_realPlayer == null)
                {
                    DebugPlus.LogError("Failed to get playerData (RpcImReadyMap)");
                    Network.CloseConnection(player, true);
                    return;
                }
                _realPlayer.m_mapIsReady = true;
                _realPlayer.m_mapIsSending = false;
                _realPlayer.m_mapProgress = _realPlayer.m_mapMaxProgress;

                if (Network.isServer)
                {
                    RealPlayer _host = ValraraBasePlayerManagment.GetPlayer(Network.player);
                    foreach (var item in ValraraBasePlayerManagment.m_players)
                    {
                        if(item.m_mapIsReady == false && item != _host)
                        {
                            DebugPlus.Log("Player " + item.m_nickName + " is still not ready.");
                            return;
                        }
                    }

                    DebugPlus.Log("Sending to clients map done.");
                    
                    // Game start goes through ValraraMaestro's own network view, so its
                    // RpcStartGame handler runs there on every peer.
                    ValraraMaestro.m_maestro.m_networkView.RPC("RpcStartGame", RPCMode.All);
                }
            }
            catch (Exception x)
            {
                DebugPlus.LogError("An fatal error at globalend of sending map to other players.");
                DebugPlus.LogException(x);
                Application.Quit();
            }
        }
#endregion
    }
}
