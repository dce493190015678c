/*
 * Loads and saves one shared settings object as JSON in a "valrara" folder relative to the working
 * directory. Load must run before anything reads m_used. It reads the file, and when the file is
 * missing, reading or parsing throws, or parsing yields null, it puts in a fresh default instance
 * and writes that back. So once Load has run, m_used is non-null. Save serializes m_used and
 * replaces the file, and does nothing while m_used is null. The public instance fields below are
 * the stored values, and their initializers are the defaults written to a new file.
 */
using System;
using System.IO;
using UnityEngine;

namespace Valrara.Multiplayer.Data
{
  /// <summary>
  /// Settings kept in valrara/cfg.json and read and written by JsonUtility, so only public fields are
  /// stored.
  /// </summary>
  public class ValraraConfiguration
  {
    /// <summary>
    /// The single settings instance read by the menus and save code. It is null until Load runs,
    /// and only this class can assign it.
    /// </summary>
    public static ValraraConfiguration m_used { get; private set; }
    public static void Load()
    {
      if(!Directory.Exists("valrara"))
        Directory.CreateDirectory("valrara");

      string loadPath = "valrara//cfg.json";

      // Only an existing file is parsed; otherwise defaults are created and saved at once, so the
      // file exists after the first run.
      if(File.Exists(loadPath))
      {
        try
        {
          // The reader is closed before parsing. If opening or ReadToEnd throws, control goes to
          // the catch below and defaults replace the settings.
          StreamReader readReader = File.OpenText(loadPath);

          string readJSON = readReader.ReadToEnd();

          readReader.Close();

          ValraraConfiguration.m_used = JsonUtility.FromJson<ValraraConfiguration>(readJSON);

          // A null parse result is treated like a missing file: defaults are used and immediately
          // written over the unreadable content.
          if(ValraraConfiguration.m_used == null)
          {
            DebugPlus.Log("ValraraConfiguration fatal.");
            ValraraConfiguration.m_used = new ValraraConfiguration();
            Save();
          }
          else
          {
            DebugPlus.Log("Valrara configuration loaded.");
          }
        }
        catch(Exception fatal)
        {
          // Any exception from reading or parsing ends with defaults saved over the old file, so
          // values in a damaged file are not kept.
          DebugPlus.Log("ValraraConfiguration failed.");
          DebugPlus.LogException(fatal);
          ValraraConfiguration.m_used = new ValraraConfiguration();
          Save();
        }
      }
      else
      {
        DebugPlus.Log("ValraraConfiguration not exist.");
        ValraraConfiguration.m_used = new ValraraConfiguration();
        Save();
      }
    }
    public static void Save()
    {
      // Nothing can be written before Load has set m_used.
      if(ValraraConfiguration.m_used == null)
        return;

      if (!Directory.Exists("valrara"))
        Directory.CreateDirectory("valrara");

      string savePath = "valrara//cfg.json";
      string writeJSON = JsonUtility.ToJson(ValraraConfiguration.m_used);

      StreamWriter writer;
      FileInfo fileInfo = new FileInfo(savePath);
      // An existing file is deleted and created anew, so the new JSON fully replaces the old text.
      if (!fileInfo.Exists)
        writer = fileInfo.CreateText();
      else
      {
        fileInfo.Delete();
        writer = fileInfo.CreateText();
      }
      writer.Write(writeJSON);
      // Close flushes the text to disk; the message below is logged only after that succeeds.
      writer.Close();

      DebugPlus.Log("Valrara configuration saved.");
    }

    public string m_cfgVersion = "0.00";

    // Configuration values

    public bool m_infoAccepted = false; // Old version info accepted.

    public bool m_clearLogs = true; // Clear logs.

    public bool m_logPlus = false; // Log extended

    public string m_nickName = "Player"; // Player nickname.

    public string m_connectText = "127.0.0.1:26656"; // IP Address for connection

    public string m_connectPassword = string.Empty; // Password for connection

    /// <summary>
    /// Holds the hosting port as an int despite the name; the host window writes the parsed port
    /// text into it.
    /// </summary>
    public int m_hostText = 26656; // Port for hosting

    public string m_hostGameName = "The valrara game"; // Game name

    public string m_hostPassword = string.Empty; // Game password

    public int m_hostPlayers = 4; // Max players

    /// <summary>
    /// JsonUtility stores a Color as its r, g, b and a fields.
    /// </summary>
    public Color m_myColor = Color.white;
  }
}
