using System;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Mmo.Net
{
    // The website flow, in two nouns:
    //
    //   Account — one login: a session token and the server's copy of the game data.
    //   Character — one body on the account.
    public static class LoginClient
    {
        [Serializable] class LoginRequest  { public string username; public string password; public string content_hash; }
        [Serializable] class LoginResponse { public string session; public string content_hash; public CharacterSummary[] characters; }
        [Serializable] class CreateRequest { public string session; public string name; }
        [Serializable] class DeleteRequest { public string session; public long character_id; }
        [Serializable] class PlayRequest   { public string session; public string content_hash; public long character_id; }
        [Serializable] class PlayResponse  { public string connect_token; public string content_hash; }

        // Log in: authenticate against `server` and download its game data.
        public static async Awaitable<Account> LoginAsync(string server, string username, string password)
        {
            server = server.Trim().TrimEnd('/');
            // Only absolute http or https URLs pass, so a bare host such as "host:8080" is
            // rejected before any request is sent.
            if (!Uri.TryCreate(server, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https"))
                throw new LoginException("Enter a server address starting with http:// or https://.");
            using var req = UnityWebRequest.Get(server + "/data");
            req.timeout = 10;
            await req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
                throw new LoginException($"Cannot reach {server}: {req.error}");
            var data = req.downloadHandler.data;
            // The hash is taken over the exact bytes downloaded here, and the same bytes are kept
            // in Account.Data, so the hash sent at login matches the data the client holds.
            var hash = Mmo.Native.NativeSession.DataHash(data);
            // A null hash means the native side could not read this data, so login stops before
            // any credentials are posted.
            if (hash == null)
                throw new LoginException("This client cannot read the server’s game data. " +
                                         "Install the matching client version.");
            var r = await PostAsync<LoginResponse>(server, "/login", new LoginRequest
            {
                username = username,
                password = password,
                content_hash = hash,
            });
            // Reject game data that changed between fetching it and logging in.
            if (r.content_hash != hash)
                throw new LoginException("The server’s game content changed. Log in again; if this " +
                                         "repeats, install the matching client version.");
            // A missing "characters" array leaves the field null after JSON parsing, so an empty
            // array is put in its place and callers can read Length without a null check.
            return new Account { Server = server, Session = r.session, ContentHash = hash,
                                 Data = data, Characters = r.characters ?? Array.Empty<CharacterSummary>() };
        }

        // Create a character on the account.
        public static Awaitable<CharacterSummary> CreateCharacterAsync(Account account, string name)
            => PostAsync<CharacterSummary>(account.Server, "/characters", new CreateRequest
            {
                session = account.Session,
                name = name,
            });

        // Remove a character.
        public static async Awaitable DeleteCharacterAsync(Account account, long characterId)
        {
            // The reply body is parsed but ignored; PostAsync still throws on any non-success
            // status, so a failed delete reaches the caller.
            await PostAsync<PlayResponse>(account.Server, "/characters/delete", new DeleteRequest
            {
                session = account.Session,
                character_id = characterId,
            });
        }

        // Enter the game in one call: start the character, then take a connect token.
        public static async Awaitable<LoginBundle> LoginAndPlayAsync(string server, string username, string password)
        {
            var acct = await LoginAsync(server, username, password);
            // With no characters yet, one is created from the username, so a fresh account can
            // enter play in a single call.
            var character = acct.Characters.Length > 0
                ? acct.Characters[0]
                : await CreateCharacterAsync(acct, NameFor(username));
            return await PlayAsync(acct, character);
        }

        // Start `character` and take its connect token.
        public static async Awaitable<LoginBundle> PlayAsync(Account account, CharacterSummary character)
        {
            var r = await PostAsync<PlayResponse>(account.Server, "/play", new PlayRequest
            {
                session = account.Session,
                content_hash = account.ContentHash,
                character_id = character.id,
            });
            // The play reply must echo the hash sent at login; otherwise the held Data no longer
            // matches what the server runs.
            if (r.content_hash != account.ContentHash)
                throw new LoginException("The server’s game content changed. Log out and log in again.");
            return new LoginBundle
            {
                Token = Convert.FromBase64String(r.connect_token),
                Data = account.Data,
                Name = character.name,
            };
        }

        private static async Awaitable<T> PostAsync<T>(string server, string path, object body)
        {
            // A 10-second timeout applies here too; a timeout is reported as a failed result.
            using var req = UnityWebRequest.Post(server + path, JsonUtility.ToJson(body), "application/json");
            req.timeout = 10;
            await req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            {
                // The server's message, when it sent one, tells the player what happened; the status
                // code alone means nothing to them.
                var text = req.downloadHandler?.text;

                // Data desync => we need a full refresh
                if (text != null && text.IndexOf("game data mismatch", StringComparison.OrdinalIgnoreCase) >= 0)
                    text = "The server’s game content changed. Log out and log in again; if this repeats, " +
                           "install the matching client version.";

                string message;
                switch (req.responseCode)
                {
                    // Status 0 means no HTTP response arrived at all, so the transport error is
                    // shown instead of any body.
                    case 0:   message = $"Cannot reach {server}: {req.error}"; break;
                    // A 401 means bad credentials only on "/login"; on every other path it means
                    // the session token is no longer accepted.
                    case 401: message = path == "/login" ? "Wrong username or password. New here? Create an account at game.example."
                                                         : "Your session expired. Log in again."; break;
                    // On "/play" a 409 is read as the account already being online; on other paths
                    // the server text is shown, or the transport error when the text is empty.
                    case 409: message = path == "/play" ? "This account is already online. If it just disconnected, try again in a few seconds."
                                                        : string.IsNullOrEmpty(text) ? req.error : text; break;
                    default:  message = string.IsNullOrEmpty(text) ? req.error : text; break;
                }
                throw new LoginException(message, req.responseCode);
            }
            var json = req.downloadHandler.text;
            // An empty success body returns default, which is null for the class types used here.
            return string.IsNullOrEmpty(json) ? default : JsonUtility.FromJson<T>(json);
        }

        // A character name from the account name: ASCII letters and digits only, max 16, and at
        // least 3 — the account may carry non-ASCII letters, which are not in the name set at all.
        public static string NameFor(string username)
        {
            var sb = new StringBuilder();
            foreach (var ch in username)
            {
                // The check "ch < 128" drops non-ASCII letters and digits that
                // char.IsLetterOrDigit would otherwise accept.
                if (ch < 128 && char.IsLetterOrDigit(ch))
                {
                    // A character name starts with a letter; the rest can be anything.
                    if (sb.Length > 0 || char.IsLetter(ch))
                        sb.Append(sb.Length == 0 ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch));
                }
            }
            // At most 16 characters are kept: the first 8 and the last 8, so the start and end
            // both remain, e.g. 20 letters lose positions 8 to 11.
            if (sb.Length > 16) sb.Remove(8, sb.Length - 16);
            while (sb.Length < 3) sb.Append('x');
            return sb.ToString();
        }
    }
}
