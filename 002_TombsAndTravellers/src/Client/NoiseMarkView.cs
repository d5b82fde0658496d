using Godot;

namespace TombsAndTravellers.Client;

/// <summary>The mark of a noise the hero heard - a ring that grows and fades, with a beep</summary>
public partial class NoiseMarkView: Node3D
{
    /// <summary>How long the mark lives</summary>
	public const float Seconds = 1f;
    private const float MaxRadius = 1.5f;
    private const int SampleRate = 22050;

    // 16-bit PCM in a WAV stream, made once and shared by every mark
    private static AudioStreamWav _beep;

    private float _age;
    private StandardMaterial3D _ring;
    private MeshInstance3D _disc;

    public override void _Ready()
    {
        _ring = new StandardMaterial3D
        {
            AlbedoColor = Colors.White,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };
        _disc = GetNode<MeshInstance3D>("Ring");
        _disc.MaterialOverride = _ring;
        _disc.Scale = new Vector3(0.1f, 0.02f, 0.1f);

        AudioStreamPlayer3D beep = GetNode<AudioStreamPlayer3D>("Beep");
        // Built on the first mark's _Ready and reused by every later mark.
        beep.Stream = _beep ??= MakeBeep();
        beep.Play(); // The 3D player fades it with distance
    }

    public override void _Process(double delta)
    {
        _age += (float)delta;
        if (_age >= Seconds)
        {
            QueueFree();
            return;
        }
        // t runs from 0 toward 1 and never reaches it, because the mark is freed at Seconds.
        float t = _age / Seconds;
        float radius = Mathf.Lerp(0.1f, MaxRadius, t);
        _disc.Scale = new Vector3(radius, 0.02f, radius);
        // Alpha falls from 1 toward 0 as the ring grows from 0.1 to MaxRadius.
        _ring.AlbedoColor = new Color(1f, 1f, 1f, 1f - t);
    }

    /// <summary>A 0.15s decaying 440 Hz tone</summary>
    private static AudioStreamWav MakeBeep()
    {
        const float frequency = 440f;
        // 6614 bytes make 3307 16-bit samples, and 3307 / 22050 is about 0.15 s.
        byte[] data = new byte[6614];
        for (int i = 0; i < data.Length / 2; i++)
        {
            float decay = 1f - i / (data.Length / 2f);
            // Half amplitude keeps the peak near 16383, well inside a short.
            short sample = (short)(Mathf.Sin(2f * Mathf.Pi * frequency * i / SampleRate) * decay * 32767f * 0.5f);
            // Low byte first, which is little-endian.
            data[2 * i] = (byte)(sample & 0xFF);
            data[2 * i + 1] = (byte)((sample >> 8) & 0xFF);
        }
        return new AudioStreamWav
        {
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = SampleRate,
            Stereo = false,
            Data = data
        };
    }
}
