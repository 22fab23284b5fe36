using System.Diagnostics;

namespace Ro3Emu.Patcher;

/// <summary>
/// The steps of an update, in order; the page shows their lower-case names.
/// </summary>
public enum UpdateStage { Verify, Download, Apply }

/// <summary>
/// How far a stage is, in bytes, and the file it is at.
/// </summary>
public sealed record UpdateProgress(UpdateStage Stage, long BytesDone, long BytesTotal, string? File);

/// <summary>
/// Passes progress on at most every 100 ms, so the page isn't flooded; the first and last
/// report of each stage always pass.
/// </summary>
public sealed class ThrottledProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
{
	UpdateStage? _stage;
	long _last;

	public void Report(UpdateProgress value)
	{
		var now = Environment.TickCount64;
		if (value.Stage == _stage && value.BytesDone < value.BytesTotal && now - _last < 100) return;
		_stage = value.Stage;
		_last = now;
		report(value);
	}
}

/// <summary>
/// Download speed over the last few seconds, and the time left at that speed.
/// </summary>
public sealed class SpeedMeter
{
	readonly Stopwatch _clock = Stopwatch.StartNew();
	readonly Queue<(double Seconds, long Done)> _samples = new();

	/// <summary>Bytes per second and seconds left; both 0 until there are two samples.</summary>
	public (long Speed, long Eta) Sample(long done, long total)
	{
		var now = _clock.Elapsed.TotalSeconds;
		_samples.Enqueue((now, done));
		// A short window follows changes in speed without jumping at every chunk.
		while (_samples.Count > 2 && now - _samples.Peek().Seconds > 5) _samples.Dequeue();
		var (since, from) = _samples.Peek();
		if (now <= since || done <= from) return (0, 0);
		var speed = (done - from) / (now - since);
		return ((long)speed, (long)Math.Ceiling((total - done) / speed));
	}
}
