/*
 * An exclusive handle on server.lock makes one process the folder's owner. The owner publishes its
 * pid, start, port and parent details to server.json, which any process can read without holding
 * the lock. Dispose removes that file and then releases the lock.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TombsAndTravellers.Rules.Host;

public sealed record ServerInfo(
	[property: JsonPropertyName("pid")] int Pid,
	[property: JsonPropertyName("start")] long Start,
	[property: JsonPropertyName("port")] int Port,
	[property: JsonPropertyName("parentPid")] int ParentPid,
	[property: JsonPropertyName("parentStart")] long ParentStart);

/// <summary>Already-running discovery and mutual exclusion for one folder.</summary>
public sealed class ServerLock : IDisposable
{
	private const string LockFile = "server.lock";
	private const string InfoFile = "server.json";

	private readonly FileStream held;
	private readonly string dir;

	private ServerLock(FileStream held, string dir) { this.held = held; this.dir = dir; }

	public static ServerLock? TryAcquire(string dir)
	{
		Directory.CreateDirectory(dir);
		try
		{
			// With FileShare.None, a second open fails with IOException while this handle stays
			// open, so TryAcquire returns null.
			return new ServerLock(new FileStream(Path.Combine(dir, LockFile),
				FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None), dir);
		}
		catch (IOException)
		{
			return null;
		}
	}

	public void Publish(int port, int parentPid, long parentStart)
	{
		using var self = Process.GetCurrentProcess();
		// Writing a pid-named temp file and moving it over server.json means readers see the old
		// file or the complete new one, never a partial write.
		var tmp = Path.Combine(dir, $"{InfoFile}.{self.Id}.tmp");
		File.WriteAllText(tmp, JsonSerializer.Serialize(
			new ServerInfo(self.Id, ParentWatch.StartOf(self), port, parentPid, parentStart)));
		File.Move(tmp, Path.Combine(dir, InfoFile), overwrite: true);
	}

	public static ServerInfo? ReadInfo(string dir)
	{
		try
		{
			using var f = new StreamReader(new FileStream(Path.Combine(dir, InfoFile),
				FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
			return JsonSerializer.Deserialize<ServerInfo>(f.ReadToEnd());
		}
		catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	public void Dispose()
	{
		// The info file is deleted before the lock is released, so this cleanup cannot remove a
		// file published by the next owner.
		try { File.Delete(Path.Combine(dir, InfoFile)); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		held.Dispose();
	}
}
