using Godot;
using TombsAndTravellers.Client.Screens;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules.Net;

namespace TombsAndTravellers.Client;

/// <summary>
/// What the player sees over the run: the game code, reconnecting and lost, the menu on
/// ui_cancel, watching allies once fallen, and the End screen.
/// </summary>
public partial class Hud : Control
{
    public RunClient Client { get; set; }
    public PlayerInput Input { get; set; }

    /// <summary>Starts trying again after the game was lost</summary>
    public Action Rejoin { get; set; } = () => { };

    /// <summary>The game code, for the host; the waiting room sits just after it</summary>
    public Label HostLabel { get; } = new();

    /// <summary>The waiting room, while the menu shows one</summary>
    public WaitingRoom WaitingRoom { get; set; }

    /// <summary>True while a menu or screen is up and the hero takes no input</summary>
    public bool Blocking => _menu.Visible || _lost.Visible || _end.Visible || WaitingRoom is { Visible: true };

    readonly Label _reconnecting = new() { Text = "Reconnecting...", HorizontalAlignment = HorizontalAlignment.Center, Visible = false };
    readonly Label _watch = new() { HorizontalAlignment = HorizontalAlignment.Center, Visible = false };
    readonly Label _lostText = new() { HorizontalAlignment = HorizontalAlignment.Center };
    readonly Button _tryAgain;
    readonly Control _menu;
    readonly Control _lost;
    readonly End _end = new() { Visible = false };
    // The menu's ways back: leaving by choice, and after the game is lost.
    Action _leave = () => { };
    Action _afterLoss = () => { };

    public Hud()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Clicks on the world go through to the player's input.
        MouseFilter = MouseFilterEnum.Ignore;
        AddChild(HostLabel);
        _reconnecting.SetAnchorsPreset(LayoutPreset.TopWide);
        AddChild(_reconnecting);
        _watch.SetAnchorsPreset(LayoutPreset.BottomWide);
        _watch.GrowVertical = GrowDirection.Begin;
        AddChild(_watch);
        AddChild(_menu = Column(Press("Back to the run", () => _menu.Hide()), Press("Leave the run", Leave)));
        _tryAgain = Press("Try again", () => Rejoin());
        AddChild(_lost = Column(_lostText, _tryAgain, Press("Back to your characters", () => _afterLoss())));
        // Built with the node paths End reads.
        _end.SetAnchorsPreset(LayoutPreset.FullRect);
        var box = new VBoxContainer { Name = "Box" };
        box.AddChild(new Label { Name = "Title", HorizontalAlignment = HorizontalAlignment.Center });
        box.AddChild(new Label { Name = "Heroes" });
        box.AddChild(new Button { Name = "Quit", Text = "Back to your characters" });
        var center = new CenterContainer { Name = "Center" };
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        center.AddChild(box);
        _end.AddChild(center);
        _end.Quit = () => _leave();
        AddChild(_end);
    }

    public override void _Ready()
    {
        // An empty code: hosted without the join server, so there is no code to give.
        Client.HostInfoReceived += code => HostLabel.Text = code == "" ? "" : $"Game code: {code}";
        // The menu retries on its own; this only says so until the next welcome.
        Client.ServerLost += ShowReconnecting;
        Client.LeftRun += () => _leave();
        Client.Refused += why => Lost(Why(why), canRetry: false);
        // The server's Spectate may come before the snapshot showing the fall; its ally stays named.
        Client.HeroFell += () => { if (Client.Watched is null) Watching("You fell. Click to watch an ally"); };
        Client.WatchedChanged += id => Watching($"Watching {Client.NameOf(id)}. Click for the next ally");
        Client.RunFinished += ended =>
        {
            _menu.Hide();
            _lost.Hide();
            _watch.Hide();
            _reconnecting.Hide();
            WaitingRoom?.Hide();
            _end.Present(ended, Client.NameOf);
        };
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // While a jump is aimed, ui_cancel only drops the aim (PlayerInput).
        if (e.IsActionPressed("ui_cancel") && !_lost.Visible && !_end.Visible && !Input.AimingJump)
            _menu.Visible = !_menu.Visible;
        // Once fallen, primary and secondary cycle through the living allies.
        else if (Client.Fallen && !Blocking && (e.IsActionPressed("primary") || e.IsActionPressed("secondary")))
            Client.CycleWatched(e.IsActionPressed("primary") ? 1 : -1);
    }

    /// <summary>Where the menu's buttons lead</summary>
    public void UseMenu(Action leave, Action afterLoss) => (_leave, _afterLoss) = (leave, afterLoss);

    /// <summary>Leave the run by choice; back to the menu once the server has let us go</summary>
    public void Leave()
    {
        Client.Leave();
        // Unconnected, the goodbye goes nowhere and no LeftRun follows.
        if (Client.Multiplayer.MultiplayerPeer?.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Connected)
            _leave();
    }

    public void ShowReconnecting()
    {
        _lost.Hide();
        _reconnecting.Show();
    }

    public void HideReconnecting() => _reconnecting.Hide();

    public void ShowLost() => Lost("The connection to the game is lost", canRetry: true);

    void Lost(string text, bool canRetry)
    {
        _reconnecting.Hide();
        _menu.Hide();
        WaitingRoom?.Hide();
        _lostText.Text = text;
        _tryAgain.Visible = canRetry;
        _lost.Show();
    }

    void Watching(string text)
    {
        _watch.Text = text + ", right click for the one before.";
        _watch.Show();
    }

    static string Why(Refusal refusal) => refusal switch
    {
        Refusal.BadCharacter => "The game could not read your character",
        Refusal.Full => "The game is full",
        Refusal.Started => "The run has already started",
        Refusal.LeftByChoice => "You left this run and cannot come back",
        Refusal.Outdated => "The game runs another version",
        Refusal.TakenOver => "Your character joined this game again elsewhere",
        _ => "The game refused you",
    };

    // A centred column of controls, hidden until needed.
    static CenterContainer Column(params Control[] items)
    {
        var box = new VBoxContainer();
        foreach (Control item in items) box.AddChild(item);
        var center = new CenterContainer { Visible = false };
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        center.AddChild(box);
        return center;
    }

    static Button Press(string text, Action pressed)
    {
        var button = new Button { Text = text };
        button.Pressed += pressed;
        return button;
    }
}
