/*
 * Tests FpsEtwTracker.Sample without ETW by building its private present streams through
 * reflection and inserting them into the tracker's _streams dictionary. AddStream parses the
 * StreamKind name, builds a StreamKey from kind and key, pushes each timestamp into a new
 * PresentStream and adds the pair. Frames produces evenly spaced Stopwatch timestamps. Renaming
 * any of these private types, Push or _streams breaks every test.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using IxleRen.Services;
using Xunit;

namespace IxleRen.Tests;

/// <summary>
/// The tracker's frame maths, fed through its own private ring buffers: ETW itself needs Windows.
/// </summary>
public class FpsEtwTrackerTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    private static void AddStream(FpsEtwTracker tracker, string kind, ulong key, IEnumerable<long> ticks)
    {
        var type = typeof(FpsEtwTracker);
        var streamKind = Enum.Parse(type.GetNestedType("StreamKind", BindingFlags.NonPublic)!, kind);
        var streamKey = Activator.CreateInstance(type.GetNestedType("StreamKey", BindingFlags.NonPublic)!, streamKind, key)!;
        var stream = Activator.CreateInstance(type.GetNestedType("PresentStream", BindingFlags.NonPublic)!, nonPublic: true)!;
        var push = stream.GetType().GetMethod("Push")!;
        foreach (var tick in ticks) push.Invoke(stream, [tick]);
        ((IDictionary)type.GetField("_streams", Private)!.GetValue(tracker)!).Add(streamKey, stream);
    }

    /// <summary>Timestamps of frames at a steady interval, the last one now.</summary>
    private static IEnumerable<long> Frames(int count, double intervalMs)
    {
        long now = Stopwatch.GetTimestamp();
        long step = (long)(intervalMs / 1000.0 * Stopwatch.Frequency);
        // Example: count 3 at 10 ms gives now minus 2 steps, now minus 1 step, and now.
        return Enumerable.Range(0, count).Select(i => now - (count - 1 - i) * step);
    }

    [Fact]
    public void A_steady_60_fps_stream_gives_60_fps_and_16_7_ms()
    {
        using var tracker = new FpsEtwTracker();
        // 121 timestamps give 120 intervals of 16.67 ms, two seconds of frames.
        AddStream(tracker, "Dxgi", 1, Frames(121, 1000.0 / 60));

        var metrics = tracker.Sample();

        Assert.Equal(60, metrics.Fps);
        Assert.Equal(16.7, metrics.FrametimeMs);
        Assert.Equal(60, metrics.Low1PercentFps);
        Assert.All(metrics.FramerateHistory!, bar => Assert.InRange(bar, 59.9, 60.1));
    }

    [Fact]
    public void Two_long_frames_pull_the_one_percent_low_down_but_hardly_the_average()
    {
        using var tracker = new FpsEtwTracker();
        var ticks = Frames(120, 10).ToList();
        // Two 50 ms hitches among 119 frames of 10 ms: the 99th percentile is a hitch.
        long hitch = (long)(0.040 * Stopwatch.Frequency);
        // Shifting frames 0 to 69 back by 40 ms widens only the gap between frames 69 and 70, to
        // 50 ms. The next loop does the same to the gap between frames 29 and 30.
        for (int i = 0; i < 70; i++) ticks[i] -= hitch;
        for (int i = 0; i < 30; i++) ticks[i] -= hitch;
        AddStream(tracker, "Dxgi", 1, ticks);

        var metrics = tracker.Sample();

        // The 119 intervals total 117 × 10 + 2 × 50 = 1270 ms, about 93.7 fps.
        Assert.InRange(metrics.Fps, 90, 100);
        // 1000 / 50 ms gives the expected 20 fps.
        Assert.Equal(20, metrics.Low1PercentFps);
    }

    [Fact]
    public void The_busiest_live_stream_wins_and_kernel_events_yield_to_dxgi()
    {
        using var tracker = new FpsEtwTracker();
        AddStream(tracker, "DxgKrnl", 7, Frames(241, 1000.0 / 240));
        AddStream(tracker, "Dxgi", 1, Frames(61, 1000.0 / 30));
        AddStream(tracker, "Dxgi", 2, Frames(121, 1000.0 / 60));

        // The 240 fps kernel stream gives way to the DXGI streams. Of those, the 60 fps one has
        // the most frames, so the sample reads 60.
        Assert.Equal(60, tracker.Sample().Fps);
    }

    [Fact]
    public void Stale_or_single_frames_give_zero()
    {
        using var tracker = new FpsEtwTracker();
        // Moving these frames 3 seconds into the past makes the stream stale. The D3d9 stream has
        // a single timestamp and so no interval.
        AddStream(tracker, "Dxgi", 1, Frames(100, 10).Select(t => t - 3 * Stopwatch.Frequency));
        AddStream(tracker, "D3d9", 2, [Stopwatch.GetTimestamp()]);

        var metrics = tracker.Sample();

        Assert.Equal(0, metrics.Fps);
        Assert.Equal(0, metrics.FrametimeMs);
    }
}
