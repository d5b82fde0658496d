using Godot;
using Xunit.Abstractions;
using TombsAndTravellers.Client;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules.Net;
using static TombsAndTravellers.Tests.Game.Party;

namespace TombsAndTravellers.Tests.Game;

[Collection("loopback")]
public sealed class RunTests
{
    readonly ITestOutputHelper _out;
    public RunTests(ITestOutputHelper o) => _out = o;

    [Fact]
    public void Explore()
    {
        using var party = new Party(18301, "--start-at", "2");
        var a = party.Join("Ada");
        var b = party.Join("Bob", "ranger");
        var ok = party.Until(() => View(a)?.Client.Hero != null && View(b)?.Client.Hero != null, 300);
        _out.WriteLine($"ok {ok} a {View(a)?.Client.Welcome} b {View(b)?.Client.Welcome}");
        foreach (var h in new[] { party.ServerHost, a, b }) foreach (var e in h.Errors) _out.WriteLine("ERR " + e);
        Assert.True(ok);
        var ca = ClientOf(a);
        var start = ca.Hero!.Position;
        a.Do(() => Input.ActionPress("move_forward"));
        party.Until(() => false, 30);
        a.Do(() => Input.ActionRelease("move_forward"));
        party.Until(() => false, 10);
        var server = party.Creature(ca.Welcome!.YourCreatureId).Position;
        var seen = View(b)!.Remote.Visuals.GetValueOrDefault(ca.Welcome.YourCreatureId)?.Position;
        _out.WriteLine($"start {start} now {ca.Hero.Position} server {server} seen by b {seen}");
    }
}
