/*
 * Builds the whole game interface once, in code, under the bootstrap's UIDocument root, then is
 * driven by one Tick per frame. Tick reads CharacterFlow's screen to choose which box is displayed
 * and updates it from the flow, the sync system and the economy, chat, social, progress and town
 * panels. Labels change every frame, but lists are cleared and rebuilt only when a HashCode key
 * over their inputs differs from the last one drawn, which Changed decides. Buttons and text
 * fields pass clicks and typing back to those panels; the panels' values are written back into the
 * fields without raising change callbacks. The shown* fields record what was on screen, so that an
 * accept carries the invitation or offer the player actually saw.
 */
using System;
using System.Collections.Generic;
using Mmo.Native;
using Mmo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mmo.Game
{
    /// <summary>
    /// The game's interface, built in code into the bootstrap's UIDocument: login, characters,
    /// the world HUD, the panels and the modals. It shows what the flow and the panels hold and
    /// forwards clicks and typing to them; every rule stays in the class that holds it.
    /// </summary>
    internal sealed class GameUi : IDisposable
    {
        /// <summary>
        /// Shown by the help modal as one label per entry, in this order; nothing else reads these
        /// lines.
        /// </summary>
        private static readonly string[] HelpLines =
        {
            "W A S D / arrows: move, relative to the camera",
            "Right-drag: orbit the camera · Q / E: turn it · Scroll: zoom",
            "Tab: next target in reach · Left click: pick a target",
            "1–9, 0: cast the abilities of the bar",
            "F: open the vendor or bounty board nearby · R: use a potion",
            "I: inventory and equipment · T: trade with the target",
            "O: social panel (Enter adds the typed name, Escape closes)",
            "Enter: chat (Enter sends, Escape closes)",
            "F1: help · Escape: menu",
        };
        /// <summary>
        /// Choices of the display size dropdown. ApplyDisplay splits the chosen entry at 'x' and
        /// parses both halves, so every entry must read as width, 'x', height. Index 2, 1920x1080,
        /// is the dropdown's starting choice and matches the defaults ToggleSettings reads.
        /// </summary>
        private static readonly string[] Sizes = { "1280x720", "1600x900", "1920x1080", "2560x1440" };

        /// <summary>
        /// Source of the login call, the login-in-progress flag, the frame rate and the cast
        /// message, and the owner of flow, sync and town.
        /// </summary>
        private readonly GameBootstrap bootstrap;
        private readonly CharacterFlow flow;
        private readonly ClientSyncSystem sync;
        private readonly TownPanel town;
        private readonly EconomyPanel economy;
        private readonly ChatPanel chat;
        private readonly SocialPanel social;
        private readonly ProgressPanel progress;
        /// <summary>
        /// Its panelSettings receive the stored UI settings and the scale slider's changes; its
        /// root holds top.
        /// </summary>
        private readonly UIDocument document;
        // Panels the pointer can be over; ContainsPointer walks up from a picked element to one.
        private readonly List<VisualElement> boxes = new List<VisualElement>();
        /// <summary>
        /// top is the root of everything built here: Dispose removes it, and picking and focus are
        /// looked up through it. screens holds all but the modals and is disabled while a modal is
        /// open.
        /// </summary>
        private readonly VisualElement top, screens;
        /// <summary>
        /// Shows flow.Message above every screen; SetText hides it while the message is empty.
        /// </summary>
        private readonly Label message;

        private readonly VisualElement login;
        private readonly TextField serverField, userField, passwordField;
        private readonly Button loginButton;

        private readonly VisualElement characters, characterRows, create, confirm, connecting;
        private readonly Button playButton, newButton, deleteButton, createButton, backButton, confirmButton, confirmBack;
        private readonly TextField nameField;
        private readonly Label confirmLabel, connectingLabel, conflictsLabel;

        private readonly VisualElement world, abilityBar;
        private readonly Label zoneLabel, healthLabel, fpsLabel, castLabel, targetLabel, walletLabel, townPrompt, economyMessage;
        private readonly VisualElement invite;
        private readonly Label inviteLabel;
        private readonly VisualElement chatLines;
        private readonly TextField chatInput;

        private readonly VisualElement inventory, itemRows, equipmentRows, progressRows, amountBox;
        private readonly Label amountLabel;
        private readonly TextField amountField;
        private readonly Button submitAmount;

        private readonly VisualElement trade, mineRows, theirRows;
        private readonly Label tradeTitle, tradeState;
        private readonly Button acceptButton, cancelButton;

        private readonly VisualElement townBox, townRows;
        private readonly Label townTitle;
        private readonly Button vendorTab, bountyTab;

        private readonly VisualElement socialBox, socialRows, partyInvite;
        private readonly Button partyTab, ignoredTab, nameButton, cancelName;
        private readonly TextField socialName;
        private readonly Label partyInviteLabel;

        private readonly VisualElement menu, settings, help;
        private readonly Button leaveWorldButton, logOutButton;
        private readonly DropdownField displayField, qualityField;
        private readonly Toggle fullScreenToggle;
        private readonly Slider scaleSlider, sensitivitySlider;

        // The open modal (menu, settings or help), or null.
        private VisualElement modal;
        /// <summary>
        /// Each holds the ToHashCode value of the key its list was last rebuilt from; Changed
        /// compares a new key against it and then stores it.
        /// </summary>
        private int charactersKey, inventoryKey, tradeKey, townKey, socialKey;
        /// <summary>
        /// Starts at -1, so a first chat revision of 0 still counts as a change and the lines get
        /// drawn.
        /// </summary>
        private int chatRevision = -1;
        /// <summary>
        /// The ability array last laid out in the bar; TickAbilities compares it by reference, not
        /// by content.
        /// </summary>
        private int[] shownAbilities;
        // What the player saw when clicking, so a changed invitation or offer is not accepted blind.
        private uint shownInvite, shownRevision, shownPartner;
        /// <summary>
        /// Name of the party inviter last drawn, sent with Accept or Decline; empty until an
        /// invitation has been shown.
        /// </summary>
        private string shownPartyInvite = "";

        /// <summary>
        /// Creates every element once, in order, and wires each control to its panel; nothing is
        /// shown or hidden here, since the first Tick sets each box's display. Children appear in
        /// the order they are added, so the order of these calls is the layout order.
        /// </summary>
        public GameUi(GameBootstrap bootstrap, EconomyPanel economy, ChatPanel chat, SocialPanel social,
            ProgressPanel progress, string server, string username)
        {
            this.bootstrap = bootstrap;
            this.economy = economy;
            this.chat = chat;
            this.social = social;
            this.progress = progress;
            // flow, sync and town come from the bootstrap, while the other panels are handed in by
            // the caller.
            flow = bootstrap.Characters;
            sync = bootstrap.Sync;
            town = bootstrap.Town;
            document = bootstrap.GetComponent<UIDocument>();
            // The stored UI settings go onto the panel settings before any element exists.
            ClientSettings.Apply(document.panelSettings);
            top = Add(document.rootVisualElement, new VisualElement { name = "game-ui" });
            screens = Add(top, new VisualElement { name = "screens" });
            // Added after screens, so the modals come later in the tree and are drawn above the
            // screens.
            VisualElement modals = Add(top, new VisualElement { name = "modals" });
            message = AddLabel(screens);

            login = AddBox(screens, "login");
            serverField = AddField(login, "Server", server);
            userField = AddField(login, "User name", username);
            passwordField = AddField(login, "Password", "");
            passwordField.isPasswordField = true;
            // Sends whatever the three fields hold at the moment of the click; LoggingIn disables
            // this button in Tick while a login runs.
            loginButton = AddButton(login, "Log in",
                () => bootstrap.Login(serverField.value, userField.value, passwordField.value));

            characters = AddBox(screens, "characters");
            AddLabel(characters, "Characters");
            characterRows = Add(characters, new VisualElement());
            VisualElement actions = AddRow(characters);
            // The returned task is discarded; the outcome comes back through flow's state, which
            // Tick reads each frame.
            playButton = AddButton(actions, "Play", () => _ = flow.PlayAsync());
            newButton = AddButton(actions, "New character", flow.BeginCreate);
            deleteButton = AddButton(actions, "Delete", flow.RequestDelete);
            AddButton(actions, "Log out", () => flow.LogOut());

            create = AddBox(screens, "create");
            AddLabel(create, "Create a character");
            nameField = AddField(create, "Name", "");
            // Every keystroke is copied into flow.NewName; Tick writes the flow's name back when
            // the two differ.
            nameField.RegisterValueChangedCallback(e => flow.NewName = e.newValue);
            actions = AddRow(create);
            // Creates from flow.NewName, the copy the flow holds, not from the field's own value.
            createButton = AddButton(actions, "Create", () => _ = flow.CreateAsync(flow.NewName));
            backButton = AddButton(actions, "Back", flow.Back);

            confirm = AddBox(screens, "confirm-delete");
            confirmLabel = AddLabel(confirm);
            actions = AddRow(confirm);
            confirmButton = AddButton(actions, "Delete", () => _ = flow.ConfirmDeleteAsync());
            confirmBack = AddButton(actions, "Back", flow.Back);

            connecting = AddBox(screens, "connecting");
            connectingLabel = AddLabel(connecting);
            conflictsLabel = AddLabel(connecting);
            // The connecting box serves both Connecting and Reconnecting, so Leave is offered in
            // both.
            AddButton(connecting, "Leave", flow.LeaveWorld);

            world = Add(screens, new VisualElement { name = "world" });
            VisualElement hud = AddBox(world, "hud");
            zoneLabel = AddLabel(hud);
            healthLabel = AddLabel(hud);
            fpsLabel = AddLabel(hud);
            castLabel = AddLabel(hud);
            targetLabel = AddLabel(hud);
            abilityBar = AddRow(hud);
            walletLabel = AddLabel(hud);
            townPrompt = AddLabel(hud);
            economyMessage = AddLabel(hud);

            invite = AddBox(world, "trade-invite");
            inviteLabel = AddLabel(invite);
            actions = AddRow(invite);
            // Both buttons pass shownInvite, the invitation id last drawn in this box, so the
            // answer names the invitation that was on screen.
            AddButton(actions, "Accept", () => economy.AcceptInvite(Time.unscaledTime, shownInvite));
            AddButton(actions, "Decline", () => economy.DeclineInvite(Time.unscaledTime, shownInvite));

            VisualElement chatBox = AddBox(world, "chat");
            chatLines = Add(chatBox, new ScrollView());
            chatInput = AddField(chatBox, "Chat", "");
            chatInput.RegisterValueChangedCallback(e => chat.Input = e.newValue);

            inventory = AddBox(world, "inventory");
            AddLabel(inventory, "Inventory");
            itemRows = Add(inventory, new VisualElement());
            amountBox = Add(inventory, new VisualElement());
            amountLabel = AddLabel(amountBox);
            amountField = AddField(amountBox, "Amount", "");
            amountField.RegisterValueChangedCallback(e => economy.Amount = e.newValue);
            actions = AddRow(amountBox);
            submitAmount = AddButton(actions, "Offer amount", () => economy.SubmitAmount(Time.unscaledTime));
            AddButton(actions, "Cancel amount", economy.CancelAmount);
            AddLabel(inventory, "Equipment");
            equipmentRows = Add(inventory, new VisualElement());
            AddLabel(inventory, "Progress");
            progressRows = Add(inventory, new VisualElement());

            trade = AddBox(world, "trade");
            tradeTitle = AddLabel(trade);
            AddLabel(trade, "Your offer");
            mineRows = Add(trade, new VisualElement());
            AddLabel(trade, "Their offer");
            theirRows = Add(trade, new VisualElement());
            tradeState = AddLabel(trade);
            actions = AddRow(trade);
            // shownRevision and shownPartner change only when the trade lists are redrawn, so
            // Accept refers to the offers displayed, not a newer revision.
            acceptButton = AddButton(actions, "Accept", () => economy.Accept(Time.unscaledTime, shownRevision, shownPartner));
            cancelButton = AddButton(actions, "Cancel", () => economy.Cancel(Time.unscaledTime));

            townBox = AddBox(world, "town");
            townTitle = AddLabel(townBox);
            actions = AddRow(townBox);
            // Setting the tab is enough: Tab is part of TickTown's key, so the next Tick redraws
            // the rows.
            vendorTab = AddButton(actions, "Vendor", () => town.Tab = 0);
            bountyTab = AddButton(actions, "Bounties", () => town.Tab = 1);
            townRows = Add(townBox, new VisualElement());

            socialBox = AddBox(world, "social");
            AddLabel(socialBox, "Social");
            actions = AddRow(socialBox);
            partyTab = AddButton(actions, "Party", () => social.Tab = 0);
            ignoredTab = AddButton(actions, "Ignored", () => social.Tab = 1);
            socialRows = Add(socialBox, new VisualElement());
            actions = AddRow(socialBox);
            socialName = AddField(actions, "Name", "");
            socialName.RegisterValueChangedCallback(e => social.NameInput = e.newValue);
            // The same button first opens the name entry, then sends the typed name.
            nameButton = AddButton(actions, "Invite", () =>
            {
                if (social.EditingName) social.AddName(); else social.BeginNameEntry();
            });
            cancelName = AddButton(actions, "Cancel", social.CancelName);
            partyInvite = Add(socialBox, new VisualElement());
            partyInviteLabel = AddLabel(partyInvite);
            actions = AddRow(partyInvite);
            // Answers for shownPartyInvite, the inviter named in the label at the time of the
            // click.
            AddButton(actions, "Accept", () => social.RespondInvite(SocialAction.Accept, shownPartyInvite));
            AddButton(actions, "Decline", () => social.RespondInvite(SocialAction.Decline, shownPartyInvite));

            menu = AddBox(modals, "menu");
            AddLabel(menu, "Menu");
            // Clearing modal is all Resume does; Tick hides the menu and re-enables the screens on
            // the next frame.
            AddButton(menu, "Resume", () => modal = null);
            AddButton(menu, "Settings", ToggleSettings);
            AddButton(menu, "Help", ToggleHelp);
            // Both actions close the menu first, so no modal is left over the screen the flow
            // moves to.
            leaveWorldButton = AddButton(menu, "Leave world", () => { modal = null; flow.LeaveWorld(); });
            logOutButton = AddButton(menu, "Log out", () => { modal = null; flow.LogOut(); });
            AddButton(menu, "Quit", () => Application.Quit());

            settings = AddBox(modals, "settings");
            AddLabel(settings, "Settings");
            // Starts at index 2, 1920x1080; ToggleSettings sets the stored size each time the
            // settings open.
            displayField = Add(settings, new DropdownField("Display size", new List<string>(Sizes), 2));
            // The dropdown and the toggle both call ApplyDisplay, which reads both controls, so
            // either change applies size and full screen together.
            displayField.RegisterValueChangedCallback(e => ApplyDisplay());
            fullScreenToggle = Add(settings, new Toggle("Full screen"));
            fullScreenToggle.RegisterValueChangedCallback(e => ApplyDisplay());
            // The slider keeps the UI scale between 0.85 and 1.3; each change is applied straight
            // to the panel settings.
            scaleSlider = Add(settings, new Slider("UI scale", 0.85f, 1.3f));
            scaleSlider.RegisterValueChangedCallback(e => ClientSettings.Scale(e.newValue, document.panelSettings));
            sensitivitySlider = Add(settings, new Slider("Mouse sensitivity", 0.3f, 2f));
            sensitivitySlider.RegisterValueChangedCallback(e => ClientSettings.Sensitivity(e.newValue));
            // Lists the engine's quality level names and starts at the current level, so list
            // indices equal quality levels.
            qualityField = Add(settings, new DropdownField("Quality", new List<string>(QualitySettings.names),
                QualitySettings.GetQualityLevel()));
            // Passes the chosen index, which is the quality level since the choices come straight
            // from QualitySettings.names.
            qualityField.RegisterValueChangedCallback(e => ClientSettings.Quality(qualityField.index));
            AddButton(settings, "Close", ToggleSettings);

            help = AddBox(modals, "help");
            AddLabel(help, "Help");
            foreach (string line in HelpLines) AddLabel(help, line);
            AddButton(help, "Close", ToggleHelp);
        }

        /// <summary>
        /// True while the menu, settings or help is open.
        /// </summary>
        public bool ModalOpen => modal != null;
        public bool HasTextFocus => FocusedField() != null;
        public bool SocialTextFocused => FocusedField() == socialName;
        /// <summary>
        /// True while a text field has focus or a modal is open.
        /// </summary>
        public bool KeyboardBlocked => HasTextFocus || ModalOpen;

        /// <summary>
        /// Fills the login fields without raising change callbacks; null becomes an empty field.
        /// </summary>
        public void SetLoginDetails(string server, string user)
        {
            serverField.SetValueWithoutNotify(server ?? "");
            userField.SetValueWithoutNotify(user ?? "");
        }

        public void SetLoginPassword(string password) => passwordField.SetValueWithoutNotify(password ?? "");

        public void ToggleTown() => town.Toggle();

        /// <summary>
        /// Closes settings when they are open; otherwise opens them, replacing the menu or help if
        /// one is open.
        /// </summary>
        public void ToggleSettings()
        {
            // Opening reads the stored values again, since they may have changed elsewhere.
            modal = modal == settings ? null : settings;
            if (modal == null) return;
            // The display size and full screen flag are read under the keys ClientSettings keeps
            // them, with the same defaults as its Load.
            displayField.SetValueWithoutNotify(PlayerPrefs.GetInt("mmo.settings.width", 1920) + "x"
                + PlayerPrefs.GetInt("mmo.settings.height", 1080));
            fullScreenToggle.SetValueWithoutNotify(PlayerPrefs.GetInt("mmo.settings.fullscreen", 1) == 1);
            scaleSlider.SetValueWithoutNotify(ClientSettings.UiScale);
            sensitivitySlider.SetValueWithoutNotify(ClientSettings.MouseSensitivity);
            // Chosen by name, since the dropdown's value is one of QualitySettings.names.
            qualityField.SetValueWithoutNotify(QualitySettings.names[QualitySettings.GetQualityLevel()]);
        }

        /// <summary>
        /// Closes help when it is open; otherwise opens it in place of any other modal.
        /// </summary>
        public void ToggleHelp() => modal = modal == help ? null : help;

        /// <summary>Escape: closes the open modal, or opens the menu.</summary>
        public void EscapeMenu() => modal = modal != null ? null : menu;

        /// <summary>
        /// True when the element under a screen point is, or lies inside, one of the boxes made by
        /// AddBox.
        /// </summary>
        public bool ContainsPointer(Vector2 screenPoint)
        {
            IPanel panel = top.panel;
            // No panel means the tree is not attached yet, so nothing can be under the pointer.
            if (panel == null) return false;
            // Screen points count up from the bottom edge, panel points down from the top.
            Vector2 point = new Vector2(screenPoint.x, Screen.height - screenPoint.y);
            // Example: with Screen.height 1080, a screen point at y 100 becomes panel y 980; Pick
            // finds the element there and the loop climbs its parents.
            for (VisualElement picked = panel.Pick(point); picked != null; picked = picked.parent)
                if (boxes.Contains(picked)) return true;
            return false;
        }

        /// <summary>
        /// Only detaches the tree; the panels given to the constructor are not disposed here.
        /// </summary>
        public void Dispose() => top.RemoveFromHierarchy();

        /// <summary>
        /// Runs once per frame. Screen boxes are shown first, then the current screen is updated,
        /// then the modals and the disabled state of screens, and last the keyboard focus.
        /// </summary>
        public void Tick()
        {
            CharacterScreen screen = flow.Screen;
            // The screens that belong to a world session; only on these does the menu offer Leave
            // world.
            bool inSession = screen is CharacterScreen.Connecting or CharacterScreen.World or CharacterScreen.Reconnecting;
            SetText(message, flow.Message);
            Show(login, screen == CharacterScreen.Login);
            Show(characters, screen == CharacterScreen.Characters);
            Show(create, screen == CharacterScreen.Create);
            Show(confirm, screen == CharacterScreen.ConfirmDelete);
            // Connecting and Reconnecting share one box; the default case below sets its text.
            Show(connecting, screen is CharacterScreen.Connecting or CharacterScreen.Reconnecting);
            Show(world, screen == CharacterScreen.World);
            switch (screen)
            {
                case CharacterScreen.Login:
                    // The button stays disabled while a login is in progress, so one login cannot
                    // be started twice.
                    loginButton.SetEnabled(!bootstrap.LoggingIn);
                    break;
                case CharacterScreen.Characters:
                    TickCharacters();
                    break;
                case CharacterScreen.Create:
                    // Written only when the flow changed the name, so the field is not reset every
                    // frame.
                    if (nameField.value != flow.NewName) nameField.SetValueWithoutNotify(flow.NewName);
                    createButton.SetEnabled(!flow.Busy);
                    backButton.SetEnabled(!flow.Busy);
                    break;
                case CharacterScreen.ConfirmDelete:
                    confirmLabel.text = $"Delete {flow.Selected?.name}? This cannot be undone.";
                    confirmButton.SetEnabled(!flow.Busy);
                    confirmBack.SetEnabled(!flow.Busy);
                    break;
                case CharacterScreen.World:
                    TickWorld(Time.unscaledTime);
                    break;
                // Reached for Connecting, Reconnecting and any screen not named above; only
                // Connecting gets the "Connecting as" text.
                default:
                    connectingLabel.text = screen == CharacterScreen.Connecting
                        ? $"Connecting as {flow.Playing?.name}..." : "Connection lost.";
                    // Shown only while reconnecting with at least one conflict, e.g. a count of 3
                    // gives "(3×)"; otherwise null hides the label.
                    SetText(conflictsLabel, screen == CharacterScreen.Reconnecting && flow.ReconnectConflicts > 0
                        ? $"The server still reports you online ({flow.ReconnectConflicts}×)." : null);
                    break;
            }
            Show(menu, modal == menu);
            Show(settings, modal == settings);
            Show(help, modal == help);
            // Leave world only during a session; Log out on every screen but login.
            Show(leaveWorldButton, inSession);
            Show(logOutButton, screen != CharacterScreen.Login);
            // A modal sits over the screens: what lies behind it cannot be clicked.
            screens.SetEnabled(modal == null);
            // When a panel's TakeFocus returns true, its text field receives the keyboard.
            if (chat.TakeFocus()) chatInput.Focus();
            if (social.TakeFocus()) socialName.Focus();
            // A hidden field must not keep the keyboard.
            TextField focused = FocusedField();
            // Blurring the field makes HasTextFocus false again, so keys stop being held back for
            // a field nobody sees.
            if (focused != null && !Visible(focused)) focused.Blur();
        }

        /// <summary>
        /// Redraws the character rows only when the selection, the busy flag or any character's
        /// level or zone changed; the action buttons are updated every frame.
        /// </summary>
        private void TickCharacters()
        {
            // With no account loaded this is an empty list, drawn as "No characters yet."
            CharacterSummary[] list = flow.Account?.Characters ?? Array.Empty<CharacterSummary>();
            var key = new HashCode();
            key.Add(flow.Selected);
            key.Add(flow.Busy);
            foreach (CharacterSummary character in list)
            {
                key.Add(character);
                key.Add(character.level);
                key.Add(character.zone);
            }
            if (Changed(ref charactersKey, key))
            {
                characterRows.Clear();
                if (list.Length == 0) AddLabel(characterRows, "No characters yet.");
                foreach (CharacterSummary character in list)
                {
                    // Copied into a local so that each row's button selects its own character.
                    long id = character.id;
                    VisualElement row = AddRow(characterRows);
                    // Busy is part of the key, so this enabled state is redrawn whenever Busy
                    // changes.
                    AddButton(row, character.name, () => flow.Select(id)).SetEnabled(!flow.Busy);
                    // The selected character's line starts with "> ".
                    AddLabel(row, (character == flow.Selected ? "> " : "")
                        + $"{character.name} · Level {character.level} · {NativeSession.ReadZoneName(character.zone)}");
                }
            }
            playButton.SetEnabled(!flow.Busy && flow.Selected != null);
            deleteButton.SetEnabled(!flow.Busy && flow.Selected != null);
            // The create screen is not offered at four characters.
            Show(newButton, list.Length < 4);
            // Play and Delete also need a selection; New character only needs the flow to be idle.
            newButton.SetEnabled(!flow.Busy);
        }

        /// <summary>
        /// Updates the HUD labels each frame, then the invite, chat and the four panels.
        /// </summary>
        private void TickWorld(float now)
        {
            zoneLabel.text = sync.ZoneName ?? "";
            // Maximum health comes from the session's character when it can be read, otherwise
            // from sync.MaxHealth.
            healthLabel.text = $"Health {sync.LocalHealth} / {(sync.Session?.TryGetCharacter(out MmoCharacter character) == true ? character.max_health : sync.MaxHealth)}";
            fpsLabel.text = $"FPS {bootstrap.FramesPerSecond:0}";
            SetText(castLabel, bootstrap.CastMessage);
            string target = null;
            if (sync.TryGetTarget(out VisibleEntity entity))
            {
                // NPC targets show name and level from the session, looked up by the entity's
                // Content; player targets show their id.
                target = entity.Kind == EntityKind.Npc
                    ? $"Target: {sync.Session.NpcName(entity.Content)} · Level {sync.Session.NpcLevel(entity.Content)} · {entity.Health} / {entity.MaxHealth}"
                    : $"Target: player {entity.Id} · {entity.Health} / {entity.MaxHealth}";
            }
            SetText(targetLabel, target);
            TickAbilities();
            walletLabel.text = $"Coins {town.Coins} · Potions {town.PotionCount}"
                + (town.Cooldown > 0f ? $" · next potion in {town.Cooldown:0.0} s" : "");
            // Nearby below 0 means nothing is in reach and hides the prompt, as does an open town
            // panel; 0 prompts for the vendor and any other value for the bounty board.
            SetText(townPrompt, town.Nearby < 0 || town.Open ? null
                : town.Nearby == 0 ? "Press F to open the vendor." : "Press F to open the bounty board.");
            SetText(economyMessage, economy.Message(now));

            // The invite box is shown while IncomingInvite is non-zero; shownInvite keeps the last
            // id drawn.
            Show(invite, economy.IncomingInvite != 0);
            if (economy.IncomingInvite != 0)
            {
                shownInvite = economy.IncomingInvite;
                inviteLabel.text = economy.InviteTitle;
            }

            // Chat lines are rebuilt only when the chat's revision moves; Colours is read with the
            // same index as Lines.
            if (chat.Revision != chatRevision)
            {
                chatRevision = chat.Revision;
                chatLines.Clear();
                for (int index = 0; index < chat.Lines.Count; index++)
                    AddLabel(chatLines, chat.Lines[index]).style.color = chat.Colours[index];
            }
            Show(chatInput, chat.Editing);
            // Written only when the chat panel changed the input, so typing is not overwritten
            // each frame.
            if (chatInput.value != chat.Input) chatInput.SetValueWithoutNotify(chat.Input);

            TickInventory();
            TickTrade();
            TickTown();
            TickSocial();
        }

        /// <summary>
        /// Keeps one label per ability slot and rewrites every label each frame with key, name and
        /// lock or cooldown state.
        /// </summary>
        private void TickAbilities()
        {
            int[] abilities = sync.PlayerAbilities;
            // The bar's slots change only with the session; their text changes every frame.
            if (abilities != shownAbilities)
            {
                shownAbilities = abilities;
                abilityBar.Clear();
                for (int index = 0; index < abilities.Length; index++) AddLabel(abilityBar);
            }
            for (int index = 0; index < abilities.Length; index++)
            {
                // Indexed by the ability id held in the slot, not by the slot's position.
                AbilityInfo info = sync.Abilities[abilities[index]];
                float cooldown = sync.Cooldown((Ability)abilities[index]);
                // Keys 1 to 9 then 0; slots past ten have no key.
                string key = index < 9 ? $"{index + 1} " : index == 9 ? "0 " : "";
                // A level lock is shown instead of a cooldown; a cooldown of 2.46 shows " · 2.5
                // s".
                string state = economy.HasCharacter && economy.Character.level < info.Level
                    ? $" · unlocks at level {info.Level}"
                    : cooldown > 0f ? $" · {cooldown:0.0} s" : "";
                ((Label)abilityBar[index]).text = key + info.Name + state;
            }
        }

        /// <summary>
        /// Shown while the inventory is open. The amount box is updated every frame; the item,
        /// equipment and progress lists only when their key changes.
        /// </summary>
        private void TickInventory()
        {
            Show(inventory, economy.InventoryOpen);
            if (!economy.InventoryOpen) return;
            Show(amountBox, economy.EditingAmount);
            if (economy.EditingAmount)
            {
                amountLabel.text = "Offer " + economy.AmountLabel;
                if (amountField.value != economy.Amount) amountField.SetValueWithoutNotify(economy.Amount);
                // The amount can be offered only when the economy panel reports it as valid.
                submitAmount.SetEnabled(economy.ValidAmount);
            }
            var key = new HashCode();
            key.Add(economy.CanEquip);
            key.Add(economy.TradeOpen);
            key.Add(economy.CanEdit);
            // The worn items are in the key, so equipping or removing one redraws the rows and
            // their worn marks.
            for (int slot = 0; slot < 3; slot++) key.Add(economy.WornItem(slot));
            foreach (MmoItem item in economy.Inventory.Items)
            {
                key.Add(item.id);
                key.Add(item.count);
                key.Add(item.kind);
            }
            // An unreadable entry adds null, so an entry becoming readable changes the key too.
            for (int index = 0; index < progress.Count; index++) key.Add(progress.Readable(index) ? progress.Label(index) : null);
            if (!Changed(ref inventoryKey, key)) return;

            itemRows.Clear();
            if (economy.Inventory.Count == 0) AddLabel(itemRows, "No items.");
            for (int index = 0; index < economy.Inventory.Count; index++)
            {
                MmoItem item = economy.Inventory[index];
                ulong id = item.id;
                bool worn = economy.IsWorn(id);
                // An item counts as equipment when its kind has item info with a slot of 0 or
                // more.
                bool equipment = economy.TryGetItemInfo(item.kind, out MmoItemInfo info) && info.slot >= 0;
                VisualElement row = AddRow(itemRows);
                AddLabel(row, economy.Inventory.Label(index) + (equipment ? " · " + economy.ItemBonuses(info) : "")
                    + (worn ? " · worn" : ""));
                if (equipment)
                    AddButton(row, worn ? "Unequip" : "Equip", () => economy.ToggleEquipment(id)).SetEnabled(economy.CanEquip);
                // Worn items cannot be offered.
                if (economy.TradeOpen && !worn)
                    AddButton(row, "Offer", () => economy.SelectOffer(id, Time.unscaledTime)).SetEnabled(economy.CanEdit);
            }
            equipmentRows.Clear();
            // One line per equipment slot, in the same three slots the key covers.
            for (int slot = 0; slot < 3; slot++)
                AddLabel(equipmentRows, $"{EconomyPanel.SlotName(slot)}: {economy.EquipmentName(slot)}");
            progressRows.Clear();
            for (int index = 0; index < progress.Count; index++)
            {
                if (progress.Readable(index))
                    AddLabel(progressRows, $"{progress.Label(index)} · {Mathf.RoundToInt(progress.Fraction(index) * 100f)}%");
            }
        }

        /// <summary>
        /// Shown while a trade is open. State text and buttons change every frame; the offer lists
        /// only when their revision, partner, edit right or items change.
        /// </summary>
        private void TickTrade()
        {
            Show(trade, economy.TradeOpen);
            if (!economy.TradeOpen) return;
            // The first true condition wins: committing, then cancelling, accepting and sending,
            // then a stack conflict, then each side's acceptance.
            string state = economy.Committing ? "Both accepted. Completing the trade..."
                : economy.PendingCancel ? "Cancelling..."
                : economy.PendingAccept ? "Accepting..."
                : economy.OfferPending ? "Sending your offer..."
                : economy.ConflictingStacks ? "Both offers hold the same stackable item. Withdraw it on one side to accept."
                : economy.Trade.i_accepted ? "You accepted. Waiting for your partner."
                : economy.Trade.they_accepted ? "Your partner accepted." : null;
            SetText(tradeState, state);
            acceptButton.SetEnabled(economy.CanAccept);
            // Cancel stays possible until the trade is committing or a cancel is already pending.
            cancelButton.SetEnabled(!economy.Committing && !economy.PendingCancel);
            var key = new HashCode();
            key.Add(economy.Trade.revision);
            key.Add(economy.Trade.partner);
            key.Add(economy.CanEdit);
            foreach (MmoItem item in economy.Mine.Items)
            {
                key.Add(item.id);
                key.Add(item.count);
            }
            // Marks where the player's offer ends, so an item moving from one side to the other
            // changes the key.
            key.Add(-1);
            foreach (MmoItem item in economy.Theirs.Items)
            {
                key.Add(item.id);
                key.Add(item.count);
            }
            if (!Changed(ref tradeKey, key)) return;

            tradeTitle.text = economy.TradeTitle;
            // Captured here, with the lists, so that Accept sends the revision and partner that
            // were drawn.
            shownRevision = economy.Trade.revision;
            shownPartner = economy.Trade.partner;
            mineRows.Clear();
            if (economy.Mine.Count == 0) AddLabel(mineRows, "Nothing offered.");
            for (int index = 0; index < economy.Mine.Count; index++)
            {
                ulong id = economy.Mine[index].id;
                VisualElement row = AddRow(mineRows);
                AddLabel(row, economy.Mine.Label(index));
                // A count of 0 takes the item out of the offer.
                AddButton(row, "Withdraw", () => economy.SetOffer(id, 0, Time.unscaledTime)).SetEnabled(economy.CanEdit);
            }
            theirRows.Clear();
            if (economy.Theirs.Count == 0) AddLabel(theirRows, "Nothing offered.");
            // The partner's offer is read-only, so its rows have no buttons.
            for (int index = 0; index < economy.Theirs.Count; index++) AddLabel(theirRows, economy.Theirs.Label(index));
        }

        /// <summary>
        /// Shown while the town panel is open; the vendor or bounty rows are rebuilt only when the
        /// tab, coins, readiness, items or bounty progress change.
        /// </summary>
        private void TickTown()
        {
            Show(townBox, town.Open);
            if (!town.Open) return;
            var key = new HashCode();
            key.Add(town.Tab);
            key.Add(town.Coins);
            key.Add(town.ActionsReady);
            key.Add(town.CanUse);
            // The worn items are in the key because worn items are left out of the sell list.
            for (int slot = 0; slot < 3; slot++) key.Add(economy.WornItem(slot));
            foreach (MmoItem item in economy.Inventory.Items)
            {
                key.Add(item.id);
                key.Add(item.count);
            }
            foreach (TownPanel.Offer offer in town.Offers)
            {
                key.Add(offer.Index);
                key.Add(offer.Bounty.progress);
                key.Add(offer.Bounty.count);
                key.Add(offer.Bounty.claimed);
            }
            if (!Changed(ref townKey, key)) return;

            townTitle.text = town.Tab == 0 ? "Vendor" : "Bounty board";
            // The tab being shown is disabled, so only the other one can be clicked.
            vendorTab.SetEnabled(town.Tab != 0);
            bountyTab.SetEnabled(town.Tab == 0);
            townRows.Clear();
            if (town.Tab == 0)
            {
                NativeSession session = sync.Session;
                AddLabel(townRows, $"Coins: {town.Coins}");
                AddLabel(townRows, "For sale");
                // Lists every item kind with a price; kinds without item info or with a price of 0
                // are not for sale.
                for (int kind = 0; kind < session.ItemKindCount; kind++)
                {
                    if (!economy.TryGetItemInfo(kind, out MmoItemInfo info) || info.price == 0) continue;
                    // Copied into a local so each Buy button buys its own kind.
                    int bought = kind;
                    VisualElement row = AddRow(townRows);
                    AddLabel(row, $"{session.ItemName(kind)} · {info.price} coins");
                    AddButton(row, "Buy", () => town.Buy(bought, 1)).SetEnabled(town.ActionsReady);
                }
                AddLabel(townRows, "Your items");
                for (int index = 0; index < economy.Inventory.Count; index++)
                {
                    MmoItem item = economy.Inventory[index];
                    // Worn items, items without info and items worth 0 cannot be sold.
                    if (economy.IsWorn(item.id) || !economy.TryGetItemInfo(item.kind, out MmoItemInfo info) || info.value == 0) continue;
                    ulong id = item.id;
                    VisualElement row = AddRow(townRows);
                    AddLabel(row, $"{economy.Inventory.Label(index)} · sells for {info.value} coins");
                    AddButton(row, "Sell", () => town.Sell(id, 1)).SetEnabled(town.ActionsReady);
                }
                AddButton(townRows, "Use potion", () => town.UsePotion()).SetEnabled(town.CanUse);
            }
            else
            {
                if (town.Offers.Count == 0) AddLabel(townRows, "No bounties.");
                foreach (TownPanel.Offer offer in town.Offers)
                {
                    int index = offer.Index;
                    VisualElement row = AddRow(townRows);
                    AddLabel(row, $"{offer.Name} · {offer.Bounty.progress} / {offer.Bounty.count}"
                        + (offer.Bounty.claimed ? " · claimed" : ""));
                    // Claim is only offered for unclaimed bounties and enabled once progress
                    // reaches the count, e.g. 5 / 5.
                    if (!offer.Bounty.claimed)
                        AddButton(row, "Claim", () => town.Claim(index))
                            .SetEnabled(town.ActionsReady && offer.Bounty.progress >= offer.Bounty.count);
                }
            }
        }

        /// <summary>
        /// Shown while the social panel is open. Tabs, name entry and the party invitation update
        /// every frame; the rows are rebuilt only when their key changes.
        /// </summary>
        private void TickSocial()
        {
            Show(socialBox, social.Open);
            if (!social.Open) return;
            partyTab.SetEnabled(social.Tab != 0);
            ignoredTab.SetEnabled(social.Tab == 0);
            // Invites on the party tab, ignores on the other, as SocialPanel sends it.
            nameButton.text = social.Tab == 0 ? "Invite" : "Ignore";
            Show(socialName, social.EditingName);
            Show(cancelName, social.EditingName);
            if (socialName.value != social.NameInput) socialName.SetValueWithoutNotify(social.NameInput);
            // Shown while an invitation names someone; shownPartyInvite keeps the last name drawn.
            Show(partyInvite, social.IncomingInvite.Length > 0);
            if (social.IncomingInvite.Length > 0)
            {
                shownPartyInvite = social.IncomingInvite;
                partyInviteLabel.text = $"{shownPartyInvite} invited you to a party.";
            }
            var key = new HashCode();
            key.Add(social.Tab);
            key.Add(social.IsLeader);
            foreach (SocialPanel.PartyRow row in social.Party)
            {
                key.Add(row.Label);
                key.Add(row.HealthLabel);
            }
            foreach (SocialPanel.FriendRow friend in social.Friends)
            {
                key.Add(friend.Name);
                key.Add(friend.Status);
            }
            // Ignored names are in the key on either tab, so a change there redraws the rows.
            foreach (string name in social.Ignored) key.Add(name);
            if (!Changed(ref socialKey, key)) return;

            socialRows.Clear();
            if (social.Tab == 0)
            {
                if (social.Party.Count == 0) AddLabel(socialRows, "Not in a party.");
                foreach (SocialPanel.PartyRow member in social.Party)
                {
                    // Copied into a local so each Kick button names its own member.
                    string name = member.Name;
                    VisualElement row = AddRow(socialRows);
                    AddLabel(row, member.Label);
                    AddLabel(row, member.HealthLabel);
                    // Kick appears only where SocialPanel's CanKick allows it for that member.
                    if (social.CanKick(member)) AddButton(row, "Kick", () => social.Send(SocialAction.Kick, name));
                }
                AddLabel(socialRows, "Friends");
                if (social.Friends.Count == 0) AddLabel(socialRows, "No friends yet.");
                foreach (SocialPanel.FriendRow friend in social.Friends) AddLabel(socialRows, $"{friend.Name} · {friend.Status}");
            }
            else
            {
                if (social.Ignored.Count == 0) AddLabel(socialRows, "Nobody is ignored.");
                foreach (string name in social.Ignored) AddLabel(socialRows, name);
            }
        }

        /// <summary>
        /// Example: "1600x900" splits into 1600 and 900 and is applied together with the full
        /// screen toggle.
        /// </summary>
        private void ApplyDisplay()
        {
            string[] size = displayField.value.Split('x');
            ClientSettings.Display(int.Parse(size[0]), int.Parse(size[1]), fullScreenToggle.value);
        }

        private TextField FocusedField()
        {
            // Unity focuses a text field's inner input element, so the field is found upwards.
            VisualElement focused = top.focusController?.focusedElement as VisualElement;
            while (focused != null && focused is not TextField) focused = focused.parent;
            return focused as TextField;
        }

        /// <summary>
        /// Reads the inline display that Show sets, on the element and each ancestor; an element
        /// outside any panel counts as hidden.
        /// </summary>
        private static bool Visible(VisualElement element)
        {
            if (element.panel == null) return false;
            for (; element != null; element = element.parent)
                if (element.style.display.value == DisplayStyle.None) return false;
            return true;
        }

        /// <summary>True when the key differs from the one last drawn, which it then becomes.</summary>
        private static bool Changed(ref int drawn, HashCode key)
        {
            // Only the hash is kept, not the inputs, so two keys with the same hash count as
            // unchanged.
            int value = key.ToHashCode();
            if (value == drawn) return false;
            drawn = value;
            return true;
        }

        /// <summary>
        /// Hides with display None, so a hidden element also takes no layout space.
        /// </summary>
        private static void Show(VisualElement element, bool visible) =>
            element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

        /// <summary>Shows the label with the text, or hides it when there is none.</summary>
        private static void SetText(Label label, string text)
        {
            Show(label, !string.IsNullOrEmpty(text));
            label.text = text ?? "";
        }

        /// <summary>
        /// Returns the child with its own type, so a new element can be added and kept in one
        /// expression.
        /// </summary>
        private static T Add<T>(VisualElement parent, T child) where T : VisualElement
        {
            parent.Add(child);
            return child;
        }

        /// <summary>
        /// Every box made here is listed for ContainsPointer, whether it is a screen, a HUD part or
        /// a modal.
        /// </summary>
        private VisualElement AddBox(VisualElement parent, string name)
        {
            VisualElement box = Add(parent, new VisualElement { name = name });
            boxes.Add(box);
            return box;
        }

        /// <summary>
        /// Lays its children out side by side instead of stacked.
        /// </summary>
        private static VisualElement AddRow(VisualElement parent)
        {
            VisualElement row = Add(parent, new VisualElement());
            row.style.flexDirection = FlexDirection.Row;
            return row;
        }

        private static Label AddLabel(VisualElement parent, string text = "") => Add(parent, new Label(text));

        private static Button AddButton(VisualElement parent, string text, Action clicked) =>
            Add(parent, new Button(clicked) { text = text });

        /// <summary>
        /// Sets the starting value without a change callback; null becomes an empty field.
        /// </summary>
        private static TextField AddField(VisualElement parent, string label, string value)
        {
            TextField field = Add(parent, new TextField(label));
            field.SetValueWithoutNotify(value ?? "");
            return field;
        }
    }
}
