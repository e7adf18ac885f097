using System;
using Mmo.Native;
using Unity.Mathematics;

namespace Mmo.Game {
internal sealed class EconomyPanel {
    private const float OutcomeSeconds = 4, RequestSeconds = 3, InviteSeconds = 30;
    public const float TradeRange = 10;
    private NativeSession session; private uint lastInvite; private float inviteUntil;
    internal sealed class ItemRows {
        private MmoItem[] items = new MmoItem[20];
        private string[] labels = new string[20];
        public int Count { get; private set; }
        public MmoItem this[int index] => items[index];
        public string Label(int index) => labels[index];
        public ReadOnlySpan<MmoItem> Items => new(items, 0, Count);
        public void Refresh(ReadOnlySpan<MmoItem> source, NativeSession session) {
            // Grows to twice the incoming length so that slowly growing lists do not resize on
            // every refresh. The labels array is kept at the same length so the indexes stay
            // paired.
            if (source.Length > items.Length) { Array.Resize(ref items, source.Length * 2); Array.Resize(ref labels, items.Length); }
            for (int Index = 0; Index < source.Length; Index++) {
                MmoItem Item = source[Index];
                // A label is rebuilt only when its row is new or has changed, which avoids
                // formatting a string for every row on every refresh. Rows past the new Count keep
                // their old data but are never read.
                if (Index >= Count || items[Index].id != Item.id || items[Index].count != Item.count || items[Index].kind != Item.kind) {
                    items[Index] = Item;
                    labels[Index] = session.ItemStackable(Item.kind) ? $"{session.ItemName(Item.kind)} × {Item.count}" : session.ItemName(Item.kind);
                }
            }
            Count = source.Length;
        }
    }
    public ItemRows Inventory { get; } = new();
    public ItemRows Mine { get; } = new();
    public ItemRows Theirs { get; } = new();
    public bool InventoryOpen { get => inventoryOpen; set { inventoryOpen = value; if (!value) selectedItem = 0; } }
    public bool TradeOpen { get; private set; }
    public MmoTrade Trade { get; private set; }
    public MmoCharacter Character { get; private set; }
    public bool HasCharacter { get; private set; }
    public bool CanEquip => HasCharacter && Character.health > 0 && !TradeOpen;
    public uint IncomingInvite { get; private set; }
    private float requestUntil;
    private uint editedRevision;
    public bool OfferPending { get; private set; }
    private MmoItem[] draft = Array.Empty<MmoItem>();
    private int draftCount;
    private bool pendingAccept, pendingCancel;
    private TradeEnd lastEnd = TradeEnd.None;
    private string tradeTitle, inviteTitle;
    private string message;
    private float messageUntil;
    public string Message(float now) => now < messageUntil ? message : null;
    /// <summary>
    /// Both sides have accepted. From this point neither editing nor cancelling is allowed.
    /// </summary>
    public bool Committing => TradeOpen && Trade.i_accepted && Trade.they_accepted;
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
    /// Valid only for a whole number from 1 up to the selected stack size. For example, with a
    /// stack of 5, "5" is valid and "6" is not.
    /// </summary>
    public bool ValidAmount => uint.TryParse(amount, out uint Amount) && Amount > 0 && FindInventory(selectedItem) is var Index && Index >= 0 && Amount <= Inventory[Index].count;
    public void SelectOffer(ulong id, float now) {
        int Index = FindInventory(id);
        if (!CanEdit || Index < 0 || IsWorn(id)) return;
        MmoItem Item = Inventory[Index];
        if (!session.ItemStackable(Item.kind)) { SetOffer(Item.id, 1, now); return; }
        selectedItem = Item.id;
        amount = Item.count.ToString();
        amountLabel = Inventory.Label(Index);
    }
    public void SubmitAmount(float now) {
        if (ValidAmount && !SetOffer(selectedItem, uint.Parse(amount), now)) ShowMessage($"Your offer is full ({session.MaxTradeOffer} entries).", now);
    }
    public void CancelAmount() => selectedItem = 0;
    /// <summary>
    /// True when any stackable kind we offer also appears in their offer. While this holds, Accept
    /// is disabled.
    /// </summary>
    public bool ConflictingStacks { get { foreach (MmoItem My in Mine.Items) if (session.ItemStackable(My.kind)) foreach (MmoItem Their in Theirs.Items) if (My.kind == Their.kind) return true; return false; } }
    public void Refresh(NativeSession current, float now) {
        // A new session wipes all state. lastEnd is seeded from that session's current outcome so
        // that an outcome from before the switch does not raise a message.
        if (session != current) { session = current; Reset(); lastEnd = current?.TradeOutcome ?? TradeEnd.None; }
        if (session == null) return;
        if (draft.Length != session.MaxTradeOffer) draft = new MmoItem[session.MaxTradeOffer];
        HasCharacter = session.TryGetCharacter(out MmoCharacter Loadout);
        Character = Loadout;
        Inventory.Refresh(session.Inventory, session);
        bool WasOpen = TradeOpen;
        TradeOpen = session.TryGetTrade(out MmoTrade current_trade);
        Trade = current_trade;
        if (TradeOpen) {
            // Acceptance belongs to one revision. A new revision, or a freshly opened trade, drops
            // any local pending accept.
            if (!WasOpen || editedRevision != current_trade.revision) { tradeTitle = $"Trade with player {current_trade.partner} · revision {current_trade.revision}"; pendingAccept = false; }
            Mine.Refresh(session.TradeItems(false), session);
            Theirs.Refresh(session.TradeItems(true), session);
            // An offer counts as confirmed only once the server's list of our items equals the
            // draft we sent, matching by id and count in order.
            if (OfferPending && MatchesDraft()) OfferPending = false;
            if (current_trade.i_accepted) pendingAccept = false;
            IncomingInvite = 0;
            if (!WasOpen) InventoryOpen = true;
        } else {
            Mine.Refresh(ReadOnlySpan<MmoItem>.Empty, session); Theirs.Refresh(ReadOnlySpan<MmoItem>.Empty, session);
            OfferPending = pendingAccept = pendingCancel = false;
            selectedItem = 0;
        }
        TradeEnd Outcome = session.TradeOutcome;
        // The outcome message is shown only when the trade just closed or the outcome changed
        // while it was closed. This keeps a stale outcome from reappearing on every refresh.
        if (!TradeOpen && (WasOpen || Outcome != lastEnd) && Outcome != TradeEnd.None) ShowMessage(Outcome == TradeEnd.Done ? "Trade done." : Outcome == TradeEnd.Cancelled ? "Trade cancelled." : "Trade failed. Items were not exchanged.", now);
        lastEnd = Outcome;
        // This is also stored while no trade is open, when current_trade is default. A later trade
        // then counts as new through WasOpen.
        editedRevision = current_trade.revision;
        uint Invite = session.TradeInvite;
        // An invite that arrives while a trade is open is noted but not shown. Every new invite
        // restarts the expiry window of InviteSeconds.
        if (Invite != lastInvite) { lastInvite = Invite; IncomingInvite = TradeOpen ? 0u : Invite; inviteTitle = $"Player {Invite} invited you to trade."; inviteUntil = now + InviteSeconds; }
        // An unanswered invite is declined automatically after InviteSeconds, for example 30
        // seconds after it arrived.
        if (IncomingInvite != 0 && now >= inviteUntil) DeclineInvite(now);
        // Offer, accept and cancel share one deadline. If the server has not confirmed within
        // RequestSeconds, all pending flags clear so the controls unlock again.
        if ((OfferPending || pendingAccept || pendingCancel) && now >= requestUntil) { OfferPending = pendingAccept = pendingCancel = false; ShowMessage("No confirmation yet. Review the current offer before retrying.", now); }
        // Amount editing stops if editing is no longer allowed or the selected item has left the
        // inventory.
        if (selectedItem != 0 && (!CanEdit || FindInventory(selectedItem) < 0)) selectedItem = 0;
    }
    private void Reset() { OfferPending = pendingAccept = pendingCancel = TradeOpen = InventoryOpen = false; IncomingInvite = lastInvite = 0; selectedItem = 0; HasCharacter = false; Character = default; message = null; Inventory.Refresh(ReadOnlySpan<MmoItem>.Empty, session); Mine.Refresh(ReadOnlySpan<MmoItem>.Empty, session); Theirs.Refresh(ReadOnlySpan<MmoItem>.Empty, session); }
    private bool MatchesDraft() { if (Mine.Count != draftCount) return false; for (int Index = 0; Index < draftCount; Index++) if (Mine[Index].id != draft[Index].id || Mine[Index].count != draft[Index].count) return false; return true; }
    private bool inventoryOpen;
    /// <summary>
    /// Distance is measured on the horizontal plane only, so height differences are ignored.
    /// </summary>
    public static bool CanInvite(ClientSyncSystem sync) => sync.State == ConnectionState.InWorld && sync.LocalHealth > 0 && sync.TryGetTarget(out VisibleEntity Target) && Target.Kind == EntityKind.Player && Target.Health > 0 && sync.TryGetLocalPosition(out float3 Local) && math.distance(Target.Position.xz, Local.xz) is var Distance && Distance <= TradeRange;
    public void Invite(uint target, float now) { if (session == null || TradeOpen || target == 0) return; session.InviteToTrade(target); ShowMessage($"Trade invite sent to player {target}. Waiting for them to accept.", now); }
    public void AcceptInvite(float now) => AcceptInvite(now, IncomingInvite);
    /// <summary>
    /// The invite must still be the one the player saw, both locally and in the session. Otherwise
    /// a click could accept a different player's invite.
    /// </summary>
    public void AcceptInvite(float now, uint displayedInvite) { if (IncomingInvite == 0) return; if (IncomingInvite != displayedInvite || session.TradeInvite != displayedInvite) { ShowMessage("The invitation changed. Review the current invitation first.", now); return; } session.InviteToTrade(IncomingInvite); ShowMessage("Accepting invite...", now); }
    public void DeclineInvite(float now) { session?.CancelTrade(); IncomingInvite = lastInvite = 0; ShowMessage("Trade invite declined.", now); }
    public void DeclineInvite(float now, uint displayedInvite) { if (IncomingInvite != displayedInvite || session?.TradeInvite != displayedInvite) { ShowMessage("The invitation changed. Review the current invitation first.", now); return; } DeclineInvite(now); }
    public bool SetOffer(ulong id, uint count, float now) {
        int Index = FindInventory(id);
        if (!CanEdit || Index < 0) return false;
        MmoItem Item = Inventory[Index];
        // A count of 0 removes the item, so worn items may still be withdrawn. A non-stackable
        // item can only be offered as 1.
        if (count > 0 && IsWorn(id) || count > Item.count || !session.ItemStackable(Item.kind) && count > 1) return false;
        draftCount = 0;
        // The draft is rebuilt from the current offer minus this id. A changed item therefore
        // moves to the end of the list instead of being duplicated.
        foreach (MmoItem Offered in Mine.Items) if (Offered.id != id) draft[draftCount++] = Offered;
        if (count > 0) {
            // The draft holds at most MaxTradeOffer entries. Adding an entry to a full offer
            // fails.
            if (draftCount == draft.Length) return false;
            Item.count = count;
            draft[draftCount++] = Item;
        }
        // When the draft equals the current offer, no request is sent and the call still succeeds.
        if (MatchesDraft()) { selectedItem = 0; return true; }
        if (!session.OfferTrade(new ReadOnlySpan<MmoItem>(draft, 0, draftCount))) return false;
        OfferPending = true;
        requestUntil = now + RequestSeconds;
        selectedItem = 0;
        return true;
    }
    private int FindInventory(ulong id) { for (int Index = 0; Index < Inventory.Count; Index++) if (Inventory[Index].id == id) return Index; return -1; }
    public bool IsWorn(ulong id) => id != 0 && HasCharacter && (Character.weapon == id || Character.armour == id || Character.trinket == id);
    public ulong WornItem(int slot) => slot switch { 0 => Character.weapon, 1 => Character.armour, 2 => Character.trinket, _ => 0 };
    public static string SlotName(int slot) => slot switch { 0 => "Weapon", 1 => "Armour", 2 => "Trinket", _ => "" };
    /// <summary>
    /// A worn id that is not found in the inventory still shows as "Worn item" rather than "empty".
    /// </summary>
    public string EquipmentName(int slot) { ulong Id = WornItem(slot); return Id != 0 ? FindInventory(Id) is var Index && Index >= 0 ? session.ItemName(Inventory[Index].kind) : "Worn item" : "empty"; }
    public bool TryGetItemInfo(int kind, out MmoItemInfo info) { info = default; return session != null && session.TryGetItemInfo(kind, out info); }
    public string ItemBonuses(MmoItemInfo info) { string Text = SlotName(info.slot); if (info.health > 0) Text += $" · +{info.health} health"; if (info.damage_percent > 0) Text += $" · +{info.damage_percent}% damage"; if (info.cooldown_percent > 0) Text += $" · −{info.cooldown_percent}% cooldowns"; return Text; }
    /// <summary>
    /// The trade and character state are read fresh from the session rather than from the last
    /// refresh, so a trade opened since then blocks equipping.
    /// </summary>
    public void ToggleEquipment(ulong id) { int Index = FindInventory(id); if (session == null || Index < 0 || session.TryGetTrade(out _) || !session.TryGetCharacter(out MmoCharacter CurrentCharacter) || CurrentCharacter.health == 0 || !session.TryGetItemInfo(Inventory[Index].kind, out MmoItemInfo Info) || Info.slot < 0) return; Character = CurrentCharacter; HasCharacter = true; if (IsWorn(id)) session.Unequip(Info.slot); else session.Equip(id); }
    public void Accept(float now) => Accept(now, Trade.revision, Trade.partner);
    /// <summary>
    /// The revision and partner passed in must match the live trade. This prevents accepting an
    /// offer that changed after it was drawn.
    /// </summary>
    public void Accept(float now, uint displayedRevision, uint displayedPartner) { if (!CanAccept) return; if (!session.TryGetTrade(out MmoTrade CurrentTrade) || CurrentTrade.partner != displayedPartner || CurrentTrade.revision != displayedRevision) { ShowMessage("The offer changed. Review it before accepting.", now); return; } session.AcceptTrade(); pendingAccept = true; requestUntil = now + RequestSeconds; }
    public void Cancel(float now) { if (!TradeOpen || Committing || pendingCancel) return; session.CancelTrade(); pendingCancel = true; requestUntil = now + RequestSeconds; }
    private void ShowMessage(string text, float now) { message = text; messageUntil = now + OutcomeSeconds; }
}
}
