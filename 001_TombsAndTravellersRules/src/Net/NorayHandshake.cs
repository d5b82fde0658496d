using System.Text;

namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// The two-way Noray handshake: each packet reports what its
/// sender has seen of the other side (`r` once it has read a
/// packet, `x` once its handshake is complete).
/// </summary>
public sealed class NorayHandshake
{
    public const string Blast = "$rwx";

    /// <summary>
    /// Partial means packets from the other side arrive but none has yet shown it read ours.
    /// </summary>
    public bool Partial => _read && !_handshake;
    public override string ToString() => $"${(_read ? 'r' : '-')}w{(_handshake ? 'x' : '-')}";

    /// <summary>Feeds a received packet; true once the other side
    /// reports a complete handshake and ours is complete too.</summary>
    public bool Receive(string packet)
    {
        if (!packet.StartsWith('$')) return false;
        _read = true;
        // An 'r' means the other side read our packet, so our handshake is complete; a later 'x'
        // confirms theirs.
        if (packet.Contains('r')) _handshake = true;
        return packet.Contains('x') && _handshake;
    }

    public static byte[] Bytes(string text) => Encoding.ASCII.GetBytes(text);

    private bool _read;
    private bool _handshake;
}
