/*
 * Shows a scrollable list of release notes kept in memory. A static constructor fills m_news with
 * string arrays, newest first, before DoGUI first uses the class. DoGUI then draws each array's
 * first element as a heading and each remaining element as a bulleted line. The only state kept
 * between GUI passes is the scroll offset, which is passed back into the scroll view on each pass.
 */
using Valrara;
using Valrara.Multiplayer;
using Valrara.Multiplayer.UI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrara.Multiplayer.UI.Fragment
{
    public static class _uiMainChangelog
    {
        /// <summary>
        /// In each array, index 0 is the heading and indexes 1 onward are the listed items. An
        /// array of length 1 shows only its heading.
        /// </summary>
        static List<string[]> m_news;
        /// <summary>
        /// Scroll offset, passed into BeginScrollView and stored again on every pass so the
        /// position is kept.
        /// </summary>
        static Vector2 m_scrollView;
        /// <summary>
        /// The parameter is not read. Font changes go through the shared GUI.skin label style, so
        /// they are undone after each heading to leave later labels at normal size 15.
        /// </summary>
        public static void DoGUI(int _id)
        {
            m_scrollView = GUILayout.BeginScrollView(m_scrollView);

            for(int i = 0; i < m_news.Count; i++)
            {
                // An empty 10-high box separates consecutive entries.
                GUILayout.Box(string.Empty, GUILayout.Height(10f));

                GUI.skin.label.fontStyle = FontStyle.Italic;
                GUI.skin.label.fontSize = 18;
                // Every heading gets a fixed height of 75 pixels, whatever the length of its text.
                GUILayout.Label(m_news[i][0], GUILayout.Height(75f));
                GUI.skin.label.fontStyle = FontStyle.Normal;
                GUI.skin.label.fontSize = 15;

                // The item caption and list are drawn only when the array holds more than the
                // heading. The single-element entry therefore shows just its title.
                if (m_news[i].Length > 1)
                {
                    GUILayout.Label("List of changes/new things.");
                    GUI.skin.label.fontStyle = FontStyle.Normal;
                    GUI.skin.label.fontSize = 15;
                    GUILayout.Space(5f);
                    // Starts at 1 to skip the heading at index 0. Each item is prefixed with a
                    // bullet character.
                    for (int a = 1; a < m_news[i].Length; a++)
                    {
                        GUILayout.Label("●" + m_news[i][a]);
                    }
                    GUILayout.Space(10f);
                }

            }

            GUILayout.EndScrollView();
        }
        /// <summary>
        /// The static constructor runs before the class is first used, so m_news is filled before
        /// DoGUI loops over it. Entries are added newest first and drawn in that order.
        /// </summary>
        static _uiMainChangelog()
        {
            m_news = new List<string[]>();
            m_news.Add(new string[]{
                "Update 9 (v1.02d_dev) (2017.02.06) (Before release)",
                "One shark per player",
                "Chest synchronizations (Test)",
                "Singleplayer option removed.",
                "Save game fixes.",
                "In the menu there is no more night."
            });
            m_news.Add(new string[]{
                "Update 8 (v1.02c) (2017.01.22) (Before release)",
                "Updating valrara to Raft v1.05"
            });
            m_news.Add(new string[]{
                "Update 7 (v1.02b) (2017.01.22) (Before release)",
                "Saving and loading game.",
                "Limit of player increased to 16.",
                "Improvement of sorting in server browser.",
                "Movement/Animations state update improvements.",
                "Items received at the start, removed.",
                "Infinity planks bug fixed.",
                "Net bug fixed.",
                "Building fixed.",
                "Collapsing of buildings synchronized.",
                "Player now can change his color. (Test)",
                "Now you can hide chat window.",
                "Now the server will disconnect players who use the same nickname."
            });
            m_news.Add(new string[]{
                "Update 6 (v1.02a_dev) (2017.01.21) (Before release)"
            });
            m_news.Add(new string[]{
                "Update 5 (v1.01b) (2017.01.19) (Before release)",
                "Server browser added - Allow easier connect to others, if you have directly connection issues, try this!",
                "Connection test - Now you can test your connection status. How anyone can connect with you and whether you should use NAT. To test, just click 'Test connection.' button on valrara main menu window.",
                "Network&&client error fixes."
            });
            m_news.Add(new string[]{
                "Update 4 (v1.01) (2017.01.17) (Before release)",
                "Disconnect from server as client fixed.",
                "Net synchronization fixed.",
                "Plank movment improved.",
                "Player Y position fixed."});
            m_news.Add(new string[]{
                    "Update 3 (2017.01.16) (Before release)",
                "Added more player movement animations.",
                "Deatch synchronized.",
                "Improved shark (Can destroy blocks).",
                "Block destroy synchronization."
                });
            m_news.Add(new string[]{
                "Update 2 (2017.01.15) (Before release)",
                "Added player movement animations.",
                "Dropping items from inventory are now synchronized.",
                "Added free camera.",
                "Probably all things to collect, are synchronized."
            });
            m_news.Add(new string[]{
                "Update 1 (2017.01.14) (Before release)",
                "Added hook synchronizations.",
                "Added building synchronizations.",
                "Added player model. (Temporarily without movement animations)",
                "Added synchronization of things drifting on water.",
                "Improved chat.",
                "Added chat commands. (Only host can use)"
            });
            m_news.Add(new string[]{
                "Update 0 (2017.01.13) (Before release)",
                "Host&client connection.",
                "Added movment synchronizations.",
                "Added basic chat system."
            });

            // Same as the default value; the list starts scrolled to the top.
            m_scrollView = Vector2.zero;
        }
    }
}
