using System.Diagnostics;
using GTA;
using InteractV.Configuration;
using InteractV.Helpers;
using Support;

namespace App.Reporting
{
    /// <summary>
    /// The developer-mode frame report. Each call measures the wall time since the previous one,
    /// so a call a tick measures the frame, and every ten seconds a line with the average and
    /// worst frame and the number of ped states goes to the log.
    /// </summary>
    internal sealed class DevProfiler
    {
        private const long ReportIntervalMs = 10000;

        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long lastSampleMs = -1;
        private long windowStartMs;
        private int frames;
        private double totalFrameMs;
        private double worstFrameMs;

        /// <summary>Frames measured in the current window.</summary>
        public int FrameCount => frames;

        /// <summary>Average frame time of the current window in ms; 0 before the first frame.</summary>
        public double AverageFrameMs => frames == 0 ? 0.0 : totalFrameMs / frames;

        /// <summary>Worst frame time of the current window in ms.</summary>
        public double WorstFrameMs => worstFrameMs;

        /// <summary>
        /// Measures one frame and logs the window once ten seconds have passed. Nothing is
        /// logged outside developer mode, and the window then starts afresh.
        /// </summary>
        public void Report(Config config)
        {
            long now = clock.ElapsedMilliseconds;
            if (lastSampleMs >= 0)
            {
                Sample(now - lastSampleMs);
            }
            else
            {
                windowStartMs = now;
            }

            lastSampleMs = now;
            if (now - windowStartMs < ReportIntervalMs)
            {
                return;
            }

            if (config != null && config.DeveloperMode && frames > 0)
            {
                DebugUtils.Log(config, string.Format(
                    "[DevProfiler] {0} frames, avg {1:F1} ms ({2:F0} fps), worst {3:F1} ms, ped states {4}, game time {5}",
                    frames,
                    AverageFrameMs,
                    AverageFrameMs > 0 ? 1000.0 / AverageFrameMs : 0.0,
                    worstFrameMs,
                    PedStateRegistry.TrackedCount,
                    Game.GameTime));
            }

            Restart(now);
        }

        /// <summary>Adds one frame of the given length to the window.</summary>
        internal void Sample(double frameMs)
        {
            frames++;
            totalFrameMs += frameMs;
            if (frameMs > worstFrameMs)
            {
                worstFrameMs = frameMs;
            }
        }

        private void Restart(long now)
        {
            windowStartMs = now;
            frames = 0;
            totalFrameMs = 0.0;
            worstFrameMs = 0.0;
        }
    }
}
