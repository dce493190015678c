using System;
using UnityEngine;

namespace Valrara.Multiplayer.Data
{
  /// <summary>
  /// Per-connection state on the host; ID is the network guid of the player.
  /// </summary>
  public class RealPlayer
  {
    public bool m_isHost = false; // Is it this pc. :3

    public NetworkPlayer m_networkPlayer { get; private set; }
    public string ID
    {
      get
      {
        return m_networkPlayer.guid;
      }
    }

    // Basic info.
    public string m_nickName = string.Empty;
    // Map generator
    public int m_mapProgress = 0;
    public int m_mapMaxProgress = 0;
    public bool m_mapIsReady = false;
    public bool m_mapIsSending = false;
    public bool m_sendingItemsDone = false;
    // Static list
    public System.Collections.Generic.List<ValraraGameSave_PlayerInventoryItem> m_staticItemsList = new System.Collections.Generic.List<ValraraGameSave_PlayerInventoryItem>();

    // Client color
    public Color m_color = Color.white;

    // Cponstructor
    internal RealPlayer(NetworkPlayer _player)
    {
      m_networkPlayer = _player;
    }
  }
  // RealPlayer received from list by NetworkPlayer is received on SERVER
  public class ServerValraraPlayer
  {
    public NetworkPlayer m_networkPlayer; // Connection player :P Name is temporary.
    /// <summary>
    /// Checked as case-sensitive substrings, so a different letter case is not matched.
    /// </summary>
    public static readonly string[] banned = { "Fuck", "Suck", "Cock", "Coock", "Porno","Vodka", "Jebać","Kurwa","Zjeb",
      "JD", "Wpierdol", "Spierdolony", "Pojebany", "Szmata"};

    public string m_nickName = string.Empty; // Nickname of player :P
    public bool authoryzed = false; // Is this player autorysed?

    /// <summary>
    /// Returns true if any entry occurs anywhere in the text. The text must not be null.
    /// </summary>
    public static bool HaveBaned(string text) // Check if some string contains baned string...
    {
      for (int i = 0; i < banned.Length; i++)
      {
        if (text.Contains(banned[i]))
        {
          return true;
        }
      }
      return false;
    }

    internal ServerValraraPlayer(NetworkPlayer networkPlayer)
    {
      this.m_networkPlayer = networkPlayer;
    }
  }
}
