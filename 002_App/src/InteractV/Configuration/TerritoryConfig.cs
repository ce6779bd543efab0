/*
 * Holds the tunable numbers and switches for territory logic in one mutable object, each with a
 * default from its field initializer. The properties only read and write their fields, with no
 * range checks, so any value a loader or caller assigns is stored as given. Load and
 * WriteDefaultIfMissing hand reading and default-file writing to TerritoryConfigFile and send its
 * messages to DebugUtils.Log with a null config. RivalryDefaults is a list created with the object
 * and has no setter, so callers fill it in place.
 */
using System.Collections.Generic;
using InteractV.Helpers;
using Support;

namespace InteractV.Configuration
{
    /// <summary>
    /// Each instance has its own copy of every value, so changing one loaded config does not affect
    /// another.
    /// </summary>
    public sealed class TerritoryConfig
    {
        /// <summary>
        /// A loader overwrites this default through the public setter; if the loader assigns
        /// nothing, the initializer value remains.
        /// </summary>
        private int flipGapThreshold = 1;

        private bool showTerritoryBlips = true;

        private float maxFireDistance = 300f;

        private float pedSkipDistance = 30f;

        private float scanRadius = 100f;

        private float clusterRadius = 15f;

        private int minClusterSize = 2;

        private float spotClaimRadius = 25f;

        private int maxSpotPositions = 12;

        private float spotMatchRadius = 50f;

        /// <summary>
        /// 30000 ms is 30 seconds.
        /// </summary>
        private int scanCooldownMs = 30000;

        /// <summary>
        /// 1000 ms is one second, and the post-flip delay below is ten times that.
        /// </summary>
        private int replacementIntervalMs = 1000;

        private int replacementPostFlipDelayMs = 10000;

        /// <summary>
        /// The default death count of 3 pairs with a 90000 ms (90 s) window and a radius of 45.
        /// </summary>
        private int deathConquestThreshold = 3;

        private int deathConquestWindowMs = 90000;

        private float deathConquestRadius = 45f;

        /// <summary>
        /// Battle timing defaults in milliseconds: 8000 (8 s), 2500 for the one-sided case, and
        /// 60000 (one minute) as the longest.
        /// </summary>
        private int battleMinPerGang = 3;

        private int battleSettleMs = 8000;

        private int battleOneSidedSettleMs = 2500;

        private int battleMaxMs = 60000;

        private bool combatMovementEnabled = true;

        /// <summary>
        /// The two ratio defaults, 0.6 and 2, sit on either side of 1.0.
        /// </summary>
        private float combatMovementDefensiveRatio = 0.6f;

        private float combatMovementSuicidalRatio = 2f;

        private int combatMovementRefreshMs = 2000;

        private int multiSpotCaptureCount = 2;

        private float multiSpotMaxRadius = 120f;

        private float vehicleFlipRadius = 30f;

        private float physicalContestRadius = 40f;

        private float reinforceCountRadius = 30f;

        private float reinforceSpotRadius = 150f;

        private bool zoneHeatEnabled = true;

        private float zoneHeatPerEvent = 1f;

        private float zoneHeatDecayPerMin = 0.5f;

        /// <summary>
        /// The defaults give a per-event amount of 1 and a decay of 0.5 per minute, against a
        /// maximum of 10.
        /// </summary>
        private float zoneHeatMax = 10f;

        /// <summary>
        /// The rivalry defaults are ordered: floor -10 &lt; alliance threshold -6 &lt; 0 &lt;
        /// business threshold 2 &lt; business-hostile threshold 8 &lt; hostile cap 10. The setters
        /// do not enforce this order.
        /// </summary>
        private int rivalryAllianceFloor = -10;

        private int rivalryHostileCap = 10;

        private int rivalryAllianceThreshold = -6;

        private int rivalryDeltaFlipDefended = 2;

        private int rivalryDeltaDeathConquest = 2;

        private int rivalryDeltaBattleDefault = 2;

        private int rivalryBusinessThreshold = 2;

        private int rivalryBusinessHostileThreshold = 8;

        private int rivalryDeltaBusinessForced = 3;

        /// <summary>
        /// Created once per instance and never reassigned; entries are unnamed string, string, int
        /// tuples.
        /// </summary>
        private readonly List<(string, string, int)> rivalryDefaults = new List<(string, string, int)>();

        public int FlipGapThreshold
        {
            get
            {
                return flipGapThreshold;
            }
            // No validation: zero or negative values are stored unchanged, and the same holds for
            // every setter in this class.
            set
            {
                flipGapThreshold = value;
            }
        }

        public bool ShowTerritoryBlips
        {
            get
            {
                return showTerritoryBlips;
            }
            set
            {
                showTerritoryBlips = value;
            }
        }

        public float MaxFireDistance
        {
            get
            {
                return maxFireDistance;
            }
            set
            {
                maxFireDistance = value;
            }
        }

        public float PedSkipDistance
        {
            get
            {
                return pedSkipDistance;
            }
            set
            {
                pedSkipDistance = value;
            }
        }

        public float ScanRadius
        {
            get
            {
                return scanRadius;
            }
            set
            {
                scanRadius = value;
            }
        }

        public float ClusterRadius
        {
            get
            {
                return clusterRadius;
            }
            set
            {
                clusterRadius = value;
            }
        }

        public int MinClusterSize
        {
            get
            {
                return minClusterSize;
            }
            set
            {
                minClusterSize = value;
            }
        }

        public float SpotClaimRadius
        {
            get
            {
                return spotClaimRadius;
            }
            set
            {
                spotClaimRadius = value;
            }
        }

        public int MaxSpotPositions
        {
            get
            {
                return maxSpotPositions;
            }
            set
            {
                maxSpotPositions = value;
            }
        }

        public float SpotMatchRadius
        {
            get
            {
                return spotMatchRadius;
            }
            set
            {
                spotMatchRadius = value;
            }
        }

        public int ScanCooldownMs
        {
            get
            {
                return scanCooldownMs;
            }
            set
            {
                scanCooldownMs = value;
            }
        }

        public int ReplacementIntervalMs
        {
            get
            {
                return replacementIntervalMs;
            }
            set
            {
                replacementIntervalMs = value;
            }
        }

        public int ReplacementPostFlipDelayMs
        {
            get
            {
                return replacementPostFlipDelayMs;
            }
            set
            {
                replacementPostFlipDelayMs = value;
            }
        }

        public int DeathConquestThreshold
        {
            get
            {
                return deathConquestThreshold;
            }
            set
            {
                deathConquestThreshold = value;
            }
        }

        public int DeathConquestWindowMs
        {
            get
            {
                return deathConquestWindowMs;
            }
            set
            {
                deathConquestWindowMs = value;
            }
        }

        public float DeathConquestRadius
        {
            get
            {
                return deathConquestRadius;
            }
            set
            {
                deathConquestRadius = value;
            }
        }

        public int BattleMinPerGang
        {
            get
            {
                return battleMinPerGang;
            }
            set
            {
                battleMinPerGang = value;
            }
        }

        public int BattleSettleMs
        {
            get
            {
                return battleSettleMs;
            }
            set
            {
                battleSettleMs = value;
            }
        }

        public int BattleOneSidedSettleMs
        {
            get
            {
                return battleOneSidedSettleMs;
            }
            set
            {
                battleOneSidedSettleMs = value;
            }
        }

        public int BattleMaxMs
        {
            get
            {
                return battleMaxMs;
            }
            set
            {
                battleMaxMs = value;
            }
        }

        public bool CombatMovementEnabled
        {
            get
            {
                return combatMovementEnabled;
            }
            set
            {
                combatMovementEnabled = value;
            }
        }

        public float CombatMovementDefensiveRatio
        {
            get
            {
                return combatMovementDefensiveRatio;
            }
            set
            {
                combatMovementDefensiveRatio = value;
            }
        }

        public float CombatMovementSuicidalRatio
        {
            get
            {
                return combatMovementSuicidalRatio;
            }
            set
            {
                combatMovementSuicidalRatio = value;
            }
        }

        public int CombatMovementRefreshMs
        {
            get
            {
                return combatMovementRefreshMs;
            }
            set
            {
                combatMovementRefreshMs = value;
            }
        }

        public int MultiSpotCaptureCount
        {
            get
            {
                return multiSpotCaptureCount;
            }
            set
            {
                multiSpotCaptureCount = value;
            }
        }

        public float MultiSpotMaxRadius
        {
            get
            {
                return multiSpotMaxRadius;
            }
            set
            {
                multiSpotMaxRadius = value;
            }
        }

        public float VehicleFlipRadius
        {
            get
            {
                return vehicleFlipRadius;
            }
            set
            {
                vehicleFlipRadius = value;
            }
        }

        public float PhysicalContestRadius
        {
            get
            {
                return physicalContestRadius;
            }
            set
            {
                physicalContestRadius = value;
            }
        }

        public float ReinforceCountRadius
        {
            get
            {
                return reinforceCountRadius;
            }
            set
            {
                reinforceCountRadius = value;
            }
        }

        public float ReinforceSpotRadius
        {
            get
            {
                return reinforceSpotRadius;
            }
            set
            {
                reinforceSpotRadius = value;
            }
        }

        public bool ZoneHeatEnabled
        {
            get
            {
                return zoneHeatEnabled;
            }
            set
            {
                zoneHeatEnabled = value;
            }
        }

        public float ZoneHeatPerEvent
        {
            get
            {
                return zoneHeatPerEvent;
            }
            set
            {
                zoneHeatPerEvent = value;
            }
        }

        public float ZoneHeatDecayPerMin
        {
            get
            {
                return zoneHeatDecayPerMin;
            }
            set
            {
                zoneHeatDecayPerMin = value;
            }
        }

        public float ZoneHeatMax
        {
            get
            {
                return zoneHeatMax;
            }
            set
            {
                zoneHeatMax = value;
            }
        }

        public int RivalryAllianceFloor
        {
            get
            {
                return rivalryAllianceFloor;
            }
            set
            {
                rivalryAllianceFloor = value;
            }
        }

        public int RivalryHostileCap
        {
            get
            {
                return rivalryHostileCap;
            }
            set
            {
                rivalryHostileCap = value;
            }
        }

        public int RivalryAllianceThreshold
        {
            get
            {
                return rivalryAllianceThreshold;
            }
            set
            {
                rivalryAllianceThreshold = value;
            }
        }

        public int RivalryDeltaFlipDefended
        {
            get
            {
                return rivalryDeltaFlipDefended;
            }
            set
            {
                rivalryDeltaFlipDefended = value;
            }
        }

        public int RivalryDeltaDeathConquest
        {
            get
            {
                return rivalryDeltaDeathConquest;
            }
            set
            {
                rivalryDeltaDeathConquest = value;
            }
        }

        public int RivalryDeltaBattleDefault
        {
            get
            {
                return rivalryDeltaBattleDefault;
            }
            set
            {
                rivalryDeltaBattleDefault = value;
            }
        }

        public int RivalryBusinessThreshold
        {
            get
            {
                return rivalryBusinessThreshold;
            }
            set
            {
                rivalryBusinessThreshold = value;
            }
        }

        public int RivalryBusinessHostileThreshold
        {
            get
            {
                return rivalryBusinessHostileThreshold;
            }
            set
            {
                rivalryBusinessHostileThreshold = value;
            }
        }

        public int RivalryDeltaBusinessForced
        {
            get
            {
                return rivalryDeltaBusinessForced;
            }
            set
            {
                rivalryDeltaBusinessForced = value;
            }
        }

        /// <summary>
        /// Only a getter, so the list reference is fixed for the object's life, and anyone holding
        /// it sees later additions.
        /// </summary>
        public List<(string, string, int)> RivalryDefaults
        {
            get
            {
                return rivalryDefaults;
            }
        }

        /// <summary>
        /// The result is whatever TerritoryConfigFile.LoadConfig returns for the path; its messages
        /// go to DebugUtils.Log with no config object.
        /// </summary>
        public static TerritoryConfig Load(string path)
        {
            return TerritoryConfigFile.LoadConfig(path, message => DebugUtils.Log(null, message));
        }

        /// <summary>
        /// Only forwards to TerritoryConfigFile.WriteDefaultConfig with the same logging callback.
        /// </summary>
        public static void WriteDefaultIfMissing(string path)
        {
            TerritoryConfigFile.WriteDefaultConfig(path, message => DebugUtils.Log(null, message));
        }
    }
}
