using System.Linq;
using Godot;
using TombsAndTravellers.Bot;
using TombsAndTravellers.Client;
using TombsAndTravellers.Net;
using TombsAndTravellers.Perf;
using TombsAndTravellers.Rules;
using TombsAndTravellers.Rules.Characters;

namespace TombsAndTravellers;

/// <summary>
/// The main scene's script: reads the command line after the engine's "--" and sets up one
/// mode, the game with its menu, the run server or a bot player.
/// </summary>
public partial class Main : Node
{
    /// <summary>The class a bot's character is made with when the store has none by its name</summary>
    private const string BotClass = "paladin";

    public override void _Ready()
    {
        LaunchOptions options;
        try { options = LaunchOptions.Parse(OS.GetCmdlineUserArgs()); }
        catch (System.ArgumentException e)
        {
            GD.PrintErr(e.Message);
            GetTree().Quit(2);
            return;
        }

        if (options.IsServer) AddChild(new TombsAndTravellers.Net.RunServer { Options = options });
        else if (options.Bot && options.Plan is null) StartBot(options);
        else StartMenu(options);
    }

    /// <summary>The game's menu, or a bot playing its plan through the same menu</summary>
    private void StartMenu(LaunchOptions options)
    {
        bool bot = options.Bot;
        // A bot may keep its characters apart from the player's with --data-dir.
        var store = new CharacterStore(bot && options.DataDir != ""
            ? options.DataDir
            : ProjectSettings.GlobalizePath("user://characters"));
        var network = new NetworkSettings("user://settings.cfg", "", options.Noray);
        ClientView view = null;
        // --drop-after drops the first connection only; the views of the rejoins keep theirs.
        var dropAfter = options.Plan is BotPlan.JoinCode plan ? plan.DropAfterSeconds : 0;
        var menu = new Menu
        {
            Store = store,
            Network = network,
            HostStartAt = options.StartAt == 0 ? null : options.StartAt,
            // The port the hosted server listens on: --port, else the server's own default.
            Host = { Port = options.Port },
            HostReady = bot ? port => GD.Print($"BOT hosting on port {port}") : null,
            ConnectRun = (host, port, character, hostKey, localPort, rejoin) =>
            {
                // A retry replaces the view at once, so the old client lets go of the
                // multiplayer before the new one takes it.
                if (IsInstanceValid(view)) { view.GetParent()?.RemoveChild(view); view.QueueFree(); }
                var client = new RunClient();
                view = new ClientView { Client = client, Bot = bot, Rejoin = rejoin };
                view.AddChild(client);
                AddChild(view);
                var started = client.Start(host, port, character.Id, OutSim(options), InSim(options),
                    character.Name, character.Class, hostKey, localPort);
                if (started != Error.Ok)
                {
                    view.QueueFree();
                    view = null;
                    return null;
                }
                if (bot)
                    view.AddChild(new BotClient
                    {
                        Client = client,
                        ToExit = options.ToExit,
                        DropAfterSeconds = System.Threading.Interlocked.Exchange(ref dropAfter, 0),
                        Recorder = Recorder(options, client),
                    });
                return view;
            },
            DropRun = () =>
            {
                if (IsInstanceValid(view)) view.QueueFree();
                view = null;
            },
        };
        AddChild(menu);
        if (bot) menu.Autoplay(BotCharacter(store, options.Character), options.Plan);
    }

    /// <summary>The character named so in the store, made when there is none to play</summary>
    private static Character BotCharacter(CharacterStore store, string name) =>
        store.List().Select(f => f.Read).OfType<CharacterRead.Ok>().Select(ok => ok.Character)
            .FirstOrDefault(c => c.Name == name && !c.Fallen)
        ?? store.Create(name, BotClass);

    /// <summary>A bot on its own client, joining the game at --connect</summary>
    private void StartBot(LaunchOptions options)
    {
        var (host, port) = options.Connect ?? ("127.0.0.1", options.Port);
        var client = new RunClient();
        AddChild(client);
        if (client.Start(host, port, options.DevTicket, OutSim(options), InSim(options)) != Error.Ok)
        {
            GetTree().Quit(1);
            return;
        }
        AddChild(new BotClient { Client = client, ToExit = options.ToExit, Recorder = Recorder(options, client) });
    }

    /// <summary>The frame recorder for --perf, on this client's transport</summary>
    private static PerfRecorder Recorder(LaunchOptions options, RunClient client) =>
        options.PerfFile == "" ? null : new PerfRecorder { OutputFile = options.PerfFile, Transport = client.Transport };

    // Each direction gets its own simulator, as each holds its own queue; the seeds only keep
    // the two apart.
    private static Rules.Net.NetSim OutSim(LaunchOptions options) => Rules.Net.NetSim.Parse(options.NetSimSpec, 1);

    private static Rules.Net.NetSim InSim(LaunchOptions options) => Rules.Net.NetSim.Parse(options.NetSimSpec, 2);
}
