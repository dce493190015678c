/*
 * Replaces the scene's PlankSpawner with a server-driven spawner that broadcasts
 * RpcSendToMakePlank, so each peer builds the same plank instead of spawning locally. Update
 * drifts each child of this object, which is where spawned planks are parented, on all peers,
 * while only the server runs the spawn timer.
 */
using UnityEngine;

namespace Valrara.Multiplayer.Plank
{
    public class ValraraPlankSpawnerInstance : PlankSpawner
    {
        /// <summary>
        /// Clients never spawn; the server path is in MySpawnItems.
        /// </summary>
        public override void SpawnItems()
        {
            if (Network.isClient)
            {
                return;
            }

            MySpawnItems();
        }

        private void MySpawnItems()
        {
            if (Network.isClient)
            {
                return;
            }

            if (Network.isServer) // Сервер контроллирует положение всех планок.
            {
                // The group centre has a random x within ±spawnWidth and a z of spawnZ. Each plank
                // then gets an integer offset from -3 to 2 on x and z, because Random.Range with
                // int arguments excludes the maximum.
                Vector3 pos = new Vector3(Random.Range(-spawnWidth, spawnWidth), 0, spawnZ);
                int spawnAmount = Random.Range(spawnMinAmount, spawnMaxAmount);

                for (int i = 0; i < spawnAmount; i++)
                {
                    ItemIndex itemToSpawn = dropper.GetItemToSpawn();
                    if (itemToSpawn != ItemIndex.None)
                    {
                        Vector3 position = pos + new Vector3(Random.Range(-3, 3), -0.45f, Random.Range(-3, 3));
                        Quaternion rotation = Quaternion.Euler(Random.Range(-5, 5), Random.Range(0, 360), Random.Range(-5, 5));

                        // A random id from 9999 to 999998. The object name built from it is how
                        // peers find the plank.
                        string plankString = Random.Range(9999, 999999).ToString();
                        int plankItemIndex = (int)itemToSpawn;

                        ValraraPlankSpawner._valraraPlankSpawner.m_networkView.RPC("RpcSendToMakePlank", RPCMode.All,
                                                                             plankString,
                                                                             plankItemIndex,
                                                                             position,
                                                                             rotation);

                    }
                }
            }
        }

        private void Update()
        {
            for (int i = 0; i < base.transform.childCount; i++)
            {
                // Moves toward negative z at floatSpeed units per second; for example, with
                // floatSpeed 2 a plank moves 2 units in one second.
                base.transform.GetChild(i).position -= Vector3.forward * floatSpeed * Time.deltaTime;
            }

            if (Network.isClient)
            {
                return;
            }

            spawnTimer += Time.deltaTime;
            if (spawnTimer >= spawnIntervalSec)
            {
                // Subtracting the interval keeps the overshoot. With a 5 second interval and 5.3
                // seconds accumulated, the timer restarts at 0.3.
                spawnTimer -= spawnIntervalSec;
                MySpawnItems();
            }
        }
    }
}
