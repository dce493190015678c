/*
 * Fills the connecting-to-server window and lets the player abort; it reads connection state from
 * _uiMainBrowser and ValraraInitializedPlayer but keeps none of its own.
 */
using Valrara.Multiplayer;
using Valrara.Multiplayer.Data;
using UnityEngine;

namespace Valrara.Multiplayer.UI.Fragment
{
    public static class _uiLobbyConnecting
    {
        public static void DoGUI(int _id) {
            if (_uiMainBrowser.m_doBrowser) {
                // The browser target may be unset, so a generic text is shown instead of reading a
                // name from null.
                if (_uiMainBrowser.m_targetConnectionData != null)
                    GUILayout.Box("Connecting to server: " + _uiMainBrowser.m_targetConnectionData.gameName, GUILayout.Height(45));
                else
                    GUILayout.Box("Connecting...", GUILayout.Height(45));
            } else {
                // Outside the browser, the target text comes from ValraraInitializedPlayer.
                GUILayout.Box("Connecting to server: " + ValraraInitializedPlayer.u_connectText, GUILayout.Height(45));
            }

            // Flexible space pushes the Cancel button to the bottom of the window.
            GUILayout.FlexibleSpace();

            if (GUILayout.Button("Cancel", GUILayout.Height(35))) {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick", 1f, 1f);

                _uiMainMenu.ToDefault();

                ValraraInitializedPlayer._connectingToServer = false;
                Network.Disconnect();
            }
        }
    }
}
