using System;
using System.Collections.Generic;
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Player;
using UnityEngine;

namespace Valrara.Multiplayer.UI
{
    /// <summary>
    /// This is a basic chat window.
    /// It allow sending messages to players or server.
    /// </summary>
    public class ValraraChatWindow : MonoBehaviour
    {
        /// <summary>
        /// NOT marks ordinary player chat. Any other value is accepted by SendChatPacket only when
        /// it comes from the server.
        /// </summary>
        public enum HostMessageType {
            NOT,
            NORMAL,
            SYSTEM
        }
        /// <summary>
        /// The chat node.
        /// </summary>
        public class ChatItem {
            /// <summary>
            /// Message type, spec.
            /// </summary>
            public HostMessageType m_type;

            /// <summary>
            /// The message itself.
            /// </summary>
            public string value = string.Empty;

            /// <summary>
            /// The sender, spec.
            /// </summary>
            public string sender = string.Empty;

            /// <summary>
            /// What it color?
            /// </summary>
            public Color color = Color.white;

            /// <summary>
            /// It's font.
            /// </summary>
            public FontStyle m_fontStyle;

            /// <summary>
            /// Is it mine message?
            /// </summary>
            public bool myMessage = false;
        }

        /// <summary>
        /// This list contains all current messages.
        /// </summary>
		public List<ChatItem> m_items = new List<ChatItem>();

		/// <summary>
		/// This scroll vector is needed for scroll function.
		/// </summary>
		private Vector2 m_chatScroll = Vector3.zero;

        /// <summary>
        /// The text you entered.
        /// </summary>
		private string m_chatTextInput = string.Empty;

        /// <summary>
        /// Should it display?
        /// </summary>
        public static bool m_isChatDisplaying = true;

        /// <summary>
        /// Get instance.
        /// </summary>
        public static ValraraChatWindow m_chatWindow { get; private set; }

        /// <summary>
        /// Get communication network view.
        /// </summary>
        public NetworkView m_networkView { get; private set; }

        /// <summary>
		/// Called before start method on start
		/// </summary>
        private void Awake()
        {
            // The static accessors go through this instance, so the chat window that wakes last is
            // the one they use.
            m_chatWindow = this;
			m_networkView = GetComponent<NetworkView> ();
            DebugPlus.Log("ValraraChatWindow Ready!");
        }

        /// <summary>
        /// Clear entire chat.
        /// </summary>
		public void ClearChat() 
		{
			this.m_items.Clear ();
        }

        /// <summary>
        /// Only the server broadcasts host messages; on a client this returns without sending. The
        /// error flag is sent as 0 or 1, which SYSTEM messages render green or red.
        /// </summary>
        public static void SendHostMessage(HostMessageType m_type, bool error, string message) {
            if (!Network.isServer)
                return;

            // RPCMode.All also runs the RPC on the sending machine, so the host sees its own
            // notice.
            m_chatWindow.m_networkView.RPC("SendChatPacket", RPCMode.All, Network.player, (int)m_type,
                Convert.ToInt32(error), message);
        }

        /// <summary>
        /// This is written only to the local chat and is never sent over the network.
        /// </summary>
        public static void SendInbuildMessage(bool error, string message) {
            m_chatWindow.WriteChatMessage("SYSTEM", message, error ? Color.red : Color.green, FontStyle.Italic, HostMessageType.SYSTEM);
        }

        /// <summary>
        /// The argument order here must match every RPC call: origin player, message type, colour
        /// code, text.
        /// </summary>
        [RPC]
        private void SendChatPacket(NetworkPlayer m_networkPlayer, int _hostMessage, int _messageType, string _message, NetworkMessageInfo info) {
            HostMessageType m_hostMessageType = (HostMessageType)_hostMessage;

            // A call executed locally can carry a sender of "-1", so that case counts as the local
            // player too.
            bool localSender = IsLocalSender(info.sender);
            NetworkPlayer m_origin = localSender ? Network.player : info.sender;
            // On a client the first connection is the server, so only packets from it count as
            // server messages.
            bool fromServer = Network.isServer
                ? localSender
                : (Network.connections.Length > 0 && info.sender == Network.connections[0]);

            // Non-player message types from anyone other than the server are dropped, so a client
            // cannot post system notices.
            if (m_hostMessageType != HostMessageType.NOT && !fromServer)
                return;

            if (m_hostMessageType == HostMessageType.NOT) {
                string sender = string.Empty;

                // If no player is registered for the origin, a placeholder nickname is shown
                // instead of failing.
                RealPlayer m_player = ValraraBasePlayerManagment.GetPlayer(m_origin);
                if (m_player == null)
                    sender = "ERROR.DATA.NICKNAME";
                else
                    sender = m_player.m_nickName;

                // The flag is true when the message came from this machine; it drives the "(You)"
                // prefix.
                WriteChatMessage(sender, _message, Color.white, FontStyle.Normal, HostMessageType.NOT, Network.player == m_origin);
            } else if (m_hostMessageType == HostMessageType.SYSTEM) {
                Color msgColor = Color.white;

                // Colour code 0 shows green, 1 shows red, and any other value stays white.
                if (_messageType == 0)
                    msgColor = Color.green;
                else if (_messageType == 1)
                    msgColor = Color.red;

                WriteChatMessage("SYSTEM", _message, msgColor, FontStyle.Bold, m_hostMessageType);
            } else {
                // NORMAL notices are shown grey and italic.
                WriteChatMessage("SYSTEM", _message, Color.gray, FontStyle.Italic, m_hostMessageType);
            }
        }

        private static bool IsLocalSender(NetworkPlayer sender) {
            return sender == Network.player || sender.ToString() == "-1";
        }

        /// <summary>
        /// Simple local system message.
        /// </summary>
        /// <param name="text">Message</param>
        public void WriteChatMessage(string text)
        {
            WriteChatMessage("SYSTEM", text, Color.gray);
        }
        /// <summary>
        /// Simple local message.
        /// </summary>
        /// <param name="sender">Sender name</param>
        /// <param name="text">Message</param>
        public void WriteChatMessage(string sender, string text)
        {
            WriteChatMessage(sender, text, Color.white);
        }
        /// <summary>
        /// Simple local colored message.
        /// </summary>
        /// <param name="sender">Sender name</param>
        /// <param name="text">Message</param>
        /// <param name="color">Color</param>
        public void WriteChatMessage(string sender, string text, Color color)
        {
            WriteChatMessage(sender, text, color, FontStyle.Normal);
        }
        /// <summary>
        /// Simple local colored message.
        /// </summary>
        /// <param name="sender">Sender name</param>
        /// <param name="text">Message</param>
        /// <param name="color">Color</param>
        /// <param name="style">UI Text font style</param>
        public void WriteChatMessage(string sender, string text, Color color, FontStyle style) {
            WriteChatMessage(sender, text, color, style, HostMessageType.NOT);
        }
        /// <summary>
        /// Simple local colored message.
        /// </summary>
        /// <param name="sender">Sender name</param>
        /// <param name="text">Message</param>
        /// <param name="color">Color</param>
        /// <param name="style">UI Text font style</param>
        /// <param name="m_type">Type of message, used for hosting interface.</param>
        public void WriteChatMessage(string sender, string text, Color color, FontStyle style, HostMessageType m_type) {
            WriteChatMessage(sender, text, color, style, m_type, false);
        }
        /// <summary>
        /// Simple local colored message.
        /// </summary>
        /// <param name="sender">Sender name</param>
        /// <param name="text">Message</param>
        /// <param name="color">Color</param>
        /// <param name="m_fontStyle">UI Text font style</param>
        /// <param name="m_type">Type of message, used for hosting interface.</param>
        /// <param name="my">Is it a message of the local player?</param>
        public void WriteChatMessage(string sender, string text, Color color, FontStyle m_fontStyle, HostMessageType m_type, bool my)
        {
            // A failure while adding a message is logged and swallowed so the caller keeps
            // running.
            try
            {
				ChatItem m_item = new ChatItem {
					sender = sender,
					value = text,
					color = color,
                    m_fontStyle = m_fontStyle,
                    m_type = m_type,
                    myMessage = my
				};
                m_items.Add(m_item);
                // A large offset pushes the scroll position past the end; the scroll view clamps
                // it, so the view jumps to the newest line.
                m_chatScroll += new Vector2(10000, 10000);
            }
            catch (Exception ex)
            {
                DebugPlus.LogError("Failed to writeChatMessage: " + ex.Message);
            }
        }
        /// <summary>
        /// Render GUI method.
        /// </summary>
        private void OnGUI()
        {
			// Nothing is drawn outside a client or server session, or while the free camera is
			// active.
			if (!Network.isClient && !Network.isServer)
				return;

			if (ValraraFreeCamera.m_doFreeCamera)
				return;

            int m_defaultWidth = 350;
			int m_defaultHeight = 220;

            if (m_isChatDisplaying) {
				if (GUI.Button(new Rect(0, Screen.height - (m_defaultHeight + 20), 20, m_defaultHeight), "<")) {
					m_isChatDisplaying = false;
				}
				
				// Window id 50 must not be reused by another GUI.Window, or the two would clash.
				GUI.Window (50, new Rect (20, Screen.height - (m_defaultHeight + 20), m_defaultWidth, m_defaultHeight), ChatGUIWindow, "//Chat as " + ValraraInitializedPlayer.u_playerNickname);

				// Return sends and then leaves OnGUI for this event, so the key does not also
				// refocus the field below.
				if (Event.current.isKey && GUI.GetNameOfFocusedControl () == "ChatTextField") {
					if (Event.current.keyCode == KeyCode.Return) {
						_doChat();
						return;
					}

					//If escape pressed
					if (Event.current.keyCode == KeyCode.Escape) {
						GUI.FocusControl(string.Empty);
						m_chatTextInput = string.Empty;
					}
				} else {
					// When the field is not focused, Return focuses it, so the first Return opens
					// chat and the second sends.
					if (Event.current.isKey && GUI.GetNameOfFocusedControl() != "ChatTextField") {
						if (Event.current.keyCode == KeyCode.Return) {
							GUI.FocusControl("ChatTextField");
						}
					}
				}
			} else {
				if (GUI.Button(new Rect(0, Screen.height - ((m_defaultHeight / 3) + 20), 20, m_defaultHeight / 3), ">")) {
					m_isChatDisplaying = true;
				}
			}
        }

        private void ChatGUIWindow(int _id) {
			GUI.contentColor = Color.white;
			
			m_chatScroll = GUILayout.BeginScrollView(m_chatScroll);
			for (int i = 0; i < m_items.Count; i++)
			{
				// contentColor and the shared label skin style are global. They are reset after
				// the loop, or the last message's style would leak into other GUI.
				GUI.contentColor = m_items[i].color;
				GUI.skin.label.fontStyle = m_items[i].m_fontStyle;
                // NORMAL messages are printed without a sender tag.
                if (m_items[i].m_type == HostMessageType.NORMAL) {
                    GUILayout.Label(m_items[i].value, GUILayout.ExpandWidth(false), GUILayout.ExpandHeight(false));
                } else {
                    string my = m_items[i].myMessage ? "(You) " : string.Empty;
                    // "(You)" is shown only on the newest message, even when earlier ones are also
                    // the local player's.
                    if (i < m_items.Count - 1)
                        my = string.Empty;
                    GUILayout.Label(my + "[" + m_items[i].sender + "]: " + m_items[i].value, GUILayout.ExpandWidth(false), GUILayout.ExpandHeight(false));
                }
			}
			GUI.contentColor = Color.white;
			GUI.skin.label.fontStyle = FontStyle.Normal;
			GUILayout.EndScrollView();

			GUILayout.BeginHorizontal();
			// This name must match the "ChatTextField" checks in OnGUI, which drive focus and key
			// handling.
			GUI.SetNextControlName ("ChatTextField");
			// When unfocused, only a hint is shown, and typed text is not kept.
			if (GUI.GetNameOfFocusedControl () == "ChatTextField") {
				m_chatTextInput = GUILayout.TextField (m_chatTextInput);
				if (GUILayout.Button ("Send", GUILayout.Width (50))) {
					_doChat();
				}
			} else {
				GUILayout.TextField("Press 'Enter' to chat.");
			}
			GUILayout.EndHorizontal();
        }

        private void _doChat() {
            // Empty input is ignored and nothing is sent.
            if (m_chatTextInput.Length > 0) {
				// Slash commands run only on the host and are never broadcast as chat.
				if (Network.isServer && m_chatTextInput.StartsWith("/")) {
					this._doCommand (m_chatTextInput);
					m_chatTextInput = string.Empty;
					return;
				}
					

				m_networkView.RPC("SendChatPacket", RPCMode.All, Network.player, (int)HostMessageType.NOT, 0, m_chatTextInput);
				m_chatTextInput = string.Empty;
			}
        }

        private void _doCommand(string _string) {
            // Splitting on single spaces means doubled spaces produce empty arguments.
            string[] m_args = _string.Split(' ');
            {
                if (m_args[0] == "/give") {
                    if (m_args.Length < 2) {
                        WriteChatMessage("SYSTEM", "This command needs one more argument.", Color.red, FontStyle.Italic);
						return;
                    }
                    // A non-numeric id is an item that does not exist.
                    int m_id;
                    if (!int.TryParse(m_args[1], out m_id))
                        m_id = -1;
					// Only item ids from 0 to 37 inclusive are accepted.
					if (m_id >= 0 && m_id <= 37)
					{
                        int m_count = 1;
                        // The count defaults to 1. For example, "/give 5 3" adds 3 of item 5.
                        if (m_args.Length > 2 && !int.TryParse(m_args[2], out m_count)) {
                            WriteChatMessage("SYSTEM", "Item count is not a number.", Color.red, FontStyle.Italic);
                            return;
                        }

						ItemIndex m_itemId = (ItemIndex)m_id;
						ValraraInitializedPlayer.r_inventory.AddItem(m_itemId, m_count);

						// The grant is announced to everyone as a NORMAL host message.
						SendHostMessage(HostMessageType.NORMAL, false, "Host gives " + m_count + " " + m_itemId.ToString() + " to his equipment.");
						return;
					} else {
						WriteChatMessage("STSTEM", "Item not exist.", Color.red, FontStyle.Italic);
					}
                }
			}
        }
	}
}
