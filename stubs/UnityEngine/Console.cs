// Part of the engine stand-in (stands in for Unity's display and input devices): the visible UI
// as text, and the commands that press keys, move the mouse, click and type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace UnityEngine.StandIn;

public static class Console
{
    // One line per visible element, indented two spaces per depth below the document root.
    public static string Picture()
    {
        var sb = new StringBuilder();
        foreach (var (element, depth) in Visible())
        {
            string line = Line(element);
            if (string.IsNullOrEmpty(line)) continue;
            string indent = new(' ', depth * 2);
            sb.Append(indent).Append(line.Replace("\n", "\n" + indent)).Append('\n');
        }
        return sb.ToString();
    }

    // Runs one command, then the frames it takes, and returns the picture.
    public static string Execute(string command)
    {
        for (int frames = Perform(command); frames > 0 && !Player.QuitRequested; frames--) Player.Frame();
        return Picture();
    }

    static IEnumerable<(VisualElement, int)> Visible()
    {
        foreach (GameObject go in Engine.objects.ToArray())
            if (go.activeInHierarchy)
                foreach (Component c in go.components.ToArray())
                    if (c is UIDocument { enabled: true } document)
                        foreach (VisualElement child in document.rootVisualElement.Children())
                            foreach (var item in Walk(child, 0)) yield return item;
    }

    static IEnumerable<(VisualElement, int)> Walk(VisualElement element, int depth)
    {
        if (element.style.display == DisplayStyle.None) yield break;
        yield return (element, depth);
        foreach (VisualElement child in new List<VisualElement>(element.Children()))
            foreach (var item in Walk(child, depth + 1)) yield return item;
    }

    static string Field(string label, string value) => string.IsNullOrEmpty(label) ? value : label + ": " + value;

    static string Line(VisualElement e) => e switch
    {
        Button b => b.enabledInHierarchy ? $"[ {b.text} ]" : $"( {b.text} )",
        TextElement t => t.text,
        TextField f => Field(f.label, f.isPasswordField ? new string('*', f.value.Length) : f.value)
            + (f.focusController?.focusedElement == f ? "_" : ""),
        Toggle t => (t.value ? "[x] " : "[ ] ") + t.label,
        Slider s => Field(s.label, s.value.ToString("0.###", CultureInfo.InvariantCulture)),
        DropdownField d => Field(d.label, d.value),
        _ => null,
    };

    static string LabelOf(VisualElement e) => e switch
    {
        TextField f => f.label,
        Toggle t => t.label,
        Slider s => s.label,
        DropdownField d => d.label,
        _ => null,
    };

    // Returns the number of frames the command takes (0 for show).
    internal static int Perform(string command)
    {
        string[] words = command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return 0;
        string rest = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "key": return Key(rest).Hold(1);
            case "hold": { var (name, frames) = NameAndCount(rest); return Key(name).Hold(frames); }
            case "mouse":
            {
                string[] xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (xy.Length != 2) throw new ArgumentException("use: mouse X Y");
                Mouse.current.target = new Vector2(Number(xy[0]), Number(xy[1]));
                return 1;
            }
            case "mouse-click": return MouseButton(rest).Hold(1);
            // The button stays down while the next commands run, so `mouse X Y` can drag with it.
            case "mouse-hold": { var (name, frames) = NameAndCount(rest); MouseButton(name).Hold(frames); return 1; }
            case "scroll": Mouse.current.pendingScroll = new Vector2(0, Number(rest)); return 1;
            case "click": Click(rest); return 1;
            case "type": Type(rest); return 1;
            case "wait": return Math.Max(1, Count(rest));
            case "show": return 0;
            case "quit": Application.Quit(); return 1;
            default: throw new ArgumentException("unknown command: " + command.Trim());
        }
    }

    static float Number(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v
        : throw new ArgumentException("not a number: " + text);

    static int Count(string text) => int.TryParse(text, out int v) && v >= 0 ? v : throw new ArgumentException("not a frame count: " + text);

    static (string, int) NameAndCount(string rest)
    {
        string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) throw new ArgumentException("use: NAME FRAMES");
        return (parts[0], Math.Max(1, Count(parts[1])));
    }

    static KeyControl Key(string name) => Keyboard.current.keys.TryGetValue(name.ToLowerInvariant(), out KeyControl key) ? key
        : throw new ArgumentException("unknown key: " + name);

    static ButtonControl MouseButton(string name) => name switch
    {
        "left" => Mouse.current.leftButton,
        "right" => Mouse.current.rightButton,
        _ => throw new ArgumentException("unknown mouse button: " + name),
    };

    // The first (or N-th, with TEXT#N) visible enabled button with that text or toggle with that label.
    static void Click(string rest)
    {
        string text = rest;
        int nth = 1, hash = rest.LastIndexOf('#');
        if (hash > 0 && int.TryParse(rest[(hash + 1)..], out int n) && n > 0) { text = rest[..hash]; nth = n; }
        foreach (var (element, _) in Visible())
        {
            if (!element.enabledInHierarchy || !(element is Button b && b.text == text || element is Toggle t && t.label == text) || --nth > 0)
                continue;
            element.Focus();
            if (element is Button button) button.Click();
            else ((Toggle)element).value = !((Toggle)element).value;
            return;
        }
        throw new ArgumentException("no visible enabled button or toggle: " + rest);
    }

    // Sets the visible field whose label is the longest prefix of the text, and focuses it.
    static void Type(string rest)
    {
        VisualElement field = null;
        string label = null;
        foreach (var (element, _) in Visible())
        {
            string l = LabelOf(element);
            if (!string.IsNullOrEmpty(l) && element.enabledInHierarchy && (rest == l || rest.StartsWith(l + " ", StringComparison.Ordinal))
                && (label == null || l.Length > label.Length))
            {
                field = element;
                label = l;
            }
        }
        if (field == null) throw new ArgumentException("no visible field labelled like: " + rest);
        string value = rest.Length > label.Length ? rest[(label.Length + 1)..] : "";
        switch (field)
        {
            case TextField f: f.value = f.maxLength >= 0 && value.Length > f.maxLength ? value[..f.maxLength] : value; break;
            case Toggle t: t.value = bool.TryParse(value, out bool on) ? on : throw new ArgumentException("use true or false"); break;
            case Slider s: s.value = Number(value); break;
            case DropdownField d:
                if (!d.choices.Contains(value)) throw new ArgumentException($"'{value}' is not one of: {string.Join(", ", d.choices)}");
                d.value = value;
                break;
        }
        field.Focus();
    }
}
