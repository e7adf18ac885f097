/*
 * Drives the client through login, character selection, creation, deletion, entering the world and
 * automatic reconnection, as a state machine over CharacterScreen. The async operations call
 * LoginClient and hand the resulting bundle to ClientSyncSystem. Tick then polls the sync state to
 * move into World or Reconnecting. A generation counter is captured by each async operation and
 * bumped by LoginAsync, LeaveWorld and LogOut, so a completion that returns after one of those
 * changes nothing; Busy blocks overlapping operations. The last played character id is kept in
 * PlayerPrefs per server and username, and a session-use timestamp decides whether leaving the
 * world returns to the character list or forces a new login.
 */
using System;
using System.Globalization;
using Mmo.Native;
using Mmo.Net;
using UnityEngine;

namespace Mmo.Game
{
    /// <summary>Login, account, and character-list states.</summary>
    internal sealed class CharacterFlow : IDisposable
    {
        /// <summary>
        /// Length of the reconnect window opened in Tick; the LogOut text in Tick states the same
        /// 30 seconds.
        /// </summary>
        private const float ReconnectSeconds = 30f;
        private readonly ClientSyncSystem sync;
        /// <summary>
        /// Captured at the start of each async operation; if it has changed by the time the await
        /// returns, the result is dropped and Busy is left alone.
        /// </summary>
        private int generation;
        /// <summary>
        /// PlayerPrefs key for the remembered character, set at login from PreferenceKey.
        /// </summary>
        private string preferenceKey;
        /// <summary>
        /// 30 * 60 = 1800 seconds since the last successful LoginClient call; checked only when
        /// leaving the world.
        /// </summary>
        private const float SessionSeconds = 30 * 60f;
        /// <summary>
        /// Time.realtimeSinceStartup of the most recent successful LoginClient call.
        /// </summary>
        private float lastSessionUse;
        /// <summary>
        /// Deadline after which Tick gives up reconnecting and logs out.
        /// </summary>
        private float reconnectUntil;
        /// <summary>
        /// Earliest time Tick may start the next Retry, pushed forward by the backoff in Retry.
        /// </summary>
        private float nextAttempt;
        /// <summary>
        /// Number of retryable failures in the current reconnect window, used as the backoff
        /// exponent.
        /// </summary>
        private int attempts;

        public CharacterScreen Screen { get; private set; }
        public Account Account { get; private set; }
        public CharacterSummary Selected { get; private set; }
        public CharacterSummary Playing { get; private set; }
        public string Message { get; private set; }
        public bool Busy { get; private set; }
        /// <summary>
        /// Count of 409 responses during the current reconnect window; reset to zero when the
        /// window opens.
        /// </summary>
        public int ReconnectConflicts { get; private set; }
        public string NewName = "";

        public CharacterFlow(ClientSyncSystem sync) => this.sync = sync;

        internal static string PreferenceKey(string server, string username) =>
            "mmo.character." +
            Uri.EscapeDataString(server.TrimEnd('/')) + "." + Uri.EscapeDataString(username);

        public async Awaitable LoginAsync(string server, string username, string password,
                                           bool autoPlay = false, string characterName = null)
        {
            if (Busy || Screen != CharacterScreen.Login)
            {
                return;
            }

            // Incrementing here makes any operation still in flight from an earlier session stale.
            int operation = ++generation;
            Busy = true;
            Message = null;
            // Drops any existing connection before authenticating again.
            sync.Disconnect();
            try
            {
                var account = await LoginClient.LoginAsync(server, username, password);
                if (operation != generation)
                {
                    return;
                }

                Account = account;
                lastSessionUse = Time.realtimeSinceStartup;
                // Uses the server string returned in the account rather than the one typed,
                // matching the "mmo.server" value saved next.
                preferenceKey = PreferenceKey(account.Server, username);
                PlayerPrefs.SetString("mmo.server", account.Server);
                PlayerPrefs.SetString("mmo.username", username);
                // A missing or non-numeric preference leaves remembered at 0, so the lookup below
                // usually falls back to the first character.
                _ = long.TryParse(PlayerPrefs.GetString(preferenceKey, ""), out long remembered);
                Selected = Array.Find(account.Characters, c => c.id == remembered) ??
                           (account.Characters.Length > 0 ? account.Characters[0] : null);
                NewName = "";
                // An account with no characters goes straight to the Create screen.
                Screen = Selected == null ? CharacterScreen.Create : CharacterScreen.Characters;
                // Cleared before auto-play because CreateAsync and PlayAsync return at once while
                // Busy is set.
                Busy = false;

                if (!autoPlay)
                {
                    return;
                }
                // -mmo-character NAME selects (case-insensitive) a character of that name.
                if (!string.IsNullOrEmpty(characterName))
                {
                    Selected = Array.Find(account.Characters,
                        c => string.Equals(c.name, characterName, StringComparison.OrdinalIgnoreCase));
                    if (Selected == null)
                    {
                        Message = "No character named '" + characterName +
                                  "' on this account. Select or create a character.";
                        return;
                    }
                }
                else if (Selected == null)
                {
                    // Screen is Create here since Selected is null; on success CreateAsync selects
                    // the new character and switches to Characters, otherwise Selected stays null
                    // and the check below stops.
                    await CreateAsync(LoginClient.NameFor(username));
                }
                if (operation != generation || Selected == null)
                {
                    return;
                }
                // Reaches the Characters screen either from the login result or from CreateAsync,
                // which PlayAsync requires.
                await PlayAsync();
            }
            catch (Exception e)
            {
                if (operation == generation)
                {
                    Fail(e);
                }
            }
            finally
            {
                // Only the current operation clears Busy, so a stale one finishing late cannot
                // unlock a newer one.
                if (operation == generation)
                {
                    Busy = false;
                }
            }
        }

        public void Select(long id)
        {
            if (Busy || Screen != CharacterScreen.Characters)
            {
                return;
            }
            // An unknown id leaves Selected null, which disables RequestDelete and PlayAsync until
            // another choice.
            Selected = Array.Find(Account.Characters, c => c.id == id);
            Message = null;
        }

        public void BeginCreate()
        {
            // An account holds at most four characters; at four the Create screen cannot be
            // opened.
            if (Busy || Screen != CharacterScreen.Characters || Account.Characters.Length >= 4)
            {
                return;
            }
            Screen = CharacterScreen.Create;
            NewName = "";
            Message = null;
        }

        public void Back()
        {
            if (Busy || Screen is not (CharacterScreen.Create or CharacterScreen.ConfirmDelete))
            {
                return;
            }
            Screen = CharacterScreen.Characters;
            Message = null;
        }

        public async Awaitable CreateAsync(string name)
        {
            if (Busy || Screen != CharacterScreen.Create)
            {
                return;
            }
            // Captured without incrementing, so only a logout or leaving the world invalidates
            // this request.
            int operation = generation;
            Busy = true;
            Message = null;
            try
            {
                var character = await LoginClient.CreateCharacterAsync(Account, name);
                if (operation != generation)
                {
                    return;
                }
                lastSessionUse = Time.realtimeSinceStartup;
                var list = Account.Characters;
                // Appends the new character by growing a copy of the array and storing it back on
                // the account.
                Array.Resize(ref list, list.Length + 1);
                list[^1] = character;
                Account.Characters = list;
                Selected = character;
                Screen = CharacterScreen.Characters;
                NewName = "";
            }
            catch (Exception e)
            {
                if (operation == generation)
                {
                    // A 401 logs out; any other error is shown while the Create screen stays open.
                    Refused(e);
                }
            }
            finally
            {
                if (operation == generation)
                {
                    Busy = false;
                }
            }
        }

        public void RequestDelete()
        {
            if (Busy || Screen != CharacterScreen.Characters || Selected == null)
            {
                return;
            }
            Screen = CharacterScreen.ConfirmDelete;
            Message = null;
        }

        public async Awaitable ConfirmDeleteAsync()
        {
            if (Busy || Screen != CharacterScreen.ConfirmDelete || Selected == null)
            {
                return;
            }
            int operation = generation;
            // Held in a local so the removal below uses the id that was sent even if Selected
            // changes.
            var character = Selected;
            Busy = true;
            Message = null;
            try
            {
                await LoginClient.DeleteCharacterAsync(Account, character.id);
                if (operation != generation)
                {
                    return;
                }
                lastSessionUse = Time.realtimeSinceStartup;
                Account.Characters = Array.FindAll(Account.Characters, c => c.id != character.id);
                // The remembered preference is cleared only when it points at the deleted
                // character.
                if (PlayerPrefs.GetString(preferenceKey) ==
                    character.id.ToString(CultureInfo.InvariantCulture))
                {
                    PlayerPrefs.DeleteKey(preferenceKey);
                }
                // Falls back to the first remaining character, or to the Create screen when none
                // are left.
                Selected = Account.Characters.Length != 0 ? Account.Characters[0] : null;
                Screen = Selected == null ? CharacterScreen.Create : CharacterScreen.Characters;
            }
            catch (Exception e)
            {
                if (operation == generation)
                {
                    Refused(e);
                }
            }
            finally
            {
                if (operation == generation)
                {
                    Busy = false;
                }
            }
        }

        public async Awaitable PlayAsync()
        {
            if (Busy || Screen != CharacterScreen.Characters || Selected == null)
            {
                return;
            }

            int operation = generation;
            // Set before the await because Tick and Retry rely on Playing for the reconnect
            // request and the remembered id.
            Playing = Selected;
            // Busy, set just after, keeps Tick from treating the not-yet-connected sync as a
            // dropped connection.
            Screen = CharacterScreen.Connecting;
            Message = null;
            Busy = true;
            try
            {
                var bundle = await LoginClient.PlayAsync(Account, Playing);
                if (operation != generation)
                {
                    return;
                }
                lastSessionUse = Time.realtimeSinceStartup;
                // From here Tick watches sync.State to detect entering the world or losing the
                // connection.
                sync.Connect(bundle);
            }
            catch (Exception e)
            {
                if (operation == generation)
                {
                    // A refused or failed play request returns to the character list with no
                    // character playing.
                    Screen = CharacterScreen.Characters;
                    Playing = null;
                    Refused(e);
                }
            }
            finally
            {
                if (operation == generation)
                {
                    Busy = false;
                }
            }
        }

        public void Tick()
        {
            if (Screen is not (CharacterScreen.Connecting or CharacterScreen.World or CharacterScreen.Reconnecting))
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            // The first tick that sees InWorld saves the played id as the remembered character and
            // flushes PlayerPrefs.
            if (sync.State == ConnectionState.InWorld)
            {
                if (Screen != CharacterScreen.World)
                {
                    PlayerPrefs.SetString(preferenceKey,
                        Playing.id.ToString(CultureInfo.InvariantCulture));
                    PlayerPrefs.Save();
                    Screen = CharacterScreen.World;
                    Message = null;
                }
                RememberSummary();
                return;
            }

            // Losing InWorld while idle and not connecting opens the reconnect window, with the
            // first attempt due immediately.
            if (Screen != CharacterScreen.Reconnecting)
            {
                if (Busy || sync.State == ConnectionState.Connecting)
                {
                    return;
                }
                sync.Disconnect();
                Screen = CharacterScreen.Reconnecting;
                Message = "Reconnecting...";
                reconnectUntil = now + ReconnectSeconds;
                nextAttempt = now;
                attempts = ReconnectConflicts = 0;
            }

            if (now >= reconnectUntil)
            {
                LogOut("Could not reconnect within 30 seconds. Please log in again.");
                return;
            }
            // At most one Retry runs at a time because Retry sets Busy before awaiting.
            if (!Busy && sync.State != ConnectionState.Connecting && now >= nextAttempt)
            {
                Retry();
            }
        }

        /// <summary>
        /// Async void started from Tick; every exception is handled inside so none escapes.
        /// </summary>
        private async void Retry()
        {
            Busy = true;
            int operation = generation;
            try
            {
                var bundle = await LoginClient.PlayAsync(Account, Playing);
                if (operation != generation)
                {
                    return;
                }
                lastSessionUse = Time.realtimeSinceStartup;
                sync.Connect(bundle);
            }
            catch (LoginException e)
            {
                if (operation != generation)
                {
                    return;
                }
                if (e.StatusCode == 409)
                {
                    ReconnectConflicts++;
                }
                // Status 0, 409 and 5xx are retried after min(4, 2^attempts) seconds, giving
                // delays of 1, 2, 4, 4 seconds; any other status logs out.
                if (e.StatusCode is 0 or 409 || e.StatusCode >= 500)
                {
                    nextAttempt = Time.realtimeSinceStartup +
                                  Mathf.Min(4f, Mathf.Pow(2f, attempts++));
                    Message = "Reconnecting... " + e.Message;
                }
                else
                {
                    LogOut("Could not reconnect: " + e.Message);
                }
            }
            catch (Exception e)
            {
                // Non-login exceptions, such as a missing native plugin, end the session through
                // Fail.
                if (operation == generation)
                {
                    Fail(e);
                }
            }
            finally
            {
                if (operation == generation)
                {
                    Busy = false;
                }
            }
        }

        /// <summary>
        /// Copies the live zone and the level from progress entry 0 into the playing summary, which
        /// is the same object held in Account.Characters, so the list shows current values.
        /// </summary>
        private void RememberSummary()
        {
            if (Playing == null || sync.Session == null)
            {
                return;
            }
            Playing.zone = sync.Zone;
            if (sync.Session.TryGetProgress(0, out var p))
            {
                Playing.level = (int)p.level;
            }
        }

        public void LeaveWorld()
        {
            if (Screen is not (CharacterScreen.Connecting or CharacterScreen.World or CharacterScreen.Reconnecting))
            {
                return;
            }
            if (sync.State == ConnectionState.InWorld)
            {
                RememberSummary();
            }
            // Invalidates any PlayAsync or Retry still awaiting so their results never reconnect.
            generation++;
            sync.Disconnect();
            Busy = false;
            Playing = null;
            Message = null;
            // After 1800 seconds without a successful LoginClient call the account is assumed
            // stale and a new login is required.
            if (Account == null || Time.realtimeSinceStartup - lastSessionUse >= SessionSeconds)
            {
                LogOut("Your session expired. Log in again.");
            }
            else
            {
                Screen = CharacterScreen.Characters;
            }
        }

        public void LogOut(string message = null)
        {
            // Bumping generation makes every in-flight operation stale before all state is reset.
            generation++;
            sync.Disconnect();
            Account = null;
            Selected = Playing = null;
            Busy = false;
            NewName = "";
            Screen = CharacterScreen.Login;
            Message = message;
        }

        private void Refused(Exception e)
        {
            // A 401 means the server rejected the session, so the user must log in again.
            if (e is LoginException login && login.StatusCode == 401)
            {
                LogOut(login.Message);
            }
            else
            {
                Message = e.Message;
            }
        }

        /// <summary>
        /// A DllNotFoundException is reported as the missing client-core plugin; every other
        /// failure shows its message.
        /// </summary>
        private void Fail(Exception e) => LogOut(e is DllNotFoundException
            ? "The client-core plugin is missing. Run scripts/build-client-plugin.sh, then restart Unity."
            : "Connection failed: " + e.Message);

        /// <summary>
        /// Disposing logs out, which also disconnects the sync system.
        /// </summary>
        public void Dispose() => LogOut();
    }
}
