/*
 * Measures frame or physics-tick durations in milliseconds from the first Begin call until
 * PerfScenario.MeasuredSeconds have passed or the sample buffer fills. In frame mode `_Process`
 * records the gap between successive frames; in tick mode the tree's PhysicsFrame signal opens a
 * timer and ProcessFrame closes it. Finish summarizes the samples with PerfStats, adds allocation,
 * GC and Transport byte deltas since Begin plus Extra's entries, and writes the JSON to
 * OutputFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;
using TombsAndTravellers.Rules.Perf;

namespace TombsAndTravellers.Perf;

/// Times `_Process` and writes the summary to a file.
public partial class PerfRecorder : Node
{
    public string OutputFile { get; set; } = "";
    /// Added to the JSON, so bandwidth sits next to the frame times it cost.
    public Func<Dictionary<string, object>> Extra { get; set; } = () => new();
    /// Time each physics tick instead of each frame.
    public bool PerPhysicsTick { get; set; }
    public Net.Transport Transport { get; set; }

    double[] _samples = [];
    int _count;
    long _startUsec, _lastUsec;
    long _allocStart;
    long _bytesInStart, _bytesOutStart;
    int[] _gcStart = [];
    bool _running, _started;
    const long NoTick = -1;
    long _tickStartUsec = NoTick;

    public override void _Ready()
    {
        // The mode is read only here, so setting PerPhysicsTick after the node is ready connects
        // no signals.
        if (!PerPhysicsTick) return;
        GetTree().PhysicsFrame += OpenTick;
        GetTree().ProcessFrame += CloseTick;
    }

    /// Starts timing a physics tick; one still open is closed first.
    void OpenTick()
    {
        // If two physics ticks run before a process frame, the first is closed here, so its time
        // also covers the work between the two signals.
        CloseTick();
        _tickStartUsec = (long)Time.GetTicksUsec();
    }

    void CloseTick()
    {
        if (_tickStartUsec == NoTick) return;
        var start = _tickStartUsec;
        _tickStartUsec = NoTick;
        if (_running) Sample(((long)Time.GetTicksUsec() - start) / 1000d);
    }

    public void Begin()
    {
        // Only the first Begin takes the baselines; later calls would otherwise reset them
        // mid-run.
        if (_started) return;
        _started = true;
        _samples = new double[300_000];
        _gcStart = [GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2)];
        _allocStart = GC.GetTotalAllocatedBytes();
        _bytesInStart = Transport.BytesIn;
        _bytesOutStart = Transport.BytesOut;
        _startUsec = (long)Time.GetTicksUsec();
        _lastUsec = _startUsec;
        _running = true;
    }

    public override void _Process(double delta)
    {
        if (!_running || PerPhysicsTick) return;
        var now = (long)Time.GetTicksUsec();
        // The first sample runs from Begin to this frame.
        Sample((now - _lastUsec) / 1000d);
        _lastUsec = now;
    }

    void Sample(double ms)
    {
        if (_count < _samples.Length) _samples[_count++] = ms;

        // Microseconds to seconds, e.g. 2,500,000 becomes 2.5.
        var elapsed = ((long)Time.GetTicksUsec() - _startUsec) / 1e6;
        if (elapsed >= PerfScenario.MeasuredSeconds || _count == _samples.Length) Finish(elapsed);
    }

    void Finish(double seconds)
    {
        _running = false;
        var (mean, p99) = PerfStats.Summarize(_samples.AsSpan(0, _count));
        var result = new Dictionary<string, object>
        {
            ["ms_avg"] = mean,
            ["ms_p99"] = p99,
            ["alloc_bytes_per_sample"] = (double)(GC.GetTotalAllocatedBytes() - _allocStart) / _count,
            ["gc"] = new[] { GC.CollectionCount(0) - _gcStart[0], GC.CollectionCount(1) - _gcStart[1], GC.CollectionCount(2) - _gcStart[2] },
            ["samples"] = _count,
            ["seconds"] = seconds,
            ["bytes_in"] = Transport.BytesIn - _bytesInStart,
            ["bytes_out"] = Transport.BytesOut - _bytesOutStart,
        };
        // Extra entries overwrite built-in keys of the same name.
        foreach (var (k, v) in Extra()) result[k] = v;
        File.WriteAllText(OutputFile, JsonSerializer.Serialize(result));
        GD.Print($"PERF wrote {OutputFile}");
    }
}
