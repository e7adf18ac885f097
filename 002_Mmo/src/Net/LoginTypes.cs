/*
 * Plain data carriers for a login result, an account with its character list, and a login error
 * that carries a status code, which is 0 when none is given.
 */
using System;

namespace Mmo.Net
{
    public sealed class LoginBundle
    {
        public byte[] Token;
        public byte[] Data;
        public string Name;
    }

    /// <summary>
    /// Marked serializable, with lower-case public fields that Unity's serializers can fill by
    /// name.
    /// </summary>
    [Serializable]
    public sealed class CharacterSummary
    {
        public long id;
        public string name;
        public int zone;
        public int level;
    }

    public sealed class Account
    {
        public string Server;
        public string Session;
        public string ContentHash;
        public byte[] Data;
        public CharacterSummary[] Characters;
    }

    public sealed class LoginException : Exception
    {
        public long StatusCode { get; }

        public LoginException(string message, long statusCode = 0L) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
