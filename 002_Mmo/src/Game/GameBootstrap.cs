/*
 * Sets up and drives the game scene. Awake builds the UI panels, the character flow and the town
 * props around the shared ClientSyncSystem. Update then refreshes them every frame and routes
 * keyboard and mouse to panels, hotkeys, targeting and ability casts. EditingText decides who owns
 * the keyboard, and it is also handed to ClientSyncSystem so movement keys stay quiet while a
 * field has focus. Start reads command-line arguments to log in automatically. From there it can
 * run one of several coroutines that walk through the game, save screenshots and quit.
 */
using System.Collections;
using System.IO;
using Mmo.Native;
using Mmo.Net;
using Unity.Mathematics;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace Mmo.Game
{
    [RequireComponent(typeof(CombatEffects), typeof(UIDocument))]
    [RequireComponent(typeof(WorldScenery))]
    public sealed class GameBootstrap : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs keys for the last server and username; Awake reads them to prefill the login
        /// form.
        /// </summary>
        private const string ServerKey = "mmo.server";
        private const string UsernameKey = "mmo.username";
        private const string DefaultServer = "https://server.example";
        /// <summary>
        /// How long a cast refusal message stays visible, in unscaled seconds.
        /// </summary>
        private const float MessageSeconds = 1.5f;
        /// <summary>
        /// Seconds after entering the world before the single -mmo-screenshot capture is taken.
        /// </summary>
        private const float ScreenshotDelay = 8f;

        [SerializeField] private Mesh characterMesh;
        [SerializeField] private Mesh orbMesh;
        [SerializeField] private Mesh npcMesh;
        [SerializeField] private Mesh obstacleMesh;
        [SerializeField] private Material remoteMaterial;
        [SerializeField] private Material localMaterial;
        [SerializeField] private Material deadMaterial;
        [SerializeField] private Material targetMaterial;
        [SerializeField] private Material orbMaterial;
        [SerializeField] private Material npcMaterial;
        [SerializeField] private Material obstacleMaterial;
        [SerializeField] private Material portalMaterial;

        private string server;
        private string username;
        private string castMessage;
        private float castMessageUntil;
        private string screenshotPath;
        /// <summary>
        /// Seeded at one sixtieth of a second so FramesPerSecond starts at 60 instead of jumping
        /// around on the first frames.
        /// </summary>
        private float smoothedFrameTime = 1f / 60f;
        /// <summary>
        /// -1 until UpdateScreenshot records the first in-world frame.
        /// </summary>
        private float inWorldSince = -1f;
        private CombatEffects combatEffects;
        private bool screenshotLanceShown;
        private EconomyPanel economy;
        private ChatPanel chat;
        private ProgressPanel progress;
        private SocialPanel social;
        private GameUi ui;
        internal TownPanel Town { get; private set; }
        internal WorldServices Services { get; private set; }
        public ClientSyncSystem Sync { get; private set; }
        internal CharacterFlow Characters { get; private set; }
        public bool LoggingIn { get { return Characters != null && Characters.Busy; } }
        /// <summary>
        /// True whenever any panel holds the keyboard: the UI reports it blocked, an amount is
        /// being typed, or chat or social asks for suppression.
        /// </summary>
        internal bool EditingText
        {
            get
            {
                return (ui?.KeyboardBlocked ?? false) || (economy != null && economy.EditingAmount)
                    || (chat != null && chat.SuppressKeyboard) || (social != null && social.SuppressKeyboard);
            }
        }
        /// <summary>
        /// Returns false until the UI has been built.
        /// </summary>
        internal bool HudContainsPointer(Vector2 point) { return ui?.ContainsPointer(point) ?? false; }
        /// <summary>
        /// Reciprocal of the smoothed frame time, so a smoothed 0.02 s reads as 50 fps.
        /// </summary>
        internal float FramesPerSecond { get { return 1f / smoothedFrameTime; } }

        internal string CastMessage
        {
            // Becomes null once the message time passes, so readers show nothing.
            get { return Time.unscaledTime < castMessageUntil ? castMessage : null; }
        }

        public string Message { get { return Characters?.Message; } }

        private void Awake()
        {
            // Settings are loaded before the panels that may read them are built.
            ClientSettings.Load();
            economy = new EconomyPanel();
            Town = new TownPanel();
            social = new SocialPanel();
            chat = new ChatPanel(social);
            progress = new ProgressPanel();
            // Every later step in Awake and Update goes through this system.
            Sync = World.DefaultGameObjectInjectionWorld.GetExistingSystemManaged<ClientSyncSystem>();
            Characters = new CharacterFlow(Sync);
            // Lets ClientSyncSystem ask for the text-editing state whenever it needs it; OnDestroy
            // clears the delegate again.
            Sync.KeyboardInputBlocked = () => EditingText;
            // Presentation assets are handed over only when the character mesh is assigned.
            if (characterMesh != null)
            {
                Sync.SetPresentation(characterMesh, orbMesh, remoteMaterial, localMaterial, deadMaterial,
                    targetMaterial, orbMaterial, npcMaterial, obstacleMesh, obstacleMaterial,
                    portalMaterial, npcMesh);
            }
            // Town props are added at runtime. They use the obstacle material as the base for
            // timber and the local player material for townsfolk and canvas.
            Services = gameObject.AddComponent<WorldServices>();
            Services.Initialize(Sync, obstacleMaterial, localMaterial);

            combatEffects = GetComponent<CombatEffects>();
            server = PlayerPrefs.GetString(ServerKey, DefaultServer);
            username = PlayerPrefs.GetString(UsernameKey, "");
            ui = new GameUi(this, economy, chat, social, progress, server, username);
        }

        private void Start()
        {
            // A screenshot path turns on UpdateScreenshot and does not depend on automatic login.
            TryGetArgument("-mmo-screenshot", out screenshotPath);
            if (TryGetArgument("-mmo-server", out string serverArgument))
                server = serverArgument;
            // Automatic login needs both user and password; the character name stays null when not
            // given. At most one capture sequence runs, checked in the order town, boss, UI.
            if (TryGetArgument("-mmo-user", out string user)
                && TryGetArgument("-mmo-password", out string password))
            {
                TryGetArgument("-mmo-character", out string character);
                ui.SetLoginDetails(server, user);
                // Town and boss captures log in with autoPlay so the character enters the world
                // directly.
                if (TryGetArgument("-mmo-town-shots", out string townDirectory))
                {
                    Login(server, user, password, true, character);
                    StartCoroutine(CaptureTownSequence(townDirectory));
                    return;
                }
                if (TryGetArgument("-mmo-boss-shot", out string bossPath))
                {
                    Login(server, user, password, true, character);
                    StartCoroutine(CaptureBossWarning(bossPath));
                    return;
                }
                // The UI sequence performs its own login, so that it can capture the login and
                // character screens first.
                if (TryGetArgument("-mmo-ui-shots", out string uiDirectory))
                {
                    StartCoroutine(CaptureUiSequence(uiDirectory, user, password, character));
                    return;
                }
                Login(server, user, password, true, character);
            }
        }

        private IEnumerator CaptureTownSequence(string directory)
        {
            Directory.CreateDirectory(directory);
            Debug.Log("Town shots: waiting at vendor");
            // One 90 s deadline covers both waits below. A timeout quits with exit code 1 so a
            // calling script can tell it failed.
            float deadline = Time.realtimeSinceStartup + 90f;
            while (!Town.NearVendor && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (!Town.NearVendor)
            {
                Debug.LogError("Town shot needs a character beside the vendor.");
                Application.Quit(1);
                yield break;
            }
            yield return CaptureUi(directory, "town-world");
            // Standing beside the vendor, toggling the town panel shows the vendor view.
            ui.ToggleTown();
            yield return CaptureUi(directory, "vendor");

            Debug.Log("Town shots: waiting at bounty board");
            while (!Town.NearBoard && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (!Town.NearBoard)
            {
                Debug.LogError("Town shot needs a character beside the bounty board.");
                Application.Quit(1);
                yield break;
            }
            // The panel is closed first so the next toggle opens the board view instead of closing
            // it.
            if (Town.Open)
                Town.Close();
            ui.ToggleTown();
            yield return CaptureUi(directory, "bounties");

            // Leaves the world before quitting with exit code 0.
            Characters.LeaveWorld();
            Application.Quit();
        }

        private IEnumerator CaptureBossWarning(string path)
        {
            // Pulls the camera back to 28 m so the whole warning disc fits in frame.
            Camera.main.GetComponent<CameraRig>().CaptureDistance(28f);
            float deadline = Time.realtimeSinceStartup + 120f;
            // Re-selects a matching boss NPC every frame until a warning is live or 120 s pass.
            while (!combatEffects.TelegraphActive && Time.realtimeSinceStartup < deadline)
            {
                if (Sync.State == ConnectionState.InWorld)
                {
                    foreach (VisibleEntity entity in Sync.VisibleEntities)
                    {
                        if (entity.Kind == EntityKind.Npc && Sync.Session.NpcName(entity.Content) == "Wraith Lord")
                            Sync.SelectTarget(entity.Id);
                    }
                }
                yield return null;
            }
            if (!combatEffects.TelegraphActive)
            {
                Debug.LogError("No boss warning arrived for the screenshot.");
                Application.Quit(1);
                yield break;
            }
            // The 1.2 s wait lets the warning disc grow before capture. CaptureScreenshot writes
            // the file after the frame ends, so the extra second gives it time to finish before
            // the application quits.
            yield return new WaitForSecondsRealtime(1.2f);
            ScreenCapture.CaptureScreenshot(path);
            yield return new WaitForSecondsRealtime(1f);
            Debug.Log("Saved boss warning to " + path);
            Characters.LeaveWorld();
            Application.Quit();
        }

        private IEnumerator CaptureUiSequence(string directory, string user, string userPassword, string character)
        {
            Directory.CreateDirectory(directory);
            // Logs the quality level names, which the low-quality capture later switches between.
            // Capture waits for the splash screen to finish.
            Debug.Log("UI screenshot quality levels: " + string.Join(", ", QualitySettings.names));
            while (!UnityEngine.Rendering.SplashScreen.isFinished) yield return null;
            // The password is typed into the login form so the login shot shows a filled form.
            ui.SetLoginPassword(userPassword);
            yield return CaptureUi(directory, "login");
            Login(server, user, userPassword);
            // Allows 20 s for login to finish.
            float loginDeadline = Time.realtimeSinceStartup + 20f;
            while (Characters.Busy && Time.realtimeSinceStartup < loginDeadline) yield return null;
            // A new account lands on the creation screen. There a character named from the
            // username is created. GetResult rethrows any failure from the async call.
            if (Characters.Screen == CharacterScreen.Create)
            {
                Awaitable.Awaiter creating = Characters.CreateAsync(LoginClient.NameFor(user)).GetAwaiter();
                while (!creating.IsCompleted) yield return null;
                creating.GetResult();
            }
            // Anything other than the character list is treated as a failed login; CharacterFlow's
            // message is logged when it has one.
            if (Characters.Screen != CharacterScreen.Characters)
            {
                Debug.LogError(Message ?? "Screenshot login failed.");
                Application.Quit(1);
                yield break;
            }
            // The character is matched by name, ignoring case; if several names match, the last
            // one is selected.
            if (!string.IsNullOrEmpty(character))
            {
                foreach (CharacterSummary summary in Characters.Account.Characters)
                {
                    if (string.Equals(summary.name, character, System.StringComparison.OrdinalIgnoreCase))
                        Characters.Select(summary.id);
                }
            }
            yield return CaptureUi(directory, "characters");
            // Coroutines cannot await, so the awaiter is polled once per frame.
            Awaitable.Awaiter playing = Characters.PlayAsync().GetAwaiter();
            while (!playing.IsCompleted) yield return null;
            playing.GetResult();
            // Allows 35 s to reach the world after play is pressed.
            float worldDeadline = Time.realtimeSinceStartup + 35f;
            while (Sync.State != ConnectionState.InWorld && Time.realtimeSinceStartup < worldDeadline) yield return null;
            if (Sync.State != ConnectionState.InWorld)
            {
                Debug.LogError(Message ?? "Screenshot connection failed.");
                Application.Quit(1);
                yield break;
            }
            yield return CaptureUi(directory, "abilities");
            // Every self-centred ability (shout, fire field, whirlwind) is cast with zero aim.
            // Each accepted cast is captured 0.2 s later under the ability's id, with no extra
            // settle time. Refused casts are skipped.
            int[] abilities = Sync.PlayerAbilities;
            for (int i = 0; i < abilities.Length; i++)
            {
                AbilityInfo info = Sync.Abilities[abilities[i]];
                if ((info.Kind == AbilityKind.Shout || info.Kind == AbilityKind.FireField
                    || info.Kind == AbilityKind.Whirlwind) && Sync.Cast(abilities[i], float2.zero) == CastResult.Ok)
                {
                    yield return new WaitForSecondsRealtime(0.2f);
                    yield return CaptureUi(directory, info.Id, 0f);
                }
            }
            // Opens inventory and social and picks a target so the world shot shows them together.
            economy.InventoryOpen = true;
            social.Open = true;
            Sync.CycleTarget();
            yield return CaptureUi(directory, "world");
            // Equips every unworn item whose info is known and whose slot is 0 or more. It waits
            // up to 3 s for each item to be reported as worn.
            for (int i = 0; i < economy.Inventory.Count; i++)
            {
                MmoItem item = economy.Inventory[i];
                if (!economy.TryGetItemInfo(item.kind, out MmoItemInfo info) || info.slot < 0 || economy.IsWorn(item.id))
                    continue;
                economy.ToggleEquipment(item.id);
                float deadline = Time.realtimeSinceStartup + 3f;
                while (!economy.IsWorn(item.id) && Time.realtimeSinceStartup < deadline)
                    yield return null;
            }
            yield return CaptureUi(directory, "equipment");
            // Aim defaults to +x and points at the target when both positions are known.
            // normalizesafe keeps +x when the two positions coincide.
            float2 aim = new float2(1f, 0f);
            if (Sync.TryGetTarget(out VisibleEntity target) && Sync.TryGetLocalPosition(out float3 local))
                aim = math.normalizesafe(target.Position.xz - local.xz, aim);
            // Only an accepted lance cast draws a beam. A refusal is logged and the sequence goes
            // on to the cooldown shot.
            CastResult lance = Sync.CastLance(aim);
            if (lance == CastResult.Ok)
                combatEffects.ShowLanceBeam(aim);
            else
                Debug.LogWarning($"UI shot Lance refused: {lance}. Prepare a level 8+ character with the admin experience endpoint.");
            yield return CaptureUi(directory, "cooldown");
            // The low-quality shot is taken only when more than one quality level exists; the
            // previous level is restored afterwards.
            int qualityWas = QualitySettings.GetQualityLevel();
            if (QualitySettings.names.Length > 1)
            {
                QualitySettings.SetQualityLevel(0);
                yield return CaptureUi(directory, "low-quality");
                QualitySettings.SetQualityLevel(qualityWas);
            }
            ui.ToggleSettings();
            yield return CaptureUi(directory, "settings");
            Characters.LeaveWorld();
            Application.Quit();
        }

        /// <summary>
        /// Waits settleSeconds, saves a PNG named after the screen, then waits 1 s so the file is
        /// written before the next step.
        /// </summary>
        private static IEnumerator CaptureUi(string directory, string screen, float settleSeconds = 1f)
        {
            yield return new WaitForSecondsRealtime(settleSeconds);
            string path = Path.Combine(directory, screen + ".png");
            ScreenCapture.CaptureScreenshot(path);
            yield return new WaitForSecondsRealtime(1f);
            Debug.Log("Saved UI screenshot to " + path);
        }

        private void OnDestroy()
        {
            ui?.Dispose();
            // Without a sync system nothing else was set up. Otherwise the delegate is removed so
            // ClientSyncSystem stops calling into this destroyed component, and then the character
            // flow is disposed.
            if (Sync == null) return;
            Sync.KeyboardInputBlocked = null;
            Characters.Dispose();
        }

        private void Update()
        {
            // The character flow and panel refreshes run every frame, inside or outside the world.
            Characters.Tick();
            economy.Refresh(Sync.Session, Time.unscaledTime);
            chat.Refresh(Sync.Session);
            Town.Refresh(Sync, chat.LatestSystem);
            progress.Refresh(Sync.Session);
            // Panel keyboard handling runs only in the world and with no modal open. Each panel is
            // told to stand down when another holds the keyboard: amount entry, a modal, the other
            // panel, or a focused text field that is not its own.
            if (Sync.State == ConnectionState.InWorld && !ui.ModalOpen)
            {
                social.HandleKeyboard(chat.SuppressKeyboard || economy.EditingAmount
                    || ui.ModalOpen || (ui.HasTextFocus && !ui.SocialTextFocused), economy.TradeOpen);
                chat.HandleKeyboard(economy.EditingAmount || social.SuppressKeyboard || ui.ModalOpen
                    || (ui.HasTextFocus && !chat.Editing));
            }
            // Pushes the current text-editing state to the sync system every frame.
            Sync.SuppressKeyboardInput = EditingText;
            // Exponential smoothing at 5% per frame. From 1/60 s, one 1/30 s frame moves it to
            // about 0.0175 s, reading roughly 57 fps.
            smoothedFrameTime = Mathf.Lerp(smoothedFrameTime, Time.unscaledDeltaTime, 0.05f);
            Keyboard keyboard = Keyboard.current;
            // F1 and Escape work when no text field has focus and either a modal is open, so
            // Escape can close it, or nothing is being edited. F1 wins if both keys are pressed in
            // the same frame.
            if (!ui.HasTextFocus && (ui.ModalOpen || (!chat.SuppressKeyboard
                && !social.SuppressKeyboard && !economy.EditingAmount))
                && keyboard != null)
            {
                if (keyboard.f1Key.wasPressedThisFrame)
                    ui.ToggleHelp();
                else if (keyboard.escapeKey.wasPressedThisFrame)
                    ui.EscapeMenu();
            }
            ui.Tick();

            if (Sync.State == ConnectionState.InWorld)
            {
                // World hotkeys and combat input are ignored while text is being edited.
                if (!EditingText)
                {
                    if (keyboard != null && keyboard.fKey.wasPressedThisFrame)
                        ui.ToggleTown();
                    if (keyboard != null && keyboard.rKey.wasPressedThisFrame)
                        Town.UsePotion();
                    if (keyboard != null && keyboard.iKey.wasPressedThisFrame)
                    {
                        // Closes the town panel before toggling the inventory so the two do not
                        // overlap.
                        Town.Close();
                        economy.InventoryOpen = !economy.InventoryOpen;
                    }
                    // The invite reads Target.Value, so it relies on CanInvite passing first.
                    if (keyboard != null && keyboard.tKey.wasPressedThisFrame && EconomyPanel.CanInvite(Sync))
                        economy.Invite(Sync.Target.Value, Time.unscaledTime);
                    HandleCombatInput();
                }
                // The automatic screenshot keeps running even while text is being edited.
                UpdateScreenshot();
            }
        }

        private void UpdateScreenshot()
        {
            if (screenshotPath == null) return;
            if (inWorldSince < 0f) inWorldSince = Time.unscaledTime;
            // Picks a target if none is set, so the lance has something to aim at.
            if (!Sync.Target.HasValue) Sync.CycleTarget();
            float elapsed = Time.unscaledTime - inWorldSince;
            // About 0.1 s before the capture, the lance is cast once toward the target. The flag
            // stops repeats after a success, and a refused cast is tried again on later frames
            // until the capture is taken.
            if (elapsed > ScreenshotDelay - 0.1f && !screenshotLanceShown
                && Sync.TryGetTarget(out VisibleEntity target) && Sync.TryGetLocalPosition(out float3 local))
            {
                if (Sync.CastLance(math.normalizesafe(target.Position.xz - local.xz)) == CastResult.Ok)
                {
                    combatEffects.ShowLanceBeam(math.normalizesafe(target.Position.xz - local.xz));
                    screenshotLanceShown = true;
                }
            }
            // Captures once, then clears the path so UpdateScreenshot does nothing on later
            // frames.
            if (elapsed > ScreenshotDelay)
            {
                ScreenCapture.CaptureScreenshot(screenshotPath);
                Debug.Log("Saved a screenshot to " + screenshotPath);
                screenshotPath = null;
            }
        }

        private void HandleCombatInput()
        {
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (keyboard != null && keyboard.tabKey.wasPressedThisFrame) Sync.CycleTarget();

            // A left click that is not on the HUD selects the nearest creature under the cursor; a
            // miss keeps the current target.
            if (mouse != null && mouse.leftButton.wasPressedThisFrame
                && !HudContainsPointer(mouse.position.ReadValue()))
            {
                uint? picked = PickAt(mouse.position.ReadValue());
                if (picked != null) Sync.SelectTarget(picked.Value);
            }

            if (keyboard != null)
            {
                // Keys 1–9 then 0 map to the first ten player abilities in order; any abilities
                // past ten have no key.
                KeyControl[] numberKeys =
                {
                    keyboard.digit1Key, keyboard.digit2Key, keyboard.digit3Key, keyboard.digit4Key,
                    keyboard.digit5Key, keyboard.digit6Key, keyboard.digit7Key, keyboard.digit8Key,
                    keyboard.digit9Key, keyboard.digit0Key,
                };
                for (int i = 0; i < Sync.PlayerAbilities.Length && i < numberKeys.Length; i++)
                {
                    if (!numberKeys[i].wasPressedThisFrame) continue;
                    int catalogIndex = Sync.PlayerAbilities[i];
                    var info = Sync.Abilities[catalogIndex];
                    float2 aim = float2.zero;
                    // When the session reports a character below the ability's level, no aim is
                    // asked for, so Cast still runs and its refusal is shown. Otherwise
                    // projectile, line, cone and dash abilities need a ground aim.
                    bool needsAim = !(Sync.Session.TryGetCharacter(out MmoCharacter character) && character.level < info.Level)
                        && (info.Kind == AbilityKind.Projectile || info.Kind == AbilityKind.Line || info.Kind == AbilityKind.Cone || info.Kind == AbilityKind.Dash);
                    // If no aim point can be found, the key press is dropped without a message.
                    if (needsAim && !TryGetAim(out aim))
                        continue;
                    var result = Sync.Cast(catalogIndex, aim);
                    ShowCastResult(result, info);
                    // A successful line cast is drawn locally along the aim at the ability's
                    // range; CombatEffects skips the echoed effect for the local player.
                    if (result == CastResult.Ok && info.Kind == AbilityKind.Line)
                        combatEffects.ShowLanceBeam(aim, info.Range);
                }
            }
        }

        /// <summary>
        /// Projects each living creature at head height, using the creature scale for NPCs and 1
        /// for others, and keeps the closest one within 40 pixels of the click. Points behind the
        /// camera (z ≤ 0) are ignored. With hits at 12 and 30 pixels, the 12-pixel one wins; with
        /// none under 40, null is returned.
        /// </summary>
        private uint? PickAt(Vector2 screenPoint)
        {
            Camera camera = Camera.main;
            if (camera == null) return null;
            uint? nearest = null;
            float nearestDistance = 40f;
            foreach (VisibleEntity entity in Sync.VisibleEntities)
            {
                if (!entity.IsLivingCreature) continue;
                float height = entity.Kind == EntityKind.Npc ? Sync.CreatureScale(entity.Content) : 1f;
                Vector3 projected = camera.WorldToScreenPoint((Vector3)entity.Position + Vector3.up * height);
                float distance = Vector2.Distance(projected, screenPoint);
                if (projected.z > 0 && distance < nearestDistance)
                {
                    nearest = entity.Id;
                    nearestDistance = distance;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Aims at where the cursor ray meets the flat plane y = 0, measured from the local player
        /// in xz. A point within 0.01 units of the player gives no direction.
        /// </summary>
        private bool TryGetAim(out float2 direction)
        {
            direction = float2.zero;
            Camera camera = Camera.main;
            if (camera == null || Mouse.current == null || !Sync.TryGetLocalPosition(out float3 local))
                return false;
            Ray ray = camera.ScreenPointToRay(Mouse.current.position.ReadValue());
            // Raycast fails when the ray runs parallel to or away from the plane, for example when
            // the cursor is above the horizon.
            if (!new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float hitDistance)) return false;
            Vector3 point = ray.GetPoint(hitDistance);
            float2 delta = new float2(point.x - local.x, point.z - local.z);
            if (math.lengthsq(delta) < 0.0001f) return false;
            direction = math.normalize(delta);
            return true;
        }

        private void ShowCastResult(CastResult result, AbilityInfo ability)
        {
            // Ok and any result not listed clear the message, but the timer below still restarts.
            castMessage = result switch
            {
                CastResult.Ok => null,
                CastResult.Dead => "You are dead.",
                CastResult.Cooldown => "Not ready yet.",
                CastResult.Locked => $"Unlocks at level {ability.Level}.",
                CastResult.NoTarget => "No target. Press Tab or click someone.",
                CastResult.OutOfRange => "Out of range.",
                CastResult.Blocked => "No line of sight.",
                CastResult.Friendly => "You can’t attack players in a safe zone or in your party.",
                _ => null,
            };
            castMessageUntil = Time.unscaledTime + MessageSeconds;
        }

        private static bool TryGetArgument(string name, out string value)
        {
            string[] arguments = System.Environment.GetCommandLineArgs();
            // Stops one short of the end, so a flag given as the last argument has no value and
            // counts as absent. The first occurrence wins: "-mmo-user a -mmo-user b" yields "a".
            for (int i = 0; i < arguments.Length - 1; i++)
            {
                if (arguments[i] == name)
                {
                    value = arguments[i + 1];
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// async void: server and username are stored before the await, so they update even if
        /// login later fails.
        /// </summary>
        public async void Login(string serverUrl, string user, string userPassword, bool autoPlay = false, string characterName = null)
        {
            server = serverUrl;
            username = user;
            await Characters.LoginAsync(serverUrl, user, userPassword, autoPlay, characterName);
        }
    }
}
