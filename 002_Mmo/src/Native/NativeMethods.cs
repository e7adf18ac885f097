/*
 * Declares the entry points of the native client core that managed code calls through P/Invoke,
 * grouped by area: connecting and the per-frame update, abilities and NPCs, items and inventory,
 * bounties and progress tracks, trading, chat, social lists, and zone data. Most functions take
 * the MmoClient pointer returned by mmo_client_connect as their first argument, while
 * mmo_data_hash, mmo_zone_pvp and the mmo_world_* queries take none. Results of variable size are
 * written into memory the caller passes as a pointer plus a capacity, so callers need fixed or
 * stack-allocated buffers. Text crosses as bytes with explicit lengths rather than as marshalled
 * .NET strings.
 */
using System;
using System.Runtime.InteropServices;

namespace Mmo.Native
{
    /// <summary>
    /// The C functions of the native client core. Sizes and counts cross as size_t (UIntPtr) and
    /// every bool as one byte.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// DllImport resolves this base name per platform by trying the usual prefix and extension,
        /// such as mmo_client_core.dll or libmmo_client_core.so, so the native file must ship under
        /// a name derived from it. The library is loaded on the first call into any entry point,
        /// and that call throws DllNotFoundException if no file is found.
        /// </summary>
        private const string Core = "mmo_client_core";

        [DllImport(Core)] public static extern UIntPtr mmo_data_hash(byte* data, UIntPtr length, byte* hash, UIntPtr capacity);
        /// <summary>
        /// token and data are raw byte spans with explicit lengths, so neither needs a terminating
        /// zero and the marshaller does no string conversion. The caller picks the encoding and
        /// must keep both buffers fixed until the call returns.
        /// </summary>
        [DllImport(Core)] public static extern MmoClient* mmo_client_connect(byte* token, UIntPtr tokenLength, byte* data, UIntPtr dataLength);
        [DllImport(Core)] public static extern void mmo_client_destroy(MmoClient* client);
        /// <summary>
        /// MmoInput is passed by value, so its managed field layout must match the C struct field
        /// for field.
        /// </summary>
        [DllImport(Core)] public static extern int mmo_client_update(MmoClient* client, float deltaSeconds, MmoInput input);
        /// <summary>
        /// A raw pointer carries no length, so capacity is the only bound the native side has on
        /// how far it writes into buffer. It must not exceed what the caller actually fixed or
        /// allocated, and the same holds for every pointer-and-capacity pair in this class.
        /// </summary>
        [DllImport(Core)] public static extern UIntPtr mmo_client_error(MmoClient* client, byte* buffer, UIntPtr capacity);
        [DllImport(Core)] public static extern int mmo_client_zone(MmoClient* client);
        /// <summary>
        /// The explicit U1 return marshalling is needed because .NET marshals bool as a four-byte
        /// Win32 BOOL by default. Reading a one-byte C bool that way would also take in whatever
        /// sits in the upper bytes of the return register.
        /// </summary>
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_local(MmoClient* client, RemoteEntity* local);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_character(MmoClient* client, MmoCharacter* character);
        /// <summary>
        /// Elements are written straight into managed memory through this pointer, so RemoteEntity
        /// has to be an unmanaged struct, which the pointer type already requires, and its layout
        /// must match the native one.
        /// </summary>
        [DllImport(Core)] public static extern UIntPtr mmo_client_entities(MmoClient* client, RemoteEntity* entities, UIntPtr capacity);
        [DllImport(Core)] public static extern UIntPtr mmo_client_events(MmoClient* client, MmoEvent* events, UIntPtr capacity);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_stats(MmoClient* client, MmoStats* stats);

        [DllImport(Core)] public static extern int mmo_ability_count(MmoClient* client);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_ability_info(MmoClient* client, int ability, MmoAbility* info);
        /// <summary>
        /// The bool parameter carries U1 as well, because parameters default to the same four-byte
        /// BOOL as return values.
        /// </summary>
        [DllImport(Core)] public static extern UIntPtr mmo_ability_name(MmoClient* client, int ability, [MarshalAs(UnmanagedType.U1)] bool id, byte* buffer, UIntPtr capacity);
        [DllImport(Core)] public static extern int mmo_client_cast(MmoClient* client, int ability, uint target, float yawRadians);
        [DllImport(Core)] public static extern float mmo_client_cooldown(MmoClient* client, int ability);
        [DllImport(Core)] public static extern UIntPtr mmo_npc_name(MmoClient* client, int content, byte* buffer, UIntPtr capacity);
        [DllImport(Core)] public static extern int mmo_npc_level(MmoClient* client, int content);
        [DllImport(Core)] public static extern ushort mmo_max_health(MmoClient* client, byte kind, byte content);

        [DllImport(Core)] public static extern int mmo_item_kind_count(MmoClient* client);
        [DllImport(Core)] public static extern UIntPtr mmo_item_name(MmoClient* client, int kind, byte* buffer, UIntPtr capacity);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_item_stackable(MmoClient* client, int kind);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_item_info(MmoClient* client, int kind, MmoItemInfo* info);
        [DllImport(Core)] public static extern UIntPtr mmo_client_inventory(MmoClient* client, MmoItem* items, UIntPtr capacity);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_buy(MmoClient* client, int kind, uint count);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_sell(MmoClient* client, ulong item, uint count);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_use_item(MmoClient* client, ulong item);
        [DllImport(Core)] public static extern float mmo_client_potion_cooldown(MmoClient* client);
        [DllImport(Core)] public static extern void mmo_client_equip(MmoClient* client, ulong item);
        [DllImport(Core)] public static extern void mmo_client_unequip(MmoClient* client, int slot);

        [DllImport(Core)] public static extern UIntPtr mmo_client_bounty_count(MmoClient* client);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_bounty(MmoClient* client, UIntPtr offer, MmoBounty* bounty);
        [DllImport(Core)] public static extern UIntPtr mmo_client_bounty_name(MmoClient* client, UIntPtr offer, byte* buffer, UIntPtr capacity);
        [DllImport(Core)] public static extern void mmo_client_claim_bounty(MmoClient* client, byte offer);
        [DllImport(Core)] public static extern int mmo_progress_track_count(MmoClient* client);
        [DllImport(Core)] public static extern UIntPtr mmo_progress_track_name(MmoClient* client, int track, byte* buffer, UIntPtr capacity);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_progress(MmoClient* client, int track, MmoProgress* progress);

        [DllImport(Core)] public static extern int mmo_trade_max_offer(MmoClient* client);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_trade(MmoClient* client, MmoTrade* trade);
        [DllImport(Core)] public static extern UIntPtr mmo_client_trade_items(MmoClient* client, [MarshalAs(UnmanagedType.U1)] bool theirs, MmoItem* items, UIntPtr capacity);
        [DllImport(Core)] public static extern uint mmo_client_trade_invite(MmoClient* client);
        [DllImport(Core)] public static extern int mmo_client_trade_end(MmoClient* client);
        [DllImport(Core)] public static extern void mmo_client_trade_invite_player(MmoClient* client, uint target);
        /// <summary>
        /// ids and counts are two separate pointers that share the single count, so both arrays
        /// must hold at least count entries.
        /// </summary>
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_trade_offer(MmoClient* client, ulong* ids, uint* counts, UIntPtr count);
        [DllImport(Core)] public static extern void mmo_client_trade_accept(MmoClient* client);
        [DllImport(Core)] public static extern void mmo_client_trade_cancel(MmoClient* client);

        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_chat_send(MmoClient* client, int channel, byte* to, UIntPtr toLength, byte* text, UIntPtr textLength);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_chat_next(MmoClient* client, MmoChat* chat);
        [DllImport(Core)] public static extern UIntPtr mmo_client_chat_text(MmoClient* client, int part, byte* buffer, UIntPtr capacity);

        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_social(MmoClient* client, int action, byte* name, UIntPtr nameLength);
        [DllImport(Core)] public static extern UIntPtr mmo_client_party_count(MmoClient* client);
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_party_member(MmoClient* client, UIntPtr index, MmoPartyMember* member);
        [DllImport(Core)] public static extern UIntPtr mmo_client_party_name(MmoClient* client, UIntPtr index, byte* buffer, UIntPtr capacity);
        [DllImport(Core)] public static extern UIntPtr mmo_client_party_invite(MmoClient* client, byte* buffer, UIntPtr capacity);
        [DllImport(Core)] public static extern UIntPtr mmo_client_friend_count(MmoClient* client);
        /// <summary>
        /// zone is an output pointer, so it must point at a writable int for the call, for example
        /// the address of a local taken with &amp;.
        /// </summary>
        [DllImport(Core)] public static extern UIntPtr mmo_client_friend(MmoClient* client, UIntPtr index, byte* buffer, UIntPtr capacity, int* zone);
        [DllImport(Core)] public static extern UIntPtr mmo_client_ignored_count(MmoClient* client);
        [DllImport(Core)] public static extern UIntPtr mmo_client_ignored_name(MmoClient* client, UIntPtr index, byte* buffer, UIntPtr capacity);
        /// <summary>
        /// Outputs come back through code, length and the text buffer at once, so all three
        /// pointers must point at writable memory.
        /// </summary>
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_client_social_refusal_next(MmoClient* client, int* code, byte* buffer, UIntPtr capacity, UIntPtr* length);

        /// <summary>
        /// This query and the mmo_world_* functions take only a zone number and no client handle.
        /// </summary>
        [DllImport(Core)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool mmo_zone_pvp(int zone);
        [DllImport(Core)] public static extern UIntPtr mmo_world_zone_name(int zone, byte* buffer, UIntPtr capacity);
        [DllImport(Core)] public static extern UIntPtr mmo_world_obstacles(int zone, MmoObstacle* obstacles, UIntPtr capacity);
        [DllImport(Core)] public static extern UIntPtr mmo_world_portals(int zone, MmoPortal* portals, UIntPtr capacity);
        [DllImport(Core)] public static extern UIntPtr mmo_world_services(int zone, MmoService* services, UIntPtr capacity);
        [DllImport(Core)] public static extern float mmo_world_service_range();
        [DllImport(Core)] public static extern float mmo_world_ray(int zone, float fromX, float fromY, float toX, float toY);
    }
}
