using System.Diagnostics;

namespace TombsAndTravellers.Rules.Host;

public static class ParentWatch
{
	/// <summary>On Linux the starttime from /proc when it parses; otherwise the UTC start time
	/// in DateTime ticks. Only values of the same process are ever compared.</summary>
	public static long StartOf(Process p) =>
		OperatingSystem.IsLinux() && StartTicksFromStat(File.ReadAllText($"/proc/{p.Id}/stat")) is { } t
			? t
			: p.StartTime.ToUniversalTime().Ticks;

	/// <summary>/proc/pid/stat starttime is the 22nd field. The comm field can contain spaces
	/// and parentheses, so parsing starts after its closing one.</summary>
	public static long? StartTicksFromStat(string stat)
	{
		// After the comm field the state is index 0, so starttime, the 22nd field, lands at index
		// 19.
		var fields = stat[(stat.LastIndexOf(')') + 1)..]
			.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// Too few fields or a non-number gives null, which makes StartOf fall back to StartTime.
		return fields.Length > 19 && long.TryParse(fields[19], out var t) ? t : null;
	}

	public static bool IsAlive(int pid, long startTicks)
	{
		try
		{
			using var p = Process.GetProcessById(pid);
			// Matching the start time stops a reused pid from counting as the parent.
			return !p.HasExited && StartOf(p) == startTicks;
		}
		catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
			or IOException or System.ComponentModel.Win32Exception or NotSupportedException)
		{
			// A process that is gone or unreadable counts as not alive.
			return false;
		}
	}
}
