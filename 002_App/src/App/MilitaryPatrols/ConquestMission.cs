/*
 * Loads patrol tuning from one or more XML documents and keeps per-ped tags that survive in a game
 * decorator, alongside plain state holders for a mission and a unit. PatrolTuning2.Load starts
 * from the field defaults and reads each merged document's general, patrol, ambush-count and squad
 * sections in turn. Each reader uses the current field value as its fallback and then clamps it,
 * so a later document overrides only the attributes it actually supplies. PedTagTracker keeps an
 * in-memory map from ped handle to tag and also writes a hash of the tag's key into a decorator on
 * the ped, which TryClaim can later match against candidate tags to rebuild the map entry.
 * ConquestMission exposes lazy enumerators that gather its peds and vehicles from its leader,
 * members, squads and convoy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Animations;
using App.Reporting;
using Localization;
using Support;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Tuning values for ambient patrols. The field initializers are the defaults, and Load changes
    /// only the values that some XML document provides.
    /// </summary>
    internal sealed class PatrolTuning2
    {
        public string LoadoutModel = StringTable.DefaultLoadoutModel();
        public int MinGroupSize = 1;
        public int MaxGroupSize = 1;
        public int MaxSearchRadius = 15000;
        public int MinSpawnDistance = 1;
        public bool UseHeadroom = true;
        public string DefaultFormation = StringTable.DefaultFormationName();
        public int MaxDistance = 25000;
        public float EngageRange = 85f;
        public float FleeRange = 60f;
        /// <summary>
        /// Gang names are stored trimmed and upper-cased. The whole list is replaced whenever a
        /// document contains the excluded-gangs node, even if that node's text is empty.
        /// </summary>
        public readonly List<string> ExcludedGangs = new List<string>();
        public float ChaseDistance = 120f;
        public float PursuitRange = 150f;
        public float AttackRange = 150f;
        public float MinReactDelay = 12f;
        public float MaxReactDelay = 15f;
        public float RetreatDistance = 250f;
        public float PatrolRadius = 30f;
        public float PatrolSpacing = 15f;
        public bool AllowAmbush = true;
        public int MinPatrolCount = 2;
        public int MaxPatrolCount = 4;
        /// <summary>
        /// Model names are trimmed but keep their case, unlike ExcludedGangs.
        /// </summary>
        public readonly List<string> PatrolModels = new List<string>();
        public int MinVehicleCount = 4;
        public int MaxVehicleCount = 8;
        public int MinAmbushCount = 5;
        public int MaxAmbushCount = 10;
        public float AmbushTimeout = 20f;
        public int ReinforcementDelay = 3000;
        public float AmbushCooldown = 25f;
        public float AccuracyFactor = 0.15f;
        public int SquadSize = 1;
        public readonly List<string> AmbushGroupNames = new List<string>();
        public readonly List<string> ReactionGroupNames = new List<string>();

        /// <summary>
        /// The override path is passed only if that file exists; otherwise null is passed. A
        /// document without the tuning root node is skipped, and each section is read only when its
        /// node exists. The debug log is written once, after all documents have been applied.
        /// </summary>
        public static PatrolTuning2 Load(Config config)
        {
            PatrolTuning2 tuning = new PatrolTuning2();
            string path = PathConfig.GetAmbientPatrolsTuningPath();
            string[] overrides = File.Exists(path) ? new string[1] { path } : null;
            foreach (KeyValuePair<string, XmlDocument> document in ResourceLoader.GetMergedXmls(StringTable.PatrolTuningResource(), overrides, config))
            {
                XmlNode root = document.Value.SelectSingleNode(StringTable.PatrolTuningRoot());
                if (root == null) continue;
                XmlNode general = root.SelectSingleNode(StringTable.GeneralNode());
                if (general != null) tuning.ReadGeneralSettings(general);
                XmlNode patrols = root.SelectSingleNode(StringTable.PatrolsNode());
                if (patrols != null) tuning.ReadPatrolSettings(patrols);
                XmlNode ambush = root.SelectSingleNode(StringTable.AmbushCountNode());
                if (ambush != null)
                {
                    // MinAmbushCount is at least 1. MaxAmbushCount is raised to the minimum and
                    // then capped at 8. For example, min 3 with max 12 gives 3 and 8, and min 3
                    // with max 2 gives 3 and 3.
                    tuning.MinAmbushCount = Math.Max(1, XmlAttributeReader.ReadInt(ambush, StringTable.MinAttribute(), tuning.MinAmbushCount));
                    tuning.MaxAmbushCount = Math.Min(8, Math.Max(tuning.MinAmbushCount, XmlAttributeReader.ReadInt(ambush, StringTable.MaxAttribute(), tuning.MaxAmbushCount)));
                }
                XmlNode squads = root.SelectSingleNode(StringTable.SquadsNode());
                if (squads != null)
                {
                    tuning.ReadSquadSettings(squads);
                }
            }

            DebugUtils.Log(config, string.Format(StringTable.PatrolTuningLoadedLog(), tuning.ExcludedGangs.Count, tuning.MinGroupSize, tuning.MaxGroupSize, tuning.AttackRange, tuning.MaxSearchRadius));
            if (tuning.ExcludedGangs.Count == 0)
            {
                DebugUtils.Log(config, StringTable.NoExcludedGangsLog());
            }

            return tuning;
        }

        /// <summary>
        /// Clamps every numeric value to a floor, such as at least 1000 for MaxSearchRadius or 20
        /// for AttackRange. An attribute that is absent keeps the value already held, which may be
        /// the default or a value from an earlier document.
        /// </summary>
        private void ReadGeneralSettings(XmlNode node)
        {
            LoadoutModel = XmlAttributeReader.ReadString(node, StringTable.LoadoutModelAttribute(), LoadoutModel);
            MinGroupSize = Math.Max(0, XmlAttributeReader.ReadInt(node, StringTable.MinGroupSizeAttribute(), MinGroupSize));
            MaxGroupSize = Math.Max(0, XmlAttributeReader.ReadInt(node, StringTable.MaxGroupSizeAttribute(), MaxGroupSize));
            MaxSearchRadius = Math.Max(1000, XmlAttributeReader.ReadInt(node, StringTable.MaxSearchRadiusAttribute(), MaxSearchRadius));
            MinSpawnDistance = Math.Max(0, XmlAttributeReader.ReadInt(node, StringTable.MinSpawnDistanceAttribute(), MinSpawnDistance));
            // Headroom values change only when the headroom child node is present. Without it,
            // they keep their previous values.
            XmlNode headroom = node.SelectSingleNode(StringTable.HeadroomNode());
            if (headroom != null)
            {
                UseHeadroom = XmlAttributeReader.ReadBool(headroom, StringTable.UseHeadroomAttribute(), UseHeadroom);
                DefaultFormation = XmlAttributeReader.ReadString(headroom, StringTable.FormationAttribute(), DefaultFormation);
                MaxDistance = Math.Max(10000, XmlAttributeReader.ReadInt(headroom, StringTable.MaxDistanceAttribute(), MaxDistance));
                EngageRange = Math.Max(20f, XmlAttributeReader.ReadFloat(headroom, StringTable.RangeAttribute(), EngageRange));
                FleeRange = Math.Max(50f, XmlAttributeReader.ReadFloat(headroom, StringTable.FleeRangeAttribute(), FleeRange));
            }
            XmlNode excluded = node.SelectSingleNode(StringTable.ExcludedGangsNode());
            XmlNode chase;
            XmlNode attack;
            XmlNode area;
            XmlNode timing;
            // Empty pieces are dropped, so text such as "a,,b" yields two entries.
            if (excluded != null)
            {
                ExcludedGangs.Clear();
                foreach (string part in (excluded.InnerText ?? StringTable.DefaultText()).Split(new char[] { ',' }))
                {
                    string gang = part.Trim().ToUpperInvariant();
                    if (gang.Length > 0) ExcludedGangs.Add(gang);
                }
            }
            // The order matters here. PursuitRange is floored at the ChaseDistance that has just
            // been read, and RetreatDistance at PursuitRange + 10. For example, chase 200 with
            // pursuit 150 gives a pursuit of 200 and a retreat of at least 210.
            chase = node.SelectSingleNode(StringTable.ChaseNode());
            ChaseDistance = Math.Max(20f, XmlAttributeReader.ReadFloat(chase, StringTable.ChaseDistanceAttribute(), ChaseDistance));
            PursuitRange = Math.Max(ChaseDistance, XmlAttributeReader.ReadFloat(chase, StringTable.PursuitRangeAttribute(), PursuitRange));
            attack = node.SelectSingleNode(StringTable.AttackNode());
            AttackRange = Math.Max(20f, XmlAttributeReader.ReadFloat(attack, StringTable.AttackRangeAttribute(), AttackRange));
            MinReactDelay = Math.Max(1f, XmlAttributeReader.ReadFloat(attack, StringTable.RangeAttribute(), MinReactDelay));
            MaxReactDelay = Math.Max(1f, XmlAttributeReader.ReadFloat(attack, StringTable.MaxReactDelayAttribute(), MaxReactDelay));
            RetreatDistance = Math.Max(PursuitRange + 10f, XmlAttributeReader.ReadFloat(attack, StringTable.RetreatDistanceAttribute(), RetreatDistance));
            area = node.SelectSingleNode(StringTable.PatrolAreaNode());
            PatrolRadius = Math.Max(1f, XmlAttributeReader.ReadFloat(area, StringTable.PatrolRadiusAttribute(), PatrolRadius));
            PatrolSpacing = Math.Max(1f, XmlAttributeReader.ReadFloat(area, StringTable.PatrolSpacingAttribute(), PatrolSpacing));
            AllowAmbush = XmlAttributeReader.ReadBool(area, StringTable.AllowAmbushAttribute(), AllowAmbush);
            timing = node.SelectSingleNode(StringTable.AmbushTimingNode());
            AmbushTimeout = Math.Max(5f, XmlAttributeReader.ReadFloat(timing, StringTable.AmbushTimeoutAttribute(), AmbushTimeout));
            ReinforcementDelay = Math.Max(500, XmlAttributeReader.ReadInt(timing, StringTable.ReinforcementDelayAttribute(), ReinforcementDelay));
            AmbushCooldown = Math.Max(5f, XmlAttributeReader.ReadFloat(timing, StringTable.AmbushCooldownAttribute(), AmbushCooldown));
            // Runs after both area values are read, so spacing never exceeds radius. For example,
            // radius 10 with spacing 15 ends with a spacing of 10.
            PatrolSpacing = Math.Min(PatrolSpacing, PatrolRadius);
        }

        /// <summary>
        /// MinPatrolCount is at least 1, and MaxPatrolCount is raised to at least that minimum. For
        /// example, min 3 with max 2 gives 3 and 3.
        /// </summary>
        private void ReadPatrolSettings(XmlNode node)
        {
            MinPatrolCount = Math.Max(1, XmlAttributeReader.ReadInt(node, StringTable.MinAttribute(), MinPatrolCount));
            MaxPatrolCount = Math.Max(MinPatrolCount, XmlAttributeReader.ReadInt(node, StringTable.MaxAttribute(), MaxPatrolCount));
            // The model list is replaced only when the models node exists. Otherwise the earlier
            // list, empty by default, is kept.
            XmlNode models = node.SelectSingleNode(StringTable.ModelsNode());
            XmlNode vehicles;
            if (models != null)
            {
                PatrolModels.Clear();
                foreach (string part in (models.InnerText ?? StringTable.DefaultText()).Split(new char[] { ',' }))
                {
                    string model = part.Trim();
                    if (model.Length > 0) PatrolModels.Add(model);
                }
            }
            vehicles = node.SelectSingleNode(StringTable.VehicleCountNode());
            // Same rule as the patrol counts: the minimum is at least 1 and the maximum is never
            // below the minimum.
            MinVehicleCount = Math.Max(1, XmlAttributeReader.ReadInt(vehicles, StringTable.MinAttribute(), MinVehicleCount));
            MaxVehicleCount = Math.Max(MinVehicleCount, XmlAttributeReader.ReadInt(vehicles, StringTable.MaxAttribute(), MaxVehicleCount));
        }

        /// <summary>
        /// Only entries whose role attribute matches the squad role name, ignoring case, are
        /// applied. If several entries match, the later ones overwrite the scalar values, and each
        /// group list is replaced only by an entry that contains that list's node.
        /// </summary>
        private void ReadSquadSettings(XmlNode node)
        {
            foreach (XmlNode entry in node.SelectNodes(StringTable.SquadEntryPath()))
            {
                if (string.Equals(XmlAttributeReader.ReadString(entry, StringTable.RoleAttribute(), StringTable.DefaultText()), StringTable.SquadRoleName(), StringComparison.OrdinalIgnoreCase))
                {
                    AccuracyFactor = Math.Max(0f, XmlAttributeReader.ReadFloat(entry, StringTable.AccuracyAttribute(), AccuracyFactor));
                    SquadSize = Math.Max(1, XmlAttributeReader.ReadInt(entry, StringTable.SquadSizeAttribute(), SquadSize));
                    XmlNode ambushGroups = entry.SelectSingleNode(StringTable.AmbushGroupsNode());
                    XmlNode reactionGroups;
                    if (ambushGroups != null)
                    {
                        AmbushGroupNames.Clear();
                        foreach (string part in (ambushGroups.InnerText ?? StringTable.DefaultText()).Split(new char[] { ',' }))
                        {
                            string name = part.Trim();
                            if (name.Length > 0) AmbushGroupNames.Add(name);
                        }
                    }
                    reactionGroups = entry.SelectSingleNode(StringTable.ReactionGroupsNode());
                    if (reactionGroups != null)
                    {
                        ReactionGroupNames.Clear();
                        foreach (string part in (reactionGroups.InnerText ?? StringTable.DefaultText()).Split(new char[] { ',' }))
                        {
                            string name = part.Trim();
                            if (name.Length > 0) ReactionGroupNames.Add(name);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tags peds with a TTag value in memory and mirrors the tag into an integer decorator holding
    /// the hash of keySelector(tag). This lets a ped whose memory entry is gone be matched to a tag
    /// again through TryClaim.
    /// </summary>
    internal sealed class PedTagTracker<TTag>
    {
        private readonly string decorName;
        private readonly TTag noTag;
        private readonly Func<TTag, string> keySelector;
        private readonly Action<string> logger;
        /// <summary>
        /// Entries are keyed by ped handle. The stored model hash lets TryGetTag detect a handle
        /// that now refers to a ped with a different model.
        /// </summary>
        private readonly Dictionary<int, TrackedEntry> entries;
        /// <summary>
        /// Hashes already logged as unmatched by TryClaim, so each unknown hash is logged only once
        /// until it is tagged again, claimed, or Clear is called.
        /// </summary>
        private readonly HashSet<int> reportedHashes;

        /// <summary>
        /// decorName must not be null or blank, and keySelector and logger must not be null. The
        /// collections are created before these checks run.
        /// </summary>
        public PedTagTracker(string decorName, TTag noTag, Func<TTag, string> keySelector, Action<string> logger)
        {
            entries = new Dictionary<int, TrackedEntry>();
            reportedHashes = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(decorName))
            {
                throw new ArgumentException(StringTable.DecorNameRequiredMessage(), StringTable.DecorNameParameter());
            }
            this.decorName = decorName;
            this.noTag = noTag;
            this.keySelector = keySelector ?? throw new ArgumentNullException(StringTable.KeySelectorParameter());
            this.logger = logger ?? throw new ArgumentNullException(StringTable.LogParameter());
        }

        /// <summary>
        /// Tagging with noTag removes both the memory entry and the decorator. A tag whose key is
        /// blank is ignored and leaves any existing entry and decorator untouched. Otherwise the
        /// handle is recorded with the ped's current model hash, and the decorator is set to the
        /// key's hash.
        /// </summary>
        public void Tag(Ped ped, TTag tag)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }
            if (EqualityComparer<TTag>.Default.Equals(tag, noTag))
            {
                entries.Remove(ped.Handle);
                if (Function.Call<bool>(Hash.DECOR_EXIST_ON, ped.Handle, decorName))
                {
                    Function.Call(Hash.DECOR_REMOVE, ped.Handle, decorName);
                }
                return;
            }
            string key = keySelector(tag);
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            int hash = ComputeHash(key);
            entries[ped.Handle] = new TrackedEntry
            {
                ModelHash = ped.Model.Hash,
                Tag = tag
            };
            // Clears the once-only log state for this hash, so a later failed claim of the same
            // hash is logged again.
            reportedHashes.Remove(hash);
            Function.Call(Hash.DECOR_SET_INT, ped.Handle, decorName, hash);
        }

        /// <summary>
        /// Removes only the memory entry. The decorator stays on the ped, so TryClaim can still
        /// match it later.
        /// </summary>
        public void Untrack(Ped ped)
        {
            if (ped != null)
            {
                entries.Remove(ped.Handle);
            }
        }

        /// <summary>
        /// Resets memory only and removes no decorators from peds.
        /// </summary>
        public void Clear()
        {
            entries.Clear();
            reportedHashes.Clear();
        }

        /// <summary>
        /// Reads only the memory map and never the decorator. If the ped's model differs from the
        /// one recorded when it was tagged, the entry is dropped, the mismatch is logged, and the
        /// call returns false.
        /// </summary>
        public bool TryGetTag(Ped ped, out TTag tag)
        {
            tag = noTag;
            if (ped == null || !ped.Exists())
            {
                return false;
            }
            TrackedEntry entry;
            if (!entries.TryGetValue(ped.Handle, out entry))
            {
                return false;
            }
            int modelHash = ped.Model.Hash;
            if (entry.ModelHash != modelHash)
            {
                entries.Remove(ped.Handle);
                logger(string.Format(StringTable.TagModelMismatchLog(), ped.Handle) + string.Format(StringTable.TagModelMismatchDetailLog(), entry.ModelHash, modelHash));
                return false;
            }
            tag = entry.Tag;
            return true;
        }

        /// <summary>
        /// Ignores the memory map and reads the ped's decorator hash. The first candidate whose
        /// non-blank key hashes to that value wins, and Tag is called to restore the memory entry
        /// and rewrite the decorator. When no candidate matches, it returns false and the hash is
        /// logged once.
        /// </summary>
        public bool TryClaim(Ped ped, IEnumerable<TTag> candidates, out TTag tag)
        {
            tag = noTag;
            if (ped == null || !ped.Exists() || candidates == null)
            {
                return false;
            }
            if (!Function.Call<bool>(Hash.DECOR_EXIST_ON, ped.Handle, decorName))
            {
                return false;
            }
            int hash = Function.Call<int>(Hash.DECOR_GET_INT, ped.Handle, decorName);
            foreach (TTag candidate in candidates)
            {
                string key = keySelector(candidate);
                if (!string.IsNullOrWhiteSpace(key) && ComputeHash(key) == hash)
                {
                    tag = candidate;
                    reportedHashes.Remove(hash);
                    Tag(ped, tag);
                    return true;
                }
            }
            // HashSet.Add returns false when the hash is already present, which suppresses repeat
            // log lines for the same unknown hash.
            if (reportedHashes.Add(hash))
            {
                logger(string.Format(StringTable.UnknownTagHashLog(), hash) + string.Format(StringTable.UnknownTagHandleLog(), ped.Handle));
            }
            return false;
        }

        /// <summary>
        /// The hash is taken as an unsigned value and reinterpreted as a signed int so it fits the
        /// integer decorator. In an unchecked context, values above int.MaxValue become negative,
        /// and TryClaim compares them the same way.
        /// </summary>
        private static int ComputeHash(string key)
        {
            return (int)(uint)AtHashValue.FromString(key);
        }

        /// <summary>
        /// Pairs a tag with the model hash of the ped it was given to.
        /// </summary>
        private sealed class TrackedEntry
        {
            public int ModelHash;

            public TTag Tag;
        }
    }

    /// <summary>
    /// Mutable state for one running mission. Most members are public fields. The lists, sets and
    /// queue start empty, and the GangId fields start at None.
    /// </summary>
    internal sealed class ConquestMission
    {
        /// <summary>
        /// Shared by all instances. Each construction takes the current value and then increments
        /// it, so ids start at 1 and follow construction order.
        /// </summary>
        private static int nextInstanceId = 1;

        public readonly int InstanceId = nextInstanceId++;

        public EventDefinition Event;

        public Slot CombatTask;

        public bool IsRunning;

        public bool IsFinished;

        public List<Blip> Blips = new List<Blip>();

        public Blip MapBlip;

        public GangProfile Profile;

        public string ProfileName;

        public string StrategyName;

        public StrategySpec Strategy;

        public List<SpawnVehicleSpec> SpawnSpecs = new List<SpawnVehicleSpec>();

        public Vehicle GroupVehicle;

        public Ped Leader;

        public List<Ped> Members = new List<Ped>();

        public List<Vector3> Positions = new List<Vector3>();

        public CarjackTracker Director;

        public List<ConquestSquad> Squads = new List<ConquestSquad>();

        public int Strength = 1;

        public GangId OwnerGang = GangId.None;

        public GangId EnemyGang = GangId.None;

        public Interaction CurrentInteraction;

        public bool IsAssembling;

        public bool IsPrepared;

        public bool IsActivated;

        public int Wave;

        public Interaction PendingInteraction;

        public bool IsPaused;

        public bool IsAborted;

        public bool IsSpawned;

        public Mood? CurrentMood;

        public int Priority;

        public NearestPedFinder PedFinder;

        public string Label;

        public int Attempts;

        public bool IsEngaged;

        public bool IsRetreating;

        public bool IsAmbushing;

        public Ped Target;

        public Ped Backup;

        public Vector3 Destination;

        public GangId AllyGang = GangId.None;

        public int SpawnCount;

        public int KillCount;

        public int LossCount;

        public bool IsCleanedUp;

        public bool IsAlerted;

        public bool HasArrived;

        public bool IsFleeing;

        public bool IsBlipped;

        public Blip AmbushBlip;

        public int Tick;

        public bool IsHelperActive;

        public BystanderReactionHelper Bystanders;

        public bool IsReacting;

        public AmbushReactionHelper Ambush;

        public bool IsReinforcing;

        public bool IsDispersed;

        public Queue<ConquestPlan> PendingActions = new Queue<ConquestPlan>();

        public LoadoutCursor Formation;

        public int FormationIndex;

        public Ped Driver;

        public Vector3 RallyPoint;

        public Vehicle Transport;

        public List<PedStateMachine> Machines = new List<PedStateMachine>();

        public int RouteIndex;

        public Vector3 LastPosition;

        public Vector3 Waypoint;

        public bool IsCompleted;

        public List<Ped> Reserves = new List<Ped>();

        public GangId RivalGang = GangId.None;

        public int Timer;

        public int Retries;

        public GangId TargetGang = GangId.None;

        public Vector3 Origin = Vector3.Zero;

        public string Reason;

        public int Score;

        public int Budget;

        public ConquestAssembleSession AssembleSession;

        public ConquestMarchContext MarchContext;

        public HashSet<string> GangTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool IsMarchStarted;

        public List<Ped> Escorts = new List<Ped>();

        public List<PedStateMachine> Automata = new List<PedStateMachine>();

        public bool IsHolding;

        public bool IsRegrouping;

        public bool IsDone;

        public ConquestVehicleConvoyContext ConvoyContext;

        public PedGroup Group;

        public int GroupSize;

        public int Cooldown;

        public Vector3 Anchor;

        public int Stage;

        public int Rank;

        public int Slot;

        /// <summary>
        /// Set once the mission has been announced to the player.
        /// </summary>
        public bool IsAnnounced;

        public bool IntelNotified;

        /// <summary>
        /// Set once the mission's start-up (bystander alert) has run.
        /// </summary>
        public bool IsStarted;

        /// <summary>
        /// Game time until which the mission is held; null while it is not held.
        /// </summary>
        public int? HoldUntil;

        /// <summary>
        /// Position the rally point follows; null while there is none.
        /// </summary>
        public Vector3? FollowTarget;

        /// <summary>Same as InstanceId: the number the mission is listed and ended by.</summary>
        public int EventCounter => InstanceId;

        /// <summary>Same as PedFinder.</summary>
        public NearestPedFinder TargetFinder
        {
            get { return PedFinder; }
            set { PedFinder = value; }
        }

        /// <summary>Same as CurrentMood.</summary>
        public Mood? SquadMood
        {
            get { return CurrentMood; }
            set { CurrentMood = value; }
        }

        /// <summary>Same as CurrentMood.</summary>
        public Mood? ResponseMood
        {
            get { return CurrentMood; }
            set { CurrentMood = value; }
        }

        /// <summary>Same as CurrentMood.</summary>
        public Mood? one
        {
            get { return CurrentMood; }
            set { CurrentMood = value; }
        }

        /// <summary>Same as HasArrived: set on the mission's first arrival.</summary>
        public bool C
        {
            get { return HasArrived; }
            set { HasArrived = value; }
        }

        /// <summary>
        /// Lazily yields the leader if it is not null, then every member, then each squad's peds in
        /// squad order. Nothing is de-duplicated or checked for existence, and changing Members or
        /// Squads while enumerating makes the List enumerator throw.
        /// </summary>
        public IEnumerable<Ped> EnumeratePeds()
        {
            if (Leader != null)
            {
                yield return Leader;
            }
            foreach (Ped member in Members)
            {
                yield return member;
            }
            foreach (ConquestSquad squad in Squads)
            {
                foreach (Ped ped in squad.EnumeratePeds())
                {
                    yield return ped;
                }
            }
        }

        /// <summary>
        /// Lazily yields GroupVehicle, then each squad's vehicle, then each convoy slot's vehicle,
        /// skipping nulls at every step. A vehicle referenced from more than one place is yielded
        /// once for each reference.
        /// </summary>
        public IEnumerable<Vehicle> EnumerateVehicles()
        {
            if (GroupVehicle != null)
            {
                yield return GroupVehicle;
            }
            foreach (ConquestSquad squad in Squads)
            {
                if (squad.Vehicle != null)
                {
                    yield return squad.Vehicle;
                }
            }
            if (ConvoyContext != null)
            {
                foreach (ConquestConvoyVehicleSlot slot in ConvoyContext.Slots)
                {
                    if (slot.Vehicle != null)
                    {
                        yield return slot.Vehicle;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Plain per-unit state holder. Only the initialized collections are non-null at construction,
    /// and the reference-type fields start as null.
    /// </summary>
    internal sealed class ConquestUnit
    {
        public List<Ped> Crew = new List<Ped>();

        public Vehicle Vehicle;

        public Ped Pedestrian;

        public Vector3 Position;

        public float Range;

        public int Damage;

        public bool IsHostile;

        public Blip Marker;

        public Interaction Interaction;

        public bool IsLeader;

        public bool IsInCover;

        public int Ticks;

        public double Elapsed;

        public Vector3 Heading;

        public bool IsAiming;

        public int Kills;

        public string Note;

        public bool HasWeapon;

        public int Sequence;

        public Vector3 Goal;

        public int Ordinal;

        public GangId Gang;

        /// <summary>
        /// Maps one integer key to an integer total. It starts empty and is filled by code
        /// elsewhere.
        /// </summary>
        public Dictionary<int, int> DamageByHandle = new Dictionary<int, int>();

        public int Index;

        public int Seed;

        public bool IsVisible;

        public int Level;

        public int Count;

        public HashSet<int> SeenHandles = new HashSet<int>();

        public int Cost;

        public int Weight;

        public bool IsFlanking;

        public List<Ped> Survivors = new List<Ped>();

        /// <summary>Same as Range: a flyover's hover height above its target.</summary>
        public float Altitude
        {
            get { return Range; }
            set { Range = value; }
        }

        public int Lifetime;

        public int Spawned;
    }
}
