// Stand-in for GodotSharp 4.4.1 (not the engine): 2D/UI nodes as plain data (nothing is drawn) with their signals.
namespace Godot;

public enum HorizontalAlignment : long { Left, Center, Right, Fill }
public enum VerticalAlignment : long { Top, Center, Bottom, Fill }

public partial class TextServer : RefCounted
{
    public enum AutowrapMode : long { Off, Arbitrary, Word, WordSmart }
}

public partial class Font : Resource { }

public partial class SystemFont : Font
{
    public string[] FontNames { get; set; } = [];
}

public partial class CanvasItem : Node
{
    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = new(1, 1, 1);
    public Color SelfModulate { get; set; } = new(1, 1, 1);
    public bool TopLevel { get; set; }
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    public bool IsVisible() => Visible;
    public void SetVisible(bool visible) => Visible = visible;
    public bool IsVisibleInTree() => Visible && IsInsideTree() && (GetParent() is not CanvasItem p || p.IsVisibleInTree());
    /// <summary>
    /// Empty in this stub, unlike Godot, which schedules a fresh draw call for the item.
    /// </summary>
    public void QueueRedraw() { }
}

public partial class Control : CanvasItem
{
    public enum LayoutPreset : long
    {
        TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center,
        LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect,
    }
    [Flags] public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public enum MouseFilterEnum : long { Stop, Pass, Ignore }
    public enum GrowDirection : long { Begin, End, Both }

    public Vector2 CustomMinimumSize { get; set; }
    public Vector2 Size { get; set; }
    public Vector2 Position { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public MouseFilterEnum MouseFilter { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public string TooltipText { get; set; } = "";

    /// <summary>
    /// This method and the theme, font and focus calls below have empty bodies, unlike Godot, where
    /// they change anchors, offsets, theme lookups and the focus owner.
    /// </summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) { }
    public void AddThemeFontOverride(StringName name, Font font) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeConstantOverride(StringName name, int constant) { }
    public void GrabFocus() { }
}

public partial class Container : Control { }
public partial class BoxContainer : Container { }
public partial class VBoxContainer : BoxContainer { }
public partial class HBoxContainer : BoxContainer { }
public partial class CenterContainer : Container { }
public partial class MarginContainer : Container { }
public partial class PanelContainer : Container { }
public partial class Panel : Control { }

public partial class ColorRect : Control
{
    public Color Color { get; set; } = new(1, 1, 1);
}

public partial class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public partial class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    /// <summary>
    /// Setting this raises no Toggled in this stub, unlike Godot, which emits toggled when
    /// ToggleMode is on and the value changes.
    /// </summary>
    public bool ButtonPressed { get; set; }
    public event Action Pressed;
    public event ToggledEventHandler Toggled;

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Pressed = "pressed", Toggled = "toggled", ButtonDown = "button_down", ButtonUp = "button_up";
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    public bool Flat { get; set; }
}

public partial class LineEdit : Control
{
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public bool Editable { get; set; } = true;
    /// <summary>
    /// Not enforced here, unlike Godot, which cuts the text to this many characters when the value
    /// is above zero.
    /// </summary>
    public int MaxLength { get; set; }
    public bool Secret { get; set; }
    public event TextChangedEventHandler TextChanged;
    public event TextSubmittedEventHandler TextSubmitted;
    public void Clear() => Text = "";

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName TextChanged = "text_changed", TextSubmitted = "text_submitted";
    }
}

public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    readonly List<(string Label, int Id)> _items = new();
    int _selected = -1;
    public int Selected { get => _selected; set => Select(value); }
    public event ItemSelectedEventHandler ItemSelected;

    public void AddItem(string label, int id = -1)
    {
        _items.Add((label, id < 0 ? _items.Count : id));
        if (_items.Count == 1) Select(0);
    }
    public void Select(int idx) { _selected = idx; Text = idx >= 0 && idx < _items.Count ? _items[idx].Label : ""; }
    public int GetSelected() => Selected;
    public int GetSelectedId() => Selected < 0 ? -1 : _items[Selected].Id;
    public int GetItemCount() => _items.Count;
    public string GetItemText(int idx) => _items[idx].Label;
    public void Clear() { _items.Clear(); Select(-1); }

    public new class SignalName : BaseButton.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }
}

public partial class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    public bool IsVisible() => Visible;
}
