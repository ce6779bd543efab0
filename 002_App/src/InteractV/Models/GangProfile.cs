/*
 * Defines the per-gang data models. GangProfile holds one gang's settings: territory tuning,
 * colours, loadouts and models, combat and police behaviour, and message pools keyed
 * case-insensitively. Its resolve methods fall back to built-in per-gang defaults whenever a
 * stored colour index is negative. PoliceReactionProfile and PoliceReactionStateEntry describe how
 * members react when police look at them. ConfrontMachineEntry pairs a ped with its state machine.
 * Ally snapshots a ped's position and vehicle seat when it is created, then carries its role,
 * timers, target and current state.
 */
using GTA;
using GTA.Math;
using System;
using System.Collections.Generic;
using InteractAI.Runtime;
using InteractV.Enums;

namespace InteractV.Models
{
    /// <summary>
    /// One gang's settings. Almost every field starts with a default, so a profile built with only
    /// a few values set is still usable; PoliceReaction and RefName are the exceptions and start
    /// null.
    /// </summary>
    public class GangProfile
    {
        public string RefName
        {
            get { return this.refName; }
            set { this.refName = value; }
        }

        public InteractV.Enums.GangId GangId
        {
            get { return this.gangId; }
            set { this.gangId = value; }
        }

        // Territory
        public int HomeTurfMinSpots
        {
            get { return this.homeTurfMinSpots; }
            set { this.homeTurfMinSpots = value; }
        }

        public float HomeTurfSpotBonus
        {
            get { return this.homeTurfSpotBonus; }
            set { this.homeTurfSpotBonus = value; }
        }

        public string GroupType
        {
            get { return this.groupType; }
            set { this.groupType = value; }
        }

        public string RelationshipGroup
        {
            get { return this.relationshipGroup; }
            set { this.relationshipGroup = value; }
        }

        public int BlipColorIndex
        {
            get { return this.blipColorIndex; }
            set { this.blipColorIndex = value; }
        }

        public int VehicleColorIndex
        {
            get { return this.vehicleColorIndex; }
            set { this.vehicleColorIndex = value; }
        }

        public List<LoadoutItem> Loadout = new List<LoadoutItem>();
        public List<string> Models = new List<string>();
        public List<string> SpawnModels = new List<string>();
        public List<StartingRecruitSpec> StartingRecruits = new List<StartingRecruitSpec>();
        public bool PilotCanUseVehicleWeapons = true;
        public bool PlayerHostile = true;
        /// <summary>
        /// The default temperament is fully fearful, not aggressive at all, with middling
        /// discipline (Aggression 0, Fear 1, Discipline 0.5). Gangs that should fight need these
        /// traits set on their profile.
        /// </summary>
        public InteractAI.Runtime.DecisionBrain.PersonalityTraits Personality = new InteractAI.Runtime.DecisionBrain.PersonalityTraits { Aggression = 0.0f, Fear = 1.0f, Discipline = 0.5f };
        public List<FactionNeedDef> FactionNeeds = new List<FactionNeedDef>();
        public FactionAptitude Aptitude = new FactionAptitude();
        public FactionDogSpec Dogs = new FactionDogSpec();
        public List<string> Territories = new List<string>();
        public CombatDoctrine Doctrine = new CombatDoctrine();
        public RacketProfile Racket = new RacketProfile();

        public string NotifyIcon = Enums.VehicleNames.BackupIcon;
        public string SmsSenderName = Enums.VehicleNames.SalOperations;
        /// <summary>
        /// These message dictionaries use OrdinalIgnoreCase, so keys that differ only in letter
        /// case name the same entry, and lookups ignore case.
        /// </summary>
        public Dictionary<string, List<string>> NotifyLaunchMessages = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> NotifyAbortMessages = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> DialogueLines = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> SmsIntelMessages = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> SmsIntelAbortMessages = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> SmsPhoneDispatchMessages = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> SmsPhoneNoTargetMessages = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public List<string> SmsFriendlyLostMessages = new List<string>();
        public List<string> SmsFriendlyWonMessages = new List<string>();
        public List<string> SmsFriendlyHeldMessages = new List<string>();
        /// <summary>
        /// Language-keyed versions of the three friendly SMS lists above. Keys are also matched
        /// ignoring case.
        /// </summary>
        public Dictionary<string, List<string>> SmsFriendlyLostMessagesByLanguage = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> SmsFriendlyWonMessagesByLanguage = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> SmsFriendlyHeldMessagesByLanguage = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Strategy lists are keyed by name, again ignoring case, and each key can hold several
        /// StrategySpec entries.
        /// </summary>
        public Dictionary<string, List<StrategySpec>> Strategies = new Dictionary<string, List<StrategySpec>>(StringComparer.OrdinalIgnoreCase);
        public List<string> Vehicles = new List<string>();
        public List<VehicleClassSpec> VehicleClasses = new List<VehicleClassSpec>();
        public List<string> GreetSpeeches = new List<string>();
        public List<string> VoicePool = new List<string>();
        public List<string> DriveByPickupVehicles = new List<string>();

        public int CombatAccuracy
        {
            get { return this.combatAccuracy; }
            set { this.combatAccuracy = value; }
        }

        private string refName;
        /// <summary>
        /// Territory defaults: at least 3 spots for home turf and a bonus of 15.
        /// </summary>
        private int homeTurfMinSpots = 3;
        private float homeTurfSpotBonus = 15.0f;
        private string groupType = Enums.VehicleNames.BallasGroup;
        private string relationshipGroup = Enums.VehicleNames.EnemyGroup;
        /// <summary>
        /// -1 is a sentinel for "not configured". The resolve methods replace any negative value
        /// with the gang's built-in default.
        /// </summary>
        private int blipColorIndex = -1;
        private int vehicleColorIndex = -1;

        public PoliceReactionProfile PoliceReaction
        {
            get { return this.policeReaction; }
            set { this.policeReaction = value; }
        }

        private GangId gangId;

        public float AmbushFightWeight
        {
            get { return this.ambushFightWeight; }
            set { this.ambushFightWeight = value; }
        }

        public float AmbushFleeWeight
        {
            get { return this.ambushFleeWeight; }
            set { this.ambushFleeWeight = value; }
        }

        public float AmbushCoverWeight
        {
            get { return this.ambushCoverWeight; }
            set { this.ambushCoverWeight = value; }
        }

        /// <summary>
        /// The three ambush weights default to 0.4, 0.4 and 0.2, which add up to 1.0. The setters
        /// do not check that any new values keep that total.
        /// </summary>
        private float ambushFightWeight = 0.4f;
        private float ambushFleeWeight = 0.4f;
        private float ambushCoverWeight = 0.2f;
        private int combatAccuracy = 50;
        /// <summary>
        /// Has no initializer, so PoliceReaction is null unless it is assigned; code that reads it
        /// must allow for null.
        /// </summary>
        private PoliceReactionProfile policeReaction;

        /// <summary>
        /// Returns the configured blip index if it is zero or above, otherwise the gang default.
        /// For example, with BlipColorIndex -1 and GangId Ballas the result is 7, while an index of
        /// 0 is returned unchanged.
        /// </summary>
        public int ResolveBlipColorIndex()
        {
            if (this.BlipColorIndex < 0)
            {
                return DefaultBlipColorIndex(GangId);
            }
            return this.BlipColorIndex;
        }

        /// <summary>
        /// Uses the same fallback as ResolveBlipColorIndex. Because DefaultVehicleColor returns -1
        /// for any gang not listed, the result can still be negative after the fallback.
        /// </summary>
        public int ResolveVehicleColor()
        {
            if (this.VehicleColorIndex < 0)
            {
                return DefaultVehicleColor(GangId);
            }
            return this.VehicleColorIndex;
        }

        /// <summary>
        /// Compares against each known gang in turn and returns its index. Any gang not matched
        /// here gets 0.
        /// </summary>
        public static int DefaultBlipColorIndex(GangId gang)
        {
            if (gang == GangId.Family) { return 2; }
            if (gang == GangId.Ballas) { return 7; }
            if (gang == GangId.Vagos) { return 66; }
            if (gang == GangId.Salva) { return 3; }
            if (gang == GangId.Lost) { return 1; }
            if (gang == GangId.Korean) { return 30; }
            if (gang == GangId.Armenian) { return 17; }
            return 0;
        }

        /// <summary>
        /// Works the same way as DefaultBlipColorIndex, but an unmatched gang gets -1 instead of 0.
        /// </summary>
        public static int DefaultVehicleColor(GangId gang)
        {
            if (gang == GangId.Family) { return 53; }
            if (gang == GangId.Ballas) { return 145; }
            if (gang == GangId.Vagos) { return 88; }
            if (gang == GangId.Salva) { return 64; }
            if (gang == GangId.Lost) { return 27; }
            if (gang == GangId.Korean) { return 70; }
            if (gang == GangId.Armenian) { return 38; }
            return -1;
        }

        /// <summary>
        /// Only wraps the name in a new GangId. It does no lookup and does not check that the gang
        /// exists.
        /// </summary>
        public static GangId MapRefNameToGangId(string refName)
        {
            return new GangId(refName);
        }

        // Resolve the colour to apply to a member's gang-given Blip.
        public static BlipColor ResolveBlipColor(Configuration.Config config, GangId gang)
        {
            GangProfile profile = null;
            if (config != null)
            {
                config.GangLoadouts?.TryGetValue(gang, out profile);
            }
            if (profile == null)
            {
                return (BlipColor)DefaultBlipColorIndex(gang);
            }
            return (BlipColor)profile.ResolveBlipColorIndex();
        }

    }

    // how this gang's members React when police look at them
    public class PoliceReactionStateEntry
    {
        public string StateType
        {
            get { return this.stateType; }
            set { this.stateType = value; }
        }

        public int Chance
        {
            get { return this.chance; }
            set { this.chance = value; }
        }

        private string stateType;
        /// <summary>
        /// Chance defaults to 33 when a state entry does not set one.
        /// </summary>
        private int chance = 33;
    }

    public class PoliceReactionProfile
    {
        /// <summary>
        /// Starts empty, so a profile built without states lists no reactions.
        /// </summary>
        public List<PoliceReactionStateEntry> States = new List<PoliceReactionStateEntry>();

        public int LookDuration
        {
            get { return this.lookDuration; }
            set { this.lookDuration = value; }
        }

        public string SpeechBank
        {
            get { return this.speechBank; }
            set { this.speechBank = value; }
        }

        public int SpeechChance
        {
            get { return this.speechChance; }
            set { this.speechChance = value; }
        }

        private int lookDuration = 3000;
        /// <summary>
        /// The speech bank defaults to the same constant used as GangProfile's default relationship
        /// group. Both lookDuration and speechChance have their own defaults here.
        /// </summary>
        private string speechBank = Enums.VehicleNames.EnemyGroup;
        private int speechChance = 50;
    }

    /// <summary>
    /// Ties a ped to the state machine driving it during a confrontation. RetargetOnComplete is a
    /// flag kept beside the pair.
    /// </summary>
    public class ConfrontMachineEntry
    {
        public Ped Ped;
        public InteractV.Runtime.PedStateMachine Machine;
        public bool RetargetOnComplete;
    }

    /// <summary>
    /// Runtime record for one allied ped: its blip, role, scheduling timestamps, current target and
    /// state, and the vehicle and seat it was found in.
    /// </summary>
    public class Ally
    {
        public Ped Ped;
        public GTA.Blip Blip
        {
            get { return this.blip; }
            set { this.blip = value; }
        }
        public AllyRole Role;
        /// <summary>
        /// These Next* fields are timestamps on the Game.GameTime clock. The constructor sets only
        /// NextActionTime, to the current game time, so it is never in the future when the ally is
        /// created. The other three start at 0.
        /// </summary>
        public int NextActionTime;
        public int NextMoveTime;
        public int NextShooterMoveTime;
        public int NextTargetDecisionTime;
        public Ped CurrentTarget;
        private GTA.Blip blip;
        /// <summary>
        /// Captured once in the constructor and never updated here, so it remains the spot where
        /// the ally was recruited.
        /// </summary>
        public Vector3 OriginalPos;
        public bool WasUsingScenario;
        public InteractV.Runtime.StateBase CurrentState
        {
            get { return this.currentState; }
            set { this.currentState = value; }
        }
        public bool IsInVehicle
        {
            get { return this.isInVehicle; }
            set { this.isInVehicle = value; }
        }
        public bool StayInVehicle
        {
            get { return this.stayInVehicle; }
            set { this.stayInVehicle = value; }
        }
        public bool ImmediateActor
        {
            get { return this.immediateActor; }
            set { this.immediateActor = value; }
        }
        public Vehicle Vehicle
        {
            get { return this.vehicle; }
            set { this.vehicle = value; }
        }
        public VehicleSeat OriginalSeat
        {
            get { return this.originalSeat; }
            set { this.originalSeat = value; }
        }

        public bool IsSquadOrigin
        {
            get { return this.isSquadOrigin; }
            set { this.isSquadOrigin = value; }
        }

        /// <summary>True while the ally's ped exists and is not dead.</summary>
        public bool IsAlive
        {
            // The null check comes first, so Exists() is never called on a null Ped. A ped that
            // has been deleted, or has died, counts as not alive.
            get { return this.Ped != null && this.Ped.Exists() && !this.Ped.IsDead; }
        }

        /// <summary>True for an ally that only watches the fight (the Observer role).</summary>
        public bool IsObserved
        {
            get { return this.Role == AllyRole.Observer; }
        }
        private InteractV.Runtime.StateBase currentState;
        private bool isInVehicle;
        private bool stayInVehicle;
        private bool immediateActor;
        private GTA.Vehicle vehicle;
        /// <summary>
        /// Stays VehicleSeat.None unless the ped was already in a vehicle when the Ally was
        /// constructed.
        /// </summary>
        private VehicleSeat originalSeat = VehicleSeat.None;
        private bool isSquadOrigin;

        /// <summary>
        /// Dereferences ped straight away to read Position, so a null ped throws. Role starts as
        /// Backup. The vehicle fields are filled only if the ped is already in a vehicle, using its
        /// current vehicle and seat at that moment.
        /// </summary>
        public Ally(Ped ped)
        {
            this.Ped = ped;
            this.OriginalPos = ped.Position;
            this.NextActionTime = Game.GameTime;
            this.Role = AllyRole.Backup;
            if (ped.IsInVehicle())
            {
                this.IsInVehicle = true;
                this.Vehicle = ped.CurrentVehicle;
                this.OriginalSeat = ped.SeatIndex;
            }
        }
    }
}
