/*
 * Builds the argument array for launching a headless game process. Engine options come first, then
 * a "--" separator, then server options carrying the host key, the parent's pid and start value,
 * and any given start tick, port, lock folder and noray address.
 */
namespace TombsAndTravellers.Rules.Host;

/// <summary>Command line for one headless game process. Editor runs also pass the project
/// path.</summary>
public static class HostArgs
{
	public static string[] For(bool editor, string projectPath, int pid, long start, string hostKey,
		int? startAt = null, int? port = null, string? lockDir = null, string? logFile = null,
		(string Host, int Port)? noray = null)
	{
		var a = new List<string> { "--headless" };
		if (editor) a.AddRange(["--path", projectPath]);
		if (logFile is not null) a.AddRange(["--log-file", logFile]);
		a.AddRange(["--", "--server", "--host-key", hostKey,
			"--parent-pid", pid.ToString(),
			"--parent-start", start.ToString()]);
		if (startAt is { } i) a.AddRange(["--start-at", i.ToString()]);
		if (port is { } p) a.AddRange(["--port", p.ToString()]);
		if (lockDir is not null) a.AddRange(["--lock-dir", lockDir]);
		if (noray is { } n)
		{
			a.Add("--noray");
			// A host containing ':' is bracketed, so host "::1" with port 8890 becomes
			// "[::1]:8890".
			a.Add((n.Host.Contains(':') ? $"[{n.Host}]" : n.Host) + $":{n.Port}");
		}
		return [.. a];
	}
}
