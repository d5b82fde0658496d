using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using TombsAndTravellers.Client.Screens;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules;
using TombsAndTravellers.Rules.Characters;
using TombsAndTravellers.Rules.Host;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Run;

namespace TombsAndTravellers.Client;

/// <summary>Picks a character, then hosts or joins a game and keeps the run connected</summary>
public partial class Menu : Node
{
    private const double RetrySeconds = 3;
    private const int MaxTries = 10;
    private const double PunchSeconds = 5;
    private Screens.Screen? _screen;
    private Character? _character;
    private (string Ip, int Port) _address;
    private int _localPort;
    private string _code = "";
    private bool _welcomed;

    /// <summary>The host process we start when hosting a game</summary>
    public HostProcess Host { get; } = new();

    /// <summary>The join server settings, edited under Options</summary>
    public NetworkSettings Network { get; init; } = new("", "");

    public CharacterStore? Store { get; init; }

    public System.Func<string, int, Character, string, int, System.Action, ClientView>? ConnectRun { get; init; }

    /// <summary>Ask noray for its relay only, not the direct address</summary>
    public bool RelayOnly { get; private set; }

    public System.Action? DropRun { get; init; }

    public int? HostStartAt { get; init; }

    /// <summary>Called with the port once the game we host is ready</summary>
    public System.Action<int>? HostReady { get; init; }
    private string _hostKey = "";
    private ClientView? _view;
    private bool _started;
    private bool _saved;
    private int _xp;
    private int _tries;
    private readonly CancellationTokenSource _quit = new();

    /// <summary>This process and when it started, for the run note</summary>
    private static readonly (int Process, long Started) Me = CurrentGame();

    private static (int Process, long Started) CurrentGame()
    {
        // The process handle is disposed here; its id and start time are read before that.
        using var me = System.Diagnostics.Process.GetCurrentProcess();
        return (me.Id, ParentWatch.StartOf(me));
    }

    public override void _Ready()
    {
        AddChild(Host);
        // Notes still pending at start are applied first; a file error is only reported so the
        // menu still opens.
        try { Store!.ApplyPendingNotes(); }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            GD.PushError("Run notes could not be applied: " + e.Message);
        }
        ShowCharacters();
    }

    private void ShowCharacters() => Show(new Screens.Characters
    {
        Store = Store,
        Picked = c => ShowPlay(c),
        Options = () => Show(new Screens.Options { Network = Network, Back = ShowCharacters }),
    });

    private void ShowPlay(Character character, string status = "")
    {
        _character = character;
        var play = new Play { Character = character, Back = ShowCharacters };
        if (Network.LanAddress != "") play.Lan.TargetAddress = Network.LanAddress;
        play.Host = () => HostGame(play);
        play.Join = (host, port) => Enter(host, port, character, "");
        play.JoinCode = code => JoinByCodeSafely(play, code);
        Show(play);
        play.Idle(status);
    }

    /// <summary>Play the given plan as a bot: host, join by code or join on the LAN</summary>
    public void Autoplay(Character character, BotPlan plan)
    {
        ShowPlay(character);
        var play = (Play)_screen!;
        // The bot tasks are not awaited; each catches its own failures.
        System.Action next = plan switch
        {
            BotPlan.Host => () => play.Host!(),
            BotPlan.JoinCode join => () => { RelayOnly = join.RelayOnly; play.JoinCode!(join.Code); },
            BotPlan.JoinLan lan => () => JoinLanGame(play, lan.Port),
            null => throw new System.InvalidOperationException("empty plan"),
        };
        next();
    }

    private async Task JoinLanGame(Play play, int port)
    {
        try
        {
            // Two checks per second for LanSearchSeconds, so thirty seconds give sixty checks.
            for (int waited = 0; waited < LanSearchSeconds * 2 && IsInstanceValid(this); waited++)
            {
                var found = play.Lan.Games.FirstOrDefault(g =>
                    g.Game.Version == Codec.Version
                    && !g.Game.Started && g.Game.Port == port);
                if (found.Address is not null) { play.Join!(found.Address, found.Game.Port); return; }
                await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
            }
            GD.PushError($"BOT found no game on port {port} on the LAN");
        }
        catch (System.Exception e) when (e is not System.OperationCanceledException)
        {
            GD.PushError($"BOT joining on the LAN failed: {e}");
        }
        // Only reached when no game was joined, and the nonzero exit code marks the bot run as
        // failed.
        if (IsInstanceValid(this)) GetTree().Quit(1);
    }

    /// <summary>How long to look for the game on the LAN</summary>
    private const int LanSearchSeconds = 30;

    /// <summary>The view still waiting to see whether it needs noray's relay instead;
    /// retries leave it alone meanwhile</summary>
    private ClientView? _relayFor;
    private bool _takenOver;

    private void Show(Screens.Screen screen)
    {
        _screen?.QueueFree();
        _screen = screen;
        AddChild(screen);
    }

    private async Task HostGame(Play play)
    {
        play.Busy("Starting your game...");
        try
        {
            Host.Noray = Network.Address;
            System.Action next = await StartHost() switch
            {
                HostStart.Ready r => () =>
                {
                    HostReady?.Invoke(r.Port);
                    Enter("127.0.0.1", r.Port, _character!, r.HostKey);
                },
                HostStart.Failed f => () => play.Idle(f.Why),
                null => throw new System.InvalidOperationException("empty result"),
            };
            next();
        }
        catch (System.Exception e) when (e is not System.OperationCanceledException)
        {
            GD.PushError($"Starting the game failed: {e}");
            Host.Stop();
            // The screen is reset only if the player is still on it.
            if (IsInstanceValid(this) && _screen == play) play.Idle("Could not start your game");
        }
    }

    /// <summary>Join by code, showing any failure on the play screen</summary>
    private async Task JoinByCodeSafely(Play play, string code)
    {
        try { await JoinByCode(play, code); }
        catch (System.Exception e) when (e is not System.OperationCanceledException)
        {
            GD.PushError($"Joining by code failed: {e}");
            if (IsInstanceValid(this) && _screen == play) play.Idle("Could not join by code");
        }
    }

    private async Task JoinByCode(Play play, string code)
    {
        if (Network.Address is not { } noray)
        { play.Idle("Joining by code needs a join server: set it under Options"); return; }
        play.Busy("Looking for the game...");
        NorayJoin asked = await TombsAndTravellers.Net.Noray.Join(noray.Host, noray.Port, code, _quit.Token, RelayOnly);
        if (!IsInstanceValid(this) || _screen != play) return; // we left while waiting for noray
        System.Action next = asked switch
        {
            // Try the direct address first; the relay takes over if no welcome comes
            NorayJoin.Direct d => () =>
            {
                Enter(d.Ip, d.Port, _character!, "", d.LocalPort, code);
                // _view is the view Enter just made, or null when connecting failed at once, and
                // then there is nothing to hand to the relay.
                RelayIfSilent(_view, noray, code);
            },
            NorayJoin.Relay addr => () =>
            {
                GD.Print($"Joining through noray's relay {addr.Ip}:{addr.Port}");
                Enter(addr.Ip, addr.Port, _character!, "", addr.LocalPort, code);
            },
            NorayJoin.NotFound => () => play.Idle("No game with that code"),
            NorayJoin.Unreachable => () => play.Idle("Could not reach the join server"),
            null => throw new System.InvalidOperationException("empty result"),
        };
        next();
    }

    /// <summary>Reach the host through noray's relay instead, if no welcome came
    /// over the direct address in time</summary>
    private async Task RelayIfSilent(ClientView? view, (string Host, int Port) noray, string code)
    {
        if (view is null) return;
        // While _relayFor holds this view, Retry ignores its drops so a dead direct address is not
        // retried during the wait.
        _relayFor = view;
        try
        {
            // Gives the direct address PunchSeconds to bring a welcome before asking for the
            // relay.
            await ToSignal(GetTree().CreateTimer(PunchSeconds), SceneTreeTimer.SignalName.Timeout);
            if (!Alive(view) || _welcomed) return;
            NorayJoin asked = await TombsAndTravellers.Net.Noray.Join(noray.Host, noray.Port, code, _quit.Token, true);
            if (!Alive(view) || _welcomed) return;
            _relayFor = null; // the relay answered, so silence from here on is not a dead door
            if (asked is NorayJoin.Relay r)
            {
                GD.Print($"Joining through noray's relay {r.Ip}:{r.Port}");
                Enter(r.Ip, r.Port, _character!, "", r.LocalPort, code);
            }
            else
            {
                // No relay either: give up on this game
                DropRun!();
                Failed();
            }
        }
        catch (System.Exception e) when (e is not System.OperationCanceledException)
        {
            GD.PushError($"The relay attempt failed: {e}");
            if (Alive(view)) { DropRun!(); Failed(); }
        }
        finally { if (ReferenceEquals(_relayFor, view)) _relayFor = null; }
    }

    /// <summary>
    /// Cancels any noray request still waiting once the menu leaves the tree.
    /// </summary>
    public override void _ExitTree() => _quit.Cancel();

    private async Task<HostStart> StartHost()
    {
        // Only file and permission errors become a failed start; anything else reaches HostGame,
        // which stops the host.
        try { return await Host.Start(HostStartAt); }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return new HostStart.Failed(e.Message);
        }
    }

    public void Enter(string host, int port, Character character, string hostKey, int localPort = 0, string code = "")
    {
        _character = character;
        _address = (host, port);
        _hostKey = hostKey;
        _localPort = localPort;
        _code = code;
        // Every field from the previous game is reset, or its _started and _saved would decide
        // what Failed and BackToMenu save.
        _started = false;
        _saved = false;
        _takenOver = false;
        _welcomed = false;
        _xp = 0;
        _tries = 0;
        // With _screen null, the `_screen == play` checks in pending joins fail and they leave the
        // game alone.
        _screen?.QueueFree();
        _screen = null;
        if (Connect() is null) Failed();
    }

    private void Failed()
    {
        _view = null;
        _tries = 0;
        // A started run with nothing saved yet still gets its note applied, so progress is not
        // lost on a failed connect.
        if (_started && !_saved) Save(() => Store!.ApplyNote(_character!.Id));
        // Only hosting passes a non-empty host key, so only then is a host process ours to stop.
        if (_hostKey != "") Host.Stop();
        ShowPlay(_character!, "Could not connect to the game");
    }

    private ClientView? Connect()
    {
        // Declared first so the drop callback can refer to the view it belongs to.
        ClientView? view = null;
        view = ConnectRun!(_address.Ip, _address.Port, _character!, _hostKey, _localPort, () =>
        {
            // The connection dropped: start counting tries again
            _tries = 0;
            view!.Hud?.ShowReconnecting();
            Retry(view);
        });
        if (view is null) return null;
        _view = view;
        var client = view.Client;
        var hud = view.Hud;
        // Bound to this view, so a stale HUD's buttons return early in BackToMenu.
        hud?.UseMenu(() => BackToMenu(view, false), () => BackToMenu(view, true));
        // A reconnecting attempt shows its state on the new HUD at once.
        if (_tries > 0) hud?.ShowReconnecting();
        // A welcome proves the current path works, so the try count starts over and retries may
        // handle this view again.
        client.Welcomed += () => { _tries = 0; _welcomed = true; if (ReferenceEquals(_relayFor, view)) _relayFor = null; hud?.HideReconnecting(); };
        client.ServerLost += () => Retry(view);
        client.ProgressChanged += xp =>
        {
            // Clients from earlier attempts keep their handlers, so only the current client may
            // write the note or save.
            if (!ReferenceEquals(_view?.Client, client)) return;
            _xp = xp;
            WriteNote(client);
        };
        client.HeroFell += () => { if (ReferenceEquals(_view?.Client, client)) WriteNote(client); };
        client.RunFinished += ended =>
        {
            if (ReferenceEquals(_view?.Client, client)) SaveResult(ended);
        };
        client.RunStarted += () => _started = true;
        // Each refusal overwrites this flag, so only the latest one decides whether our host is
        // kept running.
        client.Refused += r => _takenOver = r is Refusal.TakenOver;
        // Only before the run starts; a reconnect during the run goes straight back to the HUD.
        if (!_started && hud is not null) AddWaitingRoom(view);
        return view;
    }

    /// <summary>Show the waiting room inside the HUD until the run starts, is refused or ends</summary>
    private void AddWaitingRoom(ClientView view)
    {
        var client = view.Client;
        var hud = view.Hud!;
        var room = new Screens.WaitingRoom { Client = client, Leave = hud.Leave };
        if (_hostKey != "")
        {
            if (Host.StoppedLeftover is string left) room.Notice.Text = left;
        }
        // Just after the host label
        hud.WaitingRoom = room;
        hud.AddChild(room);
        // Index plus one places the room just after the host label.
        hud.MoveChild(room, hud.HostLabel.GetIndex() + 1);
        client.RunStarted += () => room.Hide();
        client.Refused += _ => room.Hide();
        client.RunFinished += _ => room.Hide();
    }

    /// <summary>Whether this menu still exists and the view is still the current one</summary>
    private bool Alive(ClientView view) => IsInstanceValid(this) && ReferenceEquals(_view, view);

    private async Task Retry(ClientView view)
    {
        // Returning here without counting a try leaves the view to RelayIfSilent, which either
        // clears _relayFor on a welcome or reply, or drops the run itself.
        if (ReferenceEquals(_relayFor, view)) return; // still deciding: the reply keeps it, or hands it back here
        // A game never reached is not retried: the Play screen says it could not connect.
        if (!_welcomed) { if (Alive(view)) { DropRun!(); Failed(); } return; }
        // Tries reset on every drop and welcome; at ten tries three seconds apart, a host gone
        // about half a minute shows as lost.
        if (_tries >= MaxTries)
        {
            // The host may not be back at all: stop trying
            if (Alive(view)) view.Hud?.ShowLost();
            return;
        }

        // Wait first, before trying again
        await ToSignal(GetTree().CreateTimer(RetrySeconds), SceneTreeTimer.SignalName.Timeout);
        // Checked again after the wait, since the view may have been replaced or handed to the
        // relay attempt meanwhile.
        if (!Alive(view) || ReferenceEquals(_relayFor, view)) return;
        _tries++;
        // Ask noray again where the host is, in case it came back on another port
        if (_code != "" && Network.Address is { } nor)
        {
            NorayJoin asked;
            try { asked = await TombsAndTravellers.Net.Noray.Join(nor.Host, nor.Port, _code, _quit.Token, RelayOnly); }
            catch (System.Exception e) when (e is not System.OperationCanceledException)
            {
                GD.PushError($"Asking noray again failed: {e}");
                asked = new NorayJoin.Unreachable();
            }
            if (!Alive(view) || ReferenceEquals(_relayFor, view)) return;
            GD.Print("Asked noray again for the game's address");
            switch (asked)
            {
                // The next Connect uses this address and local port.
                case NorayJoin.Direct d: (_address, _localPort) = ((d.Ip, d.Port), d.LocalPort); break;
                case NorayJoin.Relay r: (_address, _localPort) = ((r.Ip, r.Port), r.LocalPort); break;
                // Nothing new: try the address we had
                case NorayJoin.NotFound or NorayJoin.Unreachable: break;
                case null: throw new System.InvalidOperationException("empty result");
            }
        }
        if (Connect() is null) Failed();
    }

    /// <summary>Write the character's run note while playing, so a game that ends is
    /// told apart from one still being played on</summary>
    private void WriteNote(RunClient client)
    {
        try
        {
            Store!.WriteNote(_character!.Id, new RunNote(_xp, client.Fallen, Me.Process, Me.Started,
                client.Welcome?.RunId ?? 0, 0));
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            GD.PushError("The run note could not be written: " + e.Message);
        }
    }

    private void SaveResult(RunEnded ended)
    {
        // When no hero matches our creature, or it has no outcome, nothing is saved.
        var own = ended.Heroes.FirstOrDefault(h => h.CreatureId == ended.YourCreatureId);
        if (own.Outcome is null) return;
        Save(() => Store!.SaveResult(_character!.Id, ended.RunId, own.Outcome, own.Xp));
    }

    private void Save(System.Action save)
    {
        // _saved is set only when the save did not throw, so a later path can still try to save.
        try { save(); _saved = true; }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException or System.InvalidOperationException)
        {
            GD.PushError("The character could not be saved: " + e.Message);
        }
    }

    private void BackToMenu(ClientView view, bool afterLoss)
    {
        // Only our client: after a Retry the first client's wiring still points here,
        // and losing a stale one must not clear the new attempt's client
        if (!ReferenceEquals(_view, view)) return;
        _view = null;
        _tries = 0;
        if (!_saved)
        {
            var id = _character!.Id;
            // When the client is not leaving, the note written during play is applied to the
            // character.
            if (!view.Client.Leaving)
            {
                Save(() => Store!.ApplyNote(id));
            }
            // A hero that fell before we left still counts
            else if (view.Client.Fallen)
            {
                // RunId falls back to 0 when no welcome ever came.
                Save(() => Store!.SaveResult(id, view.Client.Welcome?.RunId ?? 0,
                    new HeroOutcome.Fallen(), _xp));
            }
            else
            {
                Save(() => Store!.SaveLeft(id));
            }
        }
        // Our host stops if it was not taken over and the run never started or was lost
        if (_hostKey != "" && !_takenOver && (!_started || afterLoss)) Host.Stop();
        DropRun!();
        ShowCharacters();
    }
}
