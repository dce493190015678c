/*
 * Draws a full-screen overlay with a centred status window while a save runs, picking its text
 * from ValraraSaveMaestro flags. A peer that is sending its own data to the server sees one
 * message. Otherwise the text shows either that client data is still being received or that saving
 * is under way. Bold centred label styling set on the shared skin is reset at the end.
 */
using UnityEngine;

namespace Valrara.Multiplayer.UI.Fragment.Game
{
  public static class _uiSavingGame
  {
    public static void DoGUI()
    {
      int width = Screen.width;
      int height = Screen.height;
      // Width and height equal the screen here, so this empty box covers the whole screen behind
      // the status window.
      var fullScreen = new Rect((Screen.width / 2) - (width / 2), (Screen.height / 2) - (height / 2), width, height);
      GUI.Box(fullScreen, string.Empty);

      width = 350;
      height = 150;
      var window = new Rect((Screen.width / 2) - (width / 2), (Screen.height / 2) - (height / 2), width, height);
      GUI.Box(window, string.Empty);
      GUILayout.BeginArea(window);
      GUI.skin.label.alignment = TextAnchor.MiddleCenter;
      GUI.skin.label.fontStyle = FontStyle.Bold;
      // The sending flag is checked first, so it decides the text even when the receiving flag is
      // also set.
      if (ValraraSaveMaestro.m_imSendingDataToSave)
      {
        GUILayout.Label("Saving the game.", GUILayout.ExpandHeight(true));
        GUILayout.Box("Sending client info to server.", GUILayout.ExpandHeight(true));
      }
      else
      {
        GUILayout.Label("Saving the game.", GUILayout.ExpandHeight(true));
        if (ValraraSaveMaestro.m_isRecivingDataToSaveGame)
          GUILayout.Label("Receiving data from clients.");
        else
          GUILayout.Label("Saving...");
        GUILayout.Box("If someone has a slow internet connection\n it may take a while. :/", GUILayout.ExpandHeight(true));
      }
      // The shared label style is restored so later GUI drawing is not bold and centred.
      GUI.skin.label.alignment = TextAnchor.MiddleLeft;
      GUI.skin.label.fontStyle = FontStyle.Normal;
      GUILayout.EndArea();
    }
  }
}
