/*
 * Declares the enums and plain structs that carry data to and from the native client library
 * through platform invoke. The byte-backed enums can be cast directly to and from the byte fields
 * in the structs, and the enums with explicit values map integer codes to names. C# structs
 * default to sequential layout, so fields are laid out in declaration order. Each bool field is
 * marshalled as a single byte. MmoClient has no fields and is only held through a pointer.
 */
using System.Runtime.InteropServices;

namespace Mmo.Native
{
    public enum Ability { Bolt, Orb, Lance, Strike }

    /// <summary>
    /// The byte underlying type lets a raw byte field such as MmoAbility.kind be cast straight to
    /// this enum; Targeted is 0 and Whirlwind is 11.
    /// </summary>
    public enum AbilityKind : byte { Targeted, Projectile, Line, Melee, Heal, Shield, Burst, Cone, Dash, Shout, FireField, Whirlwind }

    /// <summary>
    /// The values are fixed, so an integer code converts by a direct cast. No member has the value
    /// 7, so casting 7 gives an unnamed value that Enum.IsDefined rejects.
    /// </summary>
    public enum CastResult
    {
        Ok = 0,
        NotInWorld = 1,
        Dead = 2,
        Cooldown = 3,
        NoTarget = 4,
        OutOfRange = 5,
        Blocked = 6,
        Friendly = 8,
        Locked = 9,
    }

    public enum ChatChannel { Say, Zone, Whisper, Party, System }

    /// <summary>
    /// None is -1, so the remaining members count up from 0: TooFast is 0 and Muted is 5.
    /// </summary>
    public enum ChatRefusal { None = -1, TooFast, BadLength, NotOnline, Ignored, NoParty, Muted }

    public enum ConnectionState { Offline, Connecting, InWorld, Disconnected }

    /// <summary>
    /// Backed by byte so that RemoteEntity.kind casts directly: Player is 0, Orb is 1 and Npc is 2.
    /// </summary>
    public enum EntityKind : byte { Player, Orb, Npc }

    public enum TradeEnd { None, Done, Cancelled, Failed }

    public enum SocialAction { Invite, Accept, Decline, Kick, Leave, Friend, Unfriend, Ignore, Unignore }

    public enum SocialRefusal
    {
        NotOnline, NoSuchName, Yourself, AlreadyInParty, PartyFull, NotLeader, NotInParty, NoInvite, Declined,
        ListFull, TooFast,
    }

    /// <summary>The native client handle; only ever used through a pointer.</summary>
    internal struct MmoClient { }

    /// <summary>
    /// The health field is a ushort, so it holds 0 to 65535.
    /// </summary>
    internal struct RemoteEntity
    {
        public uint entity_id;
        public byte kind;
        public byte content;
        public float x;
        public float y;
        public ushort health;
        public float yaw_radians;
    }

    internal struct MmoAbility
    {
        public byte kind;
        /// <summary>
        /// U1 marshals the bool as one byte rather than the default four-byte Win32 BOOL, which
        /// keeps the following fields at their expected offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool player;
        public float range;
        public ushort damage;
        public ushort level;
        public float warn_seconds;
    }

    /// <summary>A 128-bit id: the high and the low 64 bits.</summary>
    internal struct MmoUuid
    {
        public ulong msb;
        public ulong lsb;
    }

    internal struct MmoBounty
    {
        public MmoUuid id;
        public uint tier;
        public int goal;
        public int target;
        public uint count;
        public uint progress;
        /// <summary>
        /// Marshalled as one byte, like the other bools in these structs.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool claimed;
        public ulong experience;
        public uint coins;
        public int item;
        public uint item_count;
        public float item_chance;
    }

    internal struct MmoCharacter
    {
        public uint level;
        public uint health;
        public uint max_health;
        public uint damage_percent;
        public uint cooldown_percent;
        public ulong weapon;
        public ulong armour;
        public ulong trinket;
        public uint ward;
        public float ward_seconds;
    }

    internal struct MmoChat
    {
        public int channel;
        public int refusal;
        public uint from_entity;
    }

    internal struct MmoEvent
    {
        public int ability;
        public uint caster;
        public uint target;
        public float yaw_radians;
    }

    internal struct MmoInput
    {
        /// <summary>
        /// Each movement axis is a signed byte, so it ranges from -128 to 127.
        /// </summary>
        public sbyte move_x;
        public sbyte move_y;
        public float yaw_radians;
    }

    internal struct MmoItem
    {
        public ulong id;
        public uint count;
        public ushort kind;
    }

    internal struct MmoItemInfo
    {
        public int slot;
        public uint health;
        public uint damage_percent;
        public uint cooldown_percent;
        public uint heal;
        public uint price;
        public uint value;
    }

    internal struct MmoObstacle
    {
        public float min_x;
        public float min_y;
        public float max_x;
        public float max_y;
        public float height;
    }

    internal struct MmoPartyMember
    {
        public int zone;
        public uint entity_id;
        public uint health;
        [MarshalAs(UnmanagedType.U1)] public bool leader;
    }

    internal struct MmoPortal
    {
        public float min_x;
        public float min_y;
        public float max_x;
        public float max_y;
        public int to;
    }

    internal struct MmoProgress
    {
        public ulong points;
        public ulong into_level;
        public ulong for_next;
        public uint level;
    }

    internal struct MmoService
    {
        public int kind;
        public float x;
        public float y;
    }

    internal struct MmoStats
    {
        public ulong snapshots;
        public ulong corrections;
    }

    internal struct MmoTrade
    {
        public uint partner;
        public uint revision;
        public uint mine_count;
        public uint theirs_count;
        /// <summary>
        /// Both flags are marshalled as single bytes and sit next to each other at the end of the
        /// struct.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool i_accepted;
        [MarshalAs(UnmanagedType.U1)] public bool they_accepted;
    }
}
