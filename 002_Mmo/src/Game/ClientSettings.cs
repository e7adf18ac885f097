/*
 * Stores client preferences in PlayerPrefs under "mmo.settings." keys and applies them to Unity's
 * quality, screen and UI panel settings. Each setter clamps where it has bounds, stores the value,
 * applies it right away, and saves at once. Load reapplies stored quality and resolution, and
 * Apply turns the stored UI scale into panel scaling. The read-only properties fall back to 1 when
 * nothing is stored.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Mmo.Game
{
    internal static class ClientSettings
    {
        private const string Prefix = "mmo.settings.";

        public static float MouseSensitivity =>
            PlayerPrefs.GetFloat(Prefix + "sensitivity", 1f);

        public static float UiScale =>
            PlayerPrefs.GetFloat(Prefix + "scale", 1f);

        /// <summary>
        /// A larger scale means a smaller reference resolution and so larger UI. For example, scale
        /// 1.25 gives 1280×720. A match of 0.5 weighs width and height equally.
        /// </summary>
        public static void Apply(PanelSettings panel)
        {
            panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            float scale = UiScale;
            panel.referenceResolution = new Vector2Int(
                Mathf.RoundToInt(1600f / scale),
                Mathf.RoundToInt(900f / scale));
            panel.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            panel.match = 0.5f;
        }

        public static void Load()
        {
            // The stored index is clamped to the levels that currently exist, so an out-of-range
            // value selects the nearest valid level.
            if (PlayerPrefs.HasKey(Prefix + "quality"))
            {
                QualitySettings.SetQualityLevel(
                    Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "quality"),
                        0, QualitySettings.names.Length - 1));
            }
            int width = PlayerPrefs.GetInt(Prefix + "width", 1920);
            int height = PlayerPrefs.GetInt(Prefix + "height", 1080);
            bool fullscreen = PlayerPrefs.GetInt(Prefix + "fullscreen", 1) == 1;
            // Resolution is changed only once Display has stored a choice. Until then the
            // 1920×1080 defaults are never applied.
            if (PlayerPrefs.HasKey(Prefix + "fullscreen"))
            {
                Screen.SetResolution(width, height,
                    fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
            }
        }

        public static void Display(int width, int height, bool fullscreen)
        {
            PlayerPrefs.SetInt(Prefix + "width", width);
            PlayerPrefs.SetInt(Prefix + "height", height);
            PlayerPrefs.SetInt(Prefix + "fullscreen", fullscreen ? 1 : 0);
            Screen.SetResolution(width, height,
                fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
            PlayerPrefs.Save();
        }

        public static void Scale(float scale, PanelSettings panel)
        {
            // The stored value is clamped before Apply reads it back. For example, 2 becomes 1.3,
            // which gives a reference of 1231×692 after rounding.
            PlayerPrefs.SetFloat(Prefix + "scale", Mathf.Clamp(scale, 0.85f, 1.3f));
            Apply(panel);
            PlayerPrefs.Save();
        }

        public static void Sensitivity(float sensitivity)
        {
            // Clamped to the 0.3–2 range before storing.
            PlayerPrefs.SetFloat(Prefix + "sensitivity", Mathf.Clamp(sensitivity, 0.3f, 2f));
            PlayerPrefs.Save();
        }

        public static void Quality(int index)
        {
            QualitySettings.SetQualityLevel(index);
            PlayerPrefs.SetInt(Prefix + "quality", index);
            PlayerPrefs.Save();
        }
    }
}
