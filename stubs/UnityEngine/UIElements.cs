// Part of the engine stand-in (stands in for Unity's UI Toolkit): the element tree, the controls,
// focus and UIDocument. There is no layout and nothing is drawn; the console prints the tree.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements;

public enum DisplayStyle { Flex, None }
public enum FlexDirection { Column, Row }

public record struct StyleEnum<T>(T value) where T : struct, IConvertible
{
    public static implicit operator StyleEnum<T>(T v) => new(v);
}

public record struct StyleColor(Color value)
{
    public static implicit operator StyleColor(Color v) => new(v);
}

public interface IStyle
{
    StyleEnum<DisplayStyle> display { get; set; }
    StyleColor color { get; set; }
    StyleEnum<FlexDirection> flexDirection { get; set; }
}

sealed class InlineStyle : IStyle
{
    public StyleEnum<DisplayStyle> display { get; set; }
    public StyleColor color { get; set; }
    public StyleEnum<FlexDirection> flexDirection { get; set; }
}

public sealed class FocusController
{
    public VisualElement focusedElement { get; internal set; }
}

public interface IPanel
{
    FocusController focusController { get; }
    VisualElement Pick(Vector2 point);
}

sealed class Panel : IPanel
{
    public FocusController focusController { get; } = new();
    /// <summary>
    /// Always gives null in this stub, unlike Unity, where Pick returns the topmost pickable
    /// element under the point.
    /// </summary>
    public VisualElement Pick(Vector2 point) => null;
}

public class VisualElement
{
    readonly List<VisualElement> children = new();
    internal IPanel ownPanel;
    bool enabled = true;

    public string name { get; set; }
    public IStyle style { get; } = new InlineStyle();
    public VisualElement parent { get; private set; }
    public VisualElement this[int index] => children[index];
    public IEnumerable<VisualElement> Children() => children;

    public void Add(VisualElement child) => Insert(children.Count, child);

    public void Insert(int index, VisualElement child)
    {
        child.RemoveFromHierarchy();
        children.Insert(Math.Min(index, children.Count), child);
        child.parent = this;
    }

    public void Remove(VisualElement child)
    {
        // A child that is not this element's is ignored silently in this stub, unlike Unity, which
        // throws an ArgumentException.
        if (children.Remove(child)) child.parent = null;
    }

    public void RemoveFromHierarchy() => parent?.Remove(this);

    public void Clear()
    {
        foreach (VisualElement child in children) child.parent = null;
        children.Clear();
    }

    public T Q<T>(string name = null) where T : VisualElement
    {
        if (this is T self && (name == null || this.name == name)) return self;
        foreach (VisualElement child in children)
            if (child.Q<T>(name) is T found) return found;
        return null;
    }

    public VisualElement Q(string name) => Q<VisualElement>(name);

    public void SetEnabled(bool value) => enabled = value;
    public bool enabledInHierarchy => enabled && (parent == null || parent.enabledInHierarchy);

    public IPanel panel => parent != null ? parent.panel : ownPanel;
    public FocusController focusController => panel?.focusController;

    public void Focus()
    {
        // Focuses any element that has a panel in this stub, with no focusable or enabled check,
        // unlike Unity, which focuses only an element that can grab focus.
        if (panel != null) panel.focusController.focusedElement = this;
    }

    public void Blur()
    {
        if (focusController is { } focus && focus.focusedElement == this) focus.focusedElement = null;
    }
}

public class TextElement : VisualElement
{
    string value = "";
    public string text { get => value; set => this.value = value ?? ""; }
}

public class Label : TextElement
{
    public Label(string text = "") { this.text = text; }
}

public class Button : TextElement
{
    public event Action clicked;
    public Button() { }
    public Button(Action clickEvent) { clicked += clickEvent; }
    internal void Click() => clicked?.Invoke();
}

public delegate void EventCallback<in TEventType>(TEventType evt);

public record ChangeEvent<T>(T previousValue, T newValue);

public interface INotifyValueChanged<T>
{
    T value { get; set; }
    void SetValueWithoutNotify(T newValue);
}

public static class INotifyValueChangedExtensions
{
    public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
    {
        if (control is not BaseField<T> field) return false;
        field.changed += callback;
        return true;
    }
}

public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
{
    T current;
    internal EventCallback<ChangeEvent<T>> changed;
    public string label { get; set; }

    protected BaseField(string label) { this.label = label; }

    public T value
    {
        get => current;
        set
        {
            T previous = current;
            SetValueWithoutNotify(value);
            if (!EqualityComparer<T>.Default.Equals(previous, current)) changed?.Invoke(new ChangeEvent<T>(previous, current));
        }
    }

    public virtual void SetValueWithoutNotify(T newValue) => current = newValue;
}

public class TextField : BaseField<string>
{
    public bool isPasswordField { get; set; }
    public int maxLength { get; set; } = -1;
    public TextField(string label = null) : base(label) { SetValueWithoutNotify(""); }
    public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? "");
}

public class Toggle : BaseField<bool>
{
    public Toggle(string label = null) : base(label) { }
}

public class Slider : BaseField<float>
{
    public float lowValue { get; set; }
    public float highValue { get; set; }
    public Slider(string label = null, float start = 0f, float end = 10f) : base(label)
    {
        lowValue = start;
        highValue = end;
        SetValueWithoutNotify(start);
    }
    public override void SetValueWithoutNotify(float newValue) =>
        base.SetValueWithoutNotify(Math.Clamp(newValue, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue)));
}

public class DropdownField : BaseField<string>
{
    public List<string> choices { get; set; }

    public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
    {
        this.choices = choices ?? new List<string>();
        if (defaultIndex >= 0 && defaultIndex < this.choices.Count) SetValueWithoutNotify(this.choices[defaultIndex]);
    }

    public int index
    {
        get => choices.IndexOf(value);
        set => this.value = value >= 0 && value < choices.Count ? choices[value] : null;
    }
}

public class ScrollView : VisualElement { }

public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

public class PanelSettings : ScriptableObject
{
    public PanelScaleMode scaleMode { get; set; }
    public Vector2Int referenceResolution { get; set; } = new(1200, 800);
    public PanelScreenMatchMode screenMatchMode { get; set; }
    public float match { get; set; }
}

public sealed class UIDocument : MonoBehaviour
{
    public VisualElement rootVisualElement { get; } = new() { name = "root", ownPanel = new Panel() };
    public PanelSettings panelSettings { get; set; } = ScriptableObject.CreateInstance<PanelSettings>();
}
