using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Godot;
using TombsAndTravellers.Rules.Host;

namespace TombsAndTravellers.Net;

/// <summary>
/// Godot surface for the host process: starts the run server as a child and
/// waits until it reports its port.
/// </summary>
public sealed partial class HostProcess: Node
{
    // How long a stopped leftover server gets to release the lock.
    private const int LeftoverWaitMs = 3000;
    private const int ReadyWaitMs = 15000;
    private const int PollMs = 100;

    private Process? _child;

    // Set while Start runs so the menu can announce a server it stopped.
    public string? StoppedLeftover { get; private set; }

    /// <summary>The game port the launcher picked, if the player chose one.</summary>
    public int? Port { get; set; }
    /// <summary>Overrides where the lock and server info live.</summary>
    public string? LockDir { get; set; }
    /// <summary>Where the child writes its log; by default the user log folder.</summary>
    public string? LogFile { get; set; }
    /// <summary>What the child may watch, by default this game.</summary>
    public (int Pid, long Start)? Parent { get; set; }
    /// <summary>The noray server to register with, if any.</summary>
    public (string Host, int Port)? Noray { get; set; }

    /// <returns>A <see cref="HostStart.Ready"/>, or a reason the server could not be reached.</returns>
    public async Task<HostStart> Start(int? startAt = null)
    {
        // Cleared first so a message from an earlier Start is never announced again.
        StoppedLeftover = null;
        var lockDir = LockDir
            ?? ProjectSettings.GlobalizePath("user://host");

        var (pid, start) = Parent ?? CurrentGame();
        var info = ServerLock.ReadInfo(lockDir);
        // Refuse only when the recorded server and its parent game are both alive and that parent
        // is not this game. A server whose parent has died is a leftover and goes on to be
        // stopped.
        if (info is not null
            && info.Pid != _child?.Id
            && ParentWatch.IsAlive(info.Pid, info.Start)
            && ParentWatch.IsAlive(info.ParentPid, info.ParentStart)
            && !(info.ParentPid == pid && info.ParentStart == start))
        {
            return new HostStart.Failed("Another game on this PC is hosting");
        }

        if (!await FreeTheLock(lockDir))
        {
            return new HostStart.Failed("Another run server is running and would not stop.");
        }

        // A fresh 16-byte random key each start, hex-encoded to 32 characters, is handed to the
        // child and returned with Ready.
        var key = System.Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        var args = HostArgs.For(
            OS.HasFeature("editor"), projectPath: ProjectSettings.GlobalizePath("res://"),
            pid: pid, start: start, hostKey: key, startAt: startAt,
            port: Port, lockDir: LockDir,
            logFile: LogFile ?? ProjectSettings.GlobalizePath("user://logs/server.log"),
            noray: Noray);

        // Each argument is added separately, so spaces in paths need no quoting.
        var startInfo = new ProcessStartInfo(OS.GetExecutablePath()) { UseShellExecute = false };
        foreach (var a in args)
        {
            startInfo.ArgumentList.Add(a);
        }

        // Only releases the old handle; a still-running earlier child is not stopped here.
        _child?.Dispose();
        try
        {
            _child = Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return new HostStart.Failed($"The server could not be started: {e.Message}");
        }
        if (_child is null)
        {
            return new HostStart.Failed("The server could not be started.");
        }

        // The server writes its info once its port is open, so wait for that.
        for (var waited = 0; waited < ReadyWaitMs; waited += PollMs)
        {
            // Up to 150 polls of 100 ms. Ready needs the info's Pid to match this child, so info
            // left by an earlier server is never taken as ready.
            await Task.Delay(PollMs);
            if (_child.HasExited)
            {
                return new HostStart.Failed($"The server exited with code {_child.ExitCode}.");
            }

            var now = ServerLock.ReadInfo(lockDir);
            if (now is not null && now.Pid == _child.Id)
            {
                return new HostStart.Ready(now.Port, key);
            }
        }

        // Killed on timeout so a late-starting child is not left running unseen.
        Stop();
        return new HostStart.Failed("The server did not open its port in time.");
    }

    public void Stop()
    {
        try
        {
            if (_child is { HasExited: false })
            {
                _child.Kill();
            }
        }
        catch (System.Exception e) when (e is System.InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // already gone
        }
    }

    private static (int, long) CurrentGame()
    {
        using var me = Process.GetCurrentProcess();
        // The start time goes with the pid, so a reused pid does not count as this game.
        return (me.Id, ParentWatch.StartOf(me));
    }

    /// <summary>
    /// Takes the lock, stopping a leftover server first. Nothing is killed unless it
    /// still looks like our server, so a reused id can never be what dies.
    /// </summary>
    private async Task<bool> FreeTheLock(string dir)
    {
        // The lock is disposed at once, so this only tests that the child can take it.
        if (TryFree(dir))
        {
            return true;
        }

        var info = ServerLock.ReadInfo(dir);
        // Killed only while pid and start time still match the info, and never our own child.
        if (info is not null && info.Pid != _child?.Id && ParentWatch.IsAlive(info.Pid, info.Start))
        {
            try
            {
                using var p = Process.GetProcessById(info.Pid);
                p.Kill();
                StoppedLeftover = "Stopped a server left from an earlier game";
            }
            catch (System.Exception e) when (e is System.ArgumentException or System.InvalidOperationException)
            {
                // It exited between the two reads.
            }
        }

        // Up to 30 polls of 100 ms for the stopped server to release the lock.
        for (var waited = 0; waited < LeftoverWaitMs; waited += PollMs)
        {
            await Task.Delay(PollMs);
            if (TryFree(dir))
            {
                return true;
            }
        }
        return false;
    }

    private static bool TryFree(string dir)
    {
        using var held = ServerLock.TryAcquire(dir);
        return held is not null;
    }
}
