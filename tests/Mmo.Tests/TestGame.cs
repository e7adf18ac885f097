using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Mmo.Game;
using Mmo.Host;
using Mmo.Native;
using Mmo.Website;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mmo.Tests
{
    /// <summary>
    /// The game as the start builds it (GameScene), driven through the console's commands, against
    /// a website stand-in of its own. Every account's password is "secret".
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        [ModuleInitializer]
        internal static void KeepPrefsApart() => Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH",
            Path.Combine(Path.GetTempPath(), "mmo-tests-" + Environment.ProcessId));

        public readonly GameWebsite Website;
        internal readonly GameBootstrap Bootstrap;

        public TestGame(params string[] accounts)
        {
            Website = new GameWebsite(0, accounts.Select(a => new KeyValuePair<string, string>(a, "secret")));
            Website.Start();
            Player.Reset();
            Bootstrap = GameScene.Build().GetComponent<GameBootstrap>();
            Player.Frame();
        }

        internal CharacterFlow Flow => Bootstrap.Characters;
        internal ClientSyncSystem Sync => Bootstrap.Sync;
        internal NativeSession Session => Bootstrap.Sync.Session;
        public string Screen => UnityEngine.StandIn.Console.Picture();

        /// <summary>Runs one console command and returns the picture after it.</summary>
        public string Do(string command) => UnityEngine.StandIn.Console.Execute(command);

        /// <summary>Runs frames of a sixtieth of a second until the condition holds.</summary>
        public void Until(Func<bool> done, float seconds = 15f)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out; the screen shows:\n" + Screen);
                Player.Frame(1f / 60f);
                Thread.Sleep(1);
            }
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Player.Frame(1f / 60f);
        }

        /// <summary>Fills the login screen and clicks Log in, then waits for the reply.</summary>
        public string LogIn(string user, string password = "secret", string server = null)
        {
            Do("type Server " + (server ?? Website.Url));
            Do("type User name " + user);
            Do("type Password " + password);
            Do("click Log in");
            Until(() => !Flow.Busy);
            return Screen;
        }

        /// <summary>Logs in, creates a character of that name where the account has none, and plays it.</summary>
        public void EnterWorld(string user, string character)
        {
            LogIn(user);
            if (Flow.Screen == CharacterScreen.Create)
            {
                Do("type Name " + character);
                Do("click Create");
                Until(() => !Flow.Busy);
            }
            Do("click Play");
            Until(() => Sync.State == ConnectionState.InWorld && Flow.Screen == CharacterScreen.World && Sync.LocalId != 0);
        }

        /// <summary>Walks with the move override toward a zone point until within the distance.</summary>
        public void WalkTo(float x, float y, float within = 1f)
        {
            Until(() =>
            {
                Sync.TryGetLocalPosition(out var at);
                var goal = new Unity.Mathematics.float2(x, y);
                bool there = Unity.Mathematics.math.distance(goal, at.xz) <= within;
                Sync.MoveOverride = there ? null : Unity.Mathematics.math.normalize(goal - at.xz);
                return there;
            }, 30f);
        }

        public void Dispose()
        {
            Player.Reset();
            Website.Dispose();
        }
    }
}
