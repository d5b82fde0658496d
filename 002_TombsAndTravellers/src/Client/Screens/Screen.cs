/*
 * Gives every menu page a full-rect root whose CenterContainer holds Box, a column at least 560
 * pixels wide that subclasses fill in their constructors. AddButton creates a button, adds it
 * under any parent node, and wires its press to the handler.
 */
using System;
using System.Threading.Tasks;
using Godot;

namespace TombsAndTravellers.Client.Screens;

/// <summary>
/// A full-screen menu page: a centred column of controls.
/// </summary>
public abstract partial class Screen : Godot.Control
{
    protected readonly VBoxContainer Box = new() { CustomMinimumSize = new Vector2(560, 0) };

    protected Screen()
    {
        SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
        var center = new CenterContainer();
        center.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
        center.AddChild(Box);
        AddChild(center);
    }

    protected static Button AddButton(Node parent, string text, Func<Task> onPressed)
    {
        var button = new Button { Text = text };
        button.Pressed += async () => await onPressed();
        parent.AddChild(button);
        return button;
    }

    /// <summary>
    /// A plain action is wrapped in an already completed task, so both overloads share one way of
    /// wiring Pressed.
    /// </summary>
    protected static Button AddButton(Node parent, string text, Action onPressed) =>
        AddButton(parent, text, () => { onPressed(); return Task.CompletedTask; });
}
