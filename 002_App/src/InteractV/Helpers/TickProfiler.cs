/*
 * Measures how long each script tick and the named phases inside it take. While developer mode is
 * on, it logs a summary every five seconds; in any mode, it logs a throttled warning for a single
 * phase of 250 ms or more. A caller brackets each tick with BeginTick and EndTick and marks phase
 * boundaries with Phase. At most one phase is open at a time, and opening a phase closes the
 * previous one. All state is static with no locking, and the window counters are discarded
 * whenever developer mode is left or the mod-enabled flag changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GTA;
using InteractV.Configuration;
namespace InteractV.Helpers
{
    
    public static class TickProfiler
    {
        /// <summary>
        /// Per-phase figures for the current report window in Stopwatch ticks; SlowCount counts
        /// calls that lasted at least PhaseSlowMs.
        /// </summary>
        private sealed class PhaseStats
        {
            public int Calls;
            public long TotalTicks;
            public long MaxTicks;
            public int SlowCount;
        }

        private const double TickBudgetMs = 250.0;
        /// <summary>
        /// A tick or phase during which Game.GameTime advanced by more than this many ms is treated
        /// as spanning a skipped frame and kept out of the timing statistics.
        /// </summary>
        private const int BudgetSkewGameTimeDeltaMs = 50;
        /// <summary>
        /// This is in DateTime ticks of 100 ns, compared against DateTime.UtcNow, unlike the
        /// Stopwatch-tick fields, so a spike warning appears at most once per 10 seconds of wall
        /// time.
        /// </summary>
        private const long SlowSpikeLogThrottleTicks = 10 * TimeSpan.TicksPerSecond;
        private const double PhaseSlowMs = 4.0;
        private const int TopPhaseCount = 3;

        /// <summary>
        /// Five seconds expressed in Stopwatch ticks, so it can be compared directly with
        /// differences of Stopwatch.GetTimestamp.
        /// </summary>
        private static readonly long ReportInterval =
            5L * Stopwatch.Frequency;

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; with a 10 MHz frequency one tick is 0.0001 ms,
        /// so 25,000 ticks read as 2.5 ms.
        /// </summary>
        private static readonly double MsPerTick =
            1000.0 / Stopwatch.Frequency;

        private static readonly Dictionary<string, PhaseStats> Phases =
            new Dictionary<string, PhaseStats>(StringComparer.Ordinal);

        /// <summary>
        /// The one phase currently being timed, with its start in Stopwatch ticks and in game time;
        /// it is null when nothing is open.
        /// </summary>
        private static string _openPhase;
        private static long _openPhaseStart;
        private static int _openPhaseGameTime;

        /// <summary>
        /// The longest phase of at least TickBudgetMs seen in the current tick; EndTick reads it
        /// and then clears it.
        /// </summary>
        private static string _slowTickTopPhase;
        private static double _slowTickTopMs;
        private static long _lastSlowSpikeLogUtcTicks;


        private static bool _developerMode;
        /// <summary>
        /// The mod-enabled flag the current window was opened with; null means no window is active,
        /// which forces a reset on the next developer-mode tick.
        /// </summary>
        private static bool? _modEnabled;
        private static long _windowStart;
        private static long _tickStart;
        private static int _tickGameTime;
        private static bool _measuring;
        private static int _passes;
        private static long _totalTicks;
        private static long _maxTicks;
        private static int _over8Ms;
        private static int _over16Ms;
        private static int _over33Ms;
        private static int _frameSkippedTicks;

        /// <summary>
        /// Closes a phase left open from the previous tick first, so its time is recorded before
        /// the new tick starts. A null config counts as developer mode off and mod enabled.
        /// </summary>
        public static void BeginTick(Config config)
        {
            EndPhaseNoDiagOnce();

            bool dev = config != null && config.DeveloperMode;
            bool enabled = config == null || config.ModEnabled;

            long now = Stopwatch.GetTimestamp();

            if (!dev)
            {
                // Leaving developer mode discards the window and clears _modEnabled, so
                // re-entering developer mode later starts fresh.
                if (_developerMode)
                    ResetWindow(null, now);

                _developerMode = false;
            }
            else
            {
                _developerMode = true;

                // Starts a new window on the first developer-mode tick or when the enabled flag
                // flips, so figures from the two states are never mixed.
                if (!_modEnabled.HasValue || _modEnabled.Value != enabled)
                    ResetWindow(enabled, now);
            }

            _tickStart = now;
            _tickGameTime = Game.GameTime;
            _measuring = true;

            // Every tick opens with the FrameWatchdog phase, so time before the caller's first
            // Phase call is still accounted for.
            BeginPhase(TickProfilePhases.FrameWatchdog);
        }

        public static void Phase(string name)
        {
            EndPhaseNoDiagOnce();
            BeginPhase(name);
        }

        /// <summary>
        /// Spike logging runs before the developer-mode check, so a slow phase is reported even
        /// when window statistics are off.
        /// </summary>
        public static void EndTick(Config config)
        {
            EndPhaseNoDiagOnce();

            long now = Stopwatch.GetTimestamp();
            int gameNow = Game.GameTime;

            string slowTopPhase = _slowTickTopPhase;
            double slowTopMs = _slowTickTopMs;

            _slowTickTopPhase = null;
            _slowTickTopMs = 0.0;

            if (slowTopPhase != null)
            {
                long wallNow = DateTime.UtcNow.Ticks;

                // The throttle applies across ticks: a second spike within 10 seconds of the last
                // logged one is dropped without being queued.
                if (wallNow - _lastSlowSpikeLogUtcTicks >= SlowSpikeLogThrottleTicks)
                {
                    _lastSlowSpikeLogUtcTicks = wallNow;

                    DebugUtils.Log(
                        config,
                        Strings.TickProfilerDominant + slowTopPhase +
                        Strings.TickProfilerMs + CategorizeSpike(slowTopMs) +
                        Strings.TickProfilerMetrics);
                }
            }

            // Without a matching BeginTick in developer mode there is no start time to measure
            // against, so the tick is ignored.
            if (!_developerMode || !_measuring)
            {
                _measuring = false;
                return;
            }

            bool enabled = config == null || config.ModEnabled;

            // If the enabled flag changed during the tick, the tick is discarded rather than
            // credited to either state.
            if (!_modEnabled.HasValue || _modEnabled.Value != enabled)
            {
                ResetWindow(enabled, now);
                _measuring = false;
                return;
            }

            double tickMs = (now - _tickStart) * MsPerTick;
            int gameDelta = gameNow - _tickGameTime;
            _measuring = false;

            // Example: if game time moved 70 ms during the tick, it counts only as frame-skipped
            // and leaves the average, the worst value and the thresholds untouched.
            if (gameDelta > BudgetSkewGameTimeDeltaMs)
            {
                _frameSkippedTicks++;
            }
            else
            {
                long tickTicks = now - _tickStart;

                _passes++;
                _totalTicks += tickTicks;

                if (tickTicks > _maxTicks)
                    _maxTicks = tickTicks;

                // The thresholds are cumulative: a 20 ms tick increments both _over8Ms and
                // _over16Ms, and a 40 ms tick increments all three.
                if (tickMs >= 8.0)
                    _over8Ms++;

                if (tickMs >= 16.0)
                    _over16Ms++;

                if (tickMs >= 33.0)
                    _over33Ms++;
            }

            // The window is measured from its own start, so the report comes on the first tick
            // that ends at least 5 s later and is followed at once by a fresh window.
            if (now - _windowStart >= ReportInterval)
            {
                Report(config);
                ResetWindow(enabled, now);
            }
        }

        /// <summary>
        /// Reads the elapsed time without closing the phase, so it can be called mid-tick; it
        /// returns null when no phase is open.
        /// </summary>
        public static string DescribeOpenPhase()
        {
            if (_openPhase == null)
                return null;

            double ms = (Stopwatch.GetTimestamp() - _openPhaseStart) * MsPerTick;

            return string.Format(
                TickProfilePhases.OpenPhaseFormat,
                _openPhase,
                ms);
        }

        /// <summary>
        /// Clearing _openPhase first makes any repeated call do nothing, so BeginTick, Phase and
        /// EndTick can all call this without recording a phase twice.
        /// </summary>
        private static void EndPhaseNoDiagOnce()
        {
            if (_openPhase == null) return;

            string phase = _openPhase;
            long elapsed = Stopwatch.GetTimestamp() - _openPhaseStart;
            double ms = elapsed * MsPerTick;
            int gameDelta = Game.GameTime - _openPhaseGameTime;

            _openPhase = null;

            // A phase spanning a skipped frame is dropped from both the statistics and the spike
            // candidate.
            if (gameDelta > BudgetSkewGameTimeDeltaMs)
                return;

            if (_developerMode)
                RecordPhase(phase, elapsed, ms);

            // Spike tracking happens in every mode, and only the largest qualifying phase in a
            // tick is kept.
            if (ms >= TickBudgetMs &&
                ms > _slowTickTopMs)
            {
                _slowTickTopMs = ms;
                _slowTickTopPhase = phase;
            }
        }

        private static void BeginPhase(string phase)
        {
            _openPhase = phase;
            _openPhaseStart = Stopwatch.GetTimestamp();
            _openPhaseGameTime = Game.GameTime;
        }

        /// <summary>
        /// Creates the entry on a phase's first appearance in the window; ResetWindow clears all
        /// entries.
        /// </summary>
        private static void RecordPhase(string phase, long elapsedTicks, double ms)
        {
            PhaseStats node;
            if (!Phases.TryGetValue(phase, out node))
            {
                node = new PhaseStats();
                Phases.Add(phase, node);
            }

            node.Calls++;
            node.TotalTicks += elapsedTicks;
            if (elapsedTicks > node.MaxTicks) node.MaxTicks = elapsedTicks;
            if (ms >= PhaseSlowMs) node.SlowCount++;
        }

        private static void Report(Config config)
        {
            // An empty window, for example one right after a reset, produces no log line.
            if (_passes == 0 && _frameSkippedTicks == 0)
                return;

            List<KeyValuePair<string, PhaseStats>> ranked =
                new List<KeyValuePair<string, PhaseStats>>(Phases);

            // Orders phases by their worst single call and then by total time, both descending,
            // and the loop below formats only the first TopPhaseCount of them.
            ranked.Sort(delegate(KeyValuePair<string, PhaseStats> p, KeyValuePair<string, PhaseStats> q)
            {
                int byMax = q.Value.MaxTicks.CompareTo(p.Value.MaxTicks);
                if (byMax != 0) return byMax;
                return q.Value.TotalTicks.CompareTo(p.Value.TotalTicks);
            });

            List<string> top = new List<string>(TopPhaseCount);

            for (int i = 0; i < ranked.Count && i < TopPhaseCount; i++)
            {
                PhaseStats stats = ranked[i].Value;
                // Example: 4 calls totalling 10 ms average 2.5 ms; zero calls give 0 instead of
                // dividing by zero.
                double avgMs = stats.Calls > 0 ? stats.TotalTicks * MsPerTick / stats.Calls : 0.0;
                double maxMs = stats.MaxTicks * MsPerTick;

                top.Add(string.Format(
                    TickProfilePhases.RankedPhaseFormat,
                    ranked[i].Key, FormatMs(avgMs), FormatMs(maxMs), stats.SlowCount));
            }

            double avg = _passes > 0 ? _totalTicks * MsPerTick / _passes : 0.0;
            double worst = _maxTicks * MsPerTick;
            // A null flag would read as off.
            string mode = _modEnabled.GetValueOrDefault()
                ? Strings.TickProfilerModeOn
                : Strings.TickProfilerModeOff;

            DebugUtils.Log(config,
                string.Format(TickProfilePhases.WindowHeaderFormat, mode, _passes) +
                Strings.TickProfilerAvg + FormatMs(avg) + Strings.TickProfilerWorst + FormatMs(worst) +
                global::Localization.StringTable.TextSlot51() +
                string.Format(TickProfilePhases.WindowExtremesFormat, _over8Ms, _over16Ms) +
                string.Format(TickProfilePhases.WindowFrameSkippedFormat, _over33Ms, _frameSkippedTicks) +
                Strings.TickProfilerRanked + string.Join(Strings.TickProfilerSeparator, top));
        }

        /// <summary>
        /// Pass null to mark that no window is active; now becomes the start of the new window.
        /// </summary>
        private static void ResetWindow(bool? modEnabled, long now)
        {
            _modEnabled = modEnabled;
            _windowStart = now;
            Phases.Clear();
            _passes = 0;
            _totalTicks = 0L;
            _maxTicks = 0L;
            _over8Ms = 0;
            _over16Ms = 0;
            _over33Ms = 0;
            _frameSkippedTicks = 0;
        }

        private static string FormatMs(double value)
        {
            return value.ToString(TickProfilePhases.MsFormat,
                System.Globalization.CultureInfo.InvariantCulture) + Strings.TickProfilerMsSuffix;
        }

        /// <summary>
        /// Only called with phases of at least 250 ms, so 250 to 499 ms gets TickProfilerSpikeIdle,
        /// and 1,500 ms, for example, gets TickProfilerSpikeSoft.
        /// </summary>
        private static string CategorizeSpike(double ms)
        {
            if (ms >= 4000.0) return Strings.TickProfilerSpikeCritical;
            if (ms >= 2000.0) return Strings.TickProfilerSpikeHard;
            if (ms >= 1000.0) return Strings.TickProfilerSpikeSoft;
            if (ms >= 500.0) return Strings.TickProfilerSpikeSlowFrame;
            return Strings.TickProfilerSpikeIdle;
        }
    }
}
