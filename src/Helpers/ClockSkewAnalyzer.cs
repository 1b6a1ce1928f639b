/*
 * Compares two snapshots, each pairing wall-clock UTC time with the millisecond monotonic tick
 * count, to judge whether wall time moved as much as real elapsed time. ClockCheckpoint.Capture
 * takes both readings at once, and Classify subtracts two checkpoints. It computes skew as wall
 * delta minus monotonic delta, picks a classification from the skew, the threshold and the resume
 * signal, logs every input, and returns the deltas with the verdict.
 */
using Microsoft.Extensions.Logging;
using System;

namespace TimeTracking.Helpers
{
    public readonly struct ClockCheckpoint
    {
        public DateTime UtcNow { get; }
        public long TickCount64 { get; }

        public ClockCheckpoint(DateTime utcNow, long tickCount64)
        {
            UtcNow = utcNow;
            TickCount64 = tickCount64;
        }

        public static ClockCheckpoint Capture()
        {
            // Both clocks are read back to back so the pair describes one instant.
            return new ClockCheckpoint(DateTime.UtcNow, Environment.TickCount64);
        }
    }

    public readonly struct ClockSkewResult
    {
        public ClockSkewClassification Classification { get; }
        public TimeSpan WallDelta { get; }
        public TimeSpan MonotonicDelta { get; }
        public TimeSpan Skew { get; }

        public ClockSkewResult(
            ClockSkewClassification classification,
            TimeSpan wallDelta,
            TimeSpan monotonicDelta,
            TimeSpan skew)
        {
            Classification = classification;
            WallDelta = wallDelta;
            MonotonicDelta = monotonicDelta;
            Skew = skew;
        }
    }

    public class ClockSkewAnalyzer
    {
        private readonly ILogger<ClockSkewAnalyzer> _logger;

        public ClockSkewAnalyzer(ILogger<ClockSkewAnalyzer> logger)
        {
            _logger = logger;
        }

        public ClockSkewResult Classify(
            ClockCheckpoint previous,
            ClockCheckpoint current,
            bool nativeResumeSignaled,
            TimeSpan clockDiscrepancyThreshold)
        {
            var wallDelta = current.UtcNow - previous.UtcNow;
            // TickCount64 counts milliseconds, so the tick difference converts directly.
            var monotonicDelta = TimeSpan.FromMilliseconds(current.TickCount64 - previous.TickCount64);
            // Positive skew means the wall clock advanced more than the tick count. Example: wall
            // delta 10 min and monotonic delta 2 min give a skew of +8 min.
            var skew = wallDelta - monotonicDelta;

            ClockSkewClassification classification;
            // Tested first, so a large backwards jump is reported as rollback even when a resume
            // was signaled. Example: wall 1 min, monotonic 6 min, skew -5 min, threshold 2 min
            // gives ClockRollback.
            if (skew < TimeSpan.Zero && skew.Duration() > clockDiscrepancyThreshold)
            {
                classification = ClockSkewClassification.ClockRollback;
            }
            else if (nativeResumeSignaled && wallDelta > monotonicDelta)
            {
                classification = ClockSkewClassification.LikelyHibernation;
            }
            else if (skew > clockDiscrepancyThreshold)
            {
                classification = nativeResumeSignaled
                    ? ClockSkewClassification.LikelyHibernation
                    : ClockSkewClassification.UnexplainedForwardJump;
            }
            else
            {
                // Covers small skews in either direction that stay within the threshold.
                classification = ClockSkewClassification.Normal;
            }

            var result = new ClockSkewResult(classification, wallDelta, monotonicDelta, skew);

            _logger.LogInformation(
                "ClockSkewAnalyzer.Classify result: {Classification}. PreviousUtc: {PreviousUtc:yyyy-MM-dd HH:mm:ss.fff}, CurrentUtc: {CurrentUtc:yyyy-MM-dd HH:mm:ss.fff}, PreviousTick: {PreviousTick}, CurrentTick: {CurrentTick}, WallDelta: {WallDelta}, MonotonicDelta: {MonotonicDelta}, Skew: {Skew}, NativeResumeSignaled: {NativeResumeSignaled}, ClockDiscrepancyThreshold: {ClockDiscrepancyThreshold}",
                result.Classification,
                previous.UtcNow,
                current.UtcNow,
                previous.TickCount64,
                current.TickCount64,
                result.WallDelta,
                result.MonotonicDelta,
                result.Skew,
                nativeResumeSignaled,
                clockDiscrepancyThreshold);

            return result;
        }
    }
}
