using UnityEngine;

namespace Valrara.Multiplayer
{
    /// <summary>
    /// While on (a client, with the server's address), pings the server about once a second and
    /// shows the last round trip.
    /// </summary>
    public class ValraraPingSync : MonoBehaviour
    {
        private static bool m_update = false;
        private static string m_address = string.Empty;
        private static Ping m_ping = null;
        private static int m_lastPing = -1;
        private float m_nextPing = 0f;

        public static void SetUpdate(bool value, string address)
        {
            m_update = value;
            m_address = address;
            m_ping = null;
            m_lastPing = -1;
            return;
        }
        private void Update()
        {
            if (m_update == false || Time.realtimeSinceStartup < m_nextPing)
            {
                return;
            }
            // A ping not back within the second is dropped and a new one sent.
            if (m_ping != null && m_ping.isDone)
            {
                m_lastPing = m_ping.time;
            }
            m_ping = new Ping(m_address);
            m_nextPing = Time.realtimeSinceStartup + 1f;
            return;
        }
        private void OnGUI()
        {
            if (m_update == false || m_lastPing < 0)
            {
                return;
            }
            GUI.Label(new Rect(Screen.width - 100, 0, 100, 30), "Ping: " + m_lastPing + " ms");
            return;
        }
    }
}
