/*
 * Drives the settings window and the escape menu through console commands, then checks that
 * choices reach the screen, mouse, quality and UI-scale state, persist across a rebuilt scene, and
 * stay inside their ranges. Settings live in shared static state and saved preferences, so the
 * tests that change them restore defaults in finally blocks for later tests.
 */
using Mmo.Game;
using Mmo.Host;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace Mmo.Tests
{
    public class SettingsTests
    {
        // Job 16: the settings chosen in the window are applied, and the next start loads them again.
        [Fact]
        public void ChosenSettingsApplyAndTheNextStartLoadsThem()
        {
            using var game = new TestGame();
            try
            {
                game.Do("key escape");
                game.Do("click Settings");
                game.Do("type Display size 1280x720");
                // Clicking toggles full screen off, which the check below expects.
                game.Do("click Full screen");
                game.Do("type Mouse sensitivity 1.5");
                game.Do("type UI scale 1.2");
                string screen = game.Do("type Quality Low");
                Assert.Contains("Mouse sensitivity: 1.5", screen);
                Assert.Equal((1280, 720, false), (Screen.width, Screen.height, Screen.fullScreen));
                Assert.Equal(1.5f, ClientSettings.MouseSensitivity);
                // With UI scale 1.2 the panel's reference resolution becomes 1333 by 750; a larger
                // scale gives a smaller reference resolution.
                Assert.Equal(new Vector2Int(1333, 750), game.Bootstrap.GetComponent<UIDocument>().panelSettings.referenceResolution);

                // Overwrites the live quality and resolution, then resets and rebuilds the scene
                // as a new start would, so the checks below only pass if the saved choices are
                // loaded again; Quality Low is level 0.
                QualitySettings.SetQualityLevel(2);
                Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
                Player.Reset();
                GameScene.Build();
                Assert.Equal(0, QualitySettings.GetQualityLevel());
                Assert.Equal((1280, 720, false), (Screen.width, Screen.height, Screen.fullScreen));
            }
            finally
            {
                // Restores these defaults even when a check fails, since saved settings would
                // otherwise carry into later tests.
                ClientSettings.Display(1920, 1080, true);
                ClientSettings.Sensitivity(1f);
                ClientSettings.Quality(2);
                PlayerPrefs.DeleteKey("mmo.settings.scale");
            }
        }

        // Job 16: F1 shows the help, Escape opens the menu, whose buttons leave the world, log out and quit.
        [Fact]
        public void HelpAndTheEscapeMenuLeaveTheWorldLogOutAndQuit()
        {
            using var game = new TestGame("erin");
            game.EnterWorld("erin", "Erin");
            Assert.Contains("F1: help · Escape: menu", game.Do("key f1"));
            Assert.DoesNotContain("F1: help", game.Do("key f1"));

            game.Do("key escape");
            Assert.Contains("[ Play ]", game.Do("click Leave world"));
            Assert.Equal(CharacterScreen.Characters, game.Flow.Screen);
            game.Do("key escape");
            Assert.Contains("[ Resume ]", game.Screen);
            game.Do("click Log out");
            Assert.Equal(CharacterScreen.Login, game.Flow.Screen);
            game.Do("key escape");
            game.Do("click Quit");
            Assert.True(Player.QuitRequested);
        }

        // Settings are kept within their ranges, and the UI scale moves the panel's reference resolution.
        [Fact]
        public void SettingsAreClampedToTheirRanges()
        {
            var panel = ScriptableObject.CreateInstance<PanelSettings>();
            try
            {
                // Sensitivity 5 is held to the upper limit 2, and scale 0.1 is raised to a floor
                // that yields 1882 by 1059.
                ClientSettings.Sensitivity(5f);
                ClientSettings.Scale(0.1f, panel);
                Assert.Equal(2f, ClientSettings.MouseSensitivity);
                Assert.Equal(new Vector2Int(1882, 1059), panel.referenceResolution);
            }
            finally
            {
                ClientSettings.Sensitivity(1f);
                PlayerPrefs.DeleteKey("mmo.settings.scale");
            }
        }
    }
}
