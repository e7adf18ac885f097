/*
 * Two immutable records copy native interop structs into managed values. AbilityInfo turns a
 * registry row's kind code into AbilityKind, and ChatMessage turns a chat row's channel and
 * refusal codes into their enums. The strings come in from the caller as separate arguments.
 */
namespace Mmo.Native
{
    // One row of the content set's ability registry.
    internal readonly struct AbilityInfo
    {
        public readonly int Index;
        public readonly string Id;
        public readonly string Name;
        public readonly AbilityKind Kind;
        public readonly bool Player;      // a player-castable row
        public readonly float Range;
        public readonly float WarnSeconds;
        public readonly ushort Level;

        public AbilityInfo(int index, string id, string name, MmoAbility value)
        {
            Index = index;
            Id = id;
            Name = name;
            // The raw kind is cast without a range check, so an unknown code becomes an unnamed
            // AbilityKind value instead of throwing.
            Kind = (AbilityKind)value.kind;
            Player = value.player;
            Range = value.range;
            Level = value.level;
            WarnSeconds = value.warn_seconds;
        }
    }

    // One logged chat message. `Channel` + `Refusal` are the wire enums.
    internal readonly struct ChatMessage
    {
        public readonly ChatChannel Channel;
        public readonly ChatRefusal Refusal;
        public readonly uint FromEntity;
        public readonly string From;
        public readonly string To;
        public readonly string Text;

        public ChatMessage(MmoChat chat, string from, string to, string text)
        {
            // Like Kind, these casts take any code the native side sends, including ones the enums
            // don't name.
            Channel = (ChatChannel)chat.channel;
            Refusal = (ChatRefusal)chat.refusal;
            FromEntity = chat.from_entity;
            From = from;
            To = to;
            Text = text;
        }
    }
}
