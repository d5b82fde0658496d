// Stand-in for GodotSharp's positional audio: plain data, nothing is heard.
namespace Godot;

public class AudioStream : Resource { }

public class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long { Format8Bits = 0, Format16Bits = 1, ImaAdpcm = 2, Qoa = 3 }

    public byte[] Data { get; set; } = [];
    public FormatEnum Format { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }
}

public class AudioStreamPlayer3D : Node3D
{
    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }
    public float UnitSize { get; set; } = 10f;
    public float MaxDistance { get; set; }
    /// <summary>
    /// Stays true until Stop; Godot clears it when the stream ends.
    /// </summary>
    public bool Playing { get; set; }

    public void Play(float fromPosition = 0f) => Playing = Stream != null;
    public void Stop() => Playing = false;
}
