/*
 * Holds the client-side state behind the progression, social and town panels, and reads a zone's
 * obstacles and portals from native code. Each panel's Refresh is called with the current session,
 * or with the sync system for the town panel, and copies native snapshots into cached rows. The
 * drawing code then reads those rows through accessors. Replacing the session clears a panel's
 * caches and closes it. Town actions stay pending until a later inventory snapshot or system line
 * differs from the one seen when the request was sent. The two world readers retry the native call
 * with a larger buffer when the records do not fit.
 */
using System;
using System.Collections.Generic;
using Mmo.Native;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;


namespace Mmo.Game
{
    /// <summary>Persistent class trees and weapon experience, refreshed only when changed.</summary>
    internal sealed class ProgressPanel
    {
        /// <summary>
        /// The session the arrays were sized for; a different session forces new arrays.
        /// </summary>
        private NativeSession current;
        /// <summary>
        /// Last snapshot per track, kept so Refresh can tell whether a label must be rebuilt.
        /// </summary>
        private MmoProgress[] tracks;
        private string[] labels;
        /// <summary>
        /// Whether the track at each index was read on the last Refresh; labels and fractions of
        /// unreadable tracks are stale.
        /// </summary>
        private bool[] readable;

        /// <summary>Reads once, then uses only retained snapshots inside OnGUI.</summary>
        public void Refresh(NativeSession session)
        {
            if (session == null)
            {
                // The arrays are kept, so Count still reports the old length while every entry
                // reads as unreadable.
                if (readable != null) Array.Clear(readable, 0, readable.Length);
                return;
            }
            // New arrays start with every readable flag false, so every label is rebuilt below.
            if (current != session || tracks == null || tracks.Length != session.ProgressTrackCount)
            {
                current = session;
                tracks = new MmoProgress[session.ProgressTrackCount];
                labels = new string[tracks.Length];
                readable = new bool[tracks.Length];
            }
            for (int index = 0; index < tracks.Length; index++)
            {
                if (!session.TryGetProgress(index, out MmoProgress progress))
                {
                    readable[index] = false;
                    continue;
                }
                // A label is rebuilt only when points or level changed or the track was unreadable
                // before; other fields alone do not trigger a rebuild.
                if (!readable[index] || tracks[index].points != progress.points || tracks[index].level != progress.level)
                {
                    // A zero for_next marks the top level and shows "max" instead of a count.
                    labels[index] = progress.for_next == 0
                        ? $"{session.ProgressTrackName(index)} · Level {progress.level} · max"
                        : $"{session.ProgressTrackName(index)} · Level {progress.level} · {progress.into_level} / {progress.for_next}";
                }
                tracks[index] = progress;
                readable[index] = true;
            }
        }

        /// <summary>
        /// Zero before the first Refresh with a session, so loops over Count never reach the null
        /// arrays behind Readable and Label.
        /// </summary>
        public int Count => tracks?.Length ?? 0;

        public bool Readable(int index) => readable[index];

        public string Label(int index) => labels[index];

        /// <summary>
        /// With into_level 30 and for_next 120 the bar is 0.25; a zero for_next yields a full bar,
        /// and the division runs in double before the clamp.
        /// </summary>
        public float Fraction(int index) =>
            tracks[index].for_next == 0 ? 1f : Mathf.Clamp01((float)(tracks[index].into_level / (double)tracks[index].for_next));
    }

    /// <summary>Party/friends/mute lifecycle and actions. Native owns all membership validation.</summary>
    internal sealed class SocialPanel
    {
        /// <summary>
        /// Immutable display row; Label and HealthLabel are built once in the constructor so the
        /// panel can reuse the row until a field changes.
        /// </summary>
        internal readonly struct PartyRow
        {
            public readonly string Name;
            public readonly string Label;
            public readonly string HealthLabel;
            public readonly MmoPartyMember Member;
            public PartyRow(string name, MmoPartyMember member, string zone, ushort maxHealth)
            {
                Name = name;
                Member = member;
                Label = member.leader ? name + " (leader)" : name;
                // Health 45 of 60 gives "75%"; a zero maxHealth gives "0%" instead of dividing by
                // zero.
                string percent = $"{(maxHealth == 0 ? 0 : Mathf.RoundToInt(100f * member.health / maxHealth))}%";
                // The zone name is appended only when non-empty, and Refresh passes an empty
                // string for members in the local player's zone.
                HealthLabel = percent + (zone.Length > 0 ? " · " + zone : "");
            }
        }
        internal readonly struct FriendRow
        {
            public readonly string Name;
            public readonly string Status;
            /// <summary>
            /// A negative zone means the friend is offline.
            /// </summary>
            public readonly int Zone;
            public FriendRow(string name, int zone, string status) { Name = name; Zone = zone; Status = status; }
        }

        /// <summary>
        /// Party rows in native order, overwritten in place by index and trimmed to the native
        /// count.
        /// </summary>
        private readonly List<PartyRow> party = new List<PartyRow>(5);
        /// <summary>
        /// Friend rows in native order, used to detect changes; friends holds the sorted copy that
        /// is shown.
        /// </summary>
        private readonly List<FriendRow> friendSource = new List<FriendRow>();
        private readonly List<FriendRow> friends = new List<FriendRow>();
        private readonly List<string> ignored = new List<string>();
        /// <summary>
        /// Zone-name cache kept across refreshes and cleared only when the session is replaced.
        /// </summary>
        private readonly Dictionary<int, string> zoneNames = new Dictionary<int, string>();
        private NativeSession session;
        /// <summary>
        /// Local zone seen on the last Refresh; -1 forces every party row to rebuild after a reset.
        /// </summary>
        private int lastZone = -1;
        /// <summary>
        /// Frame in which a key or click was consumed, compared against Time.frameCount by
        /// SuppressKeyboard.
        /// </summary>
        private int handledFrame = -1;
        private string nameInput = "";

        public IReadOnlyList<PartyRow> Party => party;
        public IReadOnlyList<FriendRow> Friends => friends;
        public IReadOnlyList<string> Ignored => ignored;
        public event Action<string> SystemMessage;
        public string IncomingInvite { get; private set; } = "";
        public ushort MaxHealth { get; private set; }
        public bool IsLeader { get; private set; }
        public bool EditingName { get; private set; }
        /// <summary>Both hotkey systems defer while this panel owns text or has processed a click.</summary>
        public bool SuppressKeyboard => EditingName || handledFrame == Time.frameCount;

        public bool Open
        {
            get => open;
            set
            {
                open = value;
                // Closing also ends name entry and discards typed text, so reopening starts clean.
                if (!value)
                {
                    EditingName = focusInput = false;
                    nameInput = "";
                }
            }
        }

        public void Refresh(NativeSession current)
        {
            // Native snapshots are global to the process. Reset once on session replacement;
            // normal refresh must not discard live per-row zone-name caches every frame.
            if (!ReferenceEquals(session, current))
            {
                session = current;
                party.Clear();
                friendSource.Clear(); friends.Clear(); ignored.Clear(); zoneNames.Clear();
                IncomingInvite = ""; IsLeader = false;
                Open = false;
                lastZone = -1;
                tab = 0;
                // Player max health is read once per session and used to scale every member's
                // health percentage.
                MaxHealth = session?.MaxHealth((byte)EntityKind.Player, 0) ?? 0;
            }
            if (session == null) return;
            // Passes the last invitation name back to native and stores what it returns.
            IncomingInvite = session.PartyInvite(IncomingInvite);
            IsLeader = false;
            int count = session.PartyCount;
            for (int index = 0; index < count; index++)
            {
                if (!session.TryGetPartyMember(index, out MmoPartyMember member)) continue;
                PartyRow existing = index < party.Count ? party[index] : default;
                string name = session.PartyName(index, existing.Name);
                // A row is rebuilt when any shown field changed, or when the local zone changed,
                // since a member's zone label depends on whether they share the local zone.
                if (existing.Name != name || existing.Member.health != member.health || existing.Member.zone != member.zone ||
                    existing.Member.entity_id != member.entity_id || existing.Member.leader != member.leader || lastZone != session.Zone)
                {
                    PartyRow row = new PartyRow(name, member, member.zone == session.Zone ? "" : ZoneName(member.zone), MaxHealth);
                    if (index < party.Count) party[index] = row; else party.Add(row);
                }
                // Leadership counts only when the leader flag is on the member whose entity id
                // matches the local entity.
                if (member.leader && session.TryGetLocal(out RemoteEntity me) && member.entity_id == me.entity_id) IsLeader = true;
            }
            // Drops rows for members who left, so indices keep matching native order.
            if (party.Count > count) party.RemoveRange(count, party.Count - count);
            lastZone = session.Zone;
            bool friendsChanged = false;
            count = session.FriendCount;
            for (int index = 0; index < count; index++)
            {
                FriendRow existingFriend = index < friendSource.Count ? friendSource[index] : default;
                string name = session.FriendName(index, out int zone, existingFriend.Name);
                // Unchanged friends are skipped, so an unchanged list is neither rebuilt nor
                // re-sorted.
                if (existingFriend.Name == name && existingFriend.Zone == zone) continue;
                FriendRow row = new FriendRow(name, zone, zone < 0 ? "Offline" : ZoneName(zone));
                if (index < friendSource.Count) friendSource[index] = row; else friendSource.Add(row);
                friendsChanged = true;
            }
            if (friendSource.Count > count) { friendSource.RemoveRange(count, friendSource.Count - count); friendsChanged = true; }
            if (friendsChanged)
            {
                friends.Clear();
                friends.AddRange(friendSource);
                // Online friends come before offline ones, then by name ignoring case: "bob" in
                // zone 2 comes before "Alice" offline, and "alice" before "Bob" when both are
                // online.
                friends.Sort((a, b) => (a.Zone < 0) != (b.Zone < 0)
                    ? (a.Zone < 0 ? 1 : -1)
                    : StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            }
            count = session.IgnoredCount;
            for (int index = 0; index < count; index++)
            {
                // The ignore list is small and is overwritten in place on every Refresh, without a
                // change check.
                string name = session.IgnoredName(index, index < ignored.Count ? ignored[index] : null);
                if (index < ignored.Count) ignored[index] = name; else ignored.Add(name);
            }
            if (ignored.Count > count) ignored.RemoveRange(count, ignored.Count - count);
        }

        private string ZoneName(int zone)
        {
            // Each zone's name is read from native once per session and then served from the
            // cache.
            if (!zoneNames.TryGetValue(zone, out string name)) zoneNames[zone] = name = NativeSession.ReadZoneName(zone);
            return name;
        }

        public bool Send(SocialAction action, string name = null)
        {
            if (session == null) return false;
            if (session.SendSocial(action, name)) return true;
            // A failed send is reported through SystemMessage; the caller only sees false.
            SystemMessage?.Invoke("Social action could not be sent. Use a character name of 1–32 UTF-8 bytes while connected.");
            return false;
        }

        public void RespondInvite(SocialAction action, string displayedName)
        {
            // Does nothing without a session or a shown invitation name.
            if (session == null || string.IsNullOrEmpty(displayedName)) return;
            // Re-read immediately before sending: a changed/expired invite must not accept blind.
            if (session.PartyInvite(displayedName) != displayedName)
            {
                SystemMessage?.Invoke("The party invitation changed. Review the current invitation first.");
                return;
            }
            // The action carries no name; it applies to the invitation native currently holds,
            // which was just checked to match the displayed one.
            Send(action);
        }

        /// <summary>Kick is offered when the leader views any non-leader member.</summary>
        public bool CanKick(PartyRow row) => IsLeader && !row.Member.leader;

        internal void BeginNameEntry()
        {
            if (!Open) return;
            // focusInput asks the drawing code to focus the text field once, through TakeFocus.
            EditingName = focusInput = true;
        }

        public void HandleKeyboard(bool otherEditing, bool tradeOpen)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            HandleKeys(
                keyboard.oKey.wasPressedThisFrame,
                keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame,
                keyboard.escapeKey.wasPressedThisFrame,
                otherEditing, tradeOpen);
        }

        /// <summary>Keyboard behavior with an explicit state table for headless verification.</summary>
        internal void HandleKeys(bool toggle, bool enter, bool escape, bool otherEditing, bool tradeOpen)
        {
            // An open trade closes this panel and swallows all of its keys.
            if (tradeOpen) { Open = false; return; }
            if (otherEditing) return;
            // While typing, Enter submits and Escape cancels; both mark the frame so the other
            // hotkey system ignores the same press.
            if (EditingName && (enter | escape))
            {
                handledFrame = Time.frameCount;
                // Tab 0 invites, any other tab ignores; if the send fails the typed name stays in
                // the field.
                if (escape || Send(tab == 0 ? SocialAction.Invite : SocialAction.Ignore, nameInput)) { EditingName = focusInput = false; nameInput = ""; }
                return;
            }
            // Other keys are left to the text field while editing.
            if (EditingName) return;
            // The toggle key flips the panel and Escape only closes it; either one marks the frame
            // as handled.
            if (toggle || (Open && escape)) { handledFrame = Time.frameCount; Open = !Open; }
        }

        public int Tab
        {
            get => tab;
            // Switching tabs abandons any name being typed, because the same field serves both
            // tabs.
            set { tab = value; EditingName = focusInput = false; nameInput = ""; }
        }
        private int tab;
        private bool open;
        private bool focusInput;

        public string NameInput
        {
            get => nameInput;
            set => nameInput = value;
        }

        /// <summary>
        /// One-shot: returns true once after BeginNameEntry, then false until the next request.
        /// </summary>
        public bool TakeFocus()
        {
            bool value = focusInput;
            focusInput = false;
            return value;
        }

        public void CancelName()
        {
            EditingName = focusInput = false;
            nameInput = "";
        }

        public void AddName()
        {
            // Marks the frame first, so the click that pressed the button also suppresses hotkeys
            // even if the send fails.
            handledFrame = Time.frameCount;
            if (Send(tab == 0 ? SocialAction.Invite : SocialAction.Ignore, nameInput)) CancelName();
        }
    }

    /// <summary>Town shop/board lifecycle. Every request still names the selected offer and the
    /// server remains the final arbiter.</summary>
    internal sealed class TownPanel
    {
        /// <summary>
        /// One bounty row together with its native index, which Claim sends back.
        /// </summary>
        internal readonly struct Offer
        {
            public readonly int Index;
            public readonly MmoBounty Bounty;
            public readonly string Name;
            public Offer(int index, MmoBounty bounty, string name) { Index = index; Bounty = bounty; Name = name; }
        }

        private readonly List<Offer> offers = new List<Offer>();
        /// <summary>
        /// Service positions of the current zone, read once per zone change.
        /// </summary>
        private MmoService[] services = Array.Empty<MmoService>();
        private NativeSession session;
        /// <summary>
        /// Sentinel zone compared with sync.Zone in Refresh to detect a zone change.
        /// </summary>
        private int zone = -2;
        /// <summary>
        /// Kind of service the panel was opened at: 0 for the vendor, any other value for the
        /// board, -1 when closed.
        /// </summary>
        private int openedAt = -1;
        /// <summary>
        /// unscaledTime before which the bounty list is not re-read.
        /// </summary>
        private float nextBounties;
        private float claimUntil;
        private float itemUntil;
        /// <summary>
        /// Signature of the current inventory, recomputed on every Refresh.
        /// </summary>
        private ulong inventoryStamp;
        /// <summary>
        /// Inventory signature and system line captured when a request was sent; ItemPending clears
        /// once either differs.
        /// </summary>
        private ulong pendingStamp;
        private string latestSystem, pendingSystem;
        // Only the nearby service's own panel opens (kind drives which tab opens first).
        public int Nearby { get; private set; } = -1;
        public bool Open { get; private set; }
        public int Tab { get; set; }
        public bool NearVendor { get; private set; }
        public bool NearBoard { get; private set; }
        public uint Coins { get; private set; }
        public MmoItem Potion { get; private set; }
        public uint PotionCount { get; private set; }
        /// <summary>A two-phase Buy/Sell/Use remains pending until the next verified inventory snapshot.</summary>
        public bool ItemPending { get; private set; }
        public bool ActionsReady => CanTransact && !ItemPending && !ClaimPending;
        public float Cooldown => session?.PotionCooldown ?? 0f;
        public bool CanUse => ActionsReady && Potion.id != 0 && Cooldown <= 0f;
        public IReadOnlyList<Offer> Offers => offers;

        public bool CanTransact
        {
            get
            {
                // Requires a live character that is not in a trade; a failed character read also
                // blocks every action.
                return session != null && session.TryGetCharacter(out MmoCharacter me) && me.health > 0 && !session.TryGetTrade(out _);
            }
        }
        /// <summary>A reward also appears in the inventory snapshot. Keep Claim disabled for one
        /// server-to-client round trip so a pending token cannot be replayed by a held click.</summary>
        public bool ClaimPending => Time.unscaledTime < claimUntil;

        public void Refresh(ClientSyncSystem sync, string systemLine = "")
        {
            // A new session or zone discards offers, pending state and service positions, and
            // closes the panel.
            if (!ReferenceEquals(session, sync.Session) || zone != sync.Zone)
            {
                session = sync.Session;
                zone = sync.Zone;
                Close();
                offers.Clear();
                nextBounties = 0f;
                claimUntil = 0f;
                ItemPending = false;
                services = WorldServices.Read(zone);
            }
            Nearby = -1; NearVendor = NearBoard = false;
            if (sync.State == ConnectionState.InWorld && sync.TryGetLocalPosition(out float3 me))
            {
                float nearest = float.MaxValue;
                foreach (MmoService service in services)
                {
                    // Distance is measured on the ground plane: the player's x and z against the
                    // service's x and y.
                    float distance = math.distance(me.xz, new float2(service.x, service.y));
                    if (distance > WorldServices.Range) continue;
                    // Both flags can be true at once; with a vendor 3 units away and a board 5
                    // units away, both in range, Nearby becomes 0 and the vendor panel opens.
                    if (service.kind == 0) NearVendor = true; else NearBoard = true;
                    // The closest of the overlapping services decides which panel opens.
                    if (distance < nearest) { nearest = distance; Nearby = service.kind; }
                }
            }
            // Closes the panel once the kind it was opened at is out of range, even if the other
            // kind is still near.
            if (Open && (openedAt == 0 ? !NearVendor : !NearBoard)) Close();
            if (!CanTransact) Close();
            // Inventory-derived values are cleared on every Refresh and rebuilt below, so they
            // read zero without a session.
            Coins = 0; PotionCount = 0; Potion = default;
            if (session == null) return;
            // The rows begin in the current item snapshot. Clearing InWorld may retain the previous
            // session object, so Refresh must seed its signature here to avoid reporting that line.
            inventoryStamp = 14695981039346656037UL; latestSystem = systemLine;
            // Every potion stack is counted; Use picks the potion kind with the smallest heal.
            uint bestHeal = uint.MaxValue;
            foreach (MmoItem item in session.Inventory)
            {
                // Each item's id and count, with the count shifted into the upper 32 bits, are
                // mixed into the signature in inventory order, so a change in count, identity or
                // order changes the stamp.
                unchecked { inventoryStamp = (inventoryStamp ^ item.id ^ ((ulong)item.count << 32)) * 1099511628211UL; }
                // Coins are found by item name and summed over every stack.
                if (session.ItemName(item.kind) == "Coins") Coins += item.count;
                if (session.TryGetItemInfo(item.kind, out MmoItemInfo definition) && definition.heal != 0)
                {
                    // Stacks with heal 20 (count 3), heal 50, and another heal-20 stack of the
                    // same kind (count 2) give the first heal-20 stack as Potion with PotionCount
                    // 5.
                    if (definition.heal < bestHeal) { bestHeal = definition.heal; Potion = item; PotionCount = item.count; }
                    else if (item.kind == Potion.kind) PotionCount += item.count;
                }
            }
            // Pending clears when the inventory or the system line changed since the request, or
            // after 5 seconds with no change.
            if (ItemPending && (inventoryStamp != pendingStamp || latestSystem != pendingSystem || Time.unscaledTime >= itemUntil)) ItemPending = false;
            if (Time.unscaledTime < nextBounties) return;
            // Bounties are re-read at most every 0.2 seconds.
            nextBounties = Time.unscaledTime + .2f;
            offers.Clear();
            for (int index = 0; index < session.BountyCount; index++)
                if (session.TryGetBounty(index, out MmoBounty value)) offers.Add(new Offer(index, value, session.BountyName(index)));
            offers.Sort((a, b) =>
            {
                // Unclaimed bounties come first, then completed ones before unfinished ones, then
                // by id.
                bool left = a.Bounty.progress >= a.Bounty.count, right = b.Bounty.progress >= b.Bounty.count;
                if (a.Bounty.claimed != b.Bounty.claimed) return a.Bounty.claimed ? 1 : -1;
                if (left != right) return left ? -1 : 1;
                // SQL stores UUID bytes (msb then lsb); WinRT sorts its GUID's four fields
                // separately, which would apply ReadGuidBytes' reversal to the lsb half.
                int order = Comparer<ulong>.Default.Compare(a.Bounty.id.msb, b.Bounty.id.msb);
                return order != 0 ? order : Comparer<ulong>.Default.Compare(a.Bounty.id.lsb, b.Bounty.id.lsb);
            });
        }

        /// <summary>Opens the panel of the nearest service in range, or closes an open one.</summary>
        public void Toggle()
        {
            if (Open) { Close(); return; }
            if (Nearby < 0 || !CanTransact) return;
            Open = true;
            openedAt = Nearby;
            // The vendor, kind 0, opens on tab 0; any other kind opens on tab 1.
            Tab = Nearby != 0 ? 1 : 0;
        }

        public void Close() { Open = false; openedAt = -1; }

        public bool Buy(int kind, uint count)
        {
            // Count must be 1 to 100, the item must have a price, non-stackable items are bought
            // singly, and the total is computed in ulong: price 15 times 4 needs at least 60
            // coins.
            if (NearVendor && ActionsReady && count >= 1 && count <= 100 && session.TryGetItemInfo(kind, out MmoItemInfo definition) && definition.price > 0u &&
                (session.ItemStackable(kind) || count == 1) && (ulong)definition.price * count <= Coins)
                return BeginItem(session.Buy(kind, count));
            return false;
        }

        public bool Sell(ulong id, uint count)
        {
            if (!NearVendor || !ActionsReady || count == 0) return false;
            // ActionsReady already required a successful character read, so me holds the live
            // character here.
            session.TryGetCharacter(out MmoCharacter me);
            // Keep every equipped item explicitly off the shop even if its row later moves.
            if (id == me.weapon || id == me.armour || id == me.trinket) return false;
            // The item must still be in the inventory with at least count units and a positive
            // sell value.
            foreach (MmoItem item in session.Inventory)
                if (item.id == id && count <= item.count && session.TryGetItemInfo(item.kind, out MmoItemInfo definition)
                    && definition.value > 0u) return BeginItem(session.Sell(id, count));
            return false;
        }

        public bool Use(ulong id)
        {
            if (!ActionsReady || Cooldown > 0f) return false;
            // Only a consumable may be routed through the use opcode; a stray equipment row
            // must not be sent for the server to refuse every time it is shown.
            foreach (MmoItem item in session.Inventory)
                if (item.id == id && session.TryGetItemInfo(item.kind, out MmoItemInfo definition)
                    && definition.heal > 0) return BeginItem(session.UseItem(id));
            return false;
        }

        private bool BeginItem(bool sent)
        {
            // A request that could not be sent leaves no pending state.
            if (!sent) return false;
            ItemPending = true; pendingStamp = inventoryStamp; pendingSystem = latestSystem;
            // Five-second limit after which the action is no longer pending even if no snapshot
            // changed.
            itemUntil = Time.unscaledTime + 5f;
            return true;
        }
        public bool UsePotion() => CanUse && Use(Potion.id);

        public void Claim(int index)
        {
            // Only an unclaimed, completed bounty can be claimed near the board, and not within a
            // second of the last claim.
            if (!NearBoard || !ActionsReady || ClaimPending || !session.TryGetBounty(index, out MmoBounty value) || value.claimed || value.progress < value.count) return;
            // The checked cast throws OverflowException for an index above 255 instead of sending
            // a wrapped index.
            session.ClaimBounty(checked((byte)index));
            // A claim also adds items, so it uses the same pending wait as Buy, Sell and Use.
            BeginItem(true);
            claimUntil = Time.unscaledTime + 1f;
        }
    }

    /// <summary>Reads authored static solids from native content.bin, never MonoBehaviour colliders.</summary>
    public static class WorldObstacles
    {
        public static unsafe Bounds[] Read(int zone)
        {
            // The native call fills at most the given length and returns the total record count.
            MmoObstacle[] records = new MmoObstacle[128];
            nuint total;
            while (true)
            {
                fixed (MmoObstacle* buffer = records) total = NativeMethods.mmo_world_obstacles(zone, buffer, (nuint)records.Length);
                if (total <= (nuint)records.Length) break;
                // When the total exceeds the buffer, the call is retried with twice the total.
                records = new MmoObstacle[(int)total * 2];
            }
            // Only the first total records are converted into the result.
            Bounds[] value = new Bounds[(int)total];
            for (int index = 0; index < value.Length; index++)
            {
                MmoObstacle record = records[index];
                // Each record's 2D min and max become x and z; the box spans from the ground up to
                // the record's height.
                value[index].SetMinMax(new Vector3(record.min_x, 0f, record.min_y), new Vector3(record.max_x, record.height, record.max_y));
            }
            return value;
        }

        /// <summary>
        /// Returns whatever float the native ray query gives for the segment between the two
        /// ground-plane points.
        /// </summary>
        public static float Ray(int zone, float2 from, float2 to) => NativeMethods.mmo_world_ray(zone, from.x, from.y, to.x, to.y);
    }

    /// <summary>Reads native gateway records of a zone.</summary>
    internal static class WorldPortals
    {
        public static unsafe MmoPortal[] Read(int zone)
        {
            // Starts with room for 8 portals and grows to twice the reported total when they do
            // not fit.
            MmoPortal[] records = new MmoPortal[8];
            nuint total;
            while (true)
            {
                fixed (MmoPortal* buffer = records) total = NativeMethods.mmo_world_portals(zone, buffer, (nuint)records.Length);
                if (total <= (nuint)records.Length) break;
                records = new MmoPortal[(int)total * 2];
            }
            // Trims the array to the reported total, so no unfilled records are returned.
            Array.Resize(ref records, (int)total);
            return records;
        }
    }
}
