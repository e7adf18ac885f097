/*
 * Wraps a native game client pointer behind managed members. The static Connect creates a session
 * from a login bundle, Update advances it and reports the connection state, and the other members
 * read world, inventory, trade, chat, social and progress data, or send actions, through
 * NativeMethods. Most text crosses the boundary as UTF-8 in two calls: the first passes a null
 * buffer and gets back the byte length, and the second fills a buffer of that size. Array reads
 * reuse buffers that grow when the core returns a count larger than their capacity. Fixed data
 * such as ability, item, NPC and track names is read once and cached, and Dispose destroys the
 * handle and clears the pointer.
 */
using System;
using System.Text;
using Mmo.Net;

namespace Mmo.Native
{
    /// <summary>Owns the native client handle. All native calls stay here.</summary>
    internal sealed class NativeSession : IDisposable
    {
        /// <summary>
        /// Set once by the constructor and cleared by Dispose. Every native call in the class
        /// passes this pointer.
        /// </summary>
        private unsafe MmoClient* client;
        /// <summary>
        /// Scratch arrays that OfferTrade fills before it pins them. Both are sized to
        /// MaxTradeOffer when the session is built, and that size is also the limit on how many
        /// items one offer may hold.
        /// </summary>
        private readonly ulong[] offerIds;
        private readonly uint[] offerCounts;
        /// <summary>
        /// Left null until ReadItemKinds first runs. The null doubles as the "not loaded yet" flag,
        /// and stackableItems is filled in the same pass.
        /// </summary>
        private string[] itemNames;
        private bool[] stackableItems;
        private string[] progressNames;

        /// <summary>UTF-8 byte limit for a chat message, checked here so no oversize text
        /// ever crosses FFI.</summary>
        public const int MaxChatBytes = 200;

        public AbilityInfo[] Abilities { get; }
        /// <summary>Indices into Abilities that the player can learn or use. Enemy spells are
        /// excluded, so the bar never offers them.</summary>
        public int[] PlayerAbilities { get; }

        // Reused across calls; grown when the core reports more than fits.
        private RemoteEntity[] entities = new RemoteEntity[128];
        /// <summary>
        /// Starting capacities only. Each array is swapped for a larger one when a read reports
        /// more entries than it holds.
        /// </summary>
        private MmoEvent[] events = new MmoEvent[128];
        private MmoItem[] inventory = new MmoItem[30];
        private MmoItem[] myOffer = new MmoItem[8];
        private MmoItem[] theirOffer = new MmoItem[8];
        // Reused for chat text so a send never allocates; bounded by MaxChatBytes at the caller.
        private readonly byte[] chatSendBuffer = new byte[MaxChatBytes];
        /// <summary>
        /// Grown to the exact recipient byte count when a longer name arrives. SocialText also uses
        /// it as scratch space to re-encode a previous string for comparison.
        /// </summary>
        private byte[] chatRecipientBuffer = new byte[128];
        /// <summary>
        /// Holds one chat text part at a time. It is resized to the part's length when that length
        /// is larger than the buffer.
        /// </summary>
        private byte[] chatReadBuffer = new byte[256];
        /// <summary>
        /// Shared output buffer for every social name read and for SendSocial's outgoing name. A
        /// decoded result must be copied out before the next social call overwrites it.
        /// </summary>
        private readonly byte[] socialBuffer = new byte[128];
        // NPC names are fixed data and the cast bar repeats them every frame while casting.
        private readonly System.Collections.Generic.Dictionary<int, string> npcNames = new();

        /// <summary>
        /// Private, so a session can only be made by Connect after the native connect has returned
        /// a non-null pointer.
        /// </summary>
        private unsafe NativeSession(MmoClient* client)
        {
            this.client = client;
            offerIds = new ulong[MaxTradeOffer];
            offerCounts = new uint[MaxTradeOffer];
            // The core's ability count fixes the length of Abilities for the life of the session.
            // Each index is then read once here and never again.
            Abilities = new AbilityInfo[NativeMethods.mmo_ability_count(client)];
            var player = new System.Collections.Generic.List<int>();
            for (var index = 0; index < Abilities.Length; index++)
            {
                MmoAbility ability;
                NativeMethods.mmo_ability_info(client, index, &ability);
                Abilities[index] = new AbilityInfo(index,
                    ReadAbilityText(index, true), ReadAbilityText(index, false), ability);
                // The player flag decides membership. With five abilities flagged false, true,
                // false, true, true, for example, PlayerAbilities becomes [1, 3, 4].
                if (ability.player) player.Add(index);
            }
            PlayerAbilities = player.ToArray();
        }

        /// <summary>
        /// Reads one ability string with the two-call length pattern. The id flag is handed
        /// straight to the core, and the constructor reads each ability once with it set and once
        /// with it cleared.
        /// </summary>
        private unsafe string ReadAbilityText(int index, bool id)
        {
            // A null buffer with zero capacity asks only for the byte length, which then sizes the
            // array for the second call.
            var length = NativeMethods.mmo_ability_name(client, index, id, null, (UIntPtr)0);
            var buffer = new byte[(int)length];
            fixed (byte* p = buffer) NativeMethods.mmo_ability_name(client, index, id, p, length);
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>Index of the ability with the given id, or -1 if the core does not define it.</summary>
        public int FindAbility(string id)
        {
            // Linear search by exact, case-sensitive id. CastBolt, CastOrb and CastLance depend on
            // it to turn fixed ids into indices.
            return Array.FindIndex(Abilities, a => a.Id == id);
        }

        /// <summary>Name of a non-player content definition, cached because it never changes and
        /// a cast repeats it every frame.</summary>
        public unsafe string NpcName(int content)
        {
            if (npcNames.TryGetValue(content, out var name)) return name;
            var length = NativeMethods.mmo_npc_name(client, content, null, (UIntPtr)0);
            // checked makes a length above int.MaxValue throw OverflowException instead of
            // wrapping to a negative array size.
            var buffer = new byte[checked((int)length)];
            fixed (byte* p = buffer) NativeMethods.mmo_npc_name(client, content, p, length);
            // The assignment both stores the name in the cache and returns it, so later calls with
            // the same content id skip both native calls.
            return npcNames[content] = Encoding.UTF8.GetString(buffer);
        }

        public unsafe int NpcLevel(int content) => NativeMethods.mmo_npc_level(client, content);

        /// <summary>Max health for any entity kind, so HUD bars never duplicate core numbers.</summary>
        public unsafe ushort MaxHealth(byte kind, byte content = 0) => NativeMethods.mmo_max_health(client, kind, content);

        public unsafe string Error
        {
            get
            {
                // Same two-call pattern as the other string reads. The message is fetched fresh on
                // every get and is not cached.
                var length = NativeMethods.mmo_client_error(client, null, (UIntPtr)0);
                var buffer = new byte[(int)length];
                fixed (byte* p = buffer) NativeMethods.mmo_client_error(client, p, length);
                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>Hash of a data body as 64 ASCII characters from the native core, or null when
        /// the core does not return exactly that many.</summary>
        public static unsafe string DataHash(byte[] data)
        {
            // Fixed at 64 bytes because the method accepts nothing but a 64-character result. Any
            // other return value yields null and the buffer is discarded.
            var buffer = new byte[64];
            fixed (byte* d = data)
            fixed (byte* b = buffer)
            {
                // The return value is compared, not just checked for success. A core result of 0
                // or 32, for example, gives null rather than a partly filled string.
                return (nint)NativeMethods.mmo_data_hash(d, (UIntPtr)data.Length, b, (UIntPtr)64) != 64
                    ? null : Encoding.ASCII.GetString(buffer);
            }
        }

        /// <summary>
        /// Both byte arrays are pinned only for the length of the connect call. The core receives
        /// each one's pointer and length.
        /// </summary>
        public static unsafe NativeSession Connect(LoginBundle login)
        {
            fixed (byte* token = login.Token)
            fixed (byte* data = login.Data)
            {
                var ptr = NativeMethods.mmo_client_connect(token, (UIntPtr)login.Token.Length,
                    data, (UIntPtr)login.Data.Length);
                // A null pointer from the core means the connection could not be made, and the
                // caller gets null instead of a session.
                return ptr != null ? new NativeSession(ptr) : null;
            }
        }

        /// <summary>Advances the client and reports its connection state.</summary>
        public unsafe ConnectionState Update(float deltaSeconds, MmoInput input)
        {
            // Codes 0 and 1 are the only two mapped states. Every other code, such as 2 or -1, is
            // reported as Disconnected.
            return NativeMethods.mmo_client_update(client, deltaSeconds, input) switch
            {
                0 => ConnectionState.Connecting,
                1 => ConnectionState.InWorld,
                _ => ConnectionState.Disconnected,
            };
        }

        /// <summary>Zone the client is currently in, as reported by the core.</summary>
        public unsafe int Zone => NativeMethods.mmo_client_zone(client);

        /// <summary>Whether a zone id allows free combat, by the core's own rule.</summary>
        public static bool ZonePvp(int zone) => NativeMethods.mmo_zone_pvp(zone);

        /// <summary>Display name for a zone id.</summary>
        public static unsafe string ReadZoneName(int zone)
        {
            var length = NativeMethods.mmo_world_zone_name(zone, null, (UIntPtr)0);
            var buffer = new byte[(int)length];
            fixed (byte* p = buffer) NativeMethods.mmo_world_zone_name(zone, p, length);
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// The native call writes through a pointer. It writes into a stack local, which needs no
        /// pinning, and the value is then copied to the out parameter, whose address would need
        /// fixed. The same shape recurs in the other TryGet methods.
        /// </summary>
        public unsafe bool TryGetLocal(out RemoteEntity local)
        {
            RemoteEntity value;
            // The result is copied out even when the core returns false, so callers should read
            // local only when ok is true.
            var ok = NativeMethods.mmo_client_local(client, &value);
            local = value;
            return ok;
        }

        public unsafe bool TryGetCharacter(out MmoCharacter character)
        {
            MmoCharacter value;
            var ok = NativeMethods.mmo_client_character(client, &value);
            character = value;
            return ok;
        }

        public unsafe bool Buy(int kind, uint count)
            => NativeMethods.mmo_client_buy(client, kind, count);

        public unsafe bool Sell(ulong item, uint count)
            => NativeMethods.mmo_client_sell(client, item, count);

        public unsafe bool UseItem(ulong item)
            => NativeMethods.mmo_client_use_item(client, item);

        /// <summary>Remaining local potion cooldown.</summary>
        public unsafe float PotionCooldown => NativeMethods.mmo_client_potion_cooldown(client);

        /// <summary>
        /// checked turns a native count above int.MaxValue into OverflowException instead of a
        /// negative count.
        /// </summary>
        public unsafe int BountyCount => checked((int)NativeMethods.mmo_client_bounty_count(client));

        public unsafe bool TryGetBounty(int offer, out MmoBounty bounty)
        {
            // Zero-initialised, so a failed call leaves a default bounty rather than uninitialised
            // stack memory.
            var value = new MmoBounty();
            var ok = NativeMethods.mmo_client_bounty(client, (UIntPtr)offer, &value);
            bounty = value;
            return ok;
        }

        public unsafe string BountyName(int offer)
        {
            // The offer index is widened to UIntPtr. A negative index therefore turns into a very
            // large unsigned value before it reaches the core.
            var length = NativeMethods.mmo_client_bounty_name(client, (UIntPtr)offer, null, (UIntPtr)0);
            var buffer = new byte[checked((int)length)];
            fixed (byte* p = buffer) NativeMethods.mmo_client_bounty_name(client, (UIntPtr)offer, p, length);
            return Encoding.UTF8.GetString(buffer);
        }

        public unsafe void ClaimBounty(byte offer) => NativeMethods.mmo_client_claim_bounty(client, offer);

        public unsafe void Equip(ulong itemId) => NativeMethods.mmo_client_equip(client, itemId);

        public unsafe void Unequip(int slot) => NativeMethods.mmo_client_unequip(client, slot);

        public unsafe bool TryGetItemInfo(int kind, out MmoItemInfo info)
        {
            MmoItemInfo value;
            var ok = NativeMethods.mmo_item_info(client, kind, &value);
            info = value;
            return ok;
        }

        /// <summary>
        /// Reads into the reusable entities array and returns a span over the filled part. The span
        /// aliases that array, so it is overwritten by the next read, and it points at the old
        /// array after a regrow.
        /// </summary>
        public unsafe System.ReadOnlySpan<RemoteEntity> Entities
        {
            get
            {
                while (true)
                {
                    nuint actual;
                    fixed (RemoteEntity* p = entities)
                        actual = NativeMethods.mmo_client_entities(client, p, (UIntPtr)entities.Length);
                    // A count that fits means the read is complete. With 128 slots and a report of
                    // 90, for example, the span covers entries 0 to 89.
                    if (actual <= (nuint)entities.Length)
                        return new System.ReadOnlySpan<RemoteEntity>(entities, 0, (int)actual);
                    // Grows to twice the reported count and loops to read again. A report of 150
                    // into 128 slots gives a 300-slot array, and the second read then fits.
                    entities = new RemoteEntity[(int)actual * 2];
                }
            }
        }

        public unsafe System.ReadOnlySpan<MmoEvent> Events
        {
            get
            {
                while (true)
                {
                    nuint actual;
                    fixed (MmoEvent* p = events)
                        actual = NativeMethods.mmo_client_events(client, p, (UIntPtr)events.Length);
                    if (actual <= (nuint)events.Length)
                        return new System.ReadOnlySpan<MmoEvent>(events, 0, (int)actual);
                    events = new MmoEvent[(int)actual * 2];
                }
            }
        }

        /// <summary>
        /// Each helper looks up a fixed ability id, then casts with whichever of target or yaw does
        /// not apply set to zero.
        /// </summary>
        public CastResult CastBolt(uint target) => Cast(FindAbility("bolt"), target, 0f);
        public CastResult CastOrb(float zoneYaw) => Cast(FindAbility("orb"), 0, zoneYaw);
        public CastResult CastLance(float zoneYaw) => Cast(FindAbility("lance"), 0, zoneYaw);

        /// <summary>Casts by any ability index rather than assuming a fixed set.</summary>
        public unsafe CastResult Cast(int ability, uint target, float yaw)
        {
            // The core's integer result is cast straight to CastResult. Codes the enum does not
            // name pass through unchanged.
            return (CastResult)NativeMethods.mmo_client_cast(client, ability, target, yaw);
        }

        public unsafe float Cooldown(Ability ability) => NativeMethods.mmo_client_cooldown(client, (int)ability);

        public unsafe int MaxTradeOffer => NativeMethods.mmo_trade_max_offer(client);
        public unsafe int ItemKindCount => NativeMethods.mmo_item_kind_count(client);

        /// <summary>
        /// Loads every item kind's name and stackable flag in one pass on first use. ItemName and
        /// ItemStackable both call it before indexing.
        /// </summary>
        private unsafe void ReadItemKinds()
        {
            // Once itemNames is set, the item kind count is not read again for this session.
            if (itemNames != null) return;
            itemNames = new string[ItemKindCount];
            stackableItems = new bool[itemNames.Length];
            for (var kind = 0; kind < itemNames.Length; kind++)
            {
                var length = NativeMethods.mmo_item_name(client, kind, null, (UIntPtr)0);
                var buffer = new byte[checked((int)length)];
                fixed (byte* p = buffer) NativeMethods.mmo_item_name(client, kind, p, length);
                itemNames[kind] = Encoding.UTF8.GetString(buffer);
                // Stored next to the name at the same index, so both arrays always have the same
                // length.
                stackableItems[kind] = NativeMethods.mmo_item_stackable(client, kind);
            }
        }

        public string ItemName(int kind)
        {
            ReadItemKinds();
            // Out-of-range kinds, including negative ones, return a placeholder instead of
            // throwing.
            return kind >= 0 && kind < itemNames.Length ? itemNames[kind] : "Unknown item";
        }

        public bool ItemStackable(int kind)
        {
            ReadItemKinds();
            // Short-circuit order keeps an out-of-range kind from indexing the array. Unknown
            // kinds count as not stackable.
            return kind >= 0 && kind < stackableItems.Length && stackableItems[kind];
        }

        public System.ReadOnlySpan<MmoItem> Inventory => ReadItems(ref inventory, true, false);
        /// <summary>
        /// Picks one of the two offer buffers by ref, so a regrow inside ReadItems replaces the
        /// field for that side.
        /// </summary>
        public System.ReadOnlySpan<MmoItem> TradeItems(bool theirs)
            => ReadItems(ref theirs ? ref theirOffer : ref myOffer, false, theirs);

        /// <summary>
        /// Shared grow-and-retry read for inventory and both trade sides. The ref parameter lets a
        /// larger array replace the caller's field, and theirs is used only when isInventory is
        /// false.
        /// </summary>
        private unsafe System.ReadOnlySpan<MmoItem> ReadItems(ref MmoItem[] buffer, bool isInventory, bool theirs)
        {
            while (true)
            {
                nuint actual;
                fixed (MmoItem* p = buffer)
                    actual = isInventory
                        ? NativeMethods.mmo_client_inventory(client, p, (UIntPtr)buffer.Length)
                        : NativeMethods.mmo_client_trade_items(client, theirs, p, (UIntPtr)buffer.Length);
                if (actual <= (nuint)buffer.Length)
                    return new System.ReadOnlySpan<MmoItem>(buffer, 0, (int)actual);
                // Grows to twice the reported count and reads again.
                buffer = new MmoItem[checked((int)actual * 2)];
            }
        }

        public unsafe bool TryGetTrade(out MmoTrade trade)
        {
            // Zero-initialised, so trade holds defaults when no trade is active.
            MmoTrade value = default;
            var ok = NativeMethods.mmo_client_trade(client, &value);
            trade = value;
            return ok;
        }

        /// <summary>Pending trade invitation.</summary>
        public unsafe uint TradeInvite => NativeMethods.mmo_client_trade_invite(client);

        /// <summary>The last finished trade's outcome, so the window can close with a message
        /// rather than vanishing.</summary>
        public unsafe TradeEnd TradeOutcome => (TradeEnd)NativeMethods.mmo_client_trade_end(client);

        public unsafe void InviteToTrade(uint target)
            => NativeMethods.mmo_client_trade_invite_player(client, target);

        public unsafe bool OfferTrade(System.ReadOnlySpan<MmoItem> items)
        {
            // Checked before conversion so a long selection never overflows the offer arrays.
            if (items.Length > offerIds.Length) return false;
            // Each entry is validated and copied in one pass, and the method returns false on the
            // first bad entry. Any entries already copied stay in the scratch arrays but are never
            // sent.
            for (var i = 0; i < items.Length; i++)
            {
                // A zero count rejects the whole offer instead of skipping that item.
                if (items[i].count == 0) return false;
                // Duplicates are caught here without crossing FFI.
                for (var previous = 0; previous < i; previous++)
                    if (items[previous].id == items[i].id) return false;
                // Reaching this line means the id did not match any earlier entry. For ids [5, 7,
                // 5], the check at index 2 matches index 0 and the method returns false.
                offerIds[i] = items[i].id;
                offerCounts[i] = items[i].count;
            }
            // Only the first items.Length entries are passed as the count, so stale values from a
            // longer earlier offer past that point are ignored.
            fixed (ulong* ids = offerIds)
            fixed (uint* counts = offerCounts)
            {
                return NativeMethods.mmo_client_trade_offer(
                    client, ids, counts, (UIntPtr)items.Length);
            }
        }

        public unsafe void AcceptTrade() => NativeMethods.mmo_client_trade_accept(client);
        public unsafe void CancelTrade() => NativeMethods.mmo_client_trade_cancel(client);

        /// <summary>Hands text to the core. A null or empty target sends no recipient.</summary>
        public unsafe bool SendChat(ChatChannel channel, string text, string to = null)
        {
            // Whitespace-only text is rejected as well as null and empty.
            if (string.IsNullOrWhiteSpace(text)) return false;
            var bytes = Encoding.UTF8.GetByteCount(text);
            if (bytes > MaxChatBytes) return false;
            // A null recipient counts as zero bytes. An empty string also counts as zero bytes, so
            // both send no recipient.
            var toBytes = to == null ? 0 : Encoding.UTF8.GetByteCount(to);
            // Grows to the exact byte count, so a 150-byte name makes a 150-byte buffer, which
            // stays that size for later sends.
            if (toBytes > chatRecipientBuffer.Length) Array.Resize(ref chatRecipientBuffer, toBytes);
            Encoding.UTF8.GetBytes(text, 0, text.Length, chatSendBuffer, 0);
            // Encoding happens only after both size checks, so neither write can run past its
            // buffer.
            if (toBytes > 0) Encoding.UTF8.GetBytes(to, 0, to.Length, chatRecipientBuffer, 0);
            fixed (byte* recipient = chatRecipientBuffer)
            fixed (byte* body = chatSendBuffer)
            {
                // A null recipient pointer together with a zero length tells the core there is no
                // recipient. The body length is the UTF-8 byte count, not the character count.
                return NativeMethods.mmo_client_chat_send(client, (int)channel,
                    toBytes == 0 ? null : recipient, (UIntPtr)toBytes, body, (UIntPtr)bytes);
            }
        }

        /// <summary>Pops one message and copies its text parts out right away.</summary>
        public unsafe bool TryReadChat(out ChatMessage message)
        {
            MmoChat header = default;
            // The header call removes the message from the core's queue. A false result means
            // nothing was waiting, and message is set to default.
            if (!NativeMethods.mmo_client_chat_next(client, &header))
            {
                message = default;
                return false;
            }
            message = new ChatMessage(header,
                ReadChatPart(0),
                ReadChatPart(1),
                ReadChatPart(2));
            return true;
        }

        private unsafe string ReadChatPart(int part)
        {
            // Asks for the part's byte length first. checked makes a length above int.MaxValue
            // throw instead of wrapping.
            var length = checked((int)NativeMethods.mmo_client_chat_text(
                client, part, null, UIntPtr.Zero));
            // An empty part needs no second native call and returns the shared empty string.
            if (length == 0) return string.Empty;
            // The buffer only ever grows. The full buffer length is passed as capacity, but only
            // length bytes are decoded.
            if (length > chatReadBuffer.Length) Array.Resize(ref chatReadBuffer, length);
            fixed (byte* p = chatReadBuffer)
                NativeMethods.mmo_client_chat_text(client, part, p, (UIntPtr)chatReadBuffer.Length);
            return Encoding.UTF8.GetString(chatReadBuffer, 0, length);
        }

        /// <summary>Sends a social request with an optional trimmed player name of at most 32
        /// UTF-8 bytes; refusals are read later through TryReadSocialRefusal.</summary>
        public unsafe bool SendSocial(SocialAction action, string name = null)
        {
            // Trimming happens before measuring, so surrounding spaces do not count toward the
            // 32-byte limit. A whitespace-only name becomes empty and sends no name.
            name = name?.Trim();
            var bytes = name == null ? 0 : Encoding.UTF8.GetByteCount(name);
            // The limit is in UTF-8 bytes, not characters. Eleven three-byte characters make 33
            // bytes and are rejected.
            if (bytes > 32) return false;
            // Written into the shared social buffer, whose earlier contents are overwritten.
            if (bytes > 0) Encoding.UTF8.GetBytes(name, 0, name.Length, socialBuffer, 0);
            fixed (byte* p = socialBuffer)
                return NativeMethods.mmo_client_social(client, (int)action, bytes == 0 ? null : p, (UIntPtr)bytes);
        }

        public unsafe int PartyCount => checked((int)NativeMethods.mmo_client_party_count(client));
        public unsafe int FriendCount => checked((int)NativeMethods.mmo_client_friend_count(client));
        public unsafe int IgnoredCount => checked((int)NativeMethods.mmo_client_ignored_count(client));

        public unsafe bool TryGetPartyMember(int index, out MmoPartyMember member)
        {
            MmoPartyMember value = default;
            var ok = NativeMethods.mmo_client_party_member(client, (UIntPtr)index, &value);
            member = value;
            return ok;
        }

        /// <summary>Decodes the UTF-8 in the shared social buffer, and keeps the previous string
        /// when the bytes are unchanged, so a panel calling this every frame does not allocate
        /// for a name that has not changed.</summary>
        private string SocialText(nuint length, string previous)
        {
            // The core reports the name's byte length, and a zero length gives the empty string
            // without comparing or decoding.
            if (length == 0) return string.Empty;
            var n = checked((int)length);
            // A byte-count mismatch already proves the name changed, so the byte-by-byte
            // comparison runs only when the lengths agree.
            if (previous != null && Encoding.UTF8.GetByteCount(previous) == n)
            {
                // Re-encodes the previous string into scratch space so its bytes can be compared
                // with the fresh bytes in the social buffer.
                Encoding.UTF8.GetBytes(previous, 0, previous.Length, chatRecipientBuffer, 0);
                var same = true;
                // Compares every byte without stopping early. If previous is "Ann" and the core
                // wrote "Ann" again, the method returns the same string instance and nothing new
                // is allocated.
                for (var i = 0; i < n; i++) same &= chatRecipientBuffer[i] == socialBuffer[i];
                if (same) return previous;
            }
            return Encoding.UTF8.GetString(socialBuffer, 0, n);
        }

        public unsafe string PartyName(int index, string previous = null)
        {
            fixed (byte* p = socialBuffer)
                return SocialText(NativeMethods.mmo_client_party_name(client, (UIntPtr)index, p, (UIntPtr)socialBuffer.Length), previous);
        }

        public unsafe string PartyInvite(string previous = null)
        {
            fixed (byte* p = socialBuffer)
                return SocialText(NativeMethods.mmo_client_party_invite(client, p, (UIntPtr)socialBuffer.Length), previous);
        }

        public unsafe string FriendName(int index, out int zone, string previous = null)
        {
            // Starts at -1, so if the core does not write a zone, zone comes back as -1.
            var z = -1;
            string result;
            fixed (byte* p = socialBuffer)
                result = SocialText(NativeMethods.mmo_client_friend(client, (UIntPtr)index, p, (UIntPtr)socialBuffer.Length, &z), previous);
            zone = z;
            return result;
        }

        public unsafe string IgnoredName(int index, string previous = null)
        {
            fixed (byte* p = socialBuffer)
                return SocialText(NativeMethods.mmo_client_ignored_name(client, (UIntPtr)index, p, (UIntPtr)socialBuffer.Length), previous);
        }

        /// <summary>Oldest refusal still queued, with the requested player's name when there is one.</summary>
        public unsafe bool TryReadSocialRefusal(out SocialRefusal refusal, out string name)
        {
            // Starts at 0, so when nothing is queued refusal is set to the enum value for 0 and
            // name is empty.
            var code = 0;
            nuint length = 0;
            bool got;
            fixed (byte* p = socialBuffer)
                got = NativeMethods.mmo_client_social_refusal_next(client, &code, p, (UIntPtr)socialBuffer.Length, &length);
            // Assigned whether or not a refusal was read. Callers should trust refusal only when
            // the method returns true.
            refusal = (SocialRefusal)code;
            // A null previous forces a fresh decode, since refusal names are not compared with
            // earlier ones.
            name = got ? SocialText(length, null) : string.Empty;
            return got;
        }

        public unsafe int ProgressTrackCount => NativeMethods.mmo_progress_track_count(client);

        public unsafe string ProgressTrackName(int track)
        {
            // Names are loaded for every track on first use, and the track count is not read again
            // afterwards.
            if (progressNames == null)
            {
                progressNames = new string[ProgressTrackCount];
                for (var index = 0; index < progressNames.Length; index++)
                {
                    var length = NativeMethods.mmo_progress_track_name(client, index, null, (UIntPtr)0);
                    var buffer = new byte[checked((int)length)];
                    fixed (byte* p = buffer) NativeMethods.mmo_progress_track_name(client, index, p, length);
                    progressNames[index] = Encoding.UTF8.GetString(buffer);
                }
            }
            // Out-of-range tracks, including negative ones, return a placeholder instead of
            // throwing.
            return track >= 0 && track < progressNames.Length ? progressNames[track] : "Unknown track";
        }

        public unsafe bool TryGetProgress(int track, out MmoProgress progress)
        {
            MmoProgress value = default;
            var ok = NativeMethods.mmo_client_progress(client, track, &value);
            progress = value;
            return ok;
        }

        public unsafe MmoStats Stats
        {
            // The native call's result is ignored, so the stats are whatever the core wrote into
            // the stack local.
            get { MmoStats stats; NativeMethods.mmo_client_stats(client, &stats); return stats; }
        }

        public unsafe void Dispose()
        {
            // The null check makes a second Dispose do nothing instead of destroying the handle
            // again.
            if (client != null)
            {
                NativeMethods.mmo_client_destroy(client);
                // Clearing the pointer afterwards keeps the destroyed handle from being passed
                // back to mmo_client_destroy.
                client = null;
            }
        }
    }
}
