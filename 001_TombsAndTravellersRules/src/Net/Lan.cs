using System.Buffers.Binary;
using System.Text;

namespace TombsAndTravellers.Rules.Net;

/// <summary>One listening server as found on the LAN: the host's address supplies the rest.</summary>
public readonly record struct LanGame(ushort Version, int Port, string HostName, byte Heroes, bool Started);

/// <summary>
/// LAN discovery: one host per port, and nothing broadcast over UDP remains
/// while its game does: the TCP connection is the only packet left over once a
/// run starts, and the game ends with it.
/// </summary>
public static class Lan
{
    /// <summary>The simple port, letting clients set the address directly.</summary>
    public const int Port = 7778;

    /// <summary>Longer than any computer's name; kept to bound the packet size.</summary>
    public const int MaxNameBytes = 32;

    /// <summary>
    /// Reply layout: "TT!" at 0, version at 3, port at 5, name length at 7, hero count at 8,
    /// started flag at 9, then the name from 10.
    /// </summary>
    const int NameLengthAt = 7;
    const int FixedSize = NameLengthAt + 1 + 1 + 1;

    /// <summary>
    /// Five bytes: "TT?" then the version, low byte first.
    /// </summary>
    public static byte[] Query(ushort version) => [.."TT?"u8, (byte)version, (byte)(version >> 8)];

    /// <summary>
    /// Length must be exactly 5. The version bytes aren't checked here.
    /// </summary>
    public static bool IsQuery(ReadOnlySpan<byte> packet) =>
        packet.Length == "TT?".Length + 2 && packet[0] == 'T' && packet[1] == 'T' && packet[2] == '?';

    public static byte[] Encode(LanGame game)
    {
        byte[] name = Encoding.UTF8.GetBytes(game.HostName);
        // Cut by bytes so the length fits the one-byte field and passes the decoder's MaxNameBytes
        // check.
        if (name.Length > MaxNameBytes) name = name[..MaxNameBytes];

        byte[] packet = new byte[FixedSize + name.Length];
        "TT!"u8.CopyTo(packet);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(3), game.Version);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(5), (ushort)game.Port);
        packet[NameLengthAt] = (byte)name.Length;
        packet[NameLengthAt + 1] = game.Heroes;
        packet[FixedSize - 1] = game.Started ? (byte)1 : (byte)0;
        name.CopyTo(packet, FixedSize);
        return packet;
    }

    public static LanGame? Decode(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < FixedSize || !packet.StartsWith("TT!"u8)) return null;

        byte nameLength = packet[NameLengthAt];
        // The length must match exactly, so trailing bytes or a name longer than 32 drop the whole
        // reply.
        if (nameLength > MaxNameBytes || packet.Length != FixedSize + nameLength) return null;

        // Any nonzero started byte reads as true.
        return new LanGame(
            BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(3)),
            BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(5)),
            Encoding.UTF8.GetString(packet.Slice(FixedSize)),
            packet[NameLengthAt + 1],
            packet[FixedSize - 1] != 0);
    }
}
