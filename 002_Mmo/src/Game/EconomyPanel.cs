/*
 * Tracks a player's inventory, worn equipment and one two-party trade for a native session, and
 * turns panel actions into session requests. Each Refresh call copies character, inventory and
 * trade state from the session, clears waiting-request flags once the session confirms them or a
 * timeout passes, and posts timed messages for trade outcomes and invites. Offer edits are built
 * in a draft array and sent as a whole list, and the panel then waits until the session's list for
 * our side matches that draft. Accept and invite actions carry the revision, partner or inviter
 * the player saw, so a change since display is refused.
 */
using System;
using Mmo.Native;
using Unity.Mathematics;

namespace Mmo.Game {
internal sealed class EconomyPanel {
    /// <summary>
    /// Seconds a message stays visible, seconds to wait for the session to confirm a request, and
    /// seconds before an unanswered invite is declined.
    /// </summary>
    private const float OutcomeSeconds = 4, RequestSeconds = 3, InviteSeconds = 30;
    public const float TradeRange = 10;
    /// <summary>
    /// lastInvite is the invite value last read from the session, so each new invite is noticed
    /// only once; inviteUntil is when the shown invite expires.
    /// </summary>
    private NativeSession session; private uint lastInvite; private float inviteUntil;
    /// <summary>
    /// Caches item rows with display labels; a label is rebuilt only for rows whose id, count or
    /// kind changed.
    /// </summary>
    internal sealed class ItemRows {
        private MmoItem[] items = new MmoItem[20];
        private string[] labels = new string[20];
        public int Count { get; private set; }
        public MmoItem this[int index] => items[index];
        public string Label(int index) => labels[index];
        public ReadOnlySpan<MmoItem> Items => new(items, 0, Count);
        public void Refresh(ReadOnlySpan<MmoItem> source, NativeSession session) {
            // Growth doubles the source length, e.g. 25 items give 50 slots; labels is kept the
            // same length so every index is valid in both arrays.
            if (source.Length > items.Length) { Array.Resize(ref items, source.Length * 2); Array.Resize(ref labels, items.Length); }
            for (int index = 0; index < source.Length; index++) {
                MmoItem item = source[index];
                // index >= Count forces a rebuild for rows beyond the last count, whose leftover
                // contents might otherwise match and keep an old label.
                if (index >= Count || items[index].id != item.id || items[index].count != item.count || items[index].kind != item.kind) {
                    items[index] = item;
                    labels[index] = session.ItemStackable(item.kind) ? $"{session.ItemName(item.kind)} × {item.count}" : session.ItemName(item.kind);
                }
            }
            // Shrinking leaves old entries past Count in place; Items and the indexer users stop
            // at Count.
            Count = source.Length;
        }
    }
    public ItemRows Inventory { get; } = new();
    public ItemRows Mine { get; } = new();
    public ItemRows Theirs { get; } = new();
    /// <summary>
    /// Closing the inventory also drops any amount being edited.
    /// </summary>
    public bool InventoryOpen { get => inventoryOpen; set { inventoryOpen = value; if (!value) selectedItem = 0; } }
    public bool TradeOpen { get; private set; }
    public MmoTrade Trade { get; private set; }
    public MmoCharacter Character { get; private set; }
    public bool HasCharacter { get; private set; }
    /// <summary>
    /// Equipping needs a living character and no open trade.
    /// </summary>
    public bool CanEquip => HasCharacter && Character.health > 0 && !TradeOpen;
    public uint IncomingInvite { get; private set; }
    private float requestUntil;
    private uint editedRevision;
    public bool OfferPending { get; private set; }
    /// <summary>
    /// The full offer list to send; Refresh sizes it to the session's offer limit.
    /// </summary>
    private MmoItem[] draft = Array.Empty<MmoItem>();
    private int draftCount;
    private bool pendingAccept, pendingCancel;
    private TradeEnd lastEnd = TradeEnd.None;
    private string tradeTitle, inviteTitle;
    private string message;
    private float messageUntil;
    public string Message(float now) => now < messageUntil ? message : null;
    /// <summary>
    /// Once both sides accepted, editing and cancelling are blocked.
    /// </summary>
    public bool Committing => TradeOpen && Trade.i_accepted && Trade.they_accepted;
    /// <summary>
    /// Editing waits until every sent request has been confirmed or timed out.
    /// </summary>
    public bool CanEdit => TradeOpen && !OfferPending && !pendingAccept && !pendingCancel && !Committing;
    public bool CanAccept => CanEdit && !Trade.i_accepted && !ConflictingStacks;
    private ulong selectedItem;
    private string amount = "1";
    private string amountLabel;
    public bool EditingAmount => selectedItem != 0;
    public string TradeTitle => tradeTitle;
    public string InviteTitle => inviteTitle;
    public string AmountLabel => amountLabel;
    public string Amount { get => amount; set => amount = value; }
    public bool PendingAccept => pendingAccept;
    public bool PendingCancel => pendingCancel;
    /// <summary>
    /// The amount must parse to a positive uint no larger than the selected item's current stack;
    /// "0", "-2" or 6 of a stack of 5 all fail.
    /// </summary>
    public bool ValidAmount => uint.TryParse(amount, out uint count) && count > 0 && FindInventory(selectedItem) is var index && index >= 0 && count <= Inventory[index].count;
    /// <summary>
    /// Worn items cannot be offered; a non-stackable item is offered at once with count 1, a
    /// stackable one opens amount editing prefilled with its whole stack.
    /// </summary>
    public void SelectOffer(ulong id, float now) {
        int index = FindInventory(id);
        if (!CanEdit || index < 0 || IsWorn(id)) return;
        MmoItem item = Inventory[index];
        if (!session.ItemStackable(item.kind)) { SetOffer(item.id, 1, now); return; }
        selectedItem = item.id;
        amount = item.count.ToString();
        amountLabel = Inventory.Label(index);
    }
    public void SubmitAmount(float now) {
        if (ValidAmount && !SetOffer(selectedItem, uint.Parse(amount), now)) ShowMessage($"Your offer is full ({session.MaxTradeOffer} entries).", now);
    }
    public void CancelAmount() => selectedItem = 0;
    /// <summary>
    /// True when any stackable kind sits on both sides of the trade, which blocks accepting.
    /// </summary>
    public bool ConflictingStacks { get { foreach (MmoItem mine in Mine.Items) if (session.ItemStackable(mine.kind)) foreach (MmoItem theirs in Theirs.Items) if (mine.kind == theirs.kind) return true; return false; } }
    public void Refresh(NativeSession current, float now) {
        // A new session clears all state and takes its current outcome as the baseline, so an
        // outcome from before the switch shows no message.
        if (session != current) { session = current; Reset(); lastEnd = current?.TradeOutcome ?? TradeEnd.None; }
        if (session == null) return;
        // Changing the offer limit reallocates the draft and discards its contents.
        if (draft.Length != session.MaxTradeOffer) draft = new MmoItem[session.MaxTradeOffer];
        HasCharacter = session.TryGetCharacter(out MmoCharacter loadout);
        Character = loadout;
        Inventory.Refresh(session.Inventory, session);
        bool wasOpen = TradeOpen;
        TradeOpen = session.TryGetTrade(out MmoTrade currentTrade);
        Trade = currentTrade;
        if (TradeOpen) {
            // editedRevision holds the previous Refresh's revision; a new trade or new revision
            // rebuilds the title and drops a waiting accept, which referred to the older offer.
            if (!wasOpen || editedRevision != currentTrade.revision) { tradeTitle = $"Trade with player {currentTrade.partner} · revision {currentTrade.revision}"; pendingAccept = false; }
            Mine.Refresh(session.TradeItems(false), session);
            Theirs.Refresh(session.TradeItems(true), session);
            // Our offer counts as confirmed when the session's list for our side equals the draft.
            if (OfferPending && MatchesDraft()) OfferPending = false;
            if (currentTrade.i_accepted) pendingAccept = false;
            IncomingInvite = 0;
            // Opening a trade opens the inventory so items can be picked.
            if (!wasOpen) InventoryOpen = true;
        } else {
            Mine.Refresh(ReadOnlySpan<MmoItem>.Empty, session); Theirs.Refresh(ReadOnlySpan<MmoItem>.Empty, session);
            OfferPending = pendingAccept = pendingCancel = false;
            selectedItem = 0;
        }
        TradeEnd outcome = session.TradeOutcome;
        // A message appears when a trade just closed or the outcome changed while none was open;
        // any other non-None outcome counts as a failure.
        if (!TradeOpen && (wasOpen || outcome != lastEnd) && outcome != TradeEnd.None) ShowMessage(outcome == TradeEnd.Done ? "Trade done." : outcome == TradeEnd.Cancelled ? "Trade cancelled." : "Trade failed. Items were not exchanged.", now);
        lastEnd = outcome;
        // This is also stored while no trade is open, when currentTrade is default. A later trade
        // then counts as new through wasOpen.
        editedRevision = currentTrade.revision;
        uint invite = session.TradeInvite;
        // Invites arriving during an open trade are recorded but not shown; each new invite
        // restarts the expiry timer.
        if (invite != lastInvite) { lastInvite = invite; IncomingInvite = TradeOpen ? 0u : invite; inviteTitle = $"Player {invite} invited you to trade."; inviteUntil = now + InviteSeconds; }
        // An expired invite is declined, which cancels on the session.
        if (IncomingInvite != 0 && now >= inviteUntil) DeclineInvite(now);
        // After RequestSeconds with no confirmation, all waiting flags are cleared together so the
        // player can retry.
        if ((OfferPending || pendingAccept || pendingCancel) && now >= requestUntil) { OfferPending = pendingAccept = pendingCancel = false; ShowMessage("No confirmation yet. Review the current offer before retrying.", now); }
        // Drops the amount selection when editing is blocked or the item left the inventory.
        if (selectedItem != 0 && (!CanEdit || FindInventory(selectedItem) < 0)) selectedItem = 0;
    }
    /// <summary>
    /// Zeroing lastInvite makes any nonzero invite on the new session count as new.
    /// </summary>
    private void Reset() { OfferPending = pendingAccept = pendingCancel = TradeOpen = InventoryOpen = false; IncomingInvite = lastInvite = 0; selectedItem = 0; HasCharacter = false; Character = default; message = null; Inventory.Refresh(ReadOnlySpan<MmoItem>.Empty, session); Mine.Refresh(ReadOnlySpan<MmoItem>.Empty, session); Theirs.Refresh(ReadOnlySpan<MmoItem>.Empty, session); }
    /// <summary>
    /// Compares id and count entry by entry, so the same items in another order do not match.
    /// </summary>
    private bool MatchesDraft() { if (Mine.Count != draftCount) return false; for (int index = 0; index < draftCount; index++) if (Mine[index].id != draft[index].id || Mine[index].count != draft[index].count) return false; return true; }
    private bool inventoryOpen;
    /// <summary>
    /// Requires being in the world and alive, and a living player target within TradeRange measured
    /// on x and z only, ignoring height.
    /// </summary>
    public static bool CanInvite(ClientSyncSystem sync) => sync.State == ConnectionState.InWorld && sync.LocalHealth > 0 && sync.TryGetTarget(out VisibleEntity target) && target.Kind == EntityKind.Player && target.Health > 0 && sync.TryGetLocalPosition(out float3 local) && math.distance(target.Position.xz, local.xz) <= TradeRange;
    public void Invite(uint target, float now) { if (session == null || TradeOpen || target == 0) return; session.InviteToTrade(target); ShowMessage($"Trade invite sent to player {target}. Waiting for them to accept.", now); }
    public void AcceptInvite(float now) => AcceptInvite(now, IncomingInvite);
    /// <summary>
    /// Accepting sends an invite back to the inviter; it is refused if the shown inviter differs
    /// from the stored or the session's current one.
    /// </summary>
    public void AcceptInvite(float now, uint displayedInvite) { if (IncomingInvite == 0) return; if (IncomingInvite != displayedInvite || session.TradeInvite != displayedInvite) { ShowMessage("The invitation changed. Review the current invitation first.", now); return; } session.InviteToTrade(IncomingInvite); ShowMessage("Accepting invite...", now); }
    /// <summary>
    /// Zeroing lastInvite means the next Refresh treats any nonzero session invite as new again.
    /// </summary>
    public void DeclineInvite(float now) { session?.CancelTrade(); IncomingInvite = lastInvite = 0; ShowMessage("Trade invite declined.", now); }
    public void DeclineInvite(float now, uint displayedInvite) { if (IncomingInvite != displayedInvite || session?.TradeInvite != displayedInvite) { ShowMessage("The invitation changed. Review the current invitation first.", now); return; } DeclineInvite(now); }
    /// <summary>
    /// Count 0 removes the item; otherwise its entry is moved to the end with the new count, e.g.
    /// Mine [A×3, B×1] and SetOffer(A, 5) give draft [B×1, A×5].
    /// </summary>
    public bool SetOffer(ulong id, uint count, float now) {
        int index = FindInventory(id);
        if (!CanEdit || index < 0) return false;
        MmoItem item = Inventory[index];
        // && binds tighter than ||: this rejects a worn item with a positive count, a count above
        // the stack, or more than one of a non-stackable item.
        if (count > 0 && IsWorn(id) || count > item.count || !session.ItemStackable(item.kind) && count > 1) return false;
        draftCount = 0;
        foreach (MmoItem offered in Mine.Items) if (offered.id != id) draft[draftCount++] = offered;
        if (count > 0) {
            // Only adding can overflow the limit; a removal always fits.
            if (draftCount == draft.Length) return false;
            item.count = count;
            draft[draftCount++] = item;
        }
        // An unchanged offer succeeds without sending anything.
        if (MatchesDraft()) { selectedItem = 0; return true; }
        if (!session.OfferTrade(new ReadOnlySpan<MmoItem>(draft, 0, draftCount))) return false;
        OfferPending = true;
        requestUntil = now + RequestSeconds;
        selectedItem = 0;
        return true;
    }
    private int FindInventory(ulong id) { for (int index = 0; index < Inventory.Count; index++) if (Inventory[index].id == id) return index; return -1; }
    /// <summary>
    /// Id 0 marks an empty slot and is never worn.
    /// </summary>
    public bool IsWorn(ulong id) => id != 0 && HasCharacter && (Character.weapon == id || Character.armour == id || Character.trinket == id);
    public ulong WornItem(int slot) => slot switch { 0 => Character.weapon, 1 => Character.armour, 2 => Character.trinket, _ => 0 };
    public static string SlotName(int slot) => slot switch { 0 => "Weapon", 1 => "Armour", 2 => "Trinket", _ => "" };
    /// <summary>
    /// A worn id missing from the inventory shows as "Worn item".
    /// </summary>
    public string EquipmentName(int slot) { ulong id = WornItem(slot); return id != 0 ? FindInventory(id) is var index && index >= 0 ? session.ItemName(Inventory[index].kind) : "Worn item" : "empty"; }
    public bool TryGetItemInfo(int kind, out MmoItemInfo info) { info = default; return session != null && session.TryGetItemInfo(kind, out info); }
    public string ItemBonuses(MmoItemInfo info) { string text = SlotName(info.slot); if (info.health > 0) text += $" · +{info.health} health"; if (info.damage_percent > 0) text += $" · +{info.damage_percent}% damage"; if (info.cooldown_percent > 0) text += $" · −{info.cooldown_percent}% cooldowns"; return text; }
    /// <summary>
    /// Reads trade and character live from the session rather than the cached values, and stores
    /// the fresh character before IsWorn so the equip or unequip choice uses the current loadout; a
    /// negative slot means the item cannot be worn.
    /// </summary>
    public void ToggleEquipment(ulong id) { int index = FindInventory(id); if (session == null || index < 0 || session.TryGetTrade(out _) || !session.TryGetCharacter(out MmoCharacter current) || current.health == 0 || !session.TryGetItemInfo(Inventory[index].kind, out MmoItemInfo info) || info.slot < 0) return; Character = current; HasCharacter = true; if (IsWorn(id)) session.Unequip(info.slot); else session.Equip(id); }
    public void Accept(float now) => Accept(now, Trade.revision, Trade.partner);
    /// <summary>
    /// The session's current partner and revision must match what the player saw, or nothing is
    /// accepted.
    /// </summary>
    public void Accept(float now, uint displayedRevision, uint displayedPartner) { if (!CanAccept) return; if (!session.TryGetTrade(out MmoTrade current) || current.partner != displayedPartner || current.revision != displayedRevision) { ShowMessage("The offer changed. Review it before accepting.", now); return; } session.AcceptTrade(); pendingAccept = true; requestUntil = now + RequestSeconds; }
    /// <summary>
    /// Cancelling is refused once both sides accepted or while a cancel is already waiting.
    /// </summary>
    public void Cancel(float now) { if (!TradeOpen || Committing || pendingCancel) return; session.CancelTrade(); pendingCancel = true; requestUntil = now + RequestSeconds; }
    /// <summary>
    /// A new message replaces any earlier one and restarts its OutcomeSeconds timer.
    /// </summary>
    private void ShowMessage(string text, float now) { message = text; messageUntil = now + OutcomeSeconds; }
}
}
