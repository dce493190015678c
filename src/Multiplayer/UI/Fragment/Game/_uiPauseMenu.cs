/*
 * Draws the in-game pause panel and starts a multiplayer save from it. On the server it shows an
 * editable save name bound to the shared m_hostGameName and a Save button; on a client it only
 * shows a warning. A save click is guarded by a flag against a second start. It then resets each
 * player's save fields and gathers the host's own non-empty inventory slots into the host's item
 * list. If no client is connected it saves at once; otherwise it marks that client data is awaited
 * and sends an RPC asking every other peer to send theirs. This code clears the guard flag only
 * when an exception occurs.
 */
using Valrara.Multiplayer.Data;
using System;
using UnityEngine;

namespace Valrara.Multiplayer.UI.Fragment.Game
{
  public static class _uiPauseMenu
  {
    public static void DoGUI()
    {
      int width = 280;
      int offsetY = 200;
      int height = 178;
      int saveGameButtonHeight = 30;
      // Centres the panel horizontally and moves it 200 pixels below centre: on a 1920x1080 screen
      // x = 960 - 140 = 820 and y = 540 - 89 + 200 = 651.
      var pauseWindow = new Rect((Screen.width / 2) - (width / 2), (Screen.height / 2) - (height / 2) + offsetY, width, height);
      GUI.Box(pauseWindow, string.Empty);
      GUILayout.BeginArea(pauseWindow);
      if (Network.isServer)
      {
        GUILayout.Box("Only this button will save multiplayer game!");
        GUILayout.Space(5);
        // Alignment is changed on the shared GUI.skin and set back to MiddleLeft right after each
        // use, because every later GUI call draws with the same skin.
        GUI.skin.label.alignment = TextAnchor.MiddleCenter;
        GUILayout.Label("Save name: ");
        GUI.skin.label.alignment = TextAnchor.MiddleLeft;
        GUILayout.BeginHorizontal();
        GUI.skin.textField.alignment = TextAnchor.MiddleCenter;
        // Typing edits the in-memory settings directly; this same value is later passed to
        // SaveValraraGame as the save name, and it stays unsaved to disk until
        // ValraraConfiguration.Save runs.
        ValraraConfiguration.m_used.m_hostGameName = GUILayout.TextField(ValraraConfiguration.m_used.m_hostGameName, GUILayout.ExpandWidth(true), GUILayout.Height(25f));
        GUI.skin.textField.alignment = TextAnchor.MiddleLeft;
        GUI.skin.label.alignment = TextAnchor.MiddleCenter;
        GUILayout.Label(".demps", GUILayout.Width(60f), GUILayout.Height(25f));
        GUI.skin.label.alignment = TextAnchor.MiddleLeft;
        GUILayout.EndHorizontal();

        if (GUILayout.Button("Save game", GUILayout.Height(saveGameButtonHeight)))
        {
          SoundManager.Singleton.PlaySound("UIClick");
          _saveGameButton();
        }
      }
      else if (Network.isClient)
      {
        GUI.skin.box.alignment = TextAnchor.MiddleCenter;
        GUILayout.Box("If you leave and host will not save the game, \nyou will lose all your items!", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        GUI.skin.box.alignment = TextAnchor.MiddleLeft;
      }
      GUILayout.Space(5);
      GUI.skin.box.alignment = TextAnchor.MiddleCenter;
      GUILayout.Box("In this version of mod, only\nplayerinventory and buildings will be saved.");
      GUI.skin.box.alignment = TextAnchor.MiddleLeft;
      GUILayout.EndArea();
    }
    private static void _saveGameButton()
    {
      try
      {
        // While a save is in progress, further clicks return without doing anything.
        if (ValraraSaveMaestro.m_isSavingGameProcessUI)
          return;
        ValraraSaveMaestro.m_isSavingGameProcessUI = true;

        // Each player's item list and done flag are cleared so a new save never mixes with items
        // from an earlier round and waits for every client again.
        foreach (var _player in ValraraBasePlayerManagment.m_players)
        {
          _player.m_mapIsSending = false;
          _player.m_sendingItemsDone = false;
          _player.m_staticItemsList.Clear();
        }

        RealPlayer _host = ValraraBasePlayerManagment.GetPlayer(Network.player);
        _host.m_staticItemsList.Clear();
        // Only filled slots are added, so an inventory with three filled slots produces three
        // entries whatever its size.
        for (int i = 0; i < ValraraInitializedPlayer.r_inventory.allSlots.Count; i++)
          if (!ValraraInitializedPlayer.r_inventory.allSlots[i].IsEmpty())
            _host.m_staticItemsList.Add(new ValraraGameSave_PlayerInventoryItem()
            {
              m_itemID = (int)ValraraInitializedPlayer.r_inventory.allSlots[i].iItem.index,
              m_itemCount = ValraraInitializedPlayer.r_inventory.allSlots[i].amount
            });

        // With no connections there is no client data to wait for, so the save coroutine starts
        // immediately.
        if (Network.connections.Length == 0)
          ValraraSaveMaestro._valraraSaveMaestro.StartCoroutine(ValraraSaveMaestro._valraraSaveMaestro.SaveValraraGame(ValraraConfiguration.m_used.m_hostGameName));
        else
        {
          // Set before the RPC goes out, so the saving overlay shows "Receiving data from
          // clients." from the next frame on.
          ValraraSaveMaestro.m_isRecivingDataToSaveGame = true;
          ValraraSaveMaestro._valraraSaveMaestro.m_networkView.RPC("RpcReceiveSaveMessage", RPCMode.Others);
        }
      }
      catch (Exception ex)
      {
        // The player sees the failure in chat, and full details go to the log.
        ValraraChatWindow.SendInbuildMessage(true, "Error. Savegame fatal.");
        DebugPlus.LogError("Savegame button error.");
        DebugPlus.LogException(ex);
        // No save was started, so the next click may try again.
        ValraraSaveMaestro.m_isSavingGameProcessUI = false;
      }

    }
  }
}
