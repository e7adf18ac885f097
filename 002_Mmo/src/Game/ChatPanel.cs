/*
 * Keeps a capped scrollback of chat lines with a matching list of colours. It drains queued chat
 * messages and social refusals from the current native session on each Refresh and runs Enter and
 * Escape through a small composer state machine. Submitted text is parsed into chat sends on the
 * session or into party and list actions handed to SocialPanel. Revision rises on every change so
 * a view can tell when to redraw. handledFrame marks the frame that consumed a key, and
 * SuppressKeyboard uses it to keep that key from gameplay. Submit does nothing until Refresh has
 * supplied a non-null session.
 */
using System;
using System.Collections.Generic;
using Mmo.Native;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Mmo.Game
{
    // Text chat panel. Messages keep their wire channel and colour.
    internal sealed class ChatPanel
    {
        /// <summary>
        /// Scrollback capacity: when 100 lines are held, AddLine drops the oldest before appending,
        /// so message 101 evicts message 1.
        /// </summary>
        private const int MaxLines = 100;
        private readonly SocialPanel social;
        private NativeSession session;
        /// <summary>
        /// Parallel to colours: colours[i] is the colour of lines[i]. AddLine and the reset in
        /// Refresh always change both lists together.
        /// </summary>
        private readonly List<string> lines = new List<string>(MaxLines);
        private readonly List<Color> colours = new List<Color>(MaxLines);
        private string input = "";
        /// <summary>
        /// Set only from incoming whispers and read by /r; null means there is nothing to reply to
        /// yet.
        /// </summary>
        private string lastWhisperer;
        /// <summary>
        /// Time.frameCount of the frame whose Enter or Escape was consumed. It starts at -1, so no
        /// frame matches before the first key.
        /// </summary>
        private int handledFrame = -1;
        /// <summary>
        /// One-shot request that TakeFocus reads and clears.
        /// </summary>
        private bool focusInput;

        /// <summary>
        /// Text of the most recent system line, whether it came from the server or from AddSystem;
        /// cleared on session change.
        /// </summary>
        public string LatestSystem { get; private set; } = "";

        public ChatPanel(SocialPanel social = null)
        {
            // A default SocialPanel is made when none is passed. Its system messages are routed
            // into this scrollback.
            this.social = social ?? new SocialPanel();
            this.social.SystemMessage += AddSystem;
        }

        public bool Editing { get; private set; }

        /// <summary>
        /// True while composing and for the whole frame in which chat took Enter or Escape, so
        /// gameplay handlers can skip those keys.
        /// </summary>
        public bool SuppressKeyboard => Editing || handledFrame == Time.frameCount;

        public IReadOnlyList<string> Lines => lines;

        public string LastWhisperer => lastWhisperer;

        public IReadOnlyList<Color> Colours => colours;

        public string Input { get => input; set => input = value; }

        // Bumped whenever the view changes or is cleared (reconnect).
        public int Revision { get; private set; }

        public void BeginEntry()
        {
            Editing = true;
            focusInput = true;
        }

        // Returns true exactly once per BeginEntry, so the UI can move keyboard focus
        // into the input field (the player need not click it).
        public bool TakeFocus()
        {
            bool take = focusInput;
            focusInput = false;
            return take;
        }

        public void Refresh(NativeSession current)
        {
            if (session != current)
            {
                // (Re)connect: drop the previous session's view and composer state.
                session = current;
                // Bumped even though no line is added, so a view notices the scrollback was
                // emptied.
                Revision++;
                lines.Clear();
                colours.Clear();
                LatestSystem = "";
                lastWhisperer = null;
                input = "";
                Editing = false;
                focusInput = false;
            }
            // Runs before the null check, so the social panel also sees the disconnect.
            social.Refresh(current);
            if (session == null)
            {
                return;
            }
            // Drains every queued message this frame, not just one.
            while (session.TryReadChat(out ChatMessage message))
            {
                // A refusal becomes a local system line and skips channel formatting and
                // colouring.
                if (message.Refusal != ChatRefusal.None)
                {
                    string refusal = message.Refusal switch
                    {
                        ChatRefusal.TooFast => "Too fast. Wait before sending again (Zone costs five messages).",
                        ChatRefusal.BadLength => "Messages must be 1–200 UTF-8 bytes.",
                        ChatRefusal.NotOnline => "That player is not online.",
                        ChatRefusal.Ignored => "That player is ignoring you. Your whisper was not delivered.",
                        ChatRefusal.NoParty => "You are not in a party. Use /invite NAME first.",
                        ChatRefusal.Muted => "You are muted and cannot chat for now.",
                        _ => "Chat was refused.",
                    };
                    AddSystem(refusal);
                    continue;
                }
                // A whisper with an empty To is incoming. The echo of one's own whisper carries
                // To, shows as "To Ann: hi", and leaves lastWhisperer unchanged.
                if (message.Channel == ChatChannel.Whisper && message.To.Length == 0)
                {
                    lastWhisperer = message.From;
                }
                if (message.Channel == ChatChannel.System)
                {
                    // Only server System lines set LatestSystem here; every other case of it comes
                    // from AddSystem.
                    LatestSystem = message.Text;
                }
                // Say and any unrecognised channel share the [Say] format and white colour.
                string line = message.Channel switch
                {
                    ChatChannel.Zone => $"[Zone] {message.From}: {message.Text}",
                    ChatChannel.Party => $"[Party] {message.From}: {message.Text}",
                    ChatChannel.System => $"[System] {message.Text}",
                    ChatChannel.Whisper => message.To.Length > 0
                        ? $"To {message.To}: {message.Text}"
                        : $"{message.From} whispers: {message.Text}",
                    _ => $"[Say] {message.From}: {message.Text}",
                };
                Color colour = message.Channel switch
                {
                    ChatChannel.Party => new Color(0.55f, 1f, 0.75f),
                    ChatChannel.System => new Color(1f, 0.85f, 0.4f),
                    ChatChannel.Zone => new Color(0.65f, 0.8f, 1f),
                    ChatChannel.Whisper => new Color(1f, 0.65f, 0.9f),
                    _ => Color.white,
                };
                AddLine(line, colour);
            }
            // Social refusals are drained after chat. A non-empty name is appended, so NotOnline
            // with "Ann" shows "That player is not online. (Ann)".
            while (session.TryReadSocialRefusal(out SocialRefusal refusal, out string name))
            {
                AddSystem(SocialRefusalText(refusal) + (name.Length > 0 ? $" ({name})" : ""));
            }
        }

        /// <summary>
        /// Maps each social refusal code to player-facing text; an unrecognised code gets the
        /// generic last line.
        /// </summary>
        internal static string SocialRefusalText(SocialRefusal refusal)
        {
            return refusal switch
            {
                SocialRefusal.NotOnline => "That player is not online.",
                SocialRefusal.NoSuchName => "No character has that name.",
                SocialRefusal.Yourself => "You cannot do that to yourself.",
                SocialRefusal.AlreadyInParty => "That player is already in a party.",
                SocialRefusal.PartyFull => "The party is full (five members).",
                SocialRefusal.NotLeader => "Only the party leader can invite or kick.",
                SocialRefusal.NotInParty => "That player is not in the party.",
                SocialRefusal.NoInvite => "There is no party invitation to accept or decline; it may have expired.",
                SocialRefusal.Declined => "The party invitation was declined, or that player is ignoring you.",
                SocialRefusal.ListFull => "The social list is full (100 entries). Remove someone first.",
                SocialRefusal.TooFast => "Too fast. Wait a few seconds before inviting or changing lists again.",
                _ => "Social action was refused.",
            };
        }

        /// <summary>
        /// Either Enter key counts as Enter. The method does nothing when no keyboard device is
        /// present.
        /// </summary>
        public void HandleKeyboard(bool anotherFieldEditing)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }
            HandleKeys(
                keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame,
                keyboard.escapeKey.wasPressedThisFrame,
                anotherFieldEditing);
        }

        /// <summary>
        /// Takes plain booleans, so the composer logic does not depend on the input device. Escape
        /// takes priority over Enter in the same frame, and Escape is ignored when not composing.
        /// </summary>
        internal void HandleKeys(bool enterPressed, bool escapePressed, bool anotherFieldEditing)
        {
            // Escape closes the composer from any state.
            if (Editing && escapePressed)
            {
                Close();
                return;
            }
            if (!enterPressed)
            {
                return;
            }
            // Another panel's text field has focus and chat is not being composed:
            // let that field own Enter rather than opening the composer over it.
            if (!Editing && anotherFieldEditing)
            {
                return;
            }
            // Consume the key only when it was taken, or the composer would open on
            // the same key that was just handed to another field.
            handledFrame = Time.frameCount;
            // The first Enter only opens the composer; nothing is sent until a second Enter.
            if (!Editing)
            {
                Editing = true;
                focusInput = true;
                return;
            }
            // Enter on an empty or whitespace-only input closes the composer without sending.
            if (string.IsNullOrWhiteSpace(input))
            {
                Close();
                return;
            }
            if (Submit(input))
            {
                Close();
            }
            else
            {
                // Refused (bad command): keep what was typed and keep focus in the
                // field so the player can fix it.
                focusInput = true;
            }
        }

        private void Close()
        {
            // Whoever closes must mark the frame handled: the focused TextField
            // consumes the same Enter event, and returning to play would then
            // reopen the composer on that still-pending keypress.
            handledFrame = Time.frameCount;
            Editing = false;
            focusInput = false;
            input = "";
        }

        // Parses /s (default), /z, /p, /w NAME, /r, sends it, and updates the view.
        // Returns false when there is no session or the message itself is unsendable;
        // an offline recipient surfaces asynchronously as a refusal line when the
        // server's report arrives.
        public bool Submit(string command)
        {
            if (session == null)
            {
                return false;
            }
            // Example: "  /w Ann  hello " trims to "/w Ann  hello". The verb is "/w" and the rest
            // is "Ann  hello". The /w case then splits at index 3, giving to "Ann" and text
            // "hello".
            string text = command.Trim();
            var channel = ChatChannel.Say;
            string to = null;
            // Text without a leading slash is sent on Say exactly as trimmed.
            if (text.StartsWith("/", StringComparison.Ordinal))
            {
                int space = text.IndexOf(' ');
                string verb = space < 0 ? text : text.Substring(0, space);
                // A verb with no space leaves an empty argument, e.g. "/leave" gives verb "/leave"
                // and text "".
                text = space < 0 ? "" : text.Substring(space + 1).Trim();
                // Matching is exact and case-sensitive, so "/S" falls to the default help lines.
                switch (verb)
                {
                    case "/s":
                        break;
                    case "/z":
                        channel = ChatChannel.Zone;
                        break;
                    case "/p":
                        channel = ChatChannel.Party;
                        break;
                    case "/invite":
                        return NamedSocial(SocialAction.Invite, verb, text);
                    case "/kick":
                        return NamedSocial(SocialAction.Kick, verb, text);
                    case "/friend":
                        return NamedSocial(SocialAction.Friend, verb, text);
                    case "/unfriend":
                        return NamedSocial(SocialAction.Unfriend, verb, text);
                    case "/ignore":
                        return NamedSocial(SocialAction.Ignore, verb, text);
                    case "/unignore":
                        return NamedSocial(SocialAction.Unignore, verb, text);
                    case "/leave":
                        if (text.Length > 0)
                        {
                            AddSystem("Use /leave without a name.");
                            return false;
                        }
                        return social.Send(SocialAction.Leave, null);
                    case "/w":
                        channel = ChatChannel.Whisper;
                        int space2 = text.IndexOf(' ');
                        // Rejects "/w" alone and "/w Ann" with no message. The argument is already
                        // trimmed, so a space is never at index 0.
                        if (space2 <= 0)
                        {
                            AddSystem("Use /w NAME text.");
                            return false;
                        }
                        to = text.Substring(0, space2);
                        text = text.Substring(space2 + 1).Trim();
                        break;
                    case "/r":
                        channel = ChatChannel.Whisper;
                        // /r sends the whole argument to the last incoming whisperer.
                        to = lastWhisperer;
                        if (to == null)
                        {
                            AddSystem("No whisper to reply to yet.");
                            return false;
                        }
                        break;
                    default:
                        AddSystem("Chat: /s text, /z text, /p text, /w NAME text, /r text.");
                        AddSystem("Social: /invite NAME, /kick NAME, /leave, /friend NAME, /unfriend NAME, /ignore NAME, /unignore NAME.");
                        return false;
                }
            }
            // The session decides whether the message is sendable. A false result is reported to
            // the player as the length rule.
            if (session.SendChat(channel, text, to))
            {
                return true;
            }
            AddSystem("Messages must be 1–200 UTF-8 bytes.");
            return false;
        }

        private bool NamedSocial(SocialAction action, string verb, string name)
        {
            // The name must be non-empty and a single word; "/invite" alone yields "Use /invite
            // NAME.".
            if (name.Length == 0 || name.IndexOf(' ') >= 0)
            {
                AddSystem("Use " + verb + " NAME.");
                return false;
            }
            return social.Send(action, name);
        }

        /// <summary>
        /// Public and subscribed to SocialPanel.SystemMessage. Local system lines use a slightly
        /// paler yellow than server System lines.
        /// </summary>
        public void AddSystem(string text)
        {
            LatestSystem = text;
            AddLine($"[System] {text}", new Color(1f, 0.85f, 0.5f));
        }

        private void AddLine(string text, Color colour)
        {
            // Evicting before the add keeps Count at most MaxLines. RemoveAt(0) shifts at most 99
            // entries.
            if (lines.Count == MaxLines)
            {
                lines.RemoveAt(0);
                colours.RemoveAt(0);
            }
            // Bumped once per line, so several messages in one Refresh raise Revision several
            // times.
            Revision++;
            lines.Add(text);
            colours.Add(colour);
        }
    }
}
