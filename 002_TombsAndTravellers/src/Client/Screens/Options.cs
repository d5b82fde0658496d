/*
 * Lets the player edit the noray join server kept in NetworkSettings, then returns through Back.
 * Network must be set before _Ready, which copies its text into the field. When the setting is
 * forced, the field is locked and leaving never saves.
 */
using System;
using Godot;
using TombsAndTravellers.Rules;

namespace TombsAndTravellers.Client.Screens;

/// <summary>
/// Everything a player may want to change between runs: where to join games.
/// </summary>
public partial class Options : Screen
{
    public NetworkSettings Network { get; init; } = null!;

    public Action Back { get; set; } = () => { };

    public LineEdit NorayEdit { get; } = new() { PlaceholderText = "host:port, empty for LAN only" };

    public Label Message { get; } = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };

    public Options()
    {
        Box.AddChild(new Label { Text = "Network", HorizontalAlignment = HorizontalAlignment.Center });
        Box.AddChild(new Label { Text = "Join server (noray)" });
        Box.AddChild(NorayEdit);
        Box.AddChild(Message);
        AddButton(Box, "Back", Leave);
    }

    public override void _Ready()
    {
        NorayEdit.Text = Network.Text;
        if (!Network.Forced) return;

        NorayEdit.Editable = false;
        Message.Text = "Set by the --noray argument for this run";
    }

    void Leave()
    {
        // Nothing is saved when the trimmed text equals the stored one, for example " x:1 "
        // against "x:1".
        if (Network.Forced || NorayEdit.Text.Trim() == Network.Text)
        {
            Back();
            return;
        }

        // Save gets the untrimmed text. A null result means success; any other string is shown,
        // and the screen stays open.
        string? error = Network.Save(NorayEdit.Text);
        if (error is null) Back();
        else Message.Text = error;
    }
}
