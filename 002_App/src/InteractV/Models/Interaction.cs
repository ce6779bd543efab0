/*
 * Holds the mutable state of one interaction between two sides, A and B, where each side is a
 * leader ped plus a list of allies, together with the small rule models that definitions are built
 * from. Interaction hands speech memory to an InteractionSpeechMemory and scores and grudges to an
 * InteractionScoreboard. Its pass-through properties read and write those same underlying objects.
 * Team membership is worked out by comparing ped handles against LeaderA/AlliesA or
 * LeaderB/AlliesB, and the player can optionally count as a virtual ally. Nearly every other
 * member is a public field (timers, flags, handle sets) that outside code reads and writes
 * directly. ConditionDef parses string parameters with invariant culture, ConditionGroup nests
 * conditions into a tree, and MatchRule holds pairing criteria.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Enums;
using InteractV.Runtime;
using Support;

namespace InteractV.Models
{
    /// <summary>
    /// One instance per incident, with public fields and no validation or locking, so callers must
    /// keep its handles, sets and timers consistent themselves.
    /// </summary>
    public class Interaction : InteractAI.Interfaces.IInteractionScores
    {
        // Speech Memory
        private InteractionSpeechMemory speech = new InteractionSpeechMemory();
        /// <summary>
        /// The private setter lets only this class swap the memory object; the forwarding
        /// properties below always act on whichever instance the field currently holds.
        /// </summary>
        public InteractionSpeechMemory Speech { get => speech; private set => speech = value; }
        public string LastSpeechLine { get => speech.LastSpeechLine; set => speech.LastSpeechLine = value; }
        public int LastSpeakerHandle { get => speech.LastSpeakerHandle; set => speech.LastSpeakerHandle = value; }
        public int LastSpeechTime { get => speech.LastSpeechTime; set => speech.LastSpeechTime = value; }
        /// <summary>
        /// Setting this replaces the list inside the speech memory object rather than copying into
        /// it.
        /// </summary>
        public List<string> RecentSpeechHistory { get => speech.RecentSpeechHistory; set => speech.RecentSpeechHistory = value; }

        /// <summary>
        /// The parameter shadows the field of the same name, which is why the call goes through
        /// this.speech.
        /// </summary>
        public void RecordSpeech(string speech)
        {
            this.speech.RecordSpeech(speech);
        }

        /// <summary>
        /// One logged utterance: who spoke, to whom, where and when, all identified by ped handle
        /// and game time.
        /// </summary>
        public class SpeechEvent
        {
            public int SpeakerHandle;
            public int TargetHandle;
            public GTA.Math.Vector3 Position;
            public string SpeechLine;
            public int Time;
        }
        public List<SpeechEvent> SpeechLog { get => speech.SpeechLog; set => speech.SpeechLog = value; }

        public void RecordSpeechEvent(int speakerHandle, int targetHandle, GTA.Math.Vector3 pos, string line, int time)
        {
            speech.RecordSpeechEvent(speakerHandle, targetHandle, pos, line, time);
        }

        public SpeechEvent GetLastSpeechNear(GTA.Math.Vector3 listenerPos, float radius, int sinceTime)
        {
            return speech.GetLastSpeechNear(listenerPos, radius, sinceTime);
        }

        /// <summary>
        /// Walks the whole speech log and returns on the first qualifying event, so an empty log
        /// gives false. For example, with amTeamA true, LeaderA.Handle 101 and an event of speaker
        /// 101, target 202, time 5000, calling with myHandle 300, rivalHandle 202 and sinceTime
        /// 4000 returns true.
        /// </summary>
        public bool HasTeammateSpokeToRival(int myHandle, int rivalHandle, bool amTeamA,
                                            int sinceTime)
        {
            foreach (var ev in SpeechLog)
            {
                // Skips events older than the window, the caller's own lines, and lines aimed at
                // anyone but the rival.
                if (ev.Time < sinceTime) continue;
                if (ev.SpeakerHandle == myHandle) continue;
                if (ev.TargetHandle != rivalHandle) continue;

                // A speaker counts as a teammate if it is the side's leader, any ally whose ped
                // exists in the list, or the player when that side's virtual-ally flag is set.
                bool isTeammate = amTeamA
                    ? (LeaderA != null && LeaderA.Handle == ev.SpeakerHandle)
                      || AlliesA.Exists(a => a.Ped != null && a.Ped.Handle == ev.SpeakerHandle)
                      || IsPlayerVirtualAlly(ev.SpeakerHandle, PlayerVirtualAllyA)
                    : (LeaderB != null && LeaderB.Handle == ev.SpeakerHandle)
                      || AlliesB.Exists(a => a.Ped != null && a.Ped.Handle == ev.SpeakerHandle)
                      || IsPlayerVirtualAlly(ev.SpeakerHandle, PlayerVirtualAllyB);
                if (isTeammate) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false whenever the flag is off. Otherwise it compares the handle with the
        /// current player character, which must exist.
        /// </summary>
        private static bool IsPlayerVirtualAlly(int handle, bool virtualFlag)
        {
            if (!virtualFlag) return false;
            GTA.Ped player = GTA.Game.Player.Character;
            return player != null && player.Exists() && player.Handle == handle;
        }

        // Per-incident scoreboard + grudge tracker. Consolidates Scores, GrudgeA, GrudgeB into
        // one object.
        private InteractionScoreboard scoreboard = new InteractionScoreboard();
        public InteractionScoreboard Scoreboard { get => scoreboard; private set => scoreboard = value; }

        public Dictionary<string, float> Scores { get => scoreboard.Scores; set => scoreboard.Scores = value; }
        public float GetScore(string name) { return scoreboard.GetScore(name); }
        /// <summary>
        /// Forwards to the scoreboard with a default cap of 100.
        /// </summary>
        public void AddScore(string name, float amount, float max = 100f) { scoreboard.AddScore(name, amount, max); }
        public void SetScore(string name, float value) { scoreboard.SetScore(name, value); }
        public void SetScore(string name, float value, float max) { scoreboard.SetScore(name, value, max); }

        /// <summary>
        /// Any handle not found on team A is labelled with GangB, including handles on neither
        /// side. A gang of None is reported as Civil, so the result looks like "name (Civil)".
        /// </summary>
        public string GetPedLabel(int handle)
        {
            GangId gang = (LeaderA != null && LeaderA.Handle == handle) || AlliesA.Exists(a => a != null && a.Ped != null && a.Ped.Handle == handle) ? GangA : GangB;
            if (gang == GangId.None) gang = GangId.Civil;
            string name = NpcNameRegistry.GetName(handle, gang);

            return $"{name} ({gang})";
        }

        /// <summary>
        /// Checks only the leader and allies; the player's virtual-ally flag is not considered
        /// here.
        /// </summary>
        public bool IsHandleTeamA(int handle)
        {
            return (LeaderA != null && LeaderA.Handle == handle) || AlliesA.Exists(a => a != null && a.Ped != null && a.Ped.Handle == handle);
        }

        /// <summary>
        /// Both grudge maps are keyed by ped handle and live on the scoreboard, so assigning one
        /// replaces the scoreboard's own dictionary.
        /// </summary>
        public Dictionary<int, float> GrudgeA { get => scoreboard.GrudgeA; set => scoreboard.GrudgeA = value; }
        public Dictionary<int, float> GrudgeB { get => scoreboard.GrudgeB; set => scoreboard.GrudgeB = value; }

        public IEnumerable<float> GrudgeAValues => scoreboard.GrudgeAValues;
        public IEnumerable<float> GrudgeBValues => scoreboard.GrudgeBValues;

        public void AddGrudge(bool isTeamA, int pedHandle, float amount)
        {
            scoreboard.AddGrudge(isTeamA, pedHandle, amount);
        }

        public Ped GetPriorityTarget(bool forTeamA, List<Ally> enemies, Ped enemyLeader)
        {
            return scoreboard.GetPriorityTarget(forTeamA, enemies, enemyLeader);
        }

        public GangId VictoryGang = GangId.None;
        public GangId VictoryLoserGang = GangId.None;
        public Dictionary<int, int> LastKnownHealthA = new Dictionary<int, int>();
        public Dictionary<int, int> LastKnownHealthB = new Dictionary<int, int>();
        /// <summary>
        /// Readonly fixes the reference only; the tracker's contents stay mutable.
        /// </summary>
        internal readonly InteractionTracker store = new InteractionTracker();

        public string InteractionName;
        public InteractionDefinition RuleDef;
        public Vector3 PosA; public bool ScenA;
        public Vehicle LeaderAOriginalVehicle;
        /// <summary>
        /// Starts as VehicleSeat.None, as does LeaderBOriginalSeat below.
        /// </summary>
        public VehicleSeat LeaderAOriginalSeat = VehicleSeat.None;
        public Vector3 PosB; public bool ScenB;
        public Vehicle LeaderBOriginalVehicle;
        public VehicleSeat LeaderBOriginalSeat = VehicleSeat.None;

        public Phase Phase;
        public int PhaseStartTime;
        public int PhaseDuration;

        public CombatStyle Style;
        public int ShootFleeTimer;
        public bool LeaderA_WillEquip;
        public bool LeaderB_WillEquip;
        public bool ScenarioInitialized;

        public Blip Blip;
        public int BlipID;
        public Blip EventBlip;
        public Ped LeaderA;
        public Ped LeaderB;
        public GangId GangA;
        public GangId GangB;
        public bool IsTerritoryEvent;
        public List<Ally> AlliesA = new List<Ally>();
        public List<Ally> AlliesB = new List<Ally>();
        /// <summary>
        /// Handle sets ignore duplicate adds, so re-marking a ped is harmless.
        /// </summary>
        public HashSet<int> DismissedPeds = new HashSet<int>();
        public HashSet<int> ExitedActors = new HashSet<int>();

        public HashSet<int> ReleasedBackedDownActors = new HashSet<int>();
        public HashSet<int> FleeingActors = new HashSet<int>();

        /// <summary>
        /// True while the interaction's fleeing actors are out of the player's sight: some actor flees
        /// and no living fleeing leader is visible.
        /// </summary>
        public bool IsOffScreenFleeing => FleeingActors.Count > 0 && !IsVisibleFleeing(LeaderA) && !IsVisibleFleeing(LeaderB);

        /// <summary>
        /// A leader counts as visibly fleeing only if it exists, is alive, is in FleeingActors and
        /// the game reports a 1-unit sphere at its position as visible. A null or dead leader
        /// therefore counts as hidden, so with both leaders dead and any fleeing actor,
        /// IsOffScreenFleeing is true.
        /// </summary>
        private bool IsVisibleFleeing(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead && FleeingActors.Contains(ped.Handle)
                && Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, ped.Position.X, ped.Position.Y, ped.Position.Z, 1f);
        }
        public HashSet<int> VoluntaryRetreatActors = new HashSet<int>();
        public HashSet<int> HandedOffActors = new HashSet<int>();
        /// <summary>
        /// Readonly fixes the list reference; entries can still be added or removed, and the list
        /// itself does not block duplicates.
        /// </summary>
        public readonly List<int> HostageEncirclers = new List<int>();
        public HashSet<int> TakedownAttackers = new HashSet<int>();
        public HashSet<int> TakedownVictims = new HashSet<int>();
        public Dictionary<int, int> TakedownPairs = new Dictionary<int, int>();
        public Dictionary<int, int> TakedownNativeCombatOpponents = new Dictionary<int, int>();
        public bool CombatBreakMeleeSkipLogged;
        public HashSet<int> LootingActors = new HashSet<int>();
        // Strong refs to all peds killed in this interaction (including allies).
        public List<Ped> DeadActors = new List<Ped>();

        /// <summary>
        /// Ignores null, non-existent or still-living peds. It then scans the list linearly and
        /// skips the add when an existing entry has the same handle. Entries that no longer exist
        /// never match, so a ped whose handle equals a vanished entry's can still be added.
        /// </summary>
        public void RecordDeadActor(Ped ped)
        {
            if (ped == null || !ped.Exists() || !ped.IsDead) return;
            for (int i = 0; i < DeadActors.Count; i++)
            {
                Ped existing = DeadActors[i];
                if (existing != null && existing.Exists() && existing.Handle == ped.Handle) return;
            }
            DeadActors.Add(ped);
        }
        public bool IsPursuit;
        /// <summary>
        /// This field and ContestedSpotIds stay null until assigned, unlike the collections above.
        /// </summary>
        public List<Vector3> VictoryOccupyPositions;
        public List<string> ContestedSpotIds;
        public bool TerritoryLocked;
        public int NextCombatMovementCheck;
        /// <summary>
        /// Vector3.Zero is the starting value until something assigns an anchor.
        /// </summary>
        public Vector3 PlayerRetreatAnchor = Vector3.Zero;
        public Dictionary<int, ConfrontMachineEntry> ConfrontMachines = new Dictionary<int, ConfrontMachineEntry>();
        public int LastExecutionEndTime;
        public int HeavyBeatsSpent;
        public int LastHeavyBeatStartTime;
        /// <summary>
        /// Starts true, unlike the other flags, which default to false.
        /// </summary>
        public bool CaptorIsLaw = true;

        /// <summary>
        /// These event-name sets compare ignoring case, so "Foo" and "foo" are the same entry.
        /// </summary>
        public HashSet<string> DispatchedActiveInteractionEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> EvaluatedActiveInteractionEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> ApprovedActiveInteractionEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both start at -1 rather than 0.
        /// </summary>
        public int BackupVehicleStationaryTime = -1;
        public float InitialLeaderDistance = -1f;

        public int ExecutionShooterHandle;
        public int ExecutionAggressorHandle;
        public bool ExecutionShotHasFired;
        public int ExecutionVictimHandle;
        public bool ForcePanicOnEnd;

        public int TimerActionA; public int TimerActionB;
        public bool ActionDoneA; public bool ActionDoneB;
        public int NextAllowedSpeechTime;

        /// <summary>
        /// These flags feed IsPlayerVirtualAlly, letting the player count as a teammate of side A
        /// or B in HasTeammateSpokeToRival.
        /// </summary>
        public bool PlayerVirtualAllyA = false;
        public bool PlayerVirtualAllyB = false;

        public int PlayerAimedAtHandle = 0;

        public bool RequestAutoReactEscalation = false;
        public int DeferAimEscalationUntil = 0;
        public bool PlayerInitiatedBeef = false;

        public int HostageTakerHandle;
        public int HostageVictimHandle;
        public int HostageReleaseShoveVictimHandle;
        public int HostageStandoffUntil;

        public int HostageEncircleVictimHandle = 0;
        public int HostageEncircleTakerHandle = 0;
        public bool HostagePoliceReflexPending = false;
        public string BetrayalArrival;

        public bool TeamAResolved;
        public bool TeamBResolved;
        public bool ForceStopRequested;
        public bool LeaderlessEndDeferred;

        public int PlayerRetreatSince;
        public bool PlayerBackedDown;
        public int PlayerBackDownTeam;
        public bool PlayerRejoinWaitingForExit;
        public bool PlayerRejoinedAfterBackDown;
        public bool PlayerApologyPending;
        public int PlayerApologyResolveAt;

        public int IncidentId;
        public bool DrawAnimPlayed;

        // Cooldown trackers for combat sub-phase interactions
        public int NextAimTimeA;
        public int NextAimTimeB;
        public bool HasReloadedA;
        public bool HasReloadedB;

        public int NextPlayerStimulusUpdateTime;

        // Reaction Time & Co-operation State
        public int LeaderA_CombatStartTime;
        public int LeaderB_CombatStartTime;
        public int ReactionDelayA;
        public int ReactionDelayB;

        public bool MovementStartedA;
        public bool MovementStartedB;
        public int NextPathUpdateA;
        public int NextPathUpdateB;

        public int NextMoveTimeA;
        public int NextMoveTimeB;

        public MenaceScenario Scenario;
        public bool ScenarioDecided;
        public bool TeamA_Won;
        /// <summary>
        /// Nullable, so null is distinct from a delta of 0.
        /// </summary>
        public int? RivalryDeltaOnEnd;
        public int SupplyDeliveryUnits;

        public ArrestState ArrestState;

        /// <summary>
        /// True while an arrest is under way: from tasing until the suspect is loaded. None,
        /// Complete and Departing do not count.
        /// </summary>
        public bool IsGangArrestActive => ArrestState != ArrestState.None && ArrestState != ArrestState.Complete && ArrestState != ArrestState.Departing;

        /// <summary>
        /// True when this interaction counts toward the event cap: one without a definition, or
        /// one whose definition counts toward the cap.
        /// </summary>
        public bool CountsTowardEventCap => RuleDef == null || RuleDef.CountsTowardCap;

        public int NextAmbientCopRecruitTime;

        public Ped TargetA;
        public Ped TargetB;
        public int NextTargetCheck;

        public Ped TransportDriver;
        /// <summary>
        /// An auto-property, unlike the neighbouring vehicle fields.
        /// </summary>
        public Vehicle TransportVehicle { get; set; }
        public Vehicle BackupPatrolVehicle;
        public Vehicle CopEntryVehicle;

        public bool ControlSetupDone;
        public int NextRecruitTime;

        public bool IntroDoneA = false;
        public bool IntroDoneB = false;
        public bool StepStarted = false;
        public bool IntimidationWon = false;
        public bool FleeTriggered = false;

        public int NextPoliceCheckTime;
        public SceneExecutor SceneExecutor { get; set; }
        public bool UseXmlScenario { get; set; }
        public string ScenarioName { get; set; }

        public bool SuspectAlerted = false;

        public bool ArrestExtractionRequested = false;
        public int LastArrestExtractionTime = 0;

        public bool HandoffToNativeCombat;
        public bool EverInCombat;
        public int HandoffRequestedTime;

        public int InteractionStartTime;

        public Vector3 StartPosition;

        public float RecruitRangeA;
        public float RecruitRangeB;

        public int HeavyLockA;
        public int HeavyLockB;
    }

    /// <summary>
    /// One condition: a type string plus parameters whose keys are looked up ignoring case, with
    /// typed getters that fall back to a default.
    /// </summary>
    public class ConditionDef
    {
        public string Type { get; set; }
        public Dictionary<string, string> Params { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parses with invariant culture, so "1.5" reads the same on any locale. A missing key or
        /// unparsable text such as "abc" returns defaultValue.
        /// </summary>
        public float GetFloat(string key, float defaultValue = 0f)
        {
            if (Params.TryGetValue(key, out var val) && float.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// The default applies only when the key is absent. A present value is true only for "true"
        /// in any case, so "1" or "yes" yield false.
        /// </summary>
        public bool GetBool(string key, bool defaultValue = false)
        {
            if (Params.TryGetValue(key, out var val))
                return string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
            return defaultValue;
        }

        /// <summary>
        /// NumberStyles.Integer accepts a sign and surrounding whitespace but no decimal point, so
        /// "2.5" or a value past int range returns defaultValue.
        /// </summary>
        public int GetInt(string key, int defaultValue = 0)
        {
            if (Params.TryGetValue(key, out var val) && int.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Returns the stored value as is, even an empty string; the default is used only when the
        /// key is missing.
        /// </summary>
        public string GetString(string key, string defaultValue = "")
        {
            if (Params.TryGetValue(key, out var val)) return val;
            return defaultValue;
        }
    }

    /// <summary>
    /// A recursive tree: each group holds its own conditions plus child groups. The Any flag starts
    /// false and both lists start empty.
    /// </summary>
    public class ConditionGroup
    {
        public bool Any { get; set; } = false;
        public List<ConditionDef> Conditions { get; set; } = new List<ConditionDef>();
        public List<ConditionGroup> Groups { get; set; } = new List<ConditionGroup>();
    }

    /// <summary>
    /// Pairing criteria for two sides: unset string criteria stay null, and every boolean flag
    /// starts false.
    /// </summary>
    public class MatchRule
    {
        public string TypeA { get; set; }
        public string TypeB { get; set; } 
        public string GroupA { get; set; }
        public string GroupB { get; set; }
        public bool DifferentGroup { get; set; } = false;
        public bool SameGroup { get; set; } = false;
        public string GenderB { get; set; }
        public string GenderA { get; set; }
        public bool SameGender { get; set; } = false;
        public bool AllowDead { get; set; } = false;
    }
}
