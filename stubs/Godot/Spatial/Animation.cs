// Stand-in for GodotSharp's animation nodes: plain data. Scenes carry no animation tracks, so the
// libraries are empty and playing an unknown clip leaves the player stopped, as Godot does.
namespace Godot;

public class Animation : Resource
{
    public float Length { get; set; } = 1f;
}

public class Skeleton3D : Node3D { }

public class AnimationMixer : Node
{
    internal readonly Dictionary<string, Animation> Clips = new();

    public Animation GetAnimation(StringName name) => Clips.GetValueOrDefault((string)name ?? "");
    public bool HasAnimation(StringName name) => Clips.ContainsKey((string)name ?? "");
    public string[] GetAnimationList() => Clips.Keys.ToArray();
}

public class AnimationPlayer : AnimationMixer
{
    bool _playing;
    double _position;
    readonly Queue<string> _queue = new();

    /// <summary>
    /// Setting this only stores the name, unlike Godot, where it starts that clip.
    /// </summary>
    public string CurrentAnimation { get; set; } = "";
    public double CurrentAnimationPosition => _position;
    public float SpeedScale { get; set; } = 1f;

    /// <summary>
    /// customSpeed and fromEnd are ignored and the position never advances, unlike Godot.
    /// </summary>
    public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1f, bool fromEnd = false)
    {
        var clip = (string)name is { Length: > 0 } n ? n : CurrentAnimation;
        if (!Clips.ContainsKey(clip ?? "")) return;
        if (clip != CurrentAnimation) _position = 0;
        CurrentAnimation = clip;
        _playing = true;
    }

    public void Pause() => _playing = false;
    public void Stop(bool keepState = false) { _playing = false; _position = 0; _queue.Clear(); }
    public bool IsPlaying() => _playing;
    public void Queue(StringName name) => _queue.Enqueue((string)name);
    public void Seek(double seconds, bool update = false, bool updateOnly = false) => _position = seconds;
}
