/*
 * Runs the built player as a separate dotnet process in its screenshot mode against a local
 * website with one account, then checks that it exits with code 0 within 90 seconds and that each
 * expected screen picture holds that screen's text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Mmo.Website;
using Xunit;

namespace Mmo.Tests
{
    public class ScreenshotTests
    {
        // Jobs 4 and 17: the start, given the login flags and -mmo-ui-shots, logs in by itself,
        // writes a picture of every screen and quits with 0.
        [Fact]
        public void TheInterfaceShotsModeWritesEveryScreenAndQuits()
        {
            using var website = new GameWebsite(0, new[] { new KeyValuePair<string, string>("shots", "secret") });
            website.Start();
            // A new directory per run keeps old pictures from satisfying the checks.
            string directory = Path.Combine(Path.GetTempPath(), "mmo-shots-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "-mmo-server", website.Url,
                         "-mmo-user", "shots", "-mmo-password", "secret", "-mmo-ui-shots", directory })
                start.ArgumentList.Add(argument);
            // Points the child's saved preferences at their own directory beside the pictures,
            // apart from the test process's.
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = directory + "-prefs";
            using Process player = Process.Start(start);
            // Reading the output asynchronously before waiting keeps a full output pipe from
            // stalling the child while the test waits for it to exit.
            var output = player.StandardOutput.ReadToEndAsync();
            Assert.True(player.WaitForExit(90_000));
            Assert.Equal(0, player.ExitCode);
            Assert.Contains("ParticleSystemRenderer", output.Result);
            Assert.Contains("Log in", File.ReadAllText(Path.Combine(directory, "login.png")));
            Assert.Contains("> Shots · Level 1 · Town", File.ReadAllText(Path.Combine(directory, "characters.png")));
            Assert.Contains("Weapon: Ember Staff", File.ReadAllText(Path.Combine(directory, "equipment.png")));
            Assert.Contains("Mouse sensitivity", File.ReadAllText(Path.Combine(directory, "settings.png")));
        }
    }
}
