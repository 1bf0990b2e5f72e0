/*
 * Keeps a chat log capped at 25 lines, shows it in a UI Text and keeps the scroll view at the
 * bottom. Incoming lines go through AddMessage, which drops lines tagged with a blocked nick, and
 * removeMsgsWithNick blocks a nick and blanks its earlier lines. Update watches Enter: a first
 * press focuses the input field, and a press with text calls SendChat. SendChat lets admin
 * commands go first, then sanitizes the text and sends it by RPC, or only adds it locally when
 * chat-banned.
 */
using UnityEngine;
using Zalritor.Net;
using UnityEngine.UI;
using System.Collections.Generic;
using Zalritor.UI.Chat;
using UnityEngine.EventSystems;

namespace Zalritor
{
    public class mgChat : MonoBehaviour
    {
        /// <summary>
        /// Instance set in Awake; it stays unset when Game.netOff is true.
        /// </summary>
        public static mgChat s;
        Game g;
        public Text chatText;

        private string _messagesTxt;
        public string messagesTxt
        {
            get
            {
                return _messagesTxt;
            }
            set
            {
                // Setting this redraws chatText and scrolls to the bottom; without an assigned
                // chatText only the field is stored.
                _messagesTxt = value;
                if (chatText)
                {
                    chatText.text = _messagesTxt;
                    forceScrollbarToBottom();
                }
            }
        }

        void Awake()
        {
            if (Game.netOff)
            {
                return;
            }
            g = Game.s;
            s = this;
            messagesTxt = "";
            // A disabled component gets no Update calls; OnJoinedRoom and OnCreatedRoom set
            // enabled back to true.
            if (isEnabled == false)
            {
                enabled = false;
                return;
            }
        }

        void Start() { }

        public ScrollRect scrollRect;

        void OnEnable()
        {
            // Invoke finds the method by its name string, one second later, so a rename must also
            // change this string.
            Invoke("forceScrollbarToBottom", 1);
        }

        public void removeMsgsWithNick(string nick)
        {
            // blockedNicks is static, so blocks outlive this instance; the same nick can be added
            // more than once.
            blockedNicks.Add(nick);
            for (int i = 0; i < messages.Count; i++)
            {
                // Matches the nick in brackets anywhere in the line, e.g. nick Bob hits any line
                // containing [Bob].
                if (messages[i].Contains("[" + nick + "]"))
                {
                    messages[i] = "[REMOVED]";
                }
            }

            updateMessagesDisplay();
        }
        void forceScrollbarToBottom()
        {
            // The canvas is rebuilt before and after so the new text size is laid out when the
            // position is set to 0, the bottom.
            Canvas.ForceUpdateCanvases();
            scrollRect.verticalScrollbar.value = 0f;
            scrollRect.verticalNormalizedPosition = 0f;
            Canvas.ForceUpdateCanvases();
        }

        public void AddMessage(string msg)
        {
            foreach (var nick in blockedNicks)
            {
                if (msg.Contains("[" + nick + "]"))
                {
                    print("BLOCKED: " + msg);
                    return;
                }
            }
            messages.Add(msg);
            // The 26th message removes the oldest, keeping 25.
            if (messages.Count > 25)
                messages.RemoveAt(0);

            updateMessagesDisplay();
        }

        void updateMessagesDisplay()
        {
            // The whole text is rebuilt, each line ending in a newline.
            string txt = "";
            for (int i = 0; i < messages.Count; i++)
            {
                txt += messages[i] + "\n";
            }

            messagesTxt = txt;
            forceScrollbarToBottom();
        }

        void SendChat(RpcTarget target)
        {
            string msg = inputField.text;

            // Cleared before processing, so the field is empty whatever happens next.
            inputField.text = "";

            if (msg.Length > 0)
            {
                // A true result means the text was handled as a command and is not sent as chat.
                if (Admin.s.processChatCmd(msg))
                {
                    print("Processed Cmd: " + msg);
                }
                else
                {
                    msg = ChatCore.Sanitize(msg);
                    // When not connected, the message is dropped.
                    if (NetworkSession.IsConnected)
                    {
                        string msgtosend = ChatCore.FormatInGame(phpLogin.formNickname, msg);
                        if (phpLogin.chatBanned == false) g.client.netPlayer.NetworkView.SendRpc( "ReceiveProtectedChatMessage", target, msgtosend, phpLogin.formLogin, "");
                        else s.AddMessage(msgtosend);
                    }
                }
                msg = "";
            }
        }

        public InputField inputField;

        void OnLeftRoom()
        {
            enabled = false;

        }
        void OnJoinedRoom()
        {
            enabled = true;

        }
        void OnCreatedRoom()
        {
            enabled = true;
        }

        public bool isEnabled = true;

        bool inputHadText = false;
        bool focusAllowed = false;

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (inputField.isFocused == false)
                {
                    inputField.Select();
                    inputField.ActivateInputField();

                    focusAllowed = true;
                }
                // Stored on key-down so key-up knows whether this press sent a message.
                inputHadText = (inputField.text.Length > 0);
                if (inputHadText)
                {
                    SendChat(RpcTarget.All);
                }

            }
            else if (Input.GetKeyUp(KeyCode.Return) || Input.GetKeyUp(KeyCode.KeypadEnter))
            {
                // After a send the field loses focus; a press that only focused an empty field
                // keeps it focused.
                if (inputHadText)
                {
                    inputHadText = false;
                    inputField.DeactivateInputField();
                    focusAllowed = false;
                }
            }

            Game.s.isChatFocused = inputField.isFocused;

            // Focus not gained through Enter, e.g. a mouse click, is undone and the text cleared.
            if (Game.s.isChatFocused && !focusAllowed)
            {
                inputField.text = "";
                inputField.DeactivateInputField();
            }
        }

        public List<string> messages = new List<string>();
        public static string myMessagesTxt = "";
        private static List<string> blockedNicks = new List<string>();
    }
}
