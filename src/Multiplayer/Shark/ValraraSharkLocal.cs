/*
 * Eases a shark copy toward the last received position and rotation each frame, doing nothing
 * offline or for the peer's own shark.
 */
using UnityEngine;

namespace Valrara.Multiplayer.Shark
{
    public class ValraraSharkLocal : MonoBehaviour
    {
        public Vector3 m_position;
        public Quaternion m_rotation;
        public bool isMine;

        private void Update()
        {
            if (!Network.isServer && !Network.isClient)
            {
                return;
            }

            if (isMine)
            {
                return;
            }

            // The factor is deltaTime times 20, so at 60 frames per second it is about 0.33 each
            // frame.
            float speed = 20f;

            transform.position = Vector3.Slerp(transform.position, m_position, Time.deltaTime * speed);
            transform.rotation = Quaternion.Slerp(transform.rotation, m_rotation, Time.deltaTime * speed);
        }
    }
}
