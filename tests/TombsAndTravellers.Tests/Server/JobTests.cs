/*
 * Runs the whole program in one process through Loop. It checks a server's lock folder, published
 * port and exit once its parent process ends; bots connecting over loopback, one of them through
 * simulated lag and loss, and bad command lines; and the --perf figure files. The Loop constructor
 * already starts the server, so each test only adds clients or bots.
 */
using System.Diagnostics;
using System.Text.Json;
using TombsAndTravellers.Rules.Host;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Run;

namespace TombsAndTravellers.Tests.Server;

/// <summary>Jobs 13, 14, 16 and 17, started through the main scene as the runner starts them.</summary>
[Collection("loopback")]
public class JobTests
{
    [Fact]
    public void ServerHoldsItsFolderPublishesItsPortAndEndsWithItsParent()
    {
        // The server watches this `sleep 60` process as its parent by id and start time, so
        // killing it later must end the server.
        using var parent = Process.Start("sleep", "60");
        using var loop = new Loop("--start-at", "1", "--host-key", "K",
            "--parent-pid", parent.Id.ToString(), "--parent-start", ParentWatch.StartOf(parent).ToString());
        Assert.Equal(loop.Port, ServerLock.ReadInfo(loop.Dir)!.Port);

        // The port differs by 4000, so the exit with code 1 comes from the lock folder being held.
        var second = loop.Main("--server", "--port", (loop.Port + 4000).ToString(), "--lock-dir", loop.Dir);
        Assert.True(loop.Until(() => second.HasQuit));
        Assert.Equal(1, second.ExitCode);

        var a = loop.Joined("a");
        // With --start-at 1, this single join starts the run.
        Assert.True(loop.Until(() => a.Last<RunStarted>() != null));
        parent.Kill();
        parent.WaitForExit();
        // Loop.Until steps 1/30 s per frame, so 200 frames allow about 6.7 simulated seconds for
        // the server to quit.
        Assert.True(loop.Until(() => loop.ServerHost.HasQuit, 200));
        Assert.Equal(0, loop.ServerHost.ExitCode);
        Assert.IsType<RunState.Ended.Abandoned>(a.Last<RunEnded>()!.State);
        Assert.IsType<HeroOutcome.LeftSafely>(a.Last<RunEnded>()!.Heroes.Single().Outcome);
        // Ending also removes the port info from the lock folder.
        Assert.Null(ServerLock.ReadInfo(loop.Dir));
    }

    [Fact]
    public void TwoConnectBotsSeeEachOtherOneOverABadNetwork()
    {
        using var loop = new Loop();
        var address = $"127.0.0.1:{loop.Port}";
        var bots = new[]
        {
            loop.Main("--bot", "--connect", address),
            loop.Main("--bot", "--connect", address, "--netsim", "lag=100,jitter=20,loss=5"),
        };
        // An unreadable address and an unreadable netsim value each end with exit code 2.
        var malformed = new[] { loop.Main("--bot", "--connect", "nowhere"), loop.Main("--bot", "--netsim", "lag=x") };

        Assert.True(loop.RealUntil(() => bots.All(b => b.HasQuit), 40));
        // Exit code 0 is the bot's "saw two or more creatures in one snapshot".
        Assert.All(bots, b => Assert.Equal(0, b.ExitCode));
        Assert.All(malformed, b => Assert.Equal(2, b.ExitCode));
    }

    /// <summary>Real time: the figures cover a minute after ten seconds' warm-up.</summary>
    [Fact]
    public void PerfWritesTheServersAndTheBotsFigures()
    {
        var files = new[] { Path.GetTempFileName(), Path.GetTempFileName() };
        // GetTempFileName creates each file, so both are deleted first; otherwise File.Exists
        // could not show that the server wrote its own.
        File.Delete(files[0]);
        File.Delete(files[1]);
        using var loop = new Loop("--perf", files[0]);
        var bot = loop.Main("--bot", "--connect", $"127.0.0.1:{loop.Port}", "--perf", files[1]);

        Assert.True(loop.RealUntil(() => bot.HasQuit && File.Exists(files[0]), 120));
        foreach (var file in files)
        {
            var figures = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            foreach (var key in new[] { "ms_avg", "ms_p99", "bytes_in", "bytes_out" })
                Assert.True(figures.GetProperty(key).GetDouble() >= 0);
            Assert.True(figures.GetProperty("samples").GetInt32() > 1000);
            File.Delete(file);
        }
    }
}
