/*
 * Draws a notice window listing fixed remarks about the current version and lets the player
 * dismiss it. The notes in m_info appear as bulleted labels inside a scroll view whose position is
 * kept in m_scrollView between frames. Pressing OK sets m_infoAccepted in the used configuration.
 */
using Valrara.Multiplayer.Data;
using UnityEngine;

namespace Valrara.Multiplayer.UI.Fragment
{
    //Informate player about something new or something what he should read
    public static class _uiMainInfoAccept
    {
        /// <summary>
        /// Each entry starts with a space so it sits apart from the bullet added when drawing.
        /// </summary>
        private static string[] m_info = new string[] {
			" Game save from multiplayer does not work on singleplayer.",
			" Chest are currently experimentally synchronized, so they have one small bug from what i know.",
			" Things that will be saved:\n  -Current player inventory (Based on nickname).\n  -All buildings.",
			" Each shark attacks only his player."
        };

		private static Vector2 m_scrollView = Vector2.zero;

        public static void DoGUI(int _id) {
            GUILayout.Box(string.Empty, GUILayout.Height(10));
			// These settings change the shared GUI skin, so following labels keep them until reset
			// below.
			GUI.skin.label.fontStyle = FontStyle.Italic;
			GUI.skin.label.fontSize = 18;
			// The heading shows the version string from ValraraInitialize.
			GUILayout.Label("Valrara informations for version " + ValraraInitialize.m_valrara_version, GUILayout.Height(75));
			GUI.skin.label.fontStyle = FontStyle.Normal;
			GUI.skin.label.fontSize = 15;
            GUILayout.Label("Looks like that you're in this version for the first time.");
            GUILayout.Label("Here are some important informations.");
			GUI.skin.label.fontStyle = FontStyle.Normal;
			GUI.skin.label.fontSize = 15;

			// An empty list skips the scroll view entirely.
			if (m_info.Length > 0) {
				m_scrollView = GUILayout.BeginScrollView(m_scrollView);
				for (int i = 0; i < m_info.Length; i++) {
					GUILayout.Label("●" + m_info[i]);
					GUILayout.Space(3);
				}
				GUILayout.EndScrollView();
			}

			GUILayout.FlexibleSpace();

			if (GUILayout.Button("OK", GUILayout.Height(30))) {
				ValraraConfiguration.m_used.m_infoAccepted = true;
			}
		}
    }
}
