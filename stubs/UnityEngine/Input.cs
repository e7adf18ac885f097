// Part of the engine stand-in (stands in for Unity's Input System): a keyboard and a mouse whose
// keys and buttons the console (or a test) presses; presses take effect in the next frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        int holdFrames;
        bool down, wasDown, release;
        public bool isPressed => down;
        public bool wasPressedThisFrame => down && !wasDown;

        // A new press of a key that is still down is released for one frame first; returns the
        // frames the press takes.
        internal int Hold(int frames)
        {
            release |= down && holdFrames == 0;
            holdFrames = System.Math.Max(holdFrames, frames);
            return release ? frames + 1 : frames;
        }

        internal void Tick()
        {
            wasDown = down;
            down = !release && holdFrames > 0;
            if (down) holdFrames--;
            release = false;
        }

        internal void Reset() { holdFrames = 0; down = wasDown = release = false; }
    }

    public sealed class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice { }

    public sealed class Keyboard : InputDevice
    {
        internal readonly Dictionary<string, KeyControl> keys = new();
        /// <summary>
        /// Never null here, unlike Unity, where Keyboard.current is null when no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; } = new();

        Keyboard()
        {
            foreach (string name in new[] { "enter", "numpadenter", "escape", "tab", "space", "f1", "up", "down", "left", "right" })
                keys[name] = new KeyControl();
            for (char c = 'a'; c <= 'z'; c++) keys[c.ToString()] = new KeyControl();
            for (char c = '0'; c <= '9'; c++) keys[c.ToString()] = new KeyControl();
        }

        // Only the keys the game reads have properties; the console can press every key.
        KeyControl K(string name) => keys[name];
        public KeyControl enterKey => K("enter"); public KeyControl numpadEnterKey => K("numpadenter");
        public KeyControl escapeKey => K("escape"); public KeyControl tabKey => K("tab");
        public KeyControl f1Key => K("f1"); public KeyControl upArrowKey => K("up");
        public KeyControl downArrowKey => K("down"); public KeyControl leftArrowKey => K("left");
        public KeyControl rightArrowKey => K("right"); public KeyControl aKey => K("a");
        public KeyControl dKey => K("d"); public KeyControl eKey => K("e"); public KeyControl fKey => K("f");
        public KeyControl iKey => K("i"); public KeyControl oKey => K("o"); public KeyControl qKey => K("q");
        public KeyControl rKey => K("r"); public KeyControl sKey => K("s"); public KeyControl tKey => K("t");
        public KeyControl wKey => K("w"); public KeyControl digit0Key => K("0");
        public KeyControl digit1Key => K("1"); public KeyControl digit2Key => K("2");
        public KeyControl digit3Key => K("3"); public KeyControl digit4Key => K("4");
        public KeyControl digit5Key => K("5"); public KeyControl digit6Key => K("6");
        public KeyControl digit7Key => K("7"); public KeyControl digit8Key => K("8");
        public KeyControl digit9Key => K("9");
    }

    public sealed class Mouse : InputDevice
    {
        internal Vector2 target = new(960, 540), pendingScroll;
        /// <summary>
        /// Never null here, unlike Unity, where Mouse.current is null without a mouse. The pointer
        /// starts at 960, 540 rather than at the real cursor, and it moves only when the console
        /// sets its target.
        /// </summary>
        public static Mouse current { get; } = new();
        public Vector2Control position { get; } = new() { value = new(960, 540) };
        public Vector2Control delta { get; } = new();
        public Vector2Control scroll { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();
    }

    // The input phase of a frame.
    internal static class InputState
    {
        internal static void Tick()
        {
            foreach (KeyControl key in Keyboard.current.keys.Values) key.Tick();
            Mouse mouse = Mouse.current;
            mouse.leftButton.Tick();
            mouse.rightButton.Tick();
            mouse.delta.value = mouse.target - mouse.position.value;
            mouse.position.value = mouse.target;
            mouse.scroll.value = mouse.pendingScroll;
            mouse.pendingScroll = Vector2.zero;
        }

        internal static void Reset()
        {
            foreach (KeyControl key in Keyboard.current.keys.Values) key.Reset();
            Mouse mouse = Mouse.current;
            mouse.leftButton.Reset();
            mouse.rightButton.Reset();
            mouse.target = mouse.position.value = new Vector2(960, 540);
            mouse.delta.value = mouse.scroll.value = mouse.pendingScroll = Vector2.zero;
        }
    }
}
