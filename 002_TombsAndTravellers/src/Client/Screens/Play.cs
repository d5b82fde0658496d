/*
 * Builds the multiplayer start menu in its constructor and hands each choice to the Host, Join,
 * JoinCode or Back callbacks, which do nothing until assigned. LAN games come from the child
 * LanBrowser, and each Changed event rebuilds the list of join buttons from Lan.Games. Busy and
 * Idle share one _busy flag that disables every button, LAN entries included, while a connection
 * attempt runs. Hosts with another codec version stay disabled in either state. Character must be
 * set before _Ready.
 */
using System;
using Godot;
using TombsAndTravellers.Rules;
using TombsAndTravellers.Rules.Characters;
using TombsAndTravellers.Rules.Net;

namespace TombsAndTravellers.Client.Screens;

/// <summary>
/// The start of a multiplayer run: host one, or join a host found on the LAN or
/// named by its code.
/// </summary>
public partial class Play : Screen
{
    public Character Character { get; init; } = null!;

    public Action Host { get; set; } = () => { };

    public Action<string, int> Join { get; set; } = (_, _) => { };

    public Action<string> JoinCode { get; set; } = _ => { };

    public Action Back { get; set; } = () => { };

    public Button HostButton { get; }

    public LineEdit CodeEdit { get; } = new() { PlaceholderText = "Game code" };

    public Button JoinCodeButton { get; }

    public LineEdit AddressEdit { get; } = new() { PlaceholderText = "Address, host:port" };

    public Button JoinButton { get; }

    public Label Status { get; } = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };

    public LanBrowser Lan { get; } = new();

    public VBoxContainer LanList { get; } = new();

    public Button BackButton { get; }

    /// <summary>
    /// This flag is kept so that LAN buttons created by a rebuild during an attempt also start
    /// disabled.
    /// </summary>
    bool _busy;

    public Play()
    {
        HostButton = AddButton(Box, "Host a game", () => Host());
        Box.AddChild(CodeEdit);
        JoinCodeButton = AddButton(Box, "Join by code", JoinCodePressed);
        Box.AddChild(AddressEdit);
        JoinButton = AddButton(Box, "Join", JoinPressed);
        Box.AddChild(new Label { Text = "Games on your network", HorizontalAlignment = HorizontalAlignment.Center });
        Box.AddChild(LanList);
        AddChild(Lan);
        Lan.Changed += ShowLanGames;
        Box.AddChild(Status);
        BackButton = AddButton(Box, "Back", () => Back());
    }

    public override void _Ready()
    {
        var named = new Label { Text = $"Playing as {Character.Name}", HorizontalAlignment = HorizontalAlignment.Center };
        Box.AddChild(named);
        // Index 0 places the label above the controls the constructor already added.
        Box.MoveChild(named, 0);
    }

    /// <summary>A connection attempt is in flight: show why and keep the buttons shut.</summary>
    public void Busy(string text) => Set(text, disabled: true);

    /// <summary>Nothing in flight; leave the screen usable again, with whatever state is worth showing.</summary>
    public void Idle(string text) => Set(text, disabled: false);

    void Set(string text, bool disabled)
    {
        Status.Text = text;
        _busy = disabled;
        // The "old" meta marks incompatible hosts and reads false on any button without it, so
        // Idle never enables an other-version game.
        foreach (var game in LanList.GetChildren(false))
            if (game is Button button)
                button.Disabled = disabled || (bool)button.GetMeta("old", false);
        HostButton.Disabled = disabled;
        JoinCodeButton.Disabled = disabled;
        JoinButton.Disabled = disabled;
        BackButton.Disabled = disabled;
    }

    void ShowLanGames()
    {
        // QueueFree deletes at the end of the frame, so the old buttons are only marked here while
        // the new ones are added.
        foreach (var child in LanList.GetChildren(false)) child.QueueFree();
        foreach (var (address, game) in Lan.Games)
        {
            // Only hosts of this version can be joined. Others are still listed, marked and disabled.
            bool compatible = game.Version == Codec.Version;
            Button button = AddButton(
                LanList,
                $"{game.HostName}, {game.Heroes} {(game.Heroes == 1 ? "hero" : "heroes")}" +
                (game.Started ? ", started" : "") + (compatible ? "" : " (other version)"),
                () => Join(address, game.Port));
            button.SetMeta("old", !compatible);
            button.Disabled = _busy || !compatible;
        }
    }

    void JoinCodePressed()
    {
        // Codes are trimmed and uppercased, so " ab12 " is sent as "AB12", and a blank field never
        // reaches JoinCode.
        string code = CodeEdit.Text.Trim().ToUpperInvariant();
        if (code is "") { Status.Text = "Type the game's code first"; return; }

        JoinCode(code);
    }

    void JoinPressed()
    {
        // When the text gives no host and port to deconstruct, the expected form is shown and Join
        // is not called.
        if (LaunchOptions.TryParseHostPort(AddressEdit.Text.Trim()) is not var (host, port))
        {
            Status.Text = "The address is host:port, for example 192.168.0.5:7777";
            return;
        }
        Join(host, port);
    }
}
