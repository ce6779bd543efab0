/*
 * Runs a short scripted victory phase for the winners of a decided gang fight, and loads patrol
 * tuning from merged XML. Engage gathers the winners who are alive and not player-controlled,
 * leader first and then allies. It clears their tasks, turns them toward the losing leader and
 * passes each to the motivate callback with a random claim phrase. Each Ped is then queued with a
 * staggered release time. ReleaseExpired, given the current time, takes due entries, unblocks
 * events, switches them to unarmed, sends them to a scenario or to wander, then marks them no
 * longer needed. GangConfig.Load starts from field defaults and overwrites them from each merged
 * document, clamping every value to a floor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;
using Animations;
using InteractV.Models;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// After a fight is decided, the surviving winners face the losing leader and
    /// are motivated with a "claiming the area" line; once their delay runs out they
    /// holster, then use a scenario at their spot or wander off.
    /// </summary>
    internal sealed class GangCombatController
    {
        /// <summary>
        /// Engage computes each disengageAt from this clock, but ReleaseExpired compares against
        /// the time it is handed, so callers must pass a value from the same time base.
        /// </summary>
        private readonly Func<int> _getGameTime;
        private readonly Action<Ped, string> _motivate;
        private readonly Action<string> _log;
        private readonly Random _rng;
        /// <summary>
        /// Pending-release queue with one entry per Ped queued by Engage. target holds an
        /// occupation point for claimers, the Ped's own position when everInCombat is set, and
        /// Vector3.Zero otherwise; that last case takes the wander branch, which never reads it.
        /// </summary>
        private readonly List<(Ped ped, int disengageAt, Vector3 target, bool isClaimer, bool everInCombat)> _active = new List<(Ped ped, int disengageAt, Vector3 target, bool isClaimer, bool everInCombat)>();
        /// <summary>
        /// Handles already logged as player-controlled, so the override message appears once per
        /// handle. Clear leaves this set untouched.
        /// </summary>
        private readonly HashSet<int> _playerHandlesNotified = new HashSet<int>();
        /// <summary>
        /// One fragment is picked uniformly for each Ped and handed to the motivate callback.
        /// </summary>
        private static readonly string[] _claimPhrases = { "claim", "capture", "occup" };

        /// <summary>
        /// These three constants combine per Ped in Engage into base delay + index stagger + random
        /// jitter.
        /// </summary>
        private const int DisengageDelayMs = 5000;
        private const int StaggerMs = 400;
        private const int JitterMs = 600;

        public GangCombatController(Func<int> getGameTime, Action<Ped, string> motivate, Action<string> log)
        {
            _getGameTime = getGameTime ?? throw new ArgumentNullException(nameof(getGameTime));
            _motivate = motivate ?? throw new ArgumentNullException(nameof(motivate));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _rng = new Random();
        }

        /// <summary>Number of Peds currently pending release.</summary>
        public int Count { get { return _active.Count; } }

        /// <summary>Drop all pending state without touching any Ped's tasks.</summary>
        public void Clear()
        {
            // Queued Peds keep their current tasks and BlockPermanentEvents stays true. They are
            // no longer released or marked no longer needed by this controller.
            _active.Clear();
        }

        /// <summary>Start the occupation for the winning side and return the handles of the Peds involved.</summary>
        public HashSet<int> Engage(Interaction interaction)
        {
            var handles = new HashSet<int>();
            // With no interaction or no winner, nothing is queued and an empty set is returned.
            if (interaction == null || interaction.VictoryGang == GangId.None) return handles;
            // Only GangA is compared, so any other VictoryGang value is handled as a GangB win.
            bool gangAWon = (interaction.VictoryGang == interaction.GangA);
            // This is the losing side's leader. It is used only as the facing target.
            Ped leader = gangAWon ? interaction.LeaderB : interaction.LeaderA;
            List<Ped> occupyingPeds = new List<Ped>();
            Ped winnerLeader = gangAWon ? interaction.LeaderA : interaction.LeaderB;
            // The winning leader is added first, so it takes index 0: the first occupation
            // position and no stagger.
            if (winnerLeader != null && winnerLeader.Exists() && !winnerLeader.IsDead && !winnerLeader.IsPlayer)
                occupyingPeds.Add(winnerLeader);
            foreach (Ally ally in (gangAWon ? interaction.AlliesA : interaction.AlliesB))
            {
                if (ally?.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead && !ally.Ped.IsPlayer)
                    occupyingPeds.Add(ally.Ped);
            }
            // A null list counts as no positions, so every Ped becomes a non-claimer.
            var occupyPositions = interaction.VictoryOccupyPositions ?? new List<Vector3>();
            for (int i = 0; i < occupyingPeds.Count; i++)
            {
                Ped ped = occupyingPeds[i];
                // The tasks cleared here and the events blocked here stay that way until
                // ReleaseExpired clears tasks again and sets BlockPermanentEvents back to false.
                ped.Task.ClearAll();
                ped.BlockPermanentEvents = true;
                // Facing only needs the losing leader to exist. A dead leader that still exists is
                // still faced.
                if (leader != null && leader.Exists())
                {
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, ped.Handle, leader.Handle, 5000);
                }
                _motivate(ped, _claimPhrases[_rng.Next(_claimPhrases.Length)]);
                // Claimer status comes from list index. Example: 4 Peds and 2 positions give
                // claimers at i=0 and i=1, taking positions 0 and 1, while i=2 and i=3 are not
                // claimers.
                bool isClaimer = i < occupyPositions.Count;
                // Claimers always get false. A non-claimer gets true only when the interaction
                // never reached combat; it then uses a scenario at its own current spot instead of
                // wandering.
                bool everInCombat = !isClaimer && !interaction.EverInCombat;
                Vector3 target = isClaimer ? occupyPositions[i] : everInCombat ? ped.Position : Vector3.Zero;
                // Example: the third Ped (i=2) engaged at 10000 with a jitter of 250 gets 10000 +
                // 5000 + 800 + 250 = 16050. The jitter range is [0, 600).
                int disengageAt = _getGameTime() + DisengageDelayMs + i * StaggerMs + _rng.Next(0, JitterMs);
                _active.Add((ped, disengageAt, target, isClaimer, everInCombat));
                handles.Add(ped.Handle);
            }
            // The spot count is min(Peds, positions), which equals the number of claimers.
            if (handles.Count > 0)
                _log("Victory occupation: " + handles.Count + " Peds walking to " + Math.Min(occupyingPeds.Count, occupyPositions.Count) + " occupation spots (EverInCombat=" + interaction.EverInCombat + ")");
            return handles;
        }

        /// <summary>Drop a pending Ped by handle without re-issuing tasks. Returns the count removed.</summary>
        public int RemovePed(int pedHandle)
        {
            int removed = 0;
            // The loop runs backwards so RemoveAt never shifts entries that have not been visited
            // yet. Every matching entry is removed, so a Ped queued by several Engage calls is
            // counted each time.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var entry = _active[i];
                // A null Ped has no handle to compare, so it is left in place; ReleaseExpired
                // drops it later.
                if (entry.ped == null) continue;
                if (entry.ped.Handle == pedHandle)
                {
                    _active.RemoveAt(i);
                    removed += 1;
                }
            }
            return removed;
        }

        /// <summary>Release every pending Ped whose delay has passed at the given time; drop dead,
        /// missing or player-controlled ones.</summary>
        public void ReleaseExpired(int now)
        {
            if (_active.Count == 0)
            {
                return;
            }
            // The loop runs backwards for the same reason as in RemovePed: removing by index while
            // scanning.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var entry = _active[i];
                Ped ped = entry.ped;
                int disengageAt = entry.disengageAt;
                Vector3 target = entry.target;
                bool isClaimer = entry.isClaimer;
                bool everInCombat = entry.everInCombat;
                // Invalid entries are dropped whether or not they are due, and none of their tasks
                // or flags are changed.
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                {
                    // HashSet.Add returns false for a handle already present, which limits the log
                    // to once per handle.
                    if (ped != null && ped.Exists() && ped.IsPlayer && _playerHandlesNotified.Add(ped.Handle))
                    {
                        _log("Overriding cancel for player-controlled gang PED (handle " + ped.Handle + ")");
                    }
                    _active.RemoveAt(i);
                    continue;
                }
                // Entries that are not yet due stay queued for a later call.
                if (now < disengageAt) continue;
                _active.RemoveAt(i);
                ped.Task.ClearAll();
                ped.BlockPermanentEvents = false;
                // Switching to unarmed with the force flag holsters the weapon at once instead of
                // through a switch animation.
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, (uint)WeaponHash.Unarmed, true);
                if (isClaimer || everInCombat)
                {
                    // Searches within 3 metres of the stored target, with -1 as the duration
                    // argument.
                    Function.Call(Hash.TASK_USE_NEAREST_SCENARIO_TO_COORD, ped.Handle, target.X, target.Y, target.Z, 3f, -1);
                }
                else
                {
                    ped.Task.Wander(40000f, false);
                }
                // After this the controller holds no reference to the Ped, and it is handed back
                // to the game's normal cleanup.
                ped.MarkAsNoLongerNeeded();
            }
        }
    }

    /// <summary>
    /// Tuning for gang and army patrols, merged from the AdvancedAI XML files.
    /// </summary>
    internal sealed class GangConfig
    {
        public const string GangOneName = "Bogdangoon";
        public const string ArmyGangName = "Army";
        public const string CultCombatClip = "AMBIENT_GANG_CULT_combat";

        /// <summary>Load GangConfig from XML config files.</summary>
        public static GangConfig Load(Config config)
        {
            // The new instance starts from the field initializers. Each read passes the current
            // value as its fallback, so values carry over from the defaults and from earlier
            // documents.
            var cfg = new GangConfig();
            string overridePath = PathConfig.GetAirAttackTuningPath();
            // The override file is added as an extra source only when it exists on disk; otherwise
            // no extra paths are passed.
            string[] extraPaths = File.Exists(overridePath) ? new[] { overridePath } : null;
            foreach (var pair in ResourceLoader.GetMergedXmls("AdvancedAI.xml", extraPaths, config))
            {
                // Documents without an AdvancedAI root are skipped entirely.
                var root = pair.Value.SelectSingleNode("AdvancedAI");
                if (root == null) continue;
                var vgNode = root.SelectSingleNode("VehicleGroupAttack");
                if (vgNode != null)
                {
                    // Every number is clamped to a floor with Math.Max. For example,
                    // activationDelayMs="200" becomes 1000.
                    cfg.SpawnIntervalMs = Math.Max(1000, XmlAttributeReader.ReadInt(vgNode, "activationDelayMs", cfg.SpawnIntervalMs));
                    cfg.DespawnTimeMs = Math.Max(5000, XmlAttributeReader.ReadInt(vgNode, "attackTimeoutMs", cfg.DespawnTimeMs));
                    cfg.EngageRange = Math.Max(20f, XmlAttributeReader.ReadFloat(vgNode, "enemyRadius", cfg.EngageRange));
                    cfg.MaxAttackers = Math.Max(1, XmlAttributeReader.ReadInt(vgNode, "enemyMinCount", cfg.MaxAttackers));
                    cfg.ReengageRange = Math.Max(1f, XmlAttributeReader.ReadFloat(vgNode, "formupRadius", cfg.ReengageRange));
                }
                var vbNode = root.SelectSingleNode("VehicleBehavior");
                if (vbNode != null)
                {
                    cfg.FormationRadius = Math.Max(100f, XmlAttributeReader.ReadFloat(vbNode, "baseSpeedMph", cfg.FormationRadius));
                    // The floors chain, so FlankRadius stays at least 50 above FormationRadius,
                    // and RetreatRadius at least 50 above FlankRadius. Example: FormationRadius
                    // 450 with maxSpeedMph="300" gives FlankRadius 500, and RetreatRadius must
                    // then be at least 550.
                    cfg.FlankRadius = Math.Max(cfg.FormationRadius + 50f, XmlAttributeReader.ReadFloat(vbNode, "maxSpeedMph", cfg.FlankRadius));
                    cfg.RetreatRadius = Math.Max(cfg.FlankRadius + 50f, XmlAttributeReader.ReadFloat(vbNode, "retreatRadius", cfg.RetreatRadius));
                    cfg.SweepRadius = Math.Max(15f, XmlAttributeReader.ReadFloat(vbNode, "minDistanceMeters", cfg.SweepRadius));
                    cfg.HoldRadius = Math.Max(15f, XmlAttributeReader.ReadFloat(vbNode, "maxDistanceMeters", cfg.HoldRadius));
                    cfg.PatrolRadius = Math.Max(5f, XmlAttributeReader.ReadFloat(vbNode, "defaultRadiusMeters", cfg.PatrolRadius));
                    cfg.CoverDistance = Math.Max(1f, XmlAttributeReader.ReadFloat(vbNode, "swingMinRadiusMeters", cfg.CoverDistance));
                    cfg.GroupSize = Math.Max(1, XmlAttributeReader.ReadInt(vbNode, "hoverSeconds", cfg.GroupSize));
                    cfg.FleeDistance = Math.Max(1f, XmlAttributeReader.ReadFloat(vbNode, "altitudeMeters", cfg.FleeDistance));
                    // When a document has this node, the list is replaced, not appended to. Text
                    // is split on commas, trimmed, and blanks are dropped, so "a, ,b" gives [a,
                    // b]. An empty node leaves the list empty until the defaults after the loop.
                    var modelsNode = vbNode.SelectSingleNode("models");
                    if (modelsNode != null)
                    {
                        cfg.PrimaryScenarios.Clear();
                        foreach (var modelName in (modelsNode.InnerText ?? string.Empty).Split(','))
                        {
                            var trimmed = modelName.Trim();
                            if (trimmed.Length > 0) cfg.PrimaryScenarios.Add(trimmed);
                        }
                    }
                }
                var dbNode = root.SelectSingleNode("DriveByShooting");
                if (dbNode != null)
                {
                    var modelsNode = dbNode.SelectSingleNode("models");
                    if (modelsNode != null)
                    {
                        cfg.SecondaryScenarios.Clear();
                        foreach (var modelName in (modelsNode.InnerText ?? string.Empty).Split(','))
                        {
                            var trimmed = modelName.Trim();
                            if (trimmed.Length > 0) cfg.SecondaryScenarios.Add(trimmed);
                        }
                    }
                }
                var wsNode = root.SelectSingleNode("WeaponInStore");
                if (wsNode != null)
                {
                    cfg.UseCover = XmlAttributeReader.ReadBool(wsNode, "enabled", cfg.UseCover);
                    cfg.ChaseDistance = Math.Max(50f, XmlAttributeReader.ReadFloat(wsNode, "chaseDistance", cfg.ChaseDistance));
                    cfg.PursuitRange = Math.Max(10f, XmlAttributeReader.ReadFloat(wsNode, "defaultRadiusMeters", cfg.PursuitRange));
                    cfg.ShotInterval = Math.Max(1f, XmlAttributeReader.ReadFloat(wsNode, "shotInterval", cfg.ShotInterval));
                    // RetreatHealth is only kept non-negative; 0 is allowed.
                    cfg.RetreatHealth = Math.Max(0f, XmlAttributeReader.ReadFloat(wsNode, "retreatHealth", cfg.RetreatHealth));
                    cfg.ReactionRange = Math.Max(1f, XmlAttributeReader.ReadFloat(wsNode, "reactionRange", cfg.ReactionRange));
                    cfg.AlertDuration = Math.Max(5f, XmlAttributeReader.ReadFloat(wsNode, "alertDuration", cfg.AlertDuration));
                    cfg.MaxPursuers = Math.Max(1, XmlAttributeReader.ReadInt(wsNode, "maxJittersPerFrame", cfg.MaxPursuers));
                    cfg.ViewDistance = Math.Max(150f, XmlAttributeReader.ReadFloat(wsNode, "defaultCoverageDistance", cfg.ViewDistance));
                }
                var fsNode = root.SelectSingleNode("FrontierSweep");
                if (fsNode != null)
                {
                    cfg.HoldPosition = XmlAttributeReader.ReadBool(fsNode, "enabled", cfg.HoldPosition);
                    cfg.MinGroupSize = Math.Max(1, XmlAttributeReader.ReadInt(fsNode, "minGroupSize", cfg.MinGroupSize));
                    // MaxGroupSize is clamped after MinGroupSize is read, so min 12 with max 8
                    // yields 12 for both.
                    cfg.MaxGroupSize = Math.Max(cfg.MinGroupSize, XmlAttributeReader.ReadInt(fsNode, "maxGroupSize", cfg.MaxGroupSize));
                    cfg.SquadRadius = Math.Max(100f, XmlAttributeReader.ReadFloat(fsNode, "baseSpeedMph", cfg.SquadRadius));
                    cfg.MoveRange = Math.Max(10f, XmlAttributeReader.ReadFloat(fsNode, "moveRange", cfg.MoveRange));
                    cfg.ScatterDistance = Math.Max(20f, XmlAttributeReader.ReadFloat(fsNode, "scatterDistance", cfg.ScatterDistance));
                    cfg.AmbushTimeoutMs = Math.Max(10000, XmlAttributeReader.ReadInt(fsNode, "attackTimeoutMs", cfg.AmbushTimeoutMs));
                    cfg.MaxRetries = Math.Max(1, XmlAttributeReader.ReadInt(fsNode, "maxRetries", cfg.MaxRetries));
                    var modelsNode = fsNode.SelectSingleNode("models");
                    if (modelsNode != null)
                    {
                        cfg.FallbackScenarios.Clear();
                        foreach (var modelName in (modelsNode.InnerText ?? string.Empty).Split(','))
                        {
                            var trimmed = modelName.Trim();
                            if (trimmed.Length > 0) cfg.FallbackScenarios.Add(trimmed);
                        }
                    }
                }
            }
            // Each list that is still empty after every document gets one built-in entry, so none
            // of the three is ever empty after Load.
            if (cfg.PrimaryScenarios.Count == 0) cfg.PrimaryScenarios.Add("maverick");
            if (cfg.SecondaryScenarios.Count == 0) cfg.SecondaryScenarios.Add("blade");
            if (cfg.FallbackScenarios.Count == 0) cfg.FallbackScenarios.Add("WAIT_FACING");
            // The summary is logged through the passed config.
            DebugUtils.Log(config, $"AdvancedAIConfig loaded: VG(delay={cfg.SpawnIntervalMs}ms,timeout={cfg.DespawnTimeMs}ms), group={cfg.GroupSize}, cover={cfg.UseCover}, hold={cfg.HoldPosition}");
            return cfg;
        }

        /// <summary>
        /// Defaults used when no document supplies a value. They are in place before Load's first
        /// read because the instance is constructed first.
        /// </summary>
        public int SpawnIntervalMs = 5000;
        public int DespawnTimeMs = 90000;
        public float EngageRange = 150f;
        public int MaxAttackers = 2;
        public float ReengageRange = 30f;

        public float FormationRadius = 450f;
        public float FlankRadius = 550f;
        public float RetreatRadius = 800f;
        public float SweepRadius = 45f;
        public float HoldRadius = 60f;
        public float PatrolRadius = 30f;
        public float CoverDistance = 8f;
        public int GroupSize = 3;
        public float FleeDistance = 20f;
        public readonly List<string> PrimaryScenarios = new List<string>();

        public readonly List<string> SecondaryScenarios = new List<string>();

        public bool UseCover = true;
        public float ChaseDistance = 300f;
        public float PursuitRange = 120f;
        public float ShotInterval = 6f;
        public float RetreatHealth = 60f;
        public float ReactionRange = 15f;
        public float AlertDuration = 60f;
        public int MaxPursuers = 6;
        public float ViewDistance = 400f;

        public bool HoldPosition = true;
        public int MinGroupSize = 10;
        public int MaxGroupSize = 20;
        public float SquadRadius = 250f;
        public float MoveRange = 35f;
        public float ScatterDistance = 80f;
        public int AmbushTimeoutMs = 180000;
        public int MaxRetries = 3;
        public readonly List<string> FallbackScenarios = new List<string>();
    }
}
