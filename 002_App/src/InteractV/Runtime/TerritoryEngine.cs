using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime.Economy;
using Color = System.Drawing.Color;
using PointF = System.Drawing.PointF;
using CountingHelpers = ActionDispatch.CountingHelpers;
using EncounterTracker = ActionDispatch.EncounterTracker;
using GangPair = ActionDispatch.GangPair;
using GangSpotFinder = ActionDispatch.GangSpotFinder;
using GroupMath = ActionDispatch.GroupMath;
using HeatTracker = ActionDispatch.HeatTracker;
using RivalryTable = ActionDispatch.RivalryTable;
using GangPedSpawner = Support.GangPedSpawner;
using MovementControl = Support.MovementControl;
using PedQuery = Support.PedQuery;
using SpotApproachState = Interactions2.SpotApproachState;
using StringTable = Localization.StringTable;
using VectorMath = Animations.VectorMath;

namespace InteractV.Runtime
{
    public sealed class TerritoryEngine
    {
        /// <summary>
        /// Metres added to GetSpotRadius when ReplaceFlippedSpotPeds gathers peds, so
        /// previous-owner peds standing just past the outermost slot are still picked up.
        /// </summary>
        private const float SpotScanPadding = 6f;
        /// <summary>
        /// StuckMoveThreshold and StuckTimeoutMs are handed to the encounter tracker by
        /// IsIdleLongEnough; StuckPruneMs is the age at which PruneEncounters drops tracker
        /// entries, and it is longer than the timeout, so an entry survives past the point where it
        /// first qualifies.
        /// </summary>
        private const float StuckMoveThreshold = 3f;
        private const int StuckTimeoutMs = 95_000;
        private const int StuckPruneMs = 180_000;
        /// <summary>
        /// GetSpotBlipAlpha fades a spot blip from 140 down toward 55 as a rival's lead in battle
        /// wins approaches FlipGapThreshold; new and recolored blips always start at 140.
        /// </summary>
        private const int BlipAlphaMax = 140;
        private const int BlipAlphaMin = 55;
        /// <summary>
        /// UpdateContestedBlips does its work at most once per 500 ms and flips the blink phase
        /// each time, so a contested blip shows each gang's color for half a second.
        /// </summary>
        private const int ContestBlinkIntervalMs = 500;
        /// <summary>
        /// Set on a spot by TryContestSpotPed only after the contest handler accepts a contest,
        /// which blocks further contests at that spot for 90 seconds.
        /// </summary>
        private const int SpotFlipCooldownMs = 90_000;
        /// <summary>
        /// Shared budget per spot per replacement pass: on-foot replacements are taken from it
        /// first, and only what is left goes to vehicle occupants.
        /// </summary>
        private const int MaxReplacementsPerSpot = 64;
        /// <summary>
        /// Lower bound on how long a guard claim stays in ownedSpotGuardPedCache;
        /// CleanupConquestState uses the larger of this and twice DeathConquestWindowMs.
        /// </summary>
        private const int MinClaimRetentionMs = 90_000;
        /// <summary>
        /// How far from an intruder InvokeContestHandler looks for an owner-gang defender.
        /// </summary>
        private const float ContestPedSearchRadius = 60f;
        /// <summary>
        /// A parked previous-owner vehicle is repainted only if an owner-gang ped stands within
        /// this many metres of it.
        /// </summary>
        private const float VehicleGuardRadius = 10f;
        /// <summary>
        /// Player distance used to pick the overlay's nearest spot, to decide when tracked and
        /// scenario peds are released, and to limit which spots AlignSpotDogs touches.
        /// </summary>
        private const float NearbyRange = 150f;
        /// <summary>
        /// ReleaseDistantTrackedPeds runs at most once per 20 s; CheckIntervalMs throttles conquest
        /// cleanup and dog alignment to once per 5 s.
        /// </summary>
        private const int TrackedPedCheckIntervalMs = 20_000;
        private const int CheckIntervalMs = 5000;
        private const float DogSearchPadding = 8f;
        /// <summary>
        /// A locked interaction that ended is settled after 8 s once nobody in it is still in
        /// combat, and after 30 s regardless.
        /// </summary>
        private const int InteractionSettleMs = 8000;
        private const int InteractionEndMaxWaitMs = 30_000;
        /// <summary>
        /// Time between a conquest claim and the actual flip; at least one claimed occupant must
        /// still be alive then.
        /// </summary>
        private const int ConquestHoldMs = 40_000;
        /// <summary>
        /// Overlay labels live 6 s, are drawn 3 m above their point, and each earlier label within
        /// 3.5 m horizontally raises the next one by a further 0.55 m.
        /// </summary>
        private const int LabelLifetimeMs = 6000;
        private const float LabelBaseHeight = 3f;
        private const float LabelStackStep = 0.55f;
        private const float LabelOverlapRadius = 3.5f;
        /// <summary>
        /// Search range TrySendReleasedPedToFactionSpot uses when finding an owned spot.
        /// </summary>
        private const float ReleasedPedRange = 80f;
        /// <summary>
        /// A spot slot counts as free only if no living non-player ped is within 2.5 m; when no
        /// slot is free the walker is aimed at a random point 3 m from the spot center.
        /// </summary>
        private const float SpotPositionClearRadius = 2.5f;
        private const float SpotScatterRadius = 3f;

        /// <summary>
        /// Native hash kept as a signed literal cast with unchecked; ReplaceFlippedSpotPeds calls
        /// it on a ped handle and reads a bool, and a true result for any candidate sets
        /// activeScenario, which holds off replacement at that spot.
        /// </summary>
        private static readonly Hash PedScenarioActiveHash = unchecked((Hash)(-1848194955258410933L));

        /// <summary>
        /// Shared configuration: territory tuning is read through Settings, gang profiles and
        /// relationship groups through GangLoadouts.
        /// </summary>
        private readonly Config config;

        /// <summary>
        /// Static, so all engine instances draw from the same sequences; SeatRng picks replacement
        /// vehicle models, SpotRng picks slots, scatter angles and walker names.
        /// </summary>
        private static readonly Random SeatRng = new();
        private static readonly Random SpotRng = new();

        /// <summary>
        /// Optional faction brain that is notified of territory wins and losses.
        /// </summary>
        public FactionBrain FactionBrain { get; set; }

        /// <summary>
        /// Set to the most recently constructed engine in the constructor; it is never cleared
        /// here.
        /// </summary>
        public static TerritoryEngine Active { get; private set; }

        /// <summary>
        /// Observers called by this engine: onSpotFlipped after every FlipSpot, onSpotChanged when
        /// a battle win goes to the gang that already owns the spot, onPedsContested with each
        /// active battle's ped handles on every scan, and onBattleFought when a cluster battle is
        /// resolved.
        /// </summary>
        private Action<GangId, GangId, string> onSpotFlipped;
        private Action<GangId, GangId, string> onSpotChanged;
        private Action<IReadOnlyCollection<int>> onPedsContested;
        private Action<GangId, GangId, Vector3, IReadOnlyCollection<int>, IReadOnlyCollection<int>> onBattleFought;
        /// <summary>
        /// Decides whether a defender ped and an intruder ped start a contest; a true result is
        /// what starts the 90 s spot cooldown in TryContestSpotPed.
        /// </summary>
        private Func<Ped, Ped, GangId, GangId, bool> pedContestHandler;

        /// <summary>
        /// Set once spots have been loaded from storage or found by a scan;
        /// ResetTerritoryAndRivalries clears it.
        /// </summary>
        private bool hasScannedSpots;
        private bool spotsLoaded;
        /// <summary>
        /// Zero means the first TryScan call runs replacement immediately; after that it advances
        /// by at least 250 ms per pass.
        /// </summary>
        private int nextReplacementCheck;
        private int nextConquestCleanup;
        private int nextContestBlink;
        private bool contestBlinkPhase;
        /// <summary>
        /// Holds the first scan message and stops LogScanNoteOnce from logging again for the rest
        /// of this engine's life.
        /// </summary>
        private string scanNote;
        private int nextDogAlignCheck;
        /// <summary>
        /// -1 means not armed: the next TryScan sets it 500 ms ahead instead of scanning, and
        /// nextTrackedPedCheck behaves the same way with a 20 s delay.
        /// </summary>
        private int nextScanTime = -1;
        private int nextTrackedPedCheck = -1;

        /// <summary>
        /// Both trackers read Game.GameTime through the clock delegate given in the constructor, so
        /// they share the game's millisecond timeline with the rest of this class.
        /// </summary>
        private readonly EncounterTracker encounterTracker;
        private readonly HeatTracker zoneHeatMap;
        /// <summary>
        /// Created on first use by GetRivalryTable and GetSpotQueries; use those accessors rather
        /// than these fields.
        /// </summary>
        private RivalryTable rivalryTable;
        private GangSpotFinder spotFinder;

        /// <summary>
        /// spotId → current owner gang
        /// </summary>
        private readonly Dictionary<string, GangId> ownedSpots = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// spotId → gang → number of battle wins (persisted)
        /// </summary>
        private readonly Dictionary<string, Dictionary<GangId, int>> spotBattleWins = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// spotId → GameTime at which the spot last changed hands
        /// </summary>
        private readonly Dictionary<string, int> spotFlipTimes = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// spotId → replacement peds and conquest occupants this engine keeps track of; dead
        /// entries are pruned, and the whole list is released once the player is more than
        /// NearbyRange away.
        /// </summary>
        private readonly Dictionary<string, List<Ped>> trackedSpotPeds = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by an index into ScenePositionStore.All; an entry is released and dropped when its
        /// index is out of range or its position lies beyond NearbyRange.
        /// </summary>
        private readonly Dictionary<int, Ped> scenarioPeds = new();
        /// <summary>
        /// spotId → active cluster battle; at most one per spot, created and resolved by
        /// TickBattles and dropped by FlipSpot.
        /// </summary>
        private readonly Dictionary<string, BattleState> clusterBattles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ped handle → the gang and spot it was last seen alive at. A death counts toward conquest
        /// only if its handle has a claim here matching the spot and its owner.
        /// </summary>
        private readonly Dictionary<int, SpotPedClaim> ownedSpotGuardPedCache = new();
        /// <summary>
        /// Deaths already counted, so a corpse that stays in range across scans is credited once;
        /// pruned to existing entities once it grows past 500.
        /// </summary>
        private readonly HashSet<int> processedDeathHandles = new();
        /// <summary>
        /// Credited guard deaths inside DeathConquestWindowMs, counted per spot, owner and credited
        /// gang to reach DeathConquestThreshold.
        /// </summary>
        private readonly List<ConquestKill> conquestKills = new();
        /// <summary>
        /// Attack declarations from RegisterActiveAttackContext; used as the second way to credit a
        /// guard death when the killer cannot be found.
        /// </summary>
        private readonly List<AttackContext> activeAttackContexts = new();
        /// <summary>
        /// spotId → one area blip per spot position; each entry keeps the gang it was last colored
        /// for.
        /// </summary>
        private readonly Dictionary<string, List<SpotBlipEntry>> territoryBlips = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Spots blinking after the last UpdateContestedBlips, so spots that stop being contested
        /// can be restored to owner color and pressure alpha.
        /// </summary>
        private readonly HashSet<string> contestedBlipSpots = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, SpotFlipCooldown> spotFlipCooldowns = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cleared at the start of every TryScan, so a handle maps to a gang for one scan pass only
        /// and a reused handle cannot carry an old gang into the next pass.
        /// </summary>
        private readonly Dictionary<int, GangId> _pedGangCache = new();
        /// <summary>
        /// Rebuilt by BuildScanGroups at the start of each TryScan; TickBattles and
        /// ProcessGuardDeaths read it in that order.
        /// </summary>
        private readonly List<SpotScan> scanGroups = new();
        /// <summary>
        /// Locked interactions that ended and are waiting to settle.
        /// </summary>
        private readonly List<PendingInteractionEnd> pendingInteractionEnds = new();
        /// <summary>
        /// Conquest claims waiting ConquestHoldMs before the flip.
        /// </summary>
        private readonly List<PendingConquest> pendingConquests = new();
        /// <summary>
        /// victim → (latest aggressor, game time); each new aggression against a victim overwrites
        /// the previous one.
        /// </summary>
        private readonly Dictionary<GangId, KeyValuePair<GangId, int>> recentAggressors = new();

        // ---- Diagnostic overlay state ----
        private readonly List<WorldLabel> worldLabels = new();
        /// <summary>
        /// Diagnostic bookkeeping: markedPedHandles stops a ped from being marked twice,
        /// pedStateDebug and spotOwnerDebug suppress repeated identical state logs, and
        /// spawnedPedLabels holds labels for spawned peds, filled by GangPedSpawner.
        /// </summary>
        private readonly HashSet<int> markedPedHandles = new();
        private readonly Dictionary<int, string> pedStateDebug = new();
        private readonly Dictionary<string, string> spotOwnerDebug = new();
        private readonly Dictionary<int, string> spawnedPedLabels = new();

        /// <summary>
        /// State machines walking released peds to a spot slot; TickSpotWalkers updates them and
        /// removes finished ones.
        /// </summary>
        private readonly List<PedStateMachine> spotWalkers = new();

        /// <summary>
        /// Registers itself as Active and sets all territorial gang pairs to neutral at once; spot
        /// data is not loaded until the first TryScan.
        /// </summary>
        public TerritoryEngine(Config config)
        {
            this.config = config;
            // Both trackers log through DebugUtils with this engine's config.
            zoneHeatMap = new HeatTracker(() => Game.GameTime, message => DebugUtils.Log(this.config, message));
            encounterTracker = new EncounterTracker(() => Game.GameTime, message => DebugUtils.Log(this.config, message));
            Active = this;
            InitializeRelationships();
        }

        /// <summary>
        /// Shorthand for the territory section of the configuration; every tuning value in this
        /// class is read through it, so config changes take effect on the next read.
        /// </summary>
        private TerritoryConfig Settings => config.Territory;

        /// <summary>
        /// Internal accessor pairs for the callback fields; the engine always reads the callbacks
        /// through the getters, so a replaced handler is used from the next call.
        /// </summary>
        internal Action<GangId, GangId, string> GetOnSpotFlipped()
        {
            return onSpotFlipped;
        }

        internal void SetOnSpotFlipped(Action<GangId, GangId, string> handler)
        {
            onSpotFlipped = handler;
        }

        internal Action<GangId, GangId, string> GetOnSpotChanged()
        {
            return onSpotChanged;
        }

        internal void SetOnSpotChanged(Action<GangId, GangId, string> handler)
        {
            onSpotChanged = handler;
        }

        internal Action<IReadOnlyCollection<int>> GetOnPedsContested()
        {
            return onPedsContested;
        }

        internal void SetOnPedsContested(Action<IReadOnlyCollection<int>> handler)
        {
            onPedsContested = handler;
        }

        internal Action<GangId, GangId, Vector3, IReadOnlyCollection<int>, IReadOnlyCollection<int>> GetOnBattleFought()
        {
            return onBattleFought;
        }

        internal void SetOnBattleFought(Action<GangId, GangId, Vector3, IReadOnlyCollection<int>, IReadOnlyCollection<int>> handler)
        {
            onBattleFought = handler;
        }

        internal Func<Ped, Ped, GangId, GangId, bool> GetPedContestHandler()
        {
            return pedContestHandler;
        }

        internal void SetPedContestHandler(Func<Ped, Ped, GangId, GangId, bool> handler)
        {
            pedContestHandler = handler;
        }

        // -------------------------------------------------------
        // Tick — called every frame
        // -------------------------------------------------------
        public void OnTick()
        {
            // Per-frame work in a fixed order: health snapshots come before blip updates and
            // settling, so an interaction settled this frame has its latest health recorded, and
            // pending conquests resolve before walkers tick.
            TrackInteractionHealth();
            UpdateContestedBlips();
            PruneFlipCooldowns(Game.GameTime);
            TickPendingInteractionEnds();
            ResolvePendingConquests();
            DecayZoneHeat();
            AlignSpotDogs();
            TickSpotWalkers();
        }

        private void TrackInteractionHealth()
        {
            // The interaction list exposed by PedQuery.gyi may be null, so it is checked before
            // iterating.
            List<Interaction> interactions = PedQuery.gyi;
            if (interactions != null)
            {
                foreach (Interaction inter in interactions)
                {
                    TrackHealth(inter);
                }
            }
            // Interactions waiting to settle keep their health snapshots current until
            // SettleInteraction scores them.
            foreach (PendingInteractionEnd pending in pendingInteractionEnds)
            {
                TrackHealth(pending?.interaction);
            }
        }

        private void TrackHealth(Interaction inter)
        {
            if (inter == null)
            {
                return;
            }
            // Only interactions between two gangs that can own territory are recorded.
            if (!IsTerritorial(inter.GangA) || !IsTerritorial(inter.GangB))
            {
                return;
            }
            RecordHealth(inter.LeaderA, inter.AlliesA, inter.LastKnownHealthA);
            RecordHealth(inter.LeaderB, inter.AlliesB, inter.LastKnownHealthB);
        }

        /// <summary>
        /// CountingHelpers wrappers: the rest of this class calls these names, so the helper behind
        /// each can be swapped in one place.
        /// </summary>
        private static void RecordHealth(Ped leader, List<Ally> allies, Dictionary<int, int> lastKnownHealth)
        {
            CountingHelpers.SnapshotHealth(leader, allies, lastKnownHealth);
        }

        private static int GetCombatScore(Interaction inter, GangId gang)
        {
            return CountingHelpers.TotalHealth(inter, gang);
        }

        private static int CountCasualties(Interaction inter, GangId gang)
        {
            return CountingHelpers.CountEngagedAllies(inter, gang);
        }

        private static int CountAliveHandles(HashSet<int> handles)
        {
            return CountingHelpers.CountUnstableHandles(handles);
        }

        private static bool HasCombatStarted(Interaction inter)
        {
            return CountingHelpers.IsInCombatPhase(inter);
        }

        private static int CountAlive(Ped leader, List<Ally> allies)
        {
            return CountingHelpers.CountAliveMembers(leader, allies);
        }

        private static int CountTeamSize(Interaction inter, GangId gang)
        {
            return CountingHelpers.CountLivingMembers(inter, gang);
        }

        private static GangId PickTopGang(Dictionary<GangId, int> counts)
        {
            return CountingHelpers.StrongestGang(counts);
        }

        // -------------------------------------------------------
        // Contested spot blips
        // -------------------------------------------------------
        private void UpdateContestedBlips()
        {
            // Throttled to once per ContestBlinkIntervalMs; between those points the blips keep
            // the last color set.
            int now = Game.GameTime;
            if (now < nextContestBlink)
            {
                return;
            }
            nextContestBlink = now + ContestBlinkIntervalMs;
            contestBlinkPhase = !contestBlinkPhase;

            // Rebuilt on each blink from four sources, in priority order: live interactions,
            // interactions waiting to settle, cluster battles, and pending conquests.
            Dictionary<string, (GangId, GangId)> contested = new(StringComparer.OrdinalIgnoreCase);
            List<Interaction> interactions = PedQuery.gyi;
            if (interactions != null)
            {
                foreach (Interaction inter in interactions)
                {
                    if (inter == null)
                    {
                        continue;
                    }
                    GangId gangA = inter.GangA;
                    GangId gangB = inter.GangB;
                    if (!IsTerritorial(gangA) || !IsTerritorial(gangB) || gangA == gangB)
                    {
                        continue;
                    }
                    // A territorial interaction locks on the first update after combat starts; its
                    // contested spot list is computed once then and kept for scoring in
                    // SettleInteraction.
                    if (!inter.TerritoryLocked)
                    {
                        if (!HasCombatStarted(inter))
                        {
                            continue;
                        }
                        inter.ContestedSpotIds = FindContestedSpots(inter, gangA, gangB);
                        inter.TerritoryLocked = true;
                    }
                    if (inter.ContestedSpotIds != null)
                    {
                        foreach (string spotId in inter.ContestedSpotIds)
                        {
                            // Plain assignment, so when two live interactions claim the same spot,
                            // the later one in the list sets the colors shown.
                            contested[spotId] = (gangA, gangB);
                        }
                    }
                }
            }

            // Interactions waiting to settle keep their spots blinking, but only where no live
            // interaction already claimed the spot.
            foreach (PendingInteractionEnd pending in pendingInteractionEnds)
            {
                Interaction inter = pending?.interaction;
                if (inter?.ContestedSpotIds == null)
                {
                    continue;
                }
                GangId gangA = inter.GangA;
                GangId gangB = inter.GangB;
                if (!IsTerritorial(gangA) || !IsTerritorial(gangB) || gangA == gangB)
                {
                    continue;
                }
                foreach (string spotId in inter.ContestedSpotIds)
                {
                    if (!contested.ContainsKey(spotId))
                    {
                        contested[spotId] = (gangA, gangB);
                    }
                }
            }

            foreach (KeyValuePair<string, BattleState> entry in clusterBattles)
            {
                if (contested.ContainsKey(entry.Key))
                {
                    continue;
                }
                BattleState battle = entry.Value;
                if (battle?.gangPeds == null)
                {
                    continue;
                }
                // Orders territorial gangs by the count from CountAliveHandles, then by total
                // handles seen. With Ballas 3 of 5 and Vagos 3 of 4, Ballas ranks first on the
                // tie-break, and the blip blinks between those top two.
                List<(GangId gang, int alive, int total)> ranked = battle.gangPeds
                    .Select(kv => (kv.Key, CountAliveHandles(kv.Value), kv.Value.Count))
                    .Where(x => IsTerritorial(x.Item1))
                    .OrderByDescending(x => x.Item2)
                    .ThenByDescending(x => x.Item3)
                    .ToList();
                if (ranked.Count >= 2 && ranked[0].gang != ranked[1].gang)
                {
                    contested[entry.Key] = (ranked[0].gang, ranked[1].gang);
                }
            }

            // A claimed conquest blinks between the previous and the new owner until
            // ResolvePendingConquests decides it.
            foreach ((string spotId, GangId previousOwner, GangId newOwner) in EnumeratePendingConquests())
            {
                if (!contested.ContainsKey(spotId) && IsTerritorial(previousOwner) && IsTerritorial(newOwner) && previousOwner != newOwner)
                {
                    contested[spotId] = (previousOwner, newOwner);
                }
            }

            // Spots that blinked last time but are no longer contested get owner color and
            // pressure alpha back before the set is rebuilt.
            foreach (string spotId in contestedBlipSpots)
            {
                if (!contested.ContainsKey(spotId))
                {
                    RestoreSpotBlip(spotId);
                }
            }
            contestedBlipSpots.Clear();

            foreach (KeyValuePair<string, (GangId, GangId)> entry in contested)
            {
                contestedBlipSpots.Add(entry.Key);
                // The phase picks which of the two gangs' colors is shown this half-second.
                GangId shown = contestBlinkPhase ? entry.Value.Item1 : entry.Value.Item2;
                SetSpotBlipColor(entry.Key, GetBlipColor(shown));
            }
        }

        /// <summary>
        /// Returns the spots in the interaction's start zone that belong to either gang and lie
        /// within PhysicalContestRadius of the start position; an unknown start or a zone name the
        /// game does not return yields an empty list.
        /// </summary>
        private List<string> FindContestedSpots(Interaction inter, GangId gangA, GangId gangB)
        {
            List<string> spots = new List<string>();
            Vector3 start = inter.StartPosition;
            if (start == Vector3.Zero)
            {
                return spots;
            }
            // GET_NAME_OF_ZONE returns the game's short zone name for the coordinates, the same
            // key GangSpotStore uses to group spots.
            string zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, start.X, start.Y, start.Z);
            if (string.IsNullOrEmpty(zone))
            {
                return spots;
            }
            float radius = Settings.PhysicalContestRadius;
            foreach (GangSpot spot in GangSpotStore.GetSpotsForZone(zone))
            {
                GangId owner = GetSpotOwner(spot.SpotId);
                if (owner != gangA && owner != gangB)
                {
                    continue;
                }
                if (spot.GetCenter().DistanceTo(start) <= radius)
                {
                    spots.Add(spot.SpotId);
                }
            }
            if (spots.Count > 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.Bcq(), spots.Count, string.Join(StringTable.TextSlot153(), spots), gangA, gangB));
            }
            return spots;
        }

        /// <summary>
        /// Sets only the color, leaving alpha as it was; missing spot or destroyed blips are
        /// skipped.
        /// </summary>
        private void SetSpotBlipColor(string spotId, BlipColor color)
        {
            if (!territoryBlips.TryGetValue(spotId, out List<SpotBlipEntry> entries))
            {
                return;
            }
            foreach (SpotBlipEntry entry in entries)
            {
                if (entry.blip != null && entry.blip.Exists())
                {
                    entry.blip.Color = color;
                }
            }
        }

        /// <summary>
        /// Puts a spot's blips back to the current owner's color, with alpha showing how close a
        /// rival is to flipping it.
        /// </summary>
        private void RestoreSpotBlip(string spotId)
        {
            if (!territoryBlips.TryGetValue(spotId, out List<SpotBlipEntry> entries))
            {
                return;
            }
            GangId owner = GetSpotOwner(spotId);
            BlipColor color = GetBlipColor(owner);
            int alpha = GetSpotBlipAlpha(spotId, owner);
            foreach (SpotBlipEntry entry in entries)
            {
                if (entry.blip == null || !entry.blip.Exists())
                {
                    continue;
                }
                entry.blip.Color = color;
                Function.Call(Hash.SET_BLIP_ALPHA, entry.blip.Handle, alpha);
            }
        }

        /// <summary>
        /// Alpha from the largest lead any rival holds over the owner in battle wins. With owner 1
        /// win, a rival 3 and FlipGapThreshold 4: lead 2, pressure 0.5, alpha 140 − 0.5 × 85 =
        /// 97.5, truncated to 97. A lead at or past the threshold gives 55; no recorded wins gives
        /// 140.
        /// </summary>
        private int GetSpotBlipAlpha(string spotId, GangId owner)
        {
            if (!spotBattleWins.TryGetValue(spotId, out Dictionary<GangId, int> wins) || wins.Count == 0)
            {
                return BlipAlphaMax;
            }
            wins.TryGetValue(owner, out int ownerWins);
            int maxLead = 0;
            foreach (KeyValuePair<GangId, int> entry in wins)
            {
                if (entry.Key == owner)
                {
                    continue;
                }
                int lead = entry.Value - ownerWins;
                if (lead > maxLead)
                {
                    maxLead = lead;
                }
            }
            // A threshold of 0 or below is treated as 1, so the division cannot be by zero and any
            // lead gives full pressure.
            int threshold = Math.Max(1, Settings.FlipGapThreshold);
            float pressure = Math.Min(1f, (float)maxLead / threshold);
            return (int)(BlipAlphaMax - pressure * (BlipAlphaMax - BlipAlphaMin));
        }

        /// <summary>
        /// Draws the world labels, then one line of screen text with the player's zone, the nearest
        /// spot within NearbyRange and the top two owners' shares of spots in that zone.
        /// </summary>
        public void DrawDebugOverlay()
        {
            DrawWorldLabels();
            Vector3 playerPos = Game.Player.Character.Position;
            string zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, playerPos.X, playerPos.Y, playerPos.Z);
            string text = StringTable.BcR() + zone;

            GangSpot nearest = null;
            // Starting the best distance at NearbyRange means only spots closer than 150 m can be
            // reported.
            float nearestDist = NearbyRange;
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                float dist = spot.GetCenter().DistanceTo(playerPos);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = spot;
                }
            }
            if (nearest != null)
            {
                GangId owner = GetSpotOwner(nearest.SpotId);
                string ownerLabel = owner != GangId.None ? owner.ToString() : nearest.OwnerRefName;
                // A spot counts as flipped here while it still records a previous owner.
                bool flipped = !string.IsNullOrEmpty(nearest.PreviousOwner);
                text += string.Format(StringTable.Bcr(), nearest.SpotId, ownerLabel, flipped ? StringTable.BcS() : StringTable.IQ(), nearestDist);
            }

            List<GangSpot> zoneSpots = new List<GangSpot>();
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                // Zone membership here is decided by spot id prefix: the zone name followed by a
                // StringTable separator.
                if (spot.SpotId.StartsWith(zone + StringTable.aKl(), StringComparison.OrdinalIgnoreCase))
                {
                    zoneSpots.Add(spot);
                }
            }

            string zoneSummary = StringTable.IQ();
            if (zoneSpots.Count > 0)
            {
                Dictionary<string, int> counts = new Dictionary<string, int>();
                foreach (GangSpot spot in zoneSpots)
                {
                    GangId owner = GetSpotOwner(spot.SpotId);
                    string label = owner != GangId.None ? owner.ToString() : spot.OwnerRefName ?? StringTable.abh();
                    if (!counts.ContainsKey(label))
                    {
                        counts[label] = 0;
                    }
                    counts[label]++;
                }
                List<KeyValuePair<string, int>> ranked = counts.OrderByDescending(kv => kv.Value).ToList();
                // Integer percentages: a gang holding 3 of 7 spots shows 42, and the two shares
                // shown need not add up to 100.
                string first = ranked.Count > 0 ? string.Format(StringTable.Bcs(), ranked[0].Key, ranked[0].Value * 100 / zoneSpots.Count) : StringTable.IQ();
                string second = ranked.Count > 1 ? string.Format(StringTable.BcT(), ranked[1].Key, ranked[1].Value * 100 / zoneSpots.Count) : StringTable.IQ();
                zoneSummary = string.Format(StringTable.Bct(), zone, first, second, zoneSpots.Count);
            }

            // The text style natives must be called before BEGIN_TEXT_COMMAND_DISPLAY_TEXT and
            // apply only to the draw that END_TEXT_COMMAND_DISPLAY_TEXT makes at screen point
            // (0.5, 0.92).
            Function.Call(Hash.SET_TEXT_FONT, 0);
            Function.Call(Hash.SET_TEXT_SCALE, 0.4f, 0.4f);
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 220, 80, 220);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_EDGE, 1, 0, 0, 0, 255);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text + (string.IsNullOrEmpty(zoneSummary) ? StringTable.IQ() : StringTable.TextSlot63() + zoneSummary));
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, 0.5f, 0.92f);
        }

        /// <summary>
        /// Pushes both sides of a locked territorial interaction through MovementControl during
        /// combat, throttled by the interaction's own timer.
        /// </summary>
        public void TickInteractionCombatMovement(Interaction inter)
        {
            if (inter == null || !Settings.CombatMovementEnabled)
            {
                return;
            }
            if (!inter.TerritoryLocked || inter.Phase != Phase.Combat)
            {
                return;
            }
            if (inter.ContestedSpotIds == null || inter.ContestedSpotIds.Count == 0)
            {
                return;
            }
            if (!IsTerritorial(inter.GangA) || !IsTerritorial(inter.GangB) || inter.GangA == inter.GangB)
            {
                return;
            }
            int now = Game.GameTime;
            if (now < inter.NextCombatMovementCheck)
            {
                return;
            }
            // The refresh interval is floored at 500 ms, so a config value of 0 cannot make this
            // run every frame.
            inter.NextCombatMovementCheck = now + Math.Max(500, Settings.CombatMovementRefreshMs);
            int aliveA = CountAlive(inter.LeaderA, inter.AlliesA);
            int aliveB = CountAlive(inter.LeaderB, inter.AlliesB);
            // If one side is wiped out, nobody is moved.
            if (aliveA == 0 || aliveB == 0)
            {
                return;
            }
            // Each call passes its own side's alive count first and the enemy's second, so the two
            // sides get mirrored arguments.
            MovementControl.ApplyCombatMovement(Settings, EnumerateAlivePeds(inter.LeaderA, inter.AlliesA), aliveA, aliveB);
            MovementControl.ApplyCombatMovement(Settings, EnumerateAlivePeds(inter.LeaderB, inter.AlliesB), aliveB, aliveA);
        }

        /// <summary>
        /// Yields lazily; dead or removed peds are skipped at the moment of enumeration, not when
        /// the call is made.
        /// </summary>
        private static IEnumerable<Ped> EnumerateAlivePeds(Ped leader, List<Ally> allies)
        {
            if (leader != null && leader.Exists() && !leader.IsDead)
            {
                yield return leader;
            }
            if (allies == null)
            {
                yield break;
            }
            foreach (Ally ally in allies)
            {
                if (ally?.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead)
                {
                    yield return ally.Ped;
                }
            }
        }

        /// <summary>
        /// Records that attacker is moving on targetGang near position, so a guard death there can
        /// be credited to it even when the killer is not found; attackers that cannot own territory
        /// are ignored.
        /// </summary>
        public void RegisterActiveAttackContext(GangId attacker, GangId targetGang, Vector3 position, int durationMs, string source)
        {
            if (!CanOwnTerritory(attacker))
            {
                return;
            }
            // Lifetime is at least 5 seconds whatever durationMs says; a targetGang of None
            // matches any owner in ResolveAttackContextGang.
            int now = Game.GameTime;
            activeAttackContexts.Add(new AttackContext
            {
                attacker = attacker,
                target = targetGang,
                position = position,
                expiresAt = now + Math.Max(5000, durationMs),
                source = source ?? StringTable.Jl(),
            });
        }

        // -------------------------------------------------------
        // Death-driven spot conquest
        // -------------------------------------------------------
        private void ProcessGuardDeaths(int now)
        {
            // Death-based conquest is off when DeathConquestThreshold is 0 or below, and there is
            // nothing to do before any spot has an owner.
            if (Settings.DeathConquestThreshold <= 0)
            {
                return;
            }
            if (ownedSpots.Count == 0)
            {
                return;
            }

            // Cleanup runs first so expired kills and claims do not count toward this pass.
            CleanupConquestState(now);

            foreach (SpotScan scan in scanGroups)
            {
                string spotId = scan.spotId;
                GangId ownerGang = scan.gang;
                if (!CanOwnTerritory(ownerGang))
                {
                    continue;
                }
                GangSpot spot = scan.spot;
                Ped[] nearby = scan.peds;
                // One pass over each spot snapshot: living territorial peds refresh their guard
                // claim, and dead ones are checked as guard deaths.
                foreach (Ped ped in nearby)
                {
                    if (ped == null || !ped.Exists() || ped.IsPlayer)
                    {
                        continue;
                    }
                    if (!ped.IsDead)
                    {
                        // Any territorial gang's living ped is recorded, not only the owner's, but
                        // ProcessDeadGuard later credits only deaths whose claim matches the owner
                        // and spot.
                        GangId pedGang = ResolvePedGang(ped);
                        if (CanOwnTerritory(pedGang))
                        {
                            ownedSpotGuardPedCache[ped.Handle] = new SpotPedClaim
                            {
                                gang = pedGang,
                                spotId = spotId,
                                lastPosition = ped.Position,
                                claimedAt = now,
                            };
                        }
                    }
                    else
                    {
                        ProcessDeadGuard(ped, spot, ownerGang, nearby, now);
                    }
                }
            }
        }

        /// <summary>
        /// Counts one guard death toward a conquest of the spot; once the credited gang reaches the
        /// threshold within the window, that gang is given a battle win.
        /// </summary>
        private void ProcessDeadGuard(Ped ped, GangSpot spot, GangId ownerGang, Ped[] nearby, int now)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }
            int handle = ped.Handle;
            // Checked before the claim so a corpse seen again in later scans is skipped.
            if (processedDeathHandles.Contains(handle))
            {
                return;
            }
            // Deaths of peds never seen alive at an owned spot are ignored.
            if (!ownedSpotGuardPedCache.TryGetValue(handle, out SpotPedClaim claim))
            {
                return;
            }
            // The claim must name this spot and its current owner: a ped last seen guarding
            // another spot, or for another gang, does not count here.
            if (claim.gang != ownerGang || !string.Equals(claim.spotId, spot.SpotId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Recorded before the gang is resolved, so a death that cannot be credited is also
            // never looked at again.
            processedDeathHandles.Add(handle);

            GangId killerGang = ResolveConquestGang(ped, spot, ownerGang, nearby, now, out string attackerTag);
            if (!CanOwnTerritory(killerGang) || killerGang == ownerGang)
            {
                DebugUtils.Log(config, string.Format(StringTable.BcU(), spot.SpotId, ownerGang, attackerTag));
                return;
            }

            // attacker holds the owner whose guard died and newOwner the credited gang, so kills
            // against the same owner by different gangs are counted apart.
            conquestKills.Add(new ConquestKill
            {
                spotId = spot.SpotId,
                attacker = ownerGang,
                newOwner = killerGang,
                handle = handle,
                killedAt = now,
            });
            // Starts a temporary feud between the two gangs for this spot; it ends on conquest, or
            // when CleanupConquestState finds no kills left for the pair.
            MarkSpotConquestHostility(spot.SpotId, killerGang, ownerGang);

            // Counts distinct dead handles for this spot, owner and credited gang inside the
            // window. With threshold 3 and window 60000, kills at 0, 20000 and 50000 reach 3 at
            // 50000; a third kill at 70000 would leave only two within range.
            int threshold = Math.Max(1, Settings.DeathConquestThreshold);
            int deaths = conquestKills
                .Where(k => string.Equals(k.spotId, spot.SpotId, StringComparison.OrdinalIgnoreCase)
                    && k.attacker == ownerGang
                    && k.newOwner == killerGang
                    && now - k.killedAt <= Settings.DeathConquestWindowMs)
                .Select(k => k.handle)
                .Distinct()
                .Count();
            DebugUtils.Log(config, string.Format(StringTable.Bcu(), spot.SpotId, ownerGang, killerGang) + string.Format(StringTable.BcV(), deaths, threshold, attackerTag));

            // Below the threshold, only the kill and the feud are recorded.
            if (deaths < threshold)
            {
                return;
            }

            GangProfile winnerProfile = GetProfile(killerGang);
            GangProfile loserProfile = GetProfile(ownerGang);
            if (winnerProfile != null)
            {
                FactionBrain?.NotifyEvent(winnerProfile.RefName, StringTable.Bcv(), 1f);
            }
            if (loserProfile != null)
            {
                FactionBrain?.NotifyEvent(loserProfile.RefName, StringTable.BcW(), 1f);
            }
            // Threshold reached: both sides' faction brains are notified, and rivalry and
            // aggression are updated before the win is recorded.
            AdjustRivalry(killerGang, ownerGang, Settings.RivalryDeltaDeathConquest, spot.Zone, null);
            RecordAggression(killerGang, ownerGang);
            // The death count stands in for the winner's active count; whether the spot flips is
            // left to the gap rule in RecordBattleWin.
            RecordBattleWin(spot, killerGang, ownerGang, string.Format(StringTable.Bcw(), deaths, threshold, attackerTag), null, deaths, 0);
            EndSpotConquestHostility(spot.SpotId, killerGang, ownerGang, StringTable.BcX());
            // Kills for this pair at this spot are cleared, so the next conquest needs a full new
            // set of deaths.
            conquestKills.RemoveAll(k => string.Equals(k.spotId, spot.SpotId, StringComparison.OrdinalIgnoreCase)
                && k.attacker == ownerGang
                && k.newOwner == killerGang);
        }

        /// <summary>
        /// Credits a guard death in order: the recorded killer, then the nearest live attack
        /// context, then the enemy gang with the most fighters nearby. A kill by the owner's own
        /// gang ends the search at once with None, so friendly fire never falls through to the
        /// other checks.
        /// </summary>
        private GangId ResolveConquestGang(Ped deadPed, GangSpot spot, GangId ownerGang, Ped[] nearby, int now, out string tag)
        {
            GangId killerGang = ResolveDeathKillerGang(deadPed, ownerGang, nearby, out tag);
            if (CanOwnTerritory(killerGang))
            {
                if (killerGang != ownerGang)
                {
                    return killerGang;
                }
                // The tag is prefixed to show a same-gang kill.
                tag = StringTable.Bcx() + tag;
                return GangId.None;
            }
            string killerTag = tag;

            GangId contextGang = ResolveAttackContextGang(spot.GetCenter(), ownerGang, now, out tag);
            if (CanOwnTerritory(contextGang) && contextGang != ownerGang)
            {
                return contextGang;
            }
            string contextTag = tag;

            GangId presenceGang = ResolveDeathGuardPresenceGang(ownerGang, nearby, out tag);
            if (CanOwnTerritory(presenceGang) && presenceGang != ownerGang)
            {
                return presenceGang;
            }
            string presenceTag = tag;

            // When nothing qualifies, the tag joins all three reasons into one log text.
            tag = StringTable.BcY() + killerTag + StringTable.Bcy() + contextTag + StringTable.BcZ() + presenceTag + StringTable.TextSlot7();
            return GangId.None;
        }

        /// <summary>
        /// Finds the gang of the entity the game records as the source of the ped's death; a killer
        /// is credited only if it is the player, or a living non-player ped in this spot's snapshot
        /// belonging to a gang that can own territory.
        /// </summary>
        private GangId ResolveDeathKillerGang(Ped deadPed, GangId ownerGang, Ped[] nearby, out string tag)
        {
            tag = StringTable.Bcz();
            // A result of 0 or below means the game records no killer entity.
            int killerHandle = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, deadPed.Handle);
            if (killerHandle <= 0)
            {
                return GangId.None;
            }

            Ped playerPed = Game.Player.Character;
            if (playerPed != null && playerPed.Exists() && killerHandle == playerPed.Handle)
            {
                // A player kill goes to the first affiliated gang that can own territory; with no
                // such affiliation it returns None and the tag says so.
                GangId playerGang = (config.PlayerGangAffiliations ?? new List<GangId>()).FirstOrDefault(CanOwnTerritory);
                tag = playerGang != GangId.None ? StringTable.BDa() : StringTable.BDA();
                return playerGang;
            }

            // Only peds in this spot's snapshot are considered, so a killer outside
            // DeathConquestRadius at scan time is not found.
            Ped killerPed = null;
            if (nearby != null)
            {
                foreach (Ped p in nearby)
                {
                    if (p != null && p.Exists() && p.Handle == killerHandle)
                    {
                        killerPed = p;
                        break;
                    }
                }
            }

            if (killerPed == null || !killerPed.Exists() || killerPed.IsDead || killerPed.IsPlayer)
            {
                tag = StringTable.BDB();
                return GangId.None;
            }

            GangId gang = ResolvePedGang(killerPed);
            if (!CanOwnTerritory(gang))
            {
                tag = string.Format(StringTable.BDb(), gang);
                return GangId.None;
            }

            tag = string.Format(StringTable.BDC(), gang, killerPed.Handle, deadPed.Handle);
            return gang;
        }

        /// <summary>
        /// Picks the nearest unexpired context within DeathConquestRadius + 35 m whose attacker is
        /// a different territorial gang and whose target is either this owner or None.
        /// </summary>
        private GangId ResolveAttackContextGang(Vector3 position, GangId ownerGang, int now, out string tag)
        {
            tag = StringTable.BDc();
            AttackContext best = null;
            // Only contexts strictly closer than this can be picked.
            float bestDist = Settings.DeathConquestRadius + 35f;
            foreach (AttackContext context in activeAttackContexts)
            {
                if (context == null || now > context.expiresAt || !CanOwnTerritory(context.attacker) || context.attacker == ownerGang)
                {
                    continue;
                }
                if (context.target != GangId.None && context.target != ownerGang)
                {
                    continue;
                }
                float dist = context.position.DistanceTo(position);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = context;
                }
            }

            if (best == null)
            {
                return GangId.None;
            }
            tag = StringTable.BDD() + best.source;
            return best.attacker;
        }

        /// <summary>
        /// Counts fighting peds per gang near the spot; the best-represented enemy gang
        /// (at least two peds) is credited with the death.
        /// </summary>
        private GangId ResolveDeathGuardPresenceGang(GangId ownerGang, Ped[] nearby, out string tag)
        {
            tag = StringTable.BDd();
            if (nearby == null)
            {
                return GangId.None;
            }

            Dictionary<GangId, int> counts = new();
            foreach (Ped ped in nearby)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                {
                    continue;
                }
                // Only peds currently in combat, shooting or in melee are counted; bystanders of
                // the same gang are not.
                if (!ped.IsInCombat && !ped.IsShooting && !ped.IsInMeleeCombat)
                {
                    continue;
                }
                GangId gang = ResolvePedGang(ped);
                if (!CanOwnTerritory(gang) || gang == ownerGang)
                {
                    continue;
                }
                counts.TryGetValue(gang, out int n);
                counts[gang] = n + 1;
            }

            // Strictly greater comparison, so on a tie the gang met first in the dictionary's
            // enumeration is kept.
            GangId best = GangId.None;
            int bestCount = 0;
            foreach (KeyValuePair<GangId, int> kv in counts)
            {
                if (kv.Value > bestCount)
                {
                    best = kv.Key;
                    bestCount = kv.Value;
                }
            }

            // One fighting enemy is not enough to credit the death.
            if (bestCount < 2)
            {
                return GangId.None;
            }

            tag = string.Format(StringTable.BDE(), bestCount);
            return best;
        }

        /// <summary>
        /// Runs at most once per CheckIntervalMs and drops claims, kills, feuds and attack contexts
        /// that have aged out.
        /// </summary>
        private void CleanupConquestState(int now)
        {
            if (now < nextConquestCleanup)
            {
                return;
            }
            nextConquestCleanup = now + CheckIntervalMs;

            // Claims are kept for twice the kill window, but at least 90 s: window 30000 gives
            // 90000, window 60000 gives 120000.
            int retention = Math.Max(Settings.DeathConquestWindowMs * 2, MinClaimRetentionMs);
            foreach (int handle in ownedSpotGuardPedCache.Keys.ToList())
            {
                SpotPedClaim claim = ownedSpotGuardPedCache[handle];
                // Claims for peds the game no longer has are removed right away.
                if (now - claim.claimedAt > retention || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle))
                {
                    ownedSpotGuardPedCache.Remove(handle);
                }
            }

            conquestKills.RemoveAll(k => now - k.killedAt > Settings.DeathConquestWindowMs);

            // For each spot feud the rivalry table tracks, the first delegate reports whether any
            // kill still backs it; feuds with no kill left are ended through the second delegate.
            GetRivalryTable().PruneSources(
                (key, pair) =>
                {
                    // Feud keys start with the spot id, followed by an optional '|'-separated
                    // suffix; only the part before the first '|' is compared with kill spot ids.
                    int separator = key.IndexOf('|');
                    string spotKey = separator >= 0 ? key.Substring(0, separator) : key;
                    return conquestKills.Any(k => string.Equals(k.spotId, spotKey, StringComparison.OrdinalIgnoreCase)
                        && new GangPair(k.attacker, k.newOwner).Equals(pair));
                },
                (key, pair) => ExpireSpotHostility(key, StringTable.CeB()));

            // Iterates backwards so RemoveAt does not skip the next element.
            for (int i = activeAttackContexts.Count - 1; i >= 0; i--)
            {
                AttackContext context = activeAttackContexts[i];
                if (context == null || now > context.expiresAt)
                {
                    activeAttackContexts.RemoveAt(i);
                }
            }

            // Pruned only past 500 entries, and then only handles whose entity no longer exists.
            if (processedDeathHandles.Count > 500)
            {
                processedDeathHandles.RemoveWhere(h => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h));
            }
        }

        /// <summary>
        /// A gang can own territory only if it has a loaded profile whose GroupType equals,
        /// ignoring case, the group-type text from StringTable.gr(); None never can.
        /// </summary>
        public bool CanOwnTerritory(GangId g)
        {
            if (g == GangId.None)
            {
                return false;
            }
            return config.GangLoadouts.TryGetValue(g, out GangProfile profile)
                && string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The one place where a spot that already has an owner changes hands: updates memory and
        /// the spot store, saves, resets battle state for the spot, recolors blips, then raises
        /// onSpotFlipped.
        /// </summary>
        private void FlipSpot(GangSpot spot, GangId newOwner, GangId loser)
        {
            if (!CanOwnTerritory(newOwner))
            {
                DebugUtils.Log(config, string.Format(StringTable.BDe(), newOwner));
                return;
            }

            // Read before the overwrite so rivalry, notifications and the callback see the real
            // previous owner.
            GangId previousOwner = GetSpotOwner(spot.SpotId);
            ownedSpots[spot.SpotId] = newOwner;
            spotFlipTimes[spot.SpotId] = Game.GameTime;
            // The store's owner name before the update is kept as PreviousOwner;
            // ReplaceFlippedSpotPeds uses it to find the old gang's peds.
            spot.PreviousOwner = string.IsNullOrEmpty(spot.OwnerRefName) ? null : spot.OwnerRefName;

            // Rivalry rises on a flip only when there was a real previous owner other than Civil.
            if (previousOwner != GangId.None && previousOwner != GangId.Civil && newOwner != GangId.None)
            {
                int rivalry = GetRivalryTable().AddScore(previousOwner, newOwner);
                DebugUtils.Log(config, string.Format(StringTable.BDF(), previousOwner, newOwner, rivalry));
            }

            GangProfile newProfile = GetProfile(newOwner);
            GangProfile oldProfile = GetProfile(previousOwner);
            string newOwnerRef = newProfile?.RefName ?? newOwner.ToString();
            FactionBrain?.NotifyEvent(newOwnerRef, StringTable.BDf(), 1f);
            if (oldProfile != null)
            {
                FactionBrain?.NotifyEvent(oldProfile.RefName, StringTable.BDG(), 1f);
            }

            // The store is updated and saved first; clearing the battle wins makes the next flip
            // need a new gap from zero, and SaveWins then writes that cleared state.
            GangSpotStore.UpdateOwner(spot.SpotId, newOwnerRef);
            GangSpotStore.SaveAll();
            spotBattleWins.Remove(spot.SpotId);
            clusterBattles.Remove(spot.SpotId);
            EndSpotHostility(spot.SpotId, StringTable.BDg());
            SaveWins();

            // For the log, the previous owner is shown if it can own territory, else the loser
            // passed in.
            GangId loserShown = CanOwnTerritory(previousOwner) ? previousOwner : loser;
            DebugUtils.Log(config, string.Concat(
                string.Format(StringTable.BDH(), spot.SpotId, newOwner),
                string.Format(StringTable.BDh(), loser, loserShown),
                string.Format(StringTable.BDI(), spot.Positions.Count)));

            // EnsureSpotBlips recolors existing blips at full alpha, since the cleared wins mean
            // no pressure.
            EnsureSpotBlips(spot, newOwner);
            GetOnSpotFlipped()?.Invoke(newOwner, previousOwner, spot.SpotId);
        }

        // -------------------------------------------------------
        // Cluster battles at owned spots
        // -------------------------------------------------------
        private void TickBattles(int now)
        {
            // Cluster battles are off when BattleMinPerGang is 0 or below.
            if (Settings.BattleMinPerGang <= 0)
            {
                return;
            }

            foreach (SpotScan scan in scanGroups)
            {
                string spotId = scan.spotId;
                GangId owner = scan.gang;
                Ped[] peds = scan.peds;

                // Fighters per gang at this spot, leaving out peds already inside an interaction,
                // which the interaction code handles.
                Dictionary<GangId, List<int>> fighters = new Dictionary<GangId, List<int>>();
                foreach (Ped ped in peds)
                {
                    if (ped == null || !ped.Exists() || ped.IsPlayer || ped.IsDead || !IsPedFighting(ped))
                    {
                        continue;
                    }
                    GangId gang = ResolvePedGang(ped);
                    if (!CanOwnTerritory(gang) || PedQuery.IsInInteraction(ped, PedQuery.gyi))
                    {
                        continue;
                    }
                    if (!fighters.TryGetValue(gang, out List<int> handles))
                    {
                        handles = new List<int>();
                        fighters[gang] = handles;
                    }
                    handles.Add(ped.Handle);
                }

                // Two or more gangs fighting: each pair records aggression in list order, and
                // every side is steered by MovementControl with its own count against all enemies
                // combined.
                if (fighters.Count >= 2)
                {
                    List<GangId> gangs = fighters.Keys.ToList();
                    for (int i = 0; i < gangs.Count; i++)
                    {
                        for (int j = i + 1; j < gangs.Count; j++)
                        {
                            RecordAggression(gangs[i], gangs[j]);
                        }
                    }
                    foreach (KeyValuePair<GangId, List<int>> side in fighters)
                    {
                        int enemies = 0;
                        foreach (KeyValuePair<GangId, List<int>> other in fighters)
                        {
                            if (!other.Key.Equals(side.Key))
                            {
                                enemies += other.Value.Count;
                            }
                        }
                        // Re-resolves peds from the snapshot by handle, because the fighters map
                        // only holds handles.
                        IEnumerable<Ped> sidePeds = peds.Where(p => p != null && p.Exists() && side.Value.Contains(p.Handle));
                        MovementControl.ApplyCombatMovement(Settings, sidePeds, side.Value.Count, enemies);
                    }
                }

                // Existing battle: new fighters are merged into the known handle sets, and the
                // battle's timers track whether it is still two-sided.
                if (clusterBattles.TryGetValue(spotId, out BattleState battle))
                {
                    foreach (KeyValuePair<GangId, List<int>> side in fighters)
                    {
                        if (!battle.gangPeds.TryGetValue(side.Key, out HashSet<int> known))
                        {
                            known = new HashSet<int>();
                            battle.gangPeds[side.Key] = known;
                        }
                        foreach (int handle in side.Value)
                        {
                            known.Add(handle);
                        }
                    }
                    // Activity needs two gangs at once; one gang alone starts the one-sided clock
                    // once and leaves it running.
                    if (fighters.Count >= 2)
                    {
                        battle.lastActivity = now;
                        battle.oneSidedSince = 0;
                    }
                    else if (battle.oneSidedSince == 0)
                    {
                        battle.oneSidedSince = now;
                    }
                }
                else
                {
                    // No new battle starts while a recent flip is still inside
                    // ReplacementPostFlipDelayMs.
                    if (spotFlipTimes.TryGetValue(spotId, out int flippedAt) && now - flippedAt < Settings.ReplacementPostFlipDelayMs)
                    {
                        continue;
                    }
                    // A battle needs at least two gangs that each have BattleMinPerGang fighters;
                    // gangs below the minimum are left out of the new battle's sides.
                    int qualifying = 0;
                    foreach (KeyValuePair<GangId, List<int>> side in fighters)
                    {
                        if (side.Value.Count >= Settings.BattleMinPerGang)
                        {
                            qualifying++;
                        }
                    }
                    if (qualifying < 2)
                    {
                        continue;
                    }
                    battle = new BattleState
                    {
                        spotId = spotId,
                        ownerAtStart = owner,
                        startedAt = now,
                        lastActivity = now,
                    };
                    foreach (KeyValuePair<GangId, List<int>> side in fighters)
                    {
                        if (side.Value.Count >= Settings.BattleMinPerGang)
                        {
                            battle.gangPeds[side.Key] = new HashSet<int>(side.Value);
                        }
                    }
                    clusterBattles[spotId] = battle;
                    // The two largest sides start a temporary feud keyed by the spot id.
                    List<KeyValuePair<GangId, HashSet<int>>> top = battle.gangPeds
                        .OrderByDescending(kv => kv.Value?.Count ?? 0)
                        .Take(2)
                        .ToList();
                    if (top.Count == 2)
                    {
                        BeginSpotHostility(spotId, top[0].Key, top[1].Key);
                    }
                    DebugUtils.Log(config, string.Format(StringTable.BDi(), spotId, qualifying, owner));
                }

                // Every scan while a battle runs, the observer gets all distinct handles known to
                // it.
                if (battle != null)
                {
                    GetOnPedsContested()?.Invoke(battle.gangPeds.Values.SelectMany(h => h).Distinct().ToList());
                }
            }

            // Second pass: a battle ends when nothing has happened for BattleSettleMs, one gang
            // has been alone for BattleOneSidedSettleMs, or it has run longer than BattleMaxMs. A
            // copy is enumerated because resolved battles are removed.
            foreach (KeyValuePair<string, BattleState> entry in clusterBattles.ToList())
            {
                BattleState battle = entry.Value;
                bool settled = now - battle.lastActivity > Settings.BattleSettleMs;
                bool oneSided = battle.oneSidedSince > 0 && now - battle.oneSidedSince > Settings.BattleOneSidedSettleMs;
                bool timedOut = now - battle.startedAt > Settings.BattleMaxMs;
                if (!settled && !oneSided && !timedOut)
                {
                    continue;
                }

                // Alive counts come from the known handles through natives, since those handles
                // may no longer be in any snapshot.
                Dictionary<GangId, int> aliveCounts = new Dictionary<GangId, int>();
                Dictionary<GangId, List<int>> aliveHandles = new Dictionary<GangId, List<int>>();
                List<int> allHandles = battle.gangPeds.Values.SelectMany(h => h).Distinct().ToList();
                HashSet<int> counted = new HashSet<int>();
                foreach (KeyValuePair<GangId, HashSet<int>> side in battle.gangPeds)
                {
                    int alive = 0;
                    List<int> handles = new List<int>();
                    foreach (int handle in side.Value)
                    {
                        if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle) && !Function.Call<bool>(Hash.IS_ENTITY_DEAD, handle))
                        {
                            alive++;
                            counted.Add(handle);
                            handles.Add(handle);
                        }
                    }
                    aliveCounts[side.Key] = alive;
                    aliveHandles[side.Key] = handles;
                }

                // Fighting peds of a gang already in the battle, found within DeathConquestRadius
                // but not yet known, are added as reinforcements; new gangs are not added at this
                // point.
                GangSpot spot = GangSpotStore.GetSpot(battle.spotId);
                if (spot != null && aliveCounts.Count > 0)
                {
                    foreach (Ped ped in PedQuery.GetNearbyPeds(spot.GetCenter(), Settings.DeathConquestRadius))
                    {
                        if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || counted.Contains(ped.Handle) || !IsPedFighting(ped))
                        {
                            continue;
                        }
                        GangId gang = ResolvePedGang(ped);
                        if (!aliveCounts.ContainsKey(gang))
                        {
                            continue;
                        }
                        counted.Add(ped.Handle);
                        aliveCounts[gang]++;
                        aliveHandles[gang].Add(ped.Handle);
                    }
                }

                // One pass for the two highest counts: a new maximum pushes the old winner down to
                // runner-up. For counts 3, 5, 4 the result is winner 5 and runner-up 4; for 5 and
                // 5 the second never beats 5, so runner-up stays 5 and the tie rule below applies.
                GangId winner = GangId.None;
                GangId runnerUp = GangId.None;
                int winnerCount = 0;
                int runnerUpCount = 0;
                foreach (KeyValuePair<GangId, int> side in aliveCounts)
                {
                    if (side.Value > winnerCount)
                    {
                        runnerUpCount = winnerCount;
                        winnerCount = side.Value;
                        runnerUp = winner;
                        winner = side.Key;
                    }
                    else if (side.Value > runnerUpCount)
                    {
                        runnerUpCount = side.Value;
                        runnerUp = side.Key;
                    }
                }

                // The battle is removed before any outcome, so a flip or hostility end below
                // cannot find it again.
                clusterBattles.Remove(entry.Key);
                GangSpot battleSpot = GangSpotStore.GetSpot(battle.spotId);
                // If the spot is gone from the store, the battle is reported without a winner or
                // position.
                if (battleSpot == null)
                {
                    GetOnBattleFought()?.Invoke(GangId.None, GangId.None, Vector3.Zero, new List<int>(), allHandles);
                    EndSpotHostility(battle.spotId, StringTable.BDJ());
                }
                else if (winner == GangId.None || winnerCount == 0 || winnerCount == runnerUpCount)
                {
                    // No survivors, or a tie at the top, reports a draw and leaves ownership as it
                    // is.
                    GetOnBattleFought()?.Invoke(GangId.None, GangId.None, battleSpot.GetCenter(), new List<int>(), allHandles);
                    DebugUtils.Log(config, string.Format(StringTable.BDj(), battle.spotId, winnerCount, runnerUpCount));
                    EndSpotHostility(battle.spotId, StringTable.BDK());
                }
                else
                {
                    // Survivors are the winner's alive handles, including reinforcements; every
                    // other handle ever in the battle is reported as the other group.
                    List<int> survivors = aliveHandles.TryGetValue(winner, out List<int> winnerHandles)
                        ? winnerHandles.Distinct().ToList()
                        : new List<int>();
                    List<int> others = allHandles.Where(h => !survivors.Contains(h)).ToList();
                    GetOnBattleFought()?.Invoke(winner, runnerUp, battleSpot.GetCenter(), survivors, others);

                    // A territorial winner that did not own the spot when the battle began takes
                    // it at once; the loser passed is the runner-up, or the starting owner if
                    // there is none.
                    if (winner != battle.ownerAtStart && CanOwnTerritory(winner))
                    {
                        DebugUtils.Log(config, string.Format(StringTable.BDk(), battle.spotId, winner, winnerCount));
                        FlipSpot(battleSpot, winner, runnerUp != GangId.None ? runnerUp : battle.ownerAtStart);
                        EndSpotHostility(battle.spotId, StringTable.BDL());
                    }
                    else
                    {
                        // A defence, or a win by a gang that cannot own territory: notifications
                        // use the GangId text rather than the profile RefName, and only a
                        // runner-up gets a rivalry change.
                        FactionBrain?.NotifyEvent(winner.ToString(), StringTable.Bcv(), 1f);
                        if (runnerUp != GangId.None)
                        {
                            FactionBrain?.NotifyEvent(runnerUp.ToString(), StringTable.BcW(), 1f);
                        }
                        if (runnerUp != GangId.None)
                        {
                            AdjustRivalry(winner, runnerUp, Settings.RivalryDeltaFlipDefended, battleSpot.Zone, null);
                        }
                        EndSpotHostility(battle.spotId, StringTable.BDl());
                        DebugUtils.Log(config, string.Format(StringTable.BDM(), battle.spotId, winner, winnerCount));
                    }
                }
            }
        }

        /// <summary>
        /// True when a 10 m sphere at the point is visible to the game camera; replacement is
        /// skipped while that holds, so swaps are not seen happening.
        /// </summary>
        private static bool IsVisible(Vector3 position)
        {
            return Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, position.X, position.Y, position.Z, 10f);
        }

        // -------------------------------------------------------
        // Replacement of the previous owner's peds at flipped spots
        // -------------------------------------------------------
        private void ReplaceFlippedSpotPeds()
        {
            // At flipped spots, swaps the previous owner's idle scenario peds for peds of the new
            // owner by spawning at their exact positions and deleting the old ones. This is
            // skipped while a conquest is pending, the post-flip delay runs, a battle is active,
            // or the player could see it; afterwards the remaining budget goes to vehicle
            // occupants.
            Vector3 playerPos = Game.Player.Character.Position;
            int now = Game.GameTime;
            foreach (KeyValuePair<string, GangId> entry in ownedSpots)
            {
                string spotId = entry.Key;
                GangId owner = entry.Value;
                if (owner == GangId.None)
                {
                    continue;
                }
                GangSpot spot = GangSpotStore.GetSpot(spotId);
                if (spot == null)
                {
                    continue;
                }
                // A pending conquest means ownership may still change, so nothing is replaced yet.
                if (pendingConquests.Any(p => string.Equals(p.spotId, spotId, StringComparison.OrdinalIgnoreCase)))
                {
                    LogSpotState(spot, StringTable.BDm());
                    continue;
                }
                // Only spots that have changed hands at least once record a previous owner.
                if (string.IsNullOrEmpty(spot.PreviousOwner))
                {
                    continue;
                }

                Vector3 center = spot.GetCenter();
                // playerNear also sets force in TryContestSpotPed below; visibility and active
                // scenarios only prevent replacement.
                bool playerNear = playerPos.DistanceTo(center) < Settings.PedSkipDistance;
                bool visible = IsVisible(center);

                // A spot that flipped within ReplacementPostFlipDelayMs is left alone.
                if (spotFlipTimes.TryGetValue(spotId, out int flippedAt) && now - flippedAt < Settings.ReplacementPostFlipDelayMs)
                {
                    LogSpotState(spot, string.Format(StringTable.BDN(), Settings.ReplacementPostFlipDelayMs / 1000));
                    continue;
                }
                if (clusterBattles.ContainsKey(spotId))
                {
                    LogSpotState(spot, StringTable.BDn());
                    continue;
                }

                GangProfile ownerProfile = GetProfile(owner);
                if (ownerProfile == null)
                {
                    DebugUtils.Log(config, string.Format(StringTable.BDO(), spotId, owner));
                    continue;
                }

                // If the stored previous owner name maps to no gang, there are no peds to look
                // for.
                GangId previousGang = GangProfile.MapRefNameToGangId(spot.PreviousOwner);
                if (previousGang == GangId.None)
                {
                    LogSpotState(spot, StringTable.BDo() + spot.PreviousOwner + StringTable.BDP());
                    continue;
                }
                if (spot.Positions.Count == 0)
                {
                    continue;
                }

                // Search radius: GetSpotRadius plus 6 m padding, the same radius as the distance
                // check below.
                float radius = GetSpotRadius(spot, center) + SpotScanPadding;
                Ped[] nearby = PedQuery.GetNearbyPeds(center, radius);
                if (nearby == null || nearby.Length == 0)
                {
                    continue;
                }

                List<(Ped ped, float distance)> onFoot = new List<(Ped ped, float distance)>();
                List<Ped> inVehicles = new List<Ped>();
                bool activeScenario = false;

                foreach (Ped ped in nearby)
                {
                    if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                    {
                        continue;
                    }
                    float distance = ped.Position.DistanceTo(center);
                    if (distance > radius)
                    {
                        continue;
                    }
                    GangId pedGang = ResolvePedGang(ped);
                    // Only the previous owner's peds are candidates; peds PedQuery excludes are
                    // skipped.
                    if (pedGang == GangId.None || pedGang != previousGang || PedQuery.IsExcludedPed(ped))
                    {
                        continue;
                    }

                    // A ped whose nearest spot is another spot belongs there and is only logged.
                    string pedSpot = FindSpotIdAt(ped.Position);
                    if (!string.Equals(pedSpot, spotId, StringComparison.OrdinalIgnoreCase))
                    {
                        LogPedState(ped, pedGang, spotId, StringTable.BDp() + (pedSpot ?? StringTable.TextSlot104()));
                    }
                    else if (PedQuery.IsInInteraction(ped, PedQuery.gyi))
                    {
                        // Peds busy in an interaction or reserved by another system are never
                        // replaced; they can only be contested.
                        LogPedState(ped, pedGang, spotId, StringTable.BDQ());
                        TryContestSpotPed(spot, ped, owner, previousGang, now, false);
                    }
                    else if (PedQuery.IsHandleReserved(ped.Handle))
                    {
                        LogPedState(ped, pedGang, spotId, StringTable.BDq());
                        TryContestSpotPed(spot, ped, owner, previousGang, now, false);
                    }
                    else if (ped.IsInVehicle())
                    {
                        // A seated ped is a vehicle candidate only while running a scenario;
                        // others are contest candidates.
                        if (Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle))
                        {
                            inVehicles.Add(ped);
                            if (Function.Call<bool>(PedScenarioActiveHash, ped.Handle))
                            {
                                activeScenario = true;
                            }
                        }
                        else
                        {
                            LogPedState(ped, pedGang, spotId, StringTable.BDR());
                            TryContestSpotPed(spot, ped, owner, previousGang, now, false);
                        }
                    }
                    else if (!Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle))
                    {
                        // On-foot peds not in a scenario are treated as moving intruders, not idle
                        // guards.
                        LogPedState(ped, pedGang, spotId, StringTable.BDr());
                        TryContestSpotPed(spot, ped, owner, previousGang, now, false);
                    }
                    else
                    {
                        // Only idle on-foot scenario peds are replacement candidates; each is also
                        // marked on the debug overlay.
                        onFoot.Add((ped, distance));
                        if (Function.Call<bool>(PedScenarioActiveHash, ped.Handle))
                        {
                            activeScenario = true;
                        }
                        DebugMarkPed(ped, pedGang);
                    }
                }

                if (onFoot.Count == 0 && inVehicles.Count == 0)
                {
                    continue;
                }

                // Nearest to the center first, so when the budget cuts the list, the peds closest
                // to the center are replaced first.
                onFoot.Sort((a, b) => a.distance.CompareTo(b.distance));

                // With the player near, the spot in view, or a candidate whose scenario reads as
                // active, nobody is replaced this pass; candidates are only contested, with force
                // set by player proximity.
                if (playerNear || visible || activeScenario)
                {
                    string reason = playerNear ? StringTable.BDT() : activeScenario ? StringTable.BDs() : StringTable.BDS();
                    foreach ((Ped ped, float distance) item in onFoot)
                    {
                        LogPedState(item.ped, previousGang, spotId, reason);
                        TryContestSpotPed(spot, item.ped, owner, previousGang, now, playerNear);
                    }
                    foreach (Ped ped in inVehicles)
                    {
                        LogPedState(ped, previousGang, spotId, reason);
                        TryContestSpotPed(spot, ped, owner, previousGang, now, playerNear);
                    }
                    continue;
                }

                // Before the swap, parked vehicles of the previous owner near the spot are
                // repainted in the new owner's color.
                RepaintGangVehicles(spot, owner, previousGang, GetProfile(previousGang));

                // With 70 on-foot candidates, 64 are replaced and nothing remains for vehicles;
                // with 10, 54 remain for occupants.
                int budget = MaxReplacementsPerSpot;
                if (onFoot.Count > 0)
                {
                    int count = Math.Min(onFoot.Count, budget);
                    // Each replacement takes the old ped's position and heading.
                    List<(Vector3, float, bool)> placements = new List<(Vector3, float, bool)>();
                    for (int i = 0; i < count; i++)
                    {
                        Ped old = onFoot[i].ped;
                        placements.Add((old.Position, old.Heading, true));
                    }

                    PruneDeadTrackedPeds(spotId);
                    List<Ped> spawned = new List<Ped>();
                    List<Ped> replaced = new List<Ped>();
                    if (placements.Count > 0)
                    {
                        // GangPedSpawner fills spawned in placement order, which is why index i
                        // pairs fresh with old below.
                        GangPedSpawner.SpawnGangMembers(config, ownerProfile, placements, true, spawnedPedLabels, spawned);
                        for (int i = 0; i < count; i++)
                        {
                            Ped old = onFoot[i].ped;
                            // The spawner may return fewer peds than requested; those old peds
                            // stay.
                            Ped fresh = i < spawned.Count ? spawned[i] : null;
                            if (fresh == null || !fresh.Exists())
                            {
                                LogPedState(old, previousGang, spotId, StringTable.BDt());
                                continue;
                            }

                            // The old ped is checked again after spawning, because the spawn takes
                            // time and the ped may have died, joined an interaction, been reserved
                            // or walked off.
                            bool stillHere = old != null
                                && old.Exists()
                                && !old.IsDead
                                && !PedQuery.IsInInteraction(old, PedQuery.gyi)
                                && !PedQuery.IsHandleReserved(old.Handle)
                                && ResolvePedGang(old) == previousGang
                                && string.Equals(FindSpotIdAt(old.Position), spotId, StringComparison.OrdinalIgnoreCase);
                            // If the old ped is no longer here, the fresh ped is deleted and its
                            // label dropped, so the spot does not gain extra members.
                            if (!stillHere)
                            {
                                spawnedPedLabels.Remove(fresh.Handle);
                                fresh.Delete();
                                LogPedState(old, previousGang, spotId, StringTable.BDU());
                            }
                            else
                            {
                                // Handle and position are read before Delete, which ends the ped.
                                int oldHandle = old.Handle;
                                Vector3 oldPosition = old.Position;
                                old.Delete();
                                ClearPedState(oldHandle);
                                DebugMarkReplacement(oldPosition, previousGang, owner);
                                replaced.Add(fresh);
                            }
                        }

                        // Replacements are tracked by spot so they can be pruned and released
                        // later.
                        if (replaced.Count > 0)
                        {
                            if (!trackedSpotPeds.ContainsKey(spotId))
                            {
                                trackedSpotPeds[spotId] = new List<Ped>();
                            }
                            trackedSpotPeds[spotId].AddRange(replaced);
                        }
                    }

                    // skipped counts candidates not replaced, whether from a spawn shortfall, a
                    // ped that moved off, or the budget limit.
                    int skipped = onFoot.Count - replaced.Count;
                    DebugUtils.Log(config, string.Format(StringTable.BDu(), spotId, spot.PreviousOwner, owner) + string.Format(StringTable.BDV(), replaced.Count, count, skipped));
                    budget -= count;
                }

                foreach ((Ped ped, float distance) item in onFoot)
                {
                    if (item.ped != null && item.ped.Exists() && !item.ped.IsDead)
                    {
                        TryContestSpotPed(spot, item.ped, owner, previousGang, now, false);
                    }
                }

                // Vehicle occupants use whatever the on-foot swap left, one unit each, drawing
                // models from the owner's list.
                if (inVehicles.Count > 0 && budget > 0)
                {
                    List<int> models = PedUtils.GetModelHashesForGang(config, owner);
                    for (int i = 0; i < inVehicles.Count && budget > 0; i++, budget--)
                    {
                        ReplaceVehicleOccupant(inVehicles[i], ownerProfile, owner, models);
                    }
                }
            }
        }

        /// <summary>
        /// Swaps a seated ped for a random model of the new owner on the same seat of the same
        /// vehicle, with the owner's relationship and loadout.
        /// </summary>
        private void ReplaceVehicleOccupant(Ped ped, GangProfile profile, GangId gang, List<int> models)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }
            Vehicle vehicle = ped.CurrentVehicle;
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }
            if (models == null || models.Count == 0)
            {
                return;
            }

            // The seat is read before the ped is deleted.
            VehicleSeat seat = ped.SeatIndex;
            Model model = new Model(models[SeatRng.Next(models.Count)]);
            // The model gets up to 800 ms to load; if it fails, the old occupant stays.
            if (!model.Request(800))
            {
                model.MarkAsNoLongerNeeded();
                return;
            }

            // The old occupant is removed before creation so the seat is free.
            ped.Delete();
            Ped replacement;
            try
            {
                replacement = vehicle.CreatePedOnSeat(seat, model);
            }
            catch
            {
                model.MarkAsNoLongerNeeded();
                return;
            }
            model.MarkAsNoLongerNeeded();
            if (replacement == null)
            {
                return;
            }

            // The replacement reacts to events normally and is handed back to the game's
            // population management.
            PedUtils.ApplyGangRelationship(replacement, profile);
            PedUtils.ApplyLoadout(replacement, profile, false, null);
            replacement.BlockPermanentEvents = false;
            replacement.MarkAsNoLongerNeeded();
            DebugUtils.Log(config, string.Format(StringTable.BDv(), gang));
        }

        // -------------------------------------------------------
        // Zone heat
        // -------------------------------------------------------
        public bool IsZoneHeatActive => Settings.ZoneHeatEnabled;

        /// <summary>
        /// Heat per zone from the heat tracker; reads are not gated by ZoneHeatEnabled, only adds
        /// and decay are.
        /// </summary>
        public float GetZoneHeat(string zone)
        {
            return zoneHeatMap.GetHeat(zone);
        }

        /// <summary>
        /// Heat is capped at ZoneHeatMax and only added while zone heat is enabled.
        /// </summary>
        public void AddZoneHeat(string zone, float amount)
        {
            if (!Settings.ZoneHeatEnabled)
            {
                return;
            }
            zoneHeatMap.AddHeat(zone, amount, Settings.ZoneHeatMax);
        }

        /// <summary>
        /// Called every frame; the tracker gets the per-minute rate, and its own clock handles the
        /// time step.
        /// </summary>
        private void DecayZoneHeat()
        {
            if (!Settings.ZoneHeatEnabled)
            {
                return;
            }
            zoneHeatMap.Decay(Settings.ZoneHeatDecayPerMin);
        }

        /// <summary>
        /// Asks the encounter tracker, with a 95 s timeout and a 3 m movement threshold, whether
        /// this ped counts as idle long enough to mark a spot.
        /// </summary>
        private bool IsIdleLongEnough(Ped ped, int now)
        {
            return encounterTracker.IsRecentEncounter(ped, now, StuckTimeoutMs, StuckMoveThreshold);
        }

        private void PruneEncounters(int now)
        {
            encounterTracker.Prune(now, StuckPruneMs);
        }

        // -------------------------------------------------------
        // Spot discovery from idle gang clusters
        // -------------------------------------------------------
        private int ScanForSpots()
        {
            // Finds idle gang peds within 300 m of the player and groups them per gang by chained
            // proximity. Each large enough group either adds slots to a nearby stored spot
            // (registering an owner if none is known), is absorbed by a nearby claimed spot, or
            // becomes a new spot owned by that gang. Returns the number of groups matched or
            // created.
            Vector3 playerPos = Game.Player.Character.Position;
            int now = Game.GameTime;
            // Old encounter entries are dropped first so the idle checks below work from current
            // data.
            PruneEncounters(now);

            Ped[] allPeds = World.GetAllPeds();
            if (allPeds == null || allPeds.Length == 0)
            {
                DebugUtils.Log(config, StringTable.BDW());
                return 0;
            }

            List<(GangId gang, Vector3 position, float heading, string zone, bool inScenario)> idlePeds = new();
            int gangPedCount = 0;
            foreach (Ped ped in allPeds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                {
                    continue;
                }
                if (ped.Position.DistanceTo(playerPos) > 300f)
                {
                    continue;
                }
                GangId gang = PedQuery.GetGangId(config, ped);
                // Police, civilians, commercial peds and peds without a gang never form spots.
                if (gang == GangId.None || gang == GangId.Cop || gang == GangId.Civil || gang == GangId.Commercial)
                {
                    continue;
                }
                GangProfile profile = PedQuery.GetGangProfile(config, ped);
                // Only peds of territorial profiles that no other system is using or holding
                // count.
                if (profile == null
                    || !string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase)
                    || PedQuery.IsExcludedPed(ped)
                    || PedQuery.IsInInteraction(ped, PedQuery.gyi)
                    || PedQuery.IsManagedHandle(ped.Handle)
                    || PedQuery.IsHandleReserved(ped.Handle))
                {
                    continue;
                }
                gangPedCount++;
                // Idle means on foot, in a scenario, moving at 0.25 m/s or less, and passing the
                // tracker's idle check; gangPedCount counts every eligible gang ped, idle or not.
                if (!ped.IsInVehicle()
                    && Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle)
                    && !(Function.Call<float>(Hash.GET_ENTITY_SPEED, ped.Handle) > 0.25f)
                    && IsIdleLongEnough(ped, now))
                {
                    string zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, ped.Position.X, ped.Position.Y, ped.Position.Z);
                    if (!string.IsNullOrEmpty(zone))
                    {
                        idlePeds.Add((gang, ped.Position, ped.Heading, zone, true));
                    }
                }
            }

            if (idlePeds.Count == 0)
            {
                LogScanNoteOnce(string.Format(StringTable.BDw(), gangPedCount));
                return 0;
            }

            // Each cluster keeps its gang, its majority zone and its members' positions, headings
            // and scenario flags.
            List<(GangId gang, string zone, List<(Vector3, float, bool)> peds)> clusters = new();
            HashSet<GangId> gangs = new HashSet<GangId>();
            foreach (var idle in idlePeds)
            {
                gangs.Add(idle.gang);
            }

            foreach (GangId gang in gangs)
            {
                List<(Vector3, float, string, bool)> members = new List<(Vector3, float, string, bool)>();
                foreach (var idle in idlePeds)
                {
                    if (idle.gang == gang)
                    {
                        members.Add((idle.position, idle.heading, idle.zone, idle.inScenario));
                    }
                }

                // Single-linkage grouping: a ped joins the cluster if it is within ClusterRadius
                // of any member, and the scan repeats until nothing joins. With radius 10, peds at
                // 0, 8 and 16 m on a line form one cluster, even though the ends are 16 m apart.
                bool[] assigned = new bool[members.Count];
                for (int i = 0; i < members.Count; i++)
                {
                    if (assigned[i])
                    {
                        continue;
                    }
                    List<int> cluster = new List<int> { i };
                    assigned[i] = true;
                    bool grew = true;
                    while (grew)
                    {
                        grew = false;
                        for (int j = 0; j < members.Count; j++)
                        {
                            if (assigned[j])
                            {
                                continue;
                            }
                            foreach (int k in cluster)
                            {
                                if (members[j].Item1.DistanceTo(members[k].Item1) <= Settings.ClusterRadius)
                                {
                                    cluster.Add(j);
                                    assigned[j] = true;
                                    grew = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Clusters smaller than MinClusterSize are dropped.
                    if (cluster.Count < Settings.MinClusterSize)
                    {
                        continue;
                    }
                    // The zone most common among the cluster's members is used, so a cluster on a
                    // zone border still lands in a single zone.
                    string zone = MajorityZone(cluster, members);
                    List<(Vector3, float, bool)> positions = new List<(Vector3, float, bool)>(cluster.Count);
                    foreach (int k in cluster)
                    {
                        positions.Add((members[k].Item1, members[k].Item2, members[k].Item4));
                    }
                    clusters.Add((gang, zone, positions));
                }
            }

            // Clusters of the same gang and zone whose centroids are within ClusterRadius are
            // merged, walking j backwards so RemoveAt keeps indexes valid.
            for (int i = 0; i < clusters.Count; i++)
            {
                for (int j = clusters.Count - 1; j > i; j--)
                {
                    if (clusters[i].gang != clusters[j].gang || clusters[i].zone != clusters[j].zone)
                    {
                        continue;
                    }
                    if (Centroid(clusters[i].peds).DistanceTo(Centroid(clusters[j].peds)) > Settings.ClusterRadius)
                    {
                        continue;
                    }
                    List<(Vector3, float, bool)> merged = new List<(Vector3, float, bool)>(clusters[i].peds);
                    merged.AddRange(clusters[j].peds);
                    clusters[i] = (clusters[i].gang, clusters[i].zone, merged);
                    clusters.RemoveAt(j);
                }
            }

            int spotCount = 0;
            bool changed = false;
            List<string> summary = new List<string>();
            foreach (var cluster in clusters)
            {
                GangId gang = cluster.gang;
                string zone = cluster.zone;
                List<(Vector3, float, bool)> peds = cluster.peds;
                Vector3 center = Centroid(peds);

                // A stored spot with its center or a slot within ClusterRadius is reused before
                // any new spot is made.
                GangSpot spot = GangSpotStore.FindNearest(zone, center, Settings.ClusterRadius)
                    ?? GangSpotStore.FindSpotWithSlotNear(zone, center, Settings.ClusterRadius);
                if (spot != null)
                {
                    GangId owner = GetSpotOwner(spot.SpotId);
                    // A spot seen for the first time this session takes its stored owner, or the
                    // scanning gang if none is stored; a known spot keeps its owner even if
                    // another gang idles there.
                    if (!ownedSpots.ContainsKey(spot.SpotId))
                    {
                        GangId stored = GangProfile.MapRefNameToGangId(spot.OwnerRefName);
                        owner = stored != GangId.None ? stored : gang;
                        ownedSpots[spot.SpotId] = owner;
                        EnsureSpotBlips(spot, owner);
                    }
                    summary.Add(string.Format(StringTable.BDX(), spot.SpotId, gang, peds.Count)
                        + (owner != GangId.None && owner != gang ? string.Format(StringTable.BDx(), owner) : StringTable.IQ()));
                    // New positions are appended within ClusterRadius up to MaxSpotPositions; the
                    // store decides how many are actually added.
                    int added = GangSpotStore.AppendPositions(spot.SpotId, ToZonePositions(peds), Settings.ClusterRadius, Settings.MaxSpotPositions);
                    if (added > 0)
                    {
                        changed = true;
                        DebugUtils.Log(config, string.Format(StringTable.BDY(), spot.SpotId, added, spot.Positions.Count));
                    }
                    spotCount++;
                }
                else
                {
                    // A claimed spot nearby absorbs the cluster without any change.
                    GangSpot claimed = FindClaimedSpot(zone, center);
                    if (claimed != null)
                    {
                        summary.Add(string.Format(StringTable.BDy(), claimed.SpotId, gang, peds.Count));
                        spotCount++;
                    }
                    else
                    {
                        // No nearby spot: a new one is created at the centroid, owned by the
                        // cluster's gang, with one slot per member.
                        string newId = GangSpotStore.GenerateSpotId(zone);
                        string ownerRef = GetProfile(gang)?.RefName ?? gang.ToString();
                        List<GangZonePosition> positions = ToZonePositions(peds);
                        GangSpot newSpot = new GangSpot
                        {
                            SpotId = newId,
                            Zone = zone,
                            OwnerRefName = ownerRef,
                            PreviousOwner = null,
                            CenterX = center.X,
                            CenterY = center.Y,
                            CenterZ = center.Z,
                            Positions = positions,
                        };
                        GangSpotStore.AddSpot(newSpot);
                        ownedSpots[newId] = gang;
                        changed = true;
                        spotCount++;
                        DebugUtils.Log(config, StringTable.BDZ() + newId + StringTable.TextSlot6() + zone + StringTable.BDz() + ownerRef
                            + string.Format(StringTable.BdA(), peds.Count, positions.Count, center.X, center.Y, center.Z));
                        EnsureSpotBlips(newSpot, gang);
                    }
                }
            }

            // The store is saved only when a spot or slot was added.
            if (changed)
            {
                GangSpotStore.SaveAll();
            }
            // Only the first message of this engine's life is logged, so later scan summaries are
            // not written.
            LogScanNoteOnce(string.Format(StringTable.Bda(), gangPedCount, idlePeds.Count, spotCount)
                + (summary.Count > 0 ? StringTable.iK() + string.Join(StringTable.TextSlot51(), summary) + StringTable.Hf() : StringTable.IQ()));
            return spotCount;
        }

        private static List<GangZonePosition> ToZonePositions(List<(Vector3, float, bool)> peds)
        {
            return GroupMath.ToZonePositions(peds);
        }

        private GangSpot FindClaimedSpot(string zone, Vector3 position)
        {
            return GetSpotQueries().NearestClaimedSpot(zone, position);
        }

        private void LogScanNoteOnce(string message)
        {
            if (scanNote != null)
            {
                return;
            }
            scanNote = message;
            DebugUtils.Log(config, message);
        }

        private static string MajorityZone(List<int> cluster, List<(Vector3, float, string, bool)> peds)
        {
            return GroupMath.MajorityLabel(cluster, peds);
        }

        private static Vector3 Centroid(List<(Vector3, float, bool)> peds)
        {
            return GroupMath.Centroid(peds);
        }

        /// <summary>
        /// Asks the contest handler to start a fight between an intruder and a nearby defender, at
        /// most once per 90 s per spot. Only a forced call goes on past the checks; a call with
        /// force false returns without changing anything.
        /// </summary>
        private void TryContestSpotPed(GangSpot spot, Ped ped, GangId owner, GangId intruder, int now, bool force)
        {
            if (spot == null || ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }
            if (owner == GangId.None || intruder == GangId.None || owner == intruder)
            {
                return;
            }
            if (!force)
            {
                return;
            }

            // SpotFlipCooldown is a struct: TryGetValue gives a copy, default with cooldownUntil 0
            // when absent, so the changes must be written back at the end.
            spotFlipCooldowns.TryGetValue(spot.SpotId, out SpotFlipCooldown cooldown);
            cooldown.gangA = owner;
            cooldown.gangB = intruder;
            DebugUtils.LogState(config, StringTable.BdB() + spot.SpotId, string.Format(StringTable.Bdb(), spot.SpotId, intruder, owner) + StringTable.BdC());
            if (now >= cooldown.cooldownUntil && InvokeContestHandler(spot, ped, owner, intruder))
            {
                cooldown.cooldownUntil = now + SpotFlipCooldownMs;
            }
            // Written back even when no contest started; PruneFlipCooldowns removes such expired
            // entries on the next tick.
            spotFlipCooldowns[spot.SpotId] = cooldown;
        }

        /// <summary>
        /// Finds the nearest available owner-gang ped within 60 m of the intruder as defender; the
        /// contest counts only if the handler accepts the pair.
        /// </summary>
        private bool InvokeContestHandler(GangSpot spot, Ped intruderPed, GangId owner, GangId intruder)
        {
            if (GetPedContestHandler() == null)
            {
                return false;
            }
            Ped defender = FindNearestGangPed(intruderPed.Position, owner, ContestPedSearchRadius);
            if (defender == null)
            {
                return false;
            }
            if (!GetPedContestHandler().Invoke(defender, intruderPed, owner, intruder))
            {
                return false;
            }
            DebugUtils.Log(config, string.Format(StringTable.Bdc(), spot.SpotId, intruder, owner));
            return true;
        }

        /// <summary>
        /// Nearest ped of the given gang that is alive, not the player, not excluded, and not in an
        /// interaction or reserved.
        /// </summary>
        private Ped FindNearestGangPed(Vector3 position, GangId gang, float radius)
        {
            Ped nearest = null;
            float nearestDist = float.MaxValue;
            Ped[] peds = PedQuery.GetNearbyPeds(position, radius);
            if (peds == null)
            {
                return null;
            }
            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer
                    || PedQuery.GetGangId(config, ped) != gang
                    || PedQuery.IsExcludedPed(ped)
                    || PedQuery.IsInInteraction(ped, PedQuery.gyi)
                    || PedQuery.IsHandleReserved(ped.Handle))
                {
                    continue;
                }
                float dist = position.DistanceTo(ped.Position);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = ped;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Runs every frame and removes every cooldown whose end time has passed.
        /// </summary>
        private void PruneFlipCooldowns(int now)
        {
            if (spotFlipCooldowns.Count == 0)
            {
                return;
            }
            List<string> expired = new List<string>();
            foreach (KeyValuePair<string, SpotFlipCooldown> entry in spotFlipCooldowns)
            {
                if (now >= entry.Value.cooldownUntil)
                {
                    expired.Add(entry.Key);
                }
            }
            foreach (string spotId in expired)
            {
                spotFlipCooldowns.Remove(spotId);
            }
        }

        /// <summary>
        /// Both sides territorial and different; interactions outside this rule are ignored by
        /// OnInteractionEnded.
        /// </summary>
        private bool IsTerritoryInteraction(Interaction inter)
        {
            return inter != null && CanOwnTerritory(inter.GangA) && CanOwnTerritory(inter.GangB) && inter.GangA != inter.GangB;
        }

        /// <summary>
        /// Decides a winner from rout and resolution flags. A team is routed when fewer than half
        /// its living members are still active: size 6 with 2 active gives 4 &lt; 6, routed; 3
        /// active gives 6 &lt; 6, not routed. If exactly one team lost, the other wins; otherwise
        /// TeamA_Won gives A the win, and anything else returns null.
        /// </summary>
        private static (GangId winner, GangId loser, string reason)? ResolveWinnerByResolution(Interaction inter)
        {
            int sizeA = CountTeamSize(inter, inter.GangA);
            int sizeB = CountTeamSize(inter, inter.GangB);
            int activeA = CountActiveMembers(inter, inter.GangA);
            int activeB = CountActiveMembers(inter, inter.GangB);
            bool routedA = sizeA > 0 && activeA * 2 < sizeA;
            bool routedB = sizeB > 0 && activeB * 2 < sizeB;
            bool resolvedA = inter.TeamAResolved;
            bool resolvedB = inter.TeamBResolved;
            bool lostA = routedA | resolvedA;
            bool lostB = routedB | resolvedB;

            if (lostB && !lostA)
            {
                return (inter.GangA, inter.GangB, string.Format(StringTable.BdD(), inter.GangB, GetStateLabel(routedB)));
            }
            if (lostA && !lostB)
            {
                return (inter.GangB, inter.GangA, string.Format(StringTable.BdD(), inter.GangA, GetStateLabel(routedA)));
            }
            if (inter.TeamA_Won)
            {
                return (inter.GangA, inter.GangB, StringTable.Bdd());
            }
            return null;
        }

        /// <summary>
        /// Null when there is no profile table or the gang has no profile.
        /// </summary>
        private GangProfile GetProfile(GangId gang)
        {
            if (config?.GangLoadouts == null)
            {
                return null;
            }
            config.GangLoadouts.TryGetValue(gang, out GangProfile profile);
            return profile;
        }

        private BlipColor GetBlipColor(GangId gang)
        {
            return GangProfile.ResolveBlipColor(config, gang);
        }

        /// <summary>
        /// Falls back to GangProfile's default color for the gang when no profile is loaded; a
        /// negative result makes RepaintGangVehicles skip painting.
        /// </summary>
        private int GetVehicleColor(GangId gang)
        {
            GangProfile profile = GetProfile(gang);
            if (profile == null)
            {
                return GangProfile.DefaultVehicleColor(gang);
            }
            return profile.ResolveVehicleColor();
        }

        /// <summary>
        /// A vehicle belongs to the gang when its display name matches one of the profile's vehicle
        /// names, ignoring case.
        /// </summary>
        private bool IsGangVehicle(Vehicle vehicle, GangProfile profile)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return false;
            }
            for (int i = 0; i < profile.Vehicles.Count; i++)
            {
                if (string.Equals(profile.Vehicles[i], vehicle.DisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Near a flipped spot, parked vehicles of the previous owner are painted in the new
        /// owner's color; occupied ones are held and left unpainted, and only stopped vehicles
        /// guarded by an owner-gang ped within 10 m are painted.
        /// </summary>
        private void RepaintGangVehicles(GangSpot spot, GangId owner, GangId previousGang, GangProfile previousProfile)
        {
            float radius = Settings.VehicleFlipRadius;
            if (radius <= 0f || !IsTerritorial(previousGang) || previousProfile == null)
            {
                return;
            }
            int color = GetVehicleColor(owner);
            if (color < 0)
            {
                return;
            }

            Vector3 center = spot.GetCenter();
            int repainted = 0;
            foreach (Vehicle vehicle in PedQuery.GetNearbyVehicles(center, radius))
            {
                if (vehicle == null || !vehicle.Exists() || vehicle.IsDead || !IsGangVehicle(vehicle, previousProfile) || PedQuery.IsVehicleHeld(vehicle))
                {
                    continue;
                }

                // A vehicle counts as occupied if its last driver still exists, it has a driver,
                // the driver seat (-1) is taken, or it carries passengers.
                int lastDriver = Function.Call<int>(Hash.GET_LAST_PED_IN_VEHICLE_SEAT, vehicle.Handle, -1);
                bool occupied = (lastDriver != 0 && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, lastDriver))
                    || (vehicle.Driver != null && vehicle.Driver.Exists())
                    || !Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, vehicle.Handle, -1)
                    || vehicle.PassengerCount > 0;
                if (occupied)
                {
                    PedQuery.HoldVehicle(vehicle);
                }
                else if (!(vehicle.Speed > 1f))
                {
                    // Vehicles moving faster than 1 m/s are skipped; stopped ones are painted only
                    // with an owner-gang ped close by.
                    bool guarded = false;
                    foreach (Ped ped in PedQuery.GetNearbyPeds(vehicle.Position, VehicleGuardRadius))
                    {
                        if (ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && PedQuery.GetGangId(config, ped) == owner)
                        {
                            guarded = true;
                            break;
                        }
                    }
                    if (guarded)
                    {
                        Function.Call(Hash.SET_VEHICLE_COLOURS, vehicle.Handle, color, color);
                        repainted++;
                    }
                }
            }

            if (repainted > 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.BdE(), repainted, previousGang, spot.SpotId, owner));
            }
        }

        // -------------------------------------------------------
        // Territory blips
        // -------------------------------------------------------
        private void EnsureSpotBlips(GangSpot spot, GangId gang)
        {
            // Creates or recolors a spot's blips. With territory blips turned off in config, this
            // removes the blips of every spot, not only this one.
            if (spot == null || gang == GangId.None)
            {
                return;
            }
            if (!Settings.ShowTerritoryBlips)
            {
                DeleteTerritoryBlips();
                return;
            }

            BlipColor color = GetBlipColor(gang);
            // Existing blips keep their positions and only get the new gang, color and full alpha;
            // positions added to the spot later do not get blips until blips are rebuilt.
            if (territoryBlips.TryGetValue(spot.SpotId, out List<SpotBlipEntry> existing))
            {
                foreach (SpotBlipEntry entry in existing)
                {
                    entry.gang = gang;
                    if (entry.blip != null && entry.blip.Exists())
                    {
                        entry.blip.Color = color;
                        Function.Call(Hash.SET_BLIP_ALPHA, entry.blip.Handle, BlipAlphaMax);
                    }
                }
                return;
            }

            List<SpotBlipEntry> entries = new List<SpotBlipEntry>();
            // One 10 × 10 m area blip per slot, or one at the center when the spot has no slots.
            IEnumerable<Vector3> points = spot.Positions.Count <= 0
                ? new[] { spot.GetCenter() }
                : spot.Positions.Select(p => p.ToVector3());
            float size = 10f;
            foreach (Vector3 point in points)
            {
                int handle = Function.Call<int>(Hash.ADD_BLIP_FOR_AREA, point.X, point.Y, point.Z, size, size);
                if (handle == 0)
                {
                    continue;
                }
                Blip blip = new Blip(handle);
                blip.Color = color;
                blip.IsShortRange = true;
                Function.Call(Hash.SET_BLIP_ALPHA, handle, BlipAlphaMax);
                entries.Add(new SpotBlipEntry { blip = blip, gang = gang });
            }
            // Nothing is stored when no blip could be created, so a later call tries again.
            if (entries.Count > 0)
            {
                territoryBlips[spot.SpotId] = entries;
            }
        }

        // -------------------------------------------------------
        // Persistence of battle wins and rivalries
        // -------------------------------------------------------
        private void SaveWins()
        {
            // Writes the per-spot battle wins and all non-zero rivalry scores to one XML file,
            // replacing it each time; any exception is logged and ignored.
            string path = PathConfig.GetTerritoryWinsPath();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration(StringTable.Bde(), StringTable.BdF(), null));
                XmlElement root = doc.CreateElement(StringTable.Bdf());
                doc.AppendChild(root);

                // Spots with no positive counts are left out, so zeroed entries do not come back
                // on load.
                foreach (KeyValuePair<string, Dictionary<GangId, int>> spotEntry in spotBattleWins)
                {
                    if (spotEntry.Value == null || spotEntry.Value.Count == 0)
                    {
                        continue;
                    }
                    XmlElement spotElement = doc.CreateElement(StringTable.BdG());
                    spotElement.SetAttribute(StringTable.TextSlot84(), spotEntry.Key);
                    foreach (KeyValuePair<GangId, int> win in spotEntry.Value)
                    {
                        if (win.Value <= 0)
                        {
                            continue;
                        }
                        XmlElement winElement = doc.CreateElement(StringTable.Bdg());
                        winElement.SetAttribute(StringTable.gr(), win.Key.ToString());
                        winElement.SetAttribute(StringTable.BdH(), win.Value.ToString(CultureInfo.InvariantCulture));
                        spotElement.AppendChild(winElement);
                    }
                    if (spotElement.ChildNodes.Count > 0)
                    {
                        root.AppendChild(spotElement);
                    }
                }

                // Rivalry scores sit under one container element; zero scores are left out.
                XmlElement rivalries = doc.CreateElement(StringTable.Bdh());
                foreach (KeyValuePair<(GangId, GangId), int> rivalry in GetRivalryTable().Scores)
                {
                    if (rivalry.Value == 0)
                    {
                        continue;
                    }
                    XmlElement element = doc.CreateElement(StringTable.BdI());
                    element.SetAttribute(StringTable.Bdi(), rivalry.Key.Item1.ToString());
                    element.SetAttribute(StringTable.BdJ(), rivalry.Key.Item2.ToString());
                    element.SetAttribute(StringTable.BdH(), rivalry.Value.ToString(CultureInfo.InvariantCulture));
                    rivalries.AppendChild(element);
                }
                root.AppendChild(rivalries);
                doc.Save(path);
            }
            catch (Exception ex)
            {
                DebugUtils.Log(config, string.Concat(StringTable.Bdj(), ex.Message));
            }
        }

        /// <summary>
        /// Reads back the file SaveWins writes. Entries with a missing attribute, a None gang, a
        /// non-integer count or a non-positive value are skipped, and default rivalries are applied
        /// afterwards even when loading fails.
        /// </summary>
        private void LoadWins()
        {
            string path = PathConfig.GetTerritoryWinsPath();
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                XmlElement root = doc.DocumentElement;
                if (root == null)
                {
                    return;
                }

                foreach (XmlNode spotNode in root.ChildNodes)
                {
                    if (spotNode.Name != StringTable.BdG())
                    {
                        continue;
                    }
                    string spotId = spotNode.Attributes?[StringTable.TextSlot84()]?.Value;
                    if (string.IsNullOrEmpty(spotId))
                    {
                        continue;
                    }
                    Dictionary<GangId, int> wins = new Dictionary<GangId, int>();
                    foreach (XmlNode winNode in spotNode.ChildNodes)
                    {
                        if (winNode.Name != StringTable.Bdg())
                        {
                            continue;
                        }
                        string gangText = winNode.Attributes?[StringTable.gr()]?.Value;
                        string countText = winNode.Attributes?[StringTable.BdH()]?.Value;
                        if (string.IsNullOrEmpty(gangText) || string.IsNullOrEmpty(countText))
                        {
                            continue;
                        }
                        // The gang text becomes a GangId directly; a name that gives None is
                        // dropped.
                        GangId gang = new GangId(gangText);
                        if (!gang.IsNone && int.TryParse(countText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) && count > 0)
                        {
                            wins[gang] = count;
                        }
                    }
                    if (wins.Count > 0)
                    {
                        spotBattleWins[spotId] = wins;
                    }
                }

                if (spotBattleWins.Count > 0)
                {
                    DebugUtils.Log(config, string.Format(StringTable.BdK(), spotBattleWins.Count));
                }

                // The rivalry container is found by name, so its position among the spot elements
                // does not matter.
                XmlNode rivalries = root.SelectSingleNode(StringTable.Bdh());
                if (rivalries != null)
                {
                    foreach (XmlNode node in rivalries.ChildNodes)
                    {
                        if (node.Name != StringTable.BdI())
                        {
                            continue;
                        }
                        string firstText = node.Attributes?[StringTable.Bdi()]?.Value;
                        string secondText = node.Attributes?[StringTable.BdJ()]?.Value;
                        string valueText = node.Attributes?[StringTable.BdH()]?.Value;
                        if (string.IsNullOrEmpty(firstText) || string.IsNullOrEmpty(secondText) || string.IsNullOrEmpty(valueText))
                        {
                            continue;
                        }
                        GangId first = new GangId(firstText);
                        GangId second = new GangId(secondText);
                        if (!first.IsNone && !second.IsNone && int.TryParse(valueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value != 0)
                        {
                            GetRivalryTable().SetScore(first, second, value);
                        }
                    }
                    if (GetRivalryTable().CountScores() > 0)
                    {
                        DebugUtils.Log(config, string.Format(StringTable.Bdk(), GetRivalryTable().CountScores()));
                    }
                }
            }
            catch (Exception ex)
            {
                DebugUtils.Log(config, string.Concat(StringTable.BdL(), ex.Message));
            }
            // Outside the try, so defaults still apply when the file exists but cannot be parsed.
            ApplyDefaultRivalries();
        }

        /// <summary>
        /// Seeds rivalry scores from config only when the table is empty, so saved scores are never
        /// overwritten; zero values and self-pairs are skipped.
        /// </summary>
        private void ApplyDefaultRivalries()
        {
            if (GetRivalryTable().CountScores() > 0)
            {
                return;
            }
            List<(string, string, int)> defaults = Settings.RivalryDefaults;
            if (defaults == null || defaults.Count == 0)
            {
                return;
            }
            foreach ((string, string, int) entry in defaults)
            {
                if (entry.Item3 == 0)
                {
                    continue;
                }
                GangId first = new GangId(entry.Item1);
                GangId second = new GangId(entry.Item2);
                if (!first.IsNone && !second.IsNone && first != second)
                {
                    GetRivalryTable().SetScore(first, second, entry.Item3);
                }
            }
            if (GetRivalryTable().CountScores() > 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.Bdl(), GetRivalryTable().CountScores()));
            }
        }

        // -------------------------------------------------------
        // Tracked replacement peds
        // -------------------------------------------------------
        private void LogTrackedPeds()
        {
            // Logs each tracked ped's scenario, event-blocking and death state, including list
            // entries whose ped no longer exists; called after each spot scan.
            foreach (KeyValuePair<string, List<Ped>> entry in trackedSpotPeds)
            {
                string spotId = entry.Key;
                foreach (Ped ped in entry.Value)
                {
                    if (ped == null || !ped.Exists())
                    {
                        DebugUtils.Log(config, StringTable.BdM() + spotId + StringTable.Bdm());
                    }
                    else
                    {
                        bool inScenario = Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle);
                        bool blocking = ped.BlockPermanentEvents;
                        DebugUtils.Log(config, string.Format(StringTable.BdN(), spotId, ped.Handle, inScenario, blocking, ped.IsDead));
                    }
                }
            }
        }

        /// <summary>
        /// Every 20 s: releases the tracked peds of spots that are missing or more than NearbyRange
        /// from the player, prunes dead tracked peds, and drops out-of-range or distant scenario
        /// peds.
        /// </summary>
        private void ReleaseDistantTrackedPeds()
        {
            // The first call only arms the timer, so the first release comes 20 s after this
            // method is first reached.
            if (nextTrackedPedCheck < 0)
            {
                nextTrackedPedCheck = Game.GameTime + TrackedPedCheckIntervalMs;
                return;
            }
            if (Game.GameTime < nextTrackedPedCheck)
            {
                return;
            }
            nextTrackedPedCheck = Game.GameTime + TrackedPedCheckIntervalMs;

            Vector3 playerPos = Game.Player.Character.Position;
            List<string> distant = new List<string>();
            // Keys are collected first because ReleaseTrackedPeds removes from the dictionary
            // being enumerated.
            foreach (KeyValuePair<string, List<Ped>> entry in trackedSpotPeds)
            {
                GangSpot spot = GangSpotStore.GetSpot(entry.Key);
                if (spot == null || playerPos.DistanceTo(spot.GetCenter()) > NearbyRange)
                {
                    distant.Add(entry.Key);
                }
            }
            foreach (string spotId in distant)
            {
                DebugUtils.Log(config, StringTable.BdM() + spotId + StringTable.Bdn());
                ReleaseTrackedPeds(spotId);
            }
            // ToList, because PruneDeadTrackedPeds can remove keys.
            foreach (string spotId in trackedSpotPeds.Keys.ToList())
            {
                PruneDeadTrackedPeds(spotId);
            }

            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, Ped> entry in scenarioPeds)
            {
                // A key outside ScenePositionStore.All can no longer be resolved to a position and
                // is dropped without releasing its ped.
                if (entry.Key < 0 || entry.Key >= ScenePositionStore.All.Count)
                {
                    stale.Add(entry.Key);
                }
                else if (ScenePositionStore.All[entry.Key].ToVector3().DistanceTo(playerPos) > NearbyRange)
                {
                    if (entry.Value != null && entry.Value.Exists())
                    {
                        entry.Value.MarkAsNoLongerNeeded();
                    }
                    stale.Add(entry.Key);
                }
            }
            foreach (int key in stale)
            {
                scenarioPeds.Remove(key);
            }
        }

        /// <summary>
        /// Every 5 s, dogs near owned spots within NearbyRange of the player are moved into the
        /// owner's relationship group, so they side with that gang.
        /// </summary>
        private void AlignSpotDogs()
        {
            if (Game.GameTime < nextDogAlignCheck)
            {
                return;
            }
            nextDogAlignCheck = Game.GameTime + CheckIntervalMs;

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return;
            }
            Vector3 playerPos = player.Position;
            foreach (KeyValuePair<string, GangId> entry in ownedSpots)
            {
                GangId owner = entry.Value;
                if (owner == GangId.None)
                {
                    continue;
                }
                GangSpot spot = GangSpotStore.GetSpot(entry.Key);
                if (spot == null)
                {
                    continue;
                }
                Vector3 center = spot.GetCenter();
                // Spots whose owner has no relationship group are skipped.
                if (playerPos.DistanceTo(center) > NearbyRange || !TryGetRelationshipGroup(owner, out uint groupHash))
                {
                    continue;
                }
                float radius = GetSpotRadius(spot, center) + DogSearchPadding;
                foreach (Ped ped in PedQuery.GetNearbyPeds(center, radius))
                {
                    if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || !PedUtils.IsDog(ped))
                    {
                        continue;
                    }
                    // Dogs already in the group are left alone, so each dog is moved and logged
                    // once per change.
                    if (Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle) == groupHash)
                    {
                        continue;
                    }
                    Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle, groupHash);
                    DebugUtils.Log(config, string.Format(StringTable.BdO(), ped.Handle, owner, spot.SpotId));
                }
            }
        }

        /// <summary>
        /// The farthest slot from the center, but at least ClusterRadius, plus ClusterRadius again.
        /// With radius 10: a farthest slot at 14 m gives 24; all slots within 10 m give 20.
        /// </summary>
        private float GetSpotRadius(GangSpot spot, Vector3 center)
        {
            float radius = Settings.ClusterRadius;
            foreach (GangZonePosition position in spot.Positions)
            {
                float dist = position.ToVector3().DistanceTo(center);
                if (dist > radius)
                {
                    radius = dist;
                }
            }
            return radius + Settings.ClusterRadius;
        }

        /// <summary>
        /// Dead tracked peds are handed back to the game, then dead or missing entries are removed;
        /// the spot's entry is removed once empty.
        /// </summary>
        private void PruneDeadTrackedPeds(string spotId)
        {
            if (!trackedSpotPeds.TryGetValue(spotId, out List<Ped> peds))
            {
                return;
            }
            foreach (Ped ped in peds)
            {
                if (ped != null && ped.Exists() && ped.IsDead)
                {
                    try
                    {
                        ped.MarkAsNoLongerNeeded();
                    }
                    catch
                    {
                    }
                }
            }
            // Also removes entries whose ped no longer exists, which the loop above did not
            // release.
            peds.RemoveAll(p => p == null || !p.Exists() || p.IsDead);
            if (peds.Count == 0)
            {
                trackedSpotPeds.Remove(spotId);
            }
        }

        /// <summary>
        /// Linear scan over every tracked list; only peds that still exist can match.
        /// </summary>
        public bool IsTrackedSpotPed(int handle)
        {
            foreach (KeyValuePair<string, List<Ped>> entry in trackedSpotPeds)
            {
                foreach (Ped ped in entry.Value)
                {
                    if (ped != null && ped.Exists() && ped.Handle == handle)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Hands every tracked ped of the spot back to the game and stops tracking the spot; errors
        /// on single peds are swallowed so the rest are still released.
        /// </summary>
        private void ReleaseTrackedPeds(string spotId)
        {
            if (!trackedSpotPeds.TryGetValue(spotId, out List<Ped> peds))
            {
                return;
            }
            foreach (Ped ped in peds)
            {
                try
                {
                    if (ped != null && ped.Exists())
                    {
                        ped.MarkAsNoLongerNeeded();
                    }
                }
                catch
                {
                }
            }
            trackedSpotPeds.Remove(spotId);
        }

        /// <summary>
        /// Ends every temporary hostility, deletes all blips, and releases all tracked and scenario
        /// peds. Ownership, wins and rivalry scores are kept.
        /// </summary>
        public void CleanupBlips()
        {
            GetRivalryTable().ClearAllHostilities(StringTable.Bdo());
            foreach (KeyValuePair<string, List<SpotBlipEntry>> entry in territoryBlips)
            {
                foreach (SpotBlipEntry blipEntry in entry.Value)
                {
                    try
                    {
                        if (blipEntry?.blip != null && blipEntry.blip.Exists())
                        {
                            blipEntry.blip.Delete();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            territoryBlips.Clear();

            foreach (KeyValuePair<string, List<Ped>> entry in trackedSpotPeds)
            {
                foreach (Ped ped in entry.Value)
                {
                    try
                    {
                        if (ped != null && ped.Exists())
                        {
                            ped.MarkAsNoLongerNeeded();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            trackedSpotPeds.Clear();

            foreach (KeyValuePair<int, Ped> entry in scenarioPeds)
            {
                try
                {
                    if (entry.Value != null && entry.Value.Exists())
                    {
                        entry.Value.MarkAsNoLongerNeeded();
                    }
                }
                catch
                {
                }
            }
            scenarioPeds.Clear();
        }

        /// <summary>
        /// Snapshots the peds within DeathConquestRadius of each owned spot that lies within
        /// MaxFireDistance of the player; spots with no peds nearby get no group, so battle and
        /// death handling skip them this pass.
        /// </summary>
        private void BuildScanGroups()
        {
            scanGroups.Clear();
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return;
            }
            Vector3 playerPos = player.Position;
            // Squared distances are compared, so no square root is needed per spot.
            float maxDistanceSquared = Settings.MaxFireDistance * Settings.MaxFireDistance;
            foreach (KeyValuePair<string, GangId> entry in ownedSpots)
            {
                string spotId = entry.Key;
                GangSpot spot = GangSpotStore.GetSpot(spotId);
                if (spot == null)
                {
                    continue;
                }
                Vector3 center = spot.GetCenter();
                if (playerPos.DistanceToSquared(center) > maxDistanceSquared)
                {
                    continue;
                }
                Ped[] peds = PedQuery.GetNearbyPeds(center, Settings.DeathConquestRadius);
                if (peds == null || peds.Length == 0)
                {
                    continue;
                }
                scanGroups.Add(new SpotScan
                {
                    spotId = spotId,
                    gang = entry.Value,
                    spot = spot,
                    center = center,
                    peds = peds,
                });
            }
        }

        /// <summary>
        /// Memoizes PedQuery.GetGangId per handle for the current TryScan; the cache is cleared at
        /// the start of each TryScan.
        /// </summary>
        private GangId ResolvePedGang(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return GangId.None;
            }
            int handle = ped.Handle;
            if (_pedGangCache.TryGetValue(handle, out GangId cached))
            {
                return cached;
            }
            GangId gang = PedQuery.GetGangId(config, ped);
            _pedGangCache[handle] = gang;
            return gang;
        }

        /// <summary>
        /// Scan-driven work, in order: load once, build snapshots, resolve battles, process guard
        /// deaths, then on its own timers replace peds at flipped spots, release distant tracked
        /// peds, and scan for new spots.
        /// </summary>
        public void TryScan()
        {
            if (!spotsLoaded)
            {
                LoadOwnedSpots();
            }
            int now = Game.GameTime;
            // Cleared before anything resolves a gang, so each pass reads current gang data.
            _pedGangCache.Clear();
            BuildScanGroups();
            TickProfiler.Phase(StringTable.BdP());
            TickBattles(now);
            TickProfiler.Phase(StringTable.Bdp());
            ProcessGuardDeaths(now);

            // Replacement and release run at most every ReplacementIntervalMs, floored at 250 ms.
            if (now >= nextReplacementCheck)
            {
                nextReplacementCheck = now + Math.Max(250, Settings.ReplacementIntervalMs);
                TickProfiler.Phase(StringTable.BdQ());
                ReplaceFlippedSpotPeds();
                TickProfiler.Phase(StringTable.Bdq());
                ReleaseDistantTrackedPeds();
            }

            // The first call after startup, reset or resume only arms the spot scan 500 ms ahead.
            if (nextScanTime < 0)
            {
                nextScanTime = now + 500;
                return;
            }
            if (now < nextScanTime)
            {
                return;
            }

            TickProfiler.Phase(StringTable.BdR());
            int found = ScanForSpots();
            // The next scan is ScanCooldownMs after this one.
            nextScanTime = now + Settings.ScanCooldownMs;
            if (!hasScannedSpots && found > 0)
            {
                hasScannedSpots = true;
            }
            LogTrackedPeds();
        }

        /// <summary>
        /// Registers stored owners for spots not yet known, creates their blips, then loads wins
        /// and rivalries; spots whose stored owner maps to no gang stay unowned.
        /// </summary>
        private void LoadOwnedSpots()
        {
            // Set first, so TryScan does not call this again even if loading fails partway.
            spotsLoaded = true;
            int loaded = 0;
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                // Entries already set this session, for example by a scan, are kept over the
                // stored owner.
                if (ownedSpots.ContainsKey(spot.SpotId))
                {
                    continue;
                }
                GangId owner = GangProfile.MapRefNameToGangId(spot.OwnerRefName);
                if (owner == GangId.None)
                {
                    continue;
                }
                ownedSpots[spot.SpotId] = owner;
                EnsureSpotBlips(spot, owner);
                loaded++;
            }
            if (loaded > 0)
            {
                hasScannedSpots = true;
                DebugUtils.Log(config, string.Format(StringTable.Bdr(), loaded));
            }
            LoadWins();
        }

        // -------------------------------------------------------
        // Interaction results
        // -------------------------------------------------------
        public void OnInteractionEnded(Interaction inter)
        {
            // Handles the end of a territorial interaction. An unlocked one with a non-zero
            // rivalry delta only adjusts rivalry. A locked one with a known start position and
            // zone is queued to settle once fighting stops. Anything else is dropped.
            if (inter == null)
            {
                return;
            }
            if (!IsTerritoryInteraction(inter))
            {
                return;
            }

            // Interactions that never locked onto territory carry only their rivalry change,
            // applied in the start zone at once.
            if (!inter.TerritoryLocked && inter.RivalryDeltaOnEnd.HasValue && inter.RivalryDeltaOnEnd.Value != 0)
            {
                string startZone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, inter.StartPosition.X, inter.StartPosition.Y, inter.StartPosition.Z);
                AdjustRivalry(inter.GangA, inter.GangB, inter.RivalryDeltaOnEnd.Value, startZone, StringTable.BdS());
                return;
            }

            Vector3 position = inter.StartPosition;
            if (position == Vector3.Zero)
            {
                return;
            }
            string zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, position.X, position.Y, position.Z);
            if (string.IsNullOrEmpty(zone))
            {
                return;
            }
            // An interaction that never reached combat has no contested spots and does not affect
            // territory.
            if (!inter.TerritoryLocked)
            {
                DebugUtils.Log(config, StringTable.BdM() + zone + StringTable.Bds());
                return;
            }

            // Queued rather than scored now, because peds may still be fighting;
            // TickPendingInteractionEnds settles it.
            pendingInteractionEnds.Add(new PendingInteractionEnd
            {
                interaction = inter,
                zone = zone,
                position = position,
                settleAt = Game.GameTime + InteractionSettleMs,
                expiresAt = Game.GameTime + InteractionEndMaxWaitMs,
            });
            DebugUtils.Log(config, string.Format(StringTable.BdT(), zone, InteractionEndMaxWaitMs / 1000));
        }

        /// <summary>
        /// Walks the queue backwards so RemoveAt is safe while settling.
        /// </summary>
        private void TickPendingInteractionEnds()
        {
            if (pendingInteractionEnds.Count == 0)
            {
                return;
            }
            int now = Game.GameTime;
            for (int i = pendingInteractionEnds.Count - 1; i >= 0; i--)
            {
                PendingInteractionEnd pending = pendingInteractionEnds[i];
                bool expired = now >= pending.expiresAt;
                // Settled once the settle time has passed and no one is in combat, or at the hard
                // expiry either way.
                bool calm = now >= pending.settleAt && !IsAnyoneFighting(pending.interaction);
                if (expired || calm)
                {
                    pendingInteractionEnds.RemoveAt(i);
                    SettleInteraction(pending.interaction, pending.zone, pending.position);
                }
            }
        }

        /// <summary>
        /// True if either leader or any ally, alive and existing, is in combat; shooting and melee
        /// are not checked here.
        /// </summary>
        private static bool IsAnyoneFighting(Interaction inter)
        {
            if (inter == null)
            {
                return false;
            }
            if (IsFighting(inter.LeaderA) || IsFighting(inter.LeaderB))
            {
                return true;
            }
            if (inter.AlliesA != null)
            {
                foreach (Ally ally in inter.AlliesA)
                {
                    if (ally?.Ped != null && IsFighting(ally.Ped))
                    {
                        return true;
                    }
                }
            }
            if (inter.AlliesB != null)
            {
                foreach (Ally ally in inter.AlliesB)
                {
                    if (ally?.Ped != null && IsFighting(ally.Ped))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool IsFighting(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead && ped.IsInCombat;
        }

        /// <summary>
        /// Picks a winner through a chain of tie-breakers: the rout and resolution flags, then
        /// fewer casualties, then more active members, then a higher combat score. The win is
        /// credited to each contested spot either gang owns, or to the nearest spot owned by the
        /// loser, then the winner. Both gangs' casualties are charged to the economy before any of
        /// this.
        /// </summary>
        private void SettleInteraction(Interaction inter, string zone, Vector3 position)
        {
            if (inter == null)
            {
                return;
            }

            (GangId winner, GangId loser, string reason)? result = ResolveWinnerByResolution(inter);
            int activeA = CountActiveMembers(inter, inter.GangA);
            int activeB = CountActiveMembers(inter, inter.GangB);
            int casualtiesA = CountCasualties(inter, inter.GangA);
            int casualtiesB = CountCasualties(inter, inter.GangB);
            // Casualties are charged whether or not a winner is found.
            FactionEconomyService.Active?.ChargeCasualties(inter.GangA.Ref, casualtiesA);
            FactionEconomyService.Active?.ChargeCasualties(inter.GangB.Ref, casualtiesB);

            // Fewer casualties wins: 2 against 5 gives the first gang the win.
            if (!result.HasValue && casualtiesA != casualtiesB)
            {
                result = casualtiesA < casualtiesB
                    ? (inter.GangA, inter.GangB, string.Format(StringTable.Bdt(), casualtiesA, casualtiesB))
                    : (inter.GangB, inter.GangA, string.Format(StringTable.Bdt(), casualtiesB, casualtiesA));
            }

            // Then more active members, and then a higher combat score; equal values leave it
            // undecided.
            if (!result.HasValue)
            {
                if (activeA > activeB)
                {
                    result = (inter.GangA, inter.GangB, StringTable.BdU());
                }
                else if (activeB > activeA)
                {
                    result = (inter.GangB, inter.GangA, StringTable.BdU());
                }
            }

            if (!result.HasValue)
            {
                int scoreA = GetCombatScore(inter, inter.GangA);
                int scoreB = GetCombatScore(inter, inter.GangB);
                if (scoreA > scoreB)
                {
                    result = (inter.GangA, inter.GangB, string.Format(StringTable.Bdu(), scoreA, scoreB));
                }
                else if (scoreB > scoreA)
                {
                    result = (inter.GangB, inter.GangA, string.Format(StringTable.Bdu(), scoreB, scoreA));
                }
            }

            // Still undecided: the tallies are logged and the interaction's hostility ends with no
            // territory change.
            if (!result.HasValue)
            {
                DebugUtils.Log(config, string.Format(StringTable.BdV(), zone, inter.GangA, activeA, inter.GangB, activeB)
                    + string.Format(StringTable.Bdv(), inter.GangA, GetCombatScore(inter, inter.GangA), inter.GangB, GetCombatScore(inter, inter.GangB)));
                EndInteractionHostility(inter, StringTable.BdW());
                return;
            }

            GangId winner = result.Value.winner;
            GangId loser = result.Value.loser;
            string reason = result.Value.reason;

            GangProfile winnerProfile = GetProfile(winner);
            GangProfile loserProfile = GetProfile(loser);
            if (winnerProfile != null)
            {
                FactionBrain?.NotifyEvent(winnerProfile.RefName, StringTable.Bcv(), 1f);
            }
            if (loserProfile != null)
            {
                FactionBrain?.NotifyEvent(loserProfile.RefName, StringTable.BcW(), 1f);
            }

            // The interaction's own rivalry delta wins over the default; a zero delta changes no
            // rivalry, but aggression is still recorded.
            int delta = inter.RivalryDeltaOnEnd ?? Settings.RivalryDeltaBattleDefault;
            if (delta != 0)
            {
                AdjustRivalry(winner, loser, delta, zone, StringTable.Bdw());
            }
            RecordAggression(winner, loser);

            // Active counts are passed only for logging in RecordBattleWin.
            int winnerActive = winner == inter.GangA ? activeA : activeB;
            int loserActive = loser == inter.GangA ? activeA : activeB;

            // Only contested spots that one of the two gangs still owns can take the win; spots
            // taken by a third gang meanwhile are skipped.
            List<GangSpot> spots = new List<GangSpot>();
            if (inter.ContestedSpotIds != null)
            {
                foreach (string spotId in inter.ContestedSpotIds)
                {
                    GangSpot spot = GangSpotStore.GetSpot(spotId);
                    if (spot == null)
                    {
                        continue;
                    }
                    GangId owner = GetSpotOwner(spot.SpotId);
                    if (owner == winner || owner == loser)
                    {
                        spots.Add(spot);
                    }
                }
            }

            // With no contested spot left, the nearest loser spot in the zone is tried first, then
            // the nearest winner spot.
            if (spots.Count == 0)
            {
                GangSpot fallback = FindOwnedSpot(zone, position, loser) ?? FindOwnedSpot(zone, position, winner);
                if (fallback != null)
                {
                    spots.Add(fallback);
                }
            }

            if (spots.Count == 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.BdX(), zone, winner, loser));
                EndInteractionHostility(inter, StringTable.Bdx());
                return;
            }

            // Each spot gets the win separately, so one fight can flip several spots.
            foreach (GangSpot spot in spots)
            {
                RecordBattleWin(spot, winner, loser, reason, inter, winnerActive, loserActive);
            }
            EndInteractionHostility(inter, StringTable.BdY());
        }

        /// <summary>
        /// Adds a win for the winner at the spot and flips the spot once the winner leads the loser
        /// by FlipGapThreshold and does not already own it; after a flip it may also take nearby
        /// loser spots. Without a flip, the blip is restored to show the new pressure.
        /// </summary>
        private void RecordBattleWin(GangSpot spot, GangId winner, GangId loser, string reason, Interaction inter, int winnerActive, int loserActive)
        {
            if (!spotBattleWins.ContainsKey(spot.SpotId))
            {
                spotBattleWins[spot.SpotId] = new Dictionary<GangId, int>();
            }
            Dictionary<GangId, int> wins = spotBattleWins[spot.SpotId];
            wins.TryGetValue(winner, out int winnerWins);
            wins[winner] = winnerWins + 1;
            wins.TryGetValue(loser, out int loserWins);
            // Only the loser's count is compared, not other gangs'. With threshold 2, winner 2 → 3
            // wins and loser 1 gives a gap of 2 and a flip; a loser at 2 gives a gap of 1 and no
            // flip.
            int gap = wins[winner] - loserWins;

            DebugUtils.Log(config, string.Format(StringTable.Bdy(), spot.SpotId, winner, wins[winner], loserWins)
                + string.Format(StringTable.BdZ(), gap, Settings.FlipGapThreshold, reason)
                + string.Format(StringTable.Bdz(), winner, winnerActive, loser, loserActive));
            // Saved on every win, so counts survive a restart even without a flip.
            SaveWins();

            GangId owner = GetSpotOwner(spot.SpotId);
            if (gap >= Settings.FlipGapThreshold && owner != winner)
            {
                FlipSpot(spot, winner, loser);
                // For territory events won on one of two particular reason texts, the winner is
                // given the spot's slots to occupy, set only once per interaction.
                if (inter != null && inter.IsTerritoryEvent)
                {
                    if (reason == StringTable.BEA() || reason == StringTable.BEa())
                    {
                        if (IsTerritorial(winner) && IsTerritorial(loser) && spot.Positions != null && spot.Positions.Count > 0 && inter.VictoryOccupyPositions == null)
                        {
                            inter.VictoryGang = winner;
                            inter.VictoryLoserGang = loser;
                            inter.VictoryOccupyPositions = spot.Positions.Select(p => p.ToVector3()).ToList();
                            DebugUtils.Log(config, string.Format(StringTable.BEB(), spot.SpotId, winner, spot.Positions.Count, reason));
                        }
                    }
                }
                // Returns without restoring the blip, because FlipSpot already recolored it.
                CaptureNearbySpots(spot, winner, loser);
                return;
            }

            // A defended spot raises onSpotChanged; a win by a non-owner below the threshold
            // raises no callback.
            if (owner == winner)
            {
                GetOnSpotChanged()?.Invoke(winner, loser, spot.SpotId);
            }
            RestoreSpotBlip(spot.SpotId);
        }

        /// <summary>
        /// After a capture, up to MultiSpotCaptureCount more spots of the loser within
        /// MultiSpotMaxRadius flip to the winner, nearest first.
        /// </summary>
        private void CaptureNearbySpots(GangSpot capturedSpot, GangId winner, GangId loser)
        {
            int maxCaptures = Settings.MultiSpotCaptureCount;
            if (maxCaptures <= 0 || loser == GangId.None)
            {
                return;
            }

            Vector3 center = capturedSpot.GetCenter();
            List<(GangSpot spot, float distance)> candidates = new List<(GangSpot spot, float distance)>();
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                if (spot.SpotId == capturedSpot.SpotId || GetSpotOwner(spot.SpotId) != loser)
                {
                    continue;
                }
                float distance = spot.GetCenter().DistanceTo(center);
                if (distance <= Settings.MultiSpotMaxRadius)
                {
                    candidates.Add((spot, distance));
                }
            }
            // Sorted by distance, so the count limit keeps the closest spots.
            candidates.Sort((a, b) => a.distance.CompareTo(b.distance));

            int captured = 0;
            foreach ((GangSpot spot, float distance) candidate in candidates)
            {
                if (captured >= maxCaptures)
                {
                    break;
                }
                // Ownership is checked again, because each FlipSpot call in this loop changes the
                // owned set.
                if (GetSpotOwner(candidate.spot.SpotId) == winner)
                {
                    continue;
                }
                FlipSpot(candidate.spot, winner, loser);
                captured++;
            }

            if (captured > 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.BEb(), winner, captured, loser, capturedSpot.SpotId));
            }
        }

        // -------------------------------------------------------
        // Rivalries and spot queries
        // -------------------------------------------------------
        internal RivalryTable GetRivalryTable()
        {
            // Created on first use with delegates for the territory check, group relationships and
            // player relationships; the rivalry and hostility methods below all go through this
            // accessor.
            return rivalryTable ?? (rivalryTable = new RivalryTable(config, IsTerritorial, SetGroupRelationship, RestorePlayerRelationships));
        }

        internal GangSpotFinder GetSpotQueries()
        {
            // Created on first use with this engine's owner lookup, alliance and territory checks;
            // the public spot queries below forward to it.
            return spotFinder ?? (spotFinder = new GangSpotFinder(config, GetSpotOwner, AreAllied, IsTerritorial));
        }

        public int GetRivalry(GangId a, GangId b)
        {
            return GetRivalryTable().ScoreBetween(a, b);
        }

        public GangId GetTopRivalAgainst(GangId target)
        {
            return GetRivalryTable().StrongestRivalOf(target);
        }

        public GangId GetTopRivalInZone(string zone, GangId target)
        {
            return GetRivalryTable().StrongestRivalForLabel(zone, target);
        }

        /// <summary>
        /// Rivalry and hostility wrappers: each forwards to the same RivalryTable, so they all
        /// share one set of scores and feuds.
        /// </summary>
        private void AddRivalryRaw(GangId from, GangId to, int delta)
        {
            GetRivalryTable().ApplyScoreDelta(from, to, delta);
        }

        private void BeginHostility(GangId first, GangId second, string source)
        {
            GetRivalryTable().BeginHostility(first, second, source);
        }

        private void EndHostility(GangId first, GangId second, string source)
        {
            GetRivalryTable().EndHostility(first, second, source);
        }

        private void EndInteractionHostility(Interaction inter, string reason)
        {
            GetRivalryTable().UntrackInteraction(inter, reason);
        }

        private void BeginSpotHostility(string spotId, GangId first, GangId second)
        {
            GetRivalryTable().TrackLabel(spotId, first, second);
        }

        private void EndSpotHostility(string spotId, string reason)
        {
            GetRivalryTable().UntrackLabel(spotId, reason);
        }

        private void MarkSpotConquestHostility(string spotId, GangId attacker, GangId defender)
        {
            GetRivalryTable().TrackSource(spotId, attacker, defender);
        }

        private void ExpireSpotHostility(string key, string reason)
        {
            GetRivalryTable().UntrackSource(key, reason);
        }

        private void EndSpotConquestHostility(string spotId, GangId attacker, GangId defender, string reason)
        {
            GetRivalryTable().EndSourceFeud(spotId, attacker, defender, reason);
        }

        private void RecordZoneRivalry(string zone, GangId first, GangId second, int delta)
        {
            GetRivalryTable().ApplyLabelScore(zone, first, second, delta);
        }

        /// <summary>
        /// Spot query wrappers over GangSpotFinder; each gives the finder's result unchanged.
        /// </summary>
        public int GetOwnedSpotCount(string zone, GangId gangId)
        {
            return GetSpotQueries().CountSpotsInZone(zone, gangId);
        }

        public int GetOwnedSpotCount(GangId gangId)
        {
            return GetSpotQueries().CountSpotsOwned(gangId);
        }

        public bool HasSpot(GangId gangId)
        {
            return GetSpotQueries().OwnsAnySpot(gangId);
        }

        public bool TryGetNearestRivalSpot(GangId self, Vector3 nearPos, out Vector3 pos)
        {
            return GetSpotQueries().TryFindEnemySpotPosition(self, nearPos, out pos);
        }

        public bool TryGetNearestRivalSpot(GangId self, Vector3 nearPos, out GangSpot spot, out Vector3 pos)
        {
            return GetSpotQueries().TryFindEnemySpot(self, nearPos, out spot, out pos);
        }

        public bool TryGetNearestRivalSpot(GangId self, Vector3 nearPos, float minDistance, out GangSpot spot, out Vector3 pos)
        {
            return GetSpotQueries().TryFindEnemySpotMinDistance(self, nearPos, minDistance, out spot, out pos);
        }

        public bool TryGetNearestRivalSpot(GangId self, Vector3 nearPos, float minDistance, float maxDistance, out GangSpot spot, out Vector3 pos)
        {
            return GetSpotQueries().TryFindEnemySpotInRange(self, nearPos, minDistance, maxDistance, out spot, out pos);
        }

        public bool TryGetNearestRivalConquestSpot(GangId self, Vector3 near, ICollection<string> exclude, out Vector3 center, out GangId ownerGang, out string spotId)
        {
            return GetSpotQueries().TryFindEnemySpotExcluding(self, near, exclude, out center, out ownerGang, out spotId);
        }

        public bool IsDeclaredHostile(GangId a, GangId b)
        {
            return GetSpotQueries().HasRivalry(a, b);
        }

        public bool OwnsSpotWithin(string zone, Vector3 pos, GangId gang, float radius)
        {
            return GetSpotQueries().HasOwnedSpotNearby(zone, pos, gang, radius);
        }

        public bool IsOnOwnedSpot(string zone, Vector3 pos, GangId gang)
        {
            return GetSpotQueries().HasOwnedSpotWithinConfigRadius(zone, pos, gang);
        }

        private string FindSpotIdAt(Vector3 position)
        {
            return GetSpotQueries().NearestSpotId(position);
        }

        private GangSpot FindOwnedSpot(string zone, Vector3 position, GangId gang)
        {
            return GetSpotQueries().NearestOwnedSpot(zone, position, gang);
        }

        /// <summary>
        /// Queues a conquest of the spot for ConquestHoldMs; if at least one occupant is still
        /// alive when the time is up, ResolvePendingConquests flips it. Occupants already dead or
        /// missing when claiming are dropped at once.
        /// </summary>
        public void ClaimSpotFromConquest(GangSpot spot, GangId newOwner, IEnumerable<Ped> occupyingPeds)
        {
            if (spot == null || !CanOwnTerritory(newOwner))
            {
                return;
            }
            GangId previousOwner = GetSpotOwner(spot.SpotId);
            List<Ped> occupants = occupyingPeds?.Where(p => p != null && p.Exists() && !p.IsDead).ToList() ?? new List<Ped>();
            // A new claim on a spot replaces any claim already pending there.
            pendingConquests.RemoveAll(p => string.Equals(p.spotId, spot.SpotId, StringComparison.OrdinalIgnoreCase));
            pendingConquests.Add(new PendingConquest
            {
                spotId = spot.SpotId,
                newOwner = newOwner,
                previousOwner = previousOwner,
                occupants = occupants,
                resolveAt = Game.GameTime + ConquestHoldMs,
            });
            DebugUtils.Log(config, string.Format(StringTable.BEC(), spot.SpotId, previousOwner, newOwner, ConquestHoldMs / 1000));
        }

        /// <summary>
        /// Yields (spotId, previousOwner, newOwner) for each pending conquest so blips can show
        /// them as contested.
        /// </summary>
        internal IEnumerable<(string, GangId, GangId)> EnumeratePendingConquests()
        {
            foreach (PendingConquest pending in pendingConquests)
            {
                yield return (pending.spotId, pending.previousOwner, pending.newOwner);
            }
        }

        /// <summary>
        /// Resolves due claims from the end of the list backwards. A claim with no living occupant
        /// is dropped; otherwise the spot flips and the surviving occupants become tracked spot
        /// peds.
        /// </summary>
        private void ResolvePendingConquests()
        {
            if (pendingConquests.Count == 0)
            {
                return;
            }
            int now = Game.GameTime;
            for (int i = pendingConquests.Count - 1; i >= 0; i--)
            {
                PendingConquest pending = pendingConquests[i];
                if (now < pending.resolveAt)
                {
                    continue;
                }
                pendingConquests.RemoveAt(i);
                GangSpot spot = GangSpotStore.GetSpot(pending.spotId);
                if (spot == null)
                {
                    continue;
                }
                if (pending.occupants == null || !pending.occupants.Any(p => p != null && p.Exists() && !p.IsDead))
                {
                    DebugUtils.Log(config, StringTable.BEc() + pending.spotId + StringTable.BED());
                    continue;
                }
                // previousOwner was captured when claiming, so it names the owner at claim time
                // even if ownership changed during the hold.
                FlipSpot(spot, pending.newOwner, pending.previousOwner);
                PruneDeadTrackedPeds(pending.spotId);
                if (!trackedSpotPeds.ContainsKey(pending.spotId))
                {
                    trackedSpotPeds[pending.spotId] = new List<Ped>();
                }
                trackedSpotPeds[pending.spotId].AddRange(pending.occupants.Where(p => p != null && p.Exists() && !p.IsDead));
            }
        }

        /// <summary>
        /// Centers of every stored spot the gang owns; empty for None.
        /// </summary>
        public List<Vector3> GetSpotPositions(GangId gangId)
        {
            List<Vector3> positions = new List<Vector3>();
            if (gangId == GangId.None)
            {
                return positions;
            }
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                if (GetSpotOwner(spot.SpotId) == gangId)
                {
                    positions.Add(spot.GetCenter());
                }
            }
            return positions;
        }

        /// <summary>
        /// Zone owner by majority of owned spots in the zone, as chosen by PickTopGang.
        /// </summary>
        public GangId GetOwner(string zone)
        {
            if (string.IsNullOrEmpty(zone))
            {
                return GangId.None;
            }
            Dictionary<GangId, int> counts = new Dictionary<GangId, int>();
            foreach (GangSpot spot in GangSpotStore.GetSpotsForZone(zone))
            {
                GangId owner = GetSpotOwner(spot.SpotId);
                if (owner == GangId.None)
                {
                    continue;
                }
                counts.TryGetValue(owner, out int n);
                counts[owner] = n + 1;
            }
            return PickTopGang(counts);
        }

        /// <summary>
        /// Two different territorial gangs count as allied while their rivalry is at or below
        /// RivalryAllianceThreshold.
        /// </summary>
        public bool AreAllied(GangId a, GangId b)
        {
            if (!IsTerritorial(a) || !IsTerritorial(b) || a == b)
            {
                return false;
            }
            return GetRivalry(a, b) <= Settings.RivalryAllianceThreshold;
        }

        /// <summary>
        /// Applies delta to both directions of the pair, logs the result, and when a zone is given
        /// also records zone rivalry and, for positive deltas only, adds ZoneHeatPerEvent heat.
        /// </summary>
        public void AdjustRivalry(GangId a, GangId b, int delta, string zone = null, string reason = null)
        {
            if (!IsTerritorial(a) || !IsTerritorial(b) || a == b)
            {
                return;
            }
            AddRivalryRaw(a, b, delta);
            AddRivalryRaw(b, a, delta);
            int rivalry = GetRivalry(a, b);
            string direction = delta < 0 ? StringTable.BEe() : delta > 0 ? StringTable.BEE() : StringTable.BEd();
            string reasonText = string.IsNullOrEmpty(reason) ? StringTable.IQ() : reason + StringTable.TextSlot51();
            DebugUtils.Log(config, string.Format(StringTable.BEF(), a, b, reasonText, direction, delta >= 0 ? StringTable.aQh() : StringTable.IQ(), delta, rivalry, DescribeRivalry(rivalry)));
            if (!string.IsNullOrEmpty(zone))
            {
                RecordZoneRivalry(zone, a, b, delta);
                if (delta > 0)
                {
                    AddZoneHeat(zone, Settings.ZoneHeatPerEvent);
                }
            }
        }

        /// <summary>
        /// Checks run in order, so the alliance threshold wins over the negative band. With
        /// threshold -50: -60 gives the first text, -10 the second, 0 the third, values below
        /// RivalryHostileCap the fourth, and the cap or above the fifth.
        /// </summary>
        private string DescribeRivalry(int rivalry)
        {
            if (rivalry <= Settings.RivalryAllianceThreshold)
            {
                return StringTable.BEf();
            }
            if (rivalry < 0)
            {
                return StringTable.BEG();
            }
            if (rivalry == 0)
            {
                return StringTable.BEg();
            }
            if (rivalry < Settings.RivalryHostileCap)
            {
                return StringTable.BEH();
            }
            return StringTable.BEh();
        }

        public void BeginTemporaryHostility(GangId a, GangId b, string source)
        {
            BeginHostility(a, b, source);
        }

        public void EndTemporaryHostility(GangId a, GangId b, string source)
        {
            EndHostility(a, b, source);
        }

        /// <summary>
        /// Sets the relationship both ways between the gangs' groups, then reads one direction back
        /// and logs when the game reports a different value; gangs without a group are skipped.
        /// </summary>
        private void SetGroupRelationship(GangId first, GangId second, int relationship)
        {
            if (!TryGetRelationshipGroup(first, out uint firstGroup))
            {
                return;
            }
            if (!TryGetRelationshipGroup(second, out uint secondGroup))
            {
                return;
            }
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, relationship, firstGroup, secondGroup);
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, relationship, secondGroup, firstGroup);
            int actual = Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_GROUPS, firstGroup, secondGroup);
            if (actual != relationship)
            {
                DebugUtils.Log(config, string.Format(StringTable.BEI(), first, second, relationship, actual));
            }
        }

        /// <summary>
        /// Hashes the profile's RelationshipGroup name; fails for gangs with no profile or a blank
        /// group name.
        /// </summary>
        private bool TryGetRelationshipGroup(GangId gang, out uint groupHash)
        {
            groupHash = 0u;
            if (config?.GangLoadouts == null)
            {
                return false;
            }
            if (!config.GangLoadouts.TryGetValue(gang, out GangProfile profile))
            {
                return false;
            }
            if (profile == null || string.IsNullOrWhiteSpace(profile.RelationshipGroup))
            {
                return false;
            }
            groupHash = (uint)AtHashValue.FromString(profile.RelationshipGroup);
            return true;
        }

        /// <summary>
        /// For each affiliated gang with a group, sets relationship 1 both ways between that group
        /// and the player's group, named by a StringTable text.
        /// </summary>
        private void RestorePlayerRelationships()
        {
            if (config?.GangLoadouts == null || config.PlayerGangAffiliations == null)
            {
                return;
            }
            uint playerGroup = (uint)AtHashValue.FromString(StringTable.Hk());
            foreach (GangId gang in config.PlayerGangAffiliations)
            {
                if (gang == GangId.None || gang == GangId.Civil || !TryGetRelationshipGroup(gang, out uint group))
                {
                    continue;
                }
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, group, playerGroup);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, playerGroup, group);
            }
        }

        /// <summary>
        /// Sets every pair of territorial gangs to neutral when constructed. With 4 territorial
        /// gangs that is 6 pairs; the log reports how many were not already neutral.
        /// </summary>
        private void InitializeRelationships()
        {
            if (config?.GangLoadouts == null)
            {
                return;
            }
            const int neutral = 3;
            List<GangId> gangs = config.GangLoadouts.Keys.Where(CanOwnTerritory).ToList();
            int pairs = 0;
            int alreadySet = 0;
            for (int i = 0; i < gangs.Count; i++)
            {
                for (int j = i + 1; j < gangs.Count; j++)
                {
                    pairs++;
                    // Pairs already neutral are counted before the call below, which sets the
                    // value either way.
                    if (TryGetRelationshipGroup(gangs[i], out uint first)
                        && TryGetRelationshipGroup(gangs[j], out uint second)
                        && Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_GROUPS, first, second) == neutral)
                    {
                        alreadySet++;
                    }
                    SetGroupRelationship(gangs[i], gangs[j], neutral);
                }
            }
            DebugUtils.Log(config, string.Format(StringTable.BEi(), gangs.Count, pairs) + string.Format(StringTable.BEJ(), pairs - alreadySet));
        }

        /// <summary>
        /// Ends the hostility the rivalry table tracks for this interaction.
        /// </summary>
        public void CancelTemporaryConquestRivalry(Interaction inter)
        {
            EndInteractionHostility(inter, StringTable.dv());
        }

        /// <summary>
        /// Only the latest aggressor per victim is kept, with the game time it was recorded.
        /// </summary>
        public void RecordAggression(GangId aggressor, GangId victim)
        {
            if (!IsTerritorial(aggressor) || !IsTerritorial(victim) || aggressor == victim)
            {
                return;
            }
            recentAggressors[victim] = new KeyValuePair<GangId, int>(aggressor, Game.GameTime);
        }

        /// <summary>
        /// Returns the last aggressor if it was recorded within withinMs, otherwise None.
        /// </summary>
        public GangId GetRecentAggressorAgainst(GangId victim, int withinMs)
        {
            if (recentAggressors.TryGetValue(victim, out KeyValuePair<GangId, int> entry) && Game.GameTime - entry.Value <= withinMs)
            {
                return entry.Key;
            }
            return GangId.None;
        }

        /// <summary>
        /// Leader plus allies who exist, are alive, and have neither exited nor fled the
        /// interaction; gangs other than GangA are counted on the B side.
        /// </summary>
        private static int CountActiveMembers(Interaction inter, GangId gang)
        {
            bool isTeamA = gang == inter.GangA;
            List<Ally> allies = isTeamA ? inter.AlliesA : inter.AlliesB;
            Ped leader = isTeamA ? inter.LeaderA : inter.LeaderB;
            int count = 0;
            if (IsActiveMember(inter, leader))
            {
                count++;
            }
            if (allies != null)
            {
                foreach (Ally ally in allies)
                {
                    if (ally?.Ped != null && IsActiveMember(inter, ally.Ped))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        private static bool IsActiveMember(Interaction inter, Ped ped)
        {
            return ped != null
                && ped.Exists()
                && !ped.IsDead
                && !inter.ExitedActors.Contains(ped.Handle)
                && !inter.FleeingActors.Contains(ped.Handle);
        }

        /// <summary>
        /// Alias of CanOwnTerritory; it is also the territory check passed into the rivalry table
        /// and spot finder.
        /// </summary>
        private bool IsTerritorial(GangId gang)
        {
            return CanOwnTerritory(gang);
        }

        /// <summary>
        /// None for a null or empty id, or for a spot with no owner known this session.
        /// </summary>
        public GangId GetSpotOwner(string spotId)
        {
            if (string.IsNullOrEmpty(spotId))
            {
                return GangId.None;
            }
            ownedSpots.TryGetValue(spotId, out GangId owner);
            return owner;
        }

        // -------------------------------------------------------
        // Diagnostic overlay
        // -------------------------------------------------------
        private void DebugMarkPed(Ped ped, GangId gang)
        {
            // Marks a replacement candidate with a white world label once per handle; only while
            // debug is active.
            if (!DebugUtils.IsActive || ped == null || !ped.Exists())
            {
                return;
            }
            if (!markedPedHandles.Add(ped.Handle))
            {
                return;
            }
            float distance = Game.Player.Character.Position.DistanceTo(ped.Position);
            AddWorldLabel(ped.Position, string.Format(StringTable.BEj(), gang, distance), Color.White);
            DebugUtils.Log(config, string.Format(StringTable.BEK(), ped.Handle, gang, distance));
        }

        /// <summary>
        /// Draws a cyan label where a ped was replaced, with the distance to the player; only while
        /// debug is active.
        /// </summary>
        private void DebugMarkReplacement(Vector3 position, GangId previousGang, GangId owner)
        {
            if (!DebugUtils.IsActive)
            {
                return;
            }
            float distance = Game.Player.Character.Position.DistanceTo(position);
            AddWorldLabel(position, string.Format(StringTable.BEk(), previousGang, owner, distance), Color.Cyan);
            DebugUtils.Log(config, string.Format(StringTable.BEL(), previousGang, owner, distance));
        }

        /// <summary>
        /// Logs a ped's state at a spot only when the spot and state pair differs from the last one
        /// logged for that handle, which keeps repeated passes from flooding the log.
        /// </summary>
        private void LogPedState(Ped ped, GangId gang, string spotId, string state)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }
            string key = spotId + StringTable.TextSlot2() + state;
            if (pedStateDebug.TryGetValue(ped.Handle, out string previous) && previous == key)
            {
                return;
            }
            pedStateDebug[ped.Handle] = key;

            Ped player = Game.Player.Character;
            float distance = player != null && player.Exists() ? player.Position.DistanceTo(ped.Position) : -1f;
            DebugUtils.Log(config, string.Format(StringTable.BEl(), spotId, ped.Handle, gang) + string.Format(StringTable.BEM(), state, ped.Velocity.Length(), distance));
            if (DebugUtils.IsActive)
            {
                AddWorldLabel(ped.Position, string.Format(StringTable.BEm(), gang, state), Color.OrangeRed);
            }
        }

        private void ClearPedState(int handle)
        {
            pedStateDebug.Remove(handle);
        }

        /// <summary>
        /// Same change-only logging per spot, with an orange-red label at the spot center while
        /// debug is active.
        /// </summary>
        private void LogSpotState(GangSpot spot, string state)
        {
            if (spot == null)
            {
                return;
            }
            if (spotOwnerDebug.TryGetValue(spot.SpotId, out string previous) && previous == state)
            {
                return;
            }
            spotOwnerDebug[spot.SpotId] = state;
            DebugUtils.Log(config, StringTable.BEN() + spot.SpotId + StringTable.BEn() + state);
            if (DebugUtils.IsActive)
            {
                AddWorldLabel(spot.GetCenter(), StringTable.BEO() + state, Color.OrangeRed);
            }
        }

        /// <summary>
        /// Labels live LabelLifetimeMs and are removed by DrawWorldLabels once expired.
        /// </summary>
        private void AddWorldLabel(Vector3 position, string text, Color color)
        {
            worldLabels.Add(new WorldLabel
            {
                position = position,
                text = text,
                color = color,
                expiresAt = Game.GameTime + LabelLifetimeMs,
            });
        }

        /// <summary>
        /// Draws the unexpired world labels plus a live label over each tracked ped, green when in
        /// a scenario and orange when not, then prunes debug state for entities that no longer
        /// exist.
        /// </summary>
        private void DrawWorldLabels()
        {
            int now = Game.GameTime;
            List<(Vector3, string, Color)> labels = new List<(Vector3, string, Color)>();
            for (int i = worldLabels.Count - 1; i >= 0; i--)
            {
                if (now >= worldLabels[i].expiresAt)
                {
                    worldLabels.RemoveAt(i);
                }
                else
                {
                    labels.Add((worldLabels[i].position, worldLabels[i].text, worldLabels[i].color));
                }
            }

            foreach (KeyValuePair<string, List<Ped>> entry in trackedSpotPeds)
            {
                foreach (Ped ped in entry.Value)
                {
                    if (ped == null || !ped.Exists() || ped.IsDead)
                    {
                        continue;
                    }
                    string label = spawnedPedLabels.TryGetValue(ped.Handle, out string stored) ? stored : StringTable.hr();
                    bool inScenario = Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle);
                    labels.Add((
                        ped.Position,
                        entry.Key + StringTable.TextSlot63() + StripLabelPrefix(label) + (inScenario ? StringTable.IQ() : StringTable.BEo()),
                        inScenario ? Color.LimeGreen : Color.Orange));
                }
            }

            DrawLabels(labels);
            PruneDebugState();
        }

        /// <summary>
        /// Draws labels far to near; each label is raised one step for every label already drawn
        /// within 3.5 m horizontally. The third of three labels on one spot goes up 3 + 2 × 0.55 =
        /// 4.1 m.
        /// </summary>
        private static void DrawLabels(List<(Vector3, string, Color)> labels)
        {
            Vector3 cameraPosition = GameplayCamera.Position;
            labels.Sort((a, b) => cameraPosition.DistanceTo(b.Item1).CompareTo(cameraPosition.DistanceTo(a.Item1)));

            List<Vector3> drawn = new List<Vector3>();
            foreach ((Vector3, string, Color) label in labels)
            {
                int stacked = 0;
                foreach (Vector3 other in drawn)
                {
                    float dx = other.X - label.Item1.X;
                    float dy = other.Y - label.Item1.Y;
                    // Horizontal distance only, so labels stacked by height still count as
                    // overlapping.
                    if (dx * dx + dy * dy <= LabelOverlapRadius * LabelOverlapRadius)
                    {
                        stacked++;
                    }
                }
                drawn.Add(label.Item1);
                DrawLabel(label.Item1 + new Vector3(0f, 0f, LabelBaseHeight + stacked * LabelStackStep), label.Item2, label.Item3);
            }
        }

        private static void DrawLabel(Vector3 position, string text, Color color)
        {
            PointF screen = Screen.WorldToScreen(position, false);
            // A (0, 0) screen point is treated as off-screen and not drawn.
            if (screen.X == 0f && screen.Y == 0f)
            {
                return;
            }
            new TextElement(text, screen, 0.3f, color, GTA.UI.Font.ChaletComprimeCologne, Alignment.Center) { Outline = true }.Draw();
        }

        /// <summary>
        /// Removes a fixed StringTable prefix from a stored label, and substitutes a StringTable
        /// default for null or empty input.
        /// </summary>
        private static string StripLabelPrefix(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return StringTable.hr();
            }
            if (!label.StartsWith(StringTable.BEP()))
            {
                return label;
            }
            return label.Substring(StringTable.BEP().Length);
        }

        /// <summary>
        /// Drops debug entries for handles whose entity no longer exists, so these sets do not grow
        /// over a session.
        /// </summary>
        private void PruneDebugState()
        {
            if (markedPedHandles.Count > 0)
            {
                markedPedHandles.RemoveWhere(h => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h));
            }

            if (pedStateDebug.Count > 0)
            {
                List<int> gone = new List<int>();
                foreach (KeyValuePair<int, string> entry in pedStateDebug)
                {
                    if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, entry.Key))
                    {
                        gone.Add(entry.Key);
                    }
                }
                foreach (int handle in gone)
                {
                    pedStateDebug.Remove(handle);
                }
            }

            if (spawnedPedLabels.Count == 0)
            {
                return;
            }
            List<int> goneLabels = new List<int>();
            foreach (KeyValuePair<int, string> entry in spawnedPedLabels)
            {
                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, entry.Key))
                {
                    goneLabels.Add(entry.Key);
                }
            }
            foreach (int handle in goneLabels)
            {
                spawnedPedLabels.Remove(handle);
            }
        }

        /// <summary>
        /// Clears every debug overlay collection; used by the full reset.
        /// </summary>
        private void ClearDebugState()
        {
            worldLabels.Clear();
            markedPedHandles.Clear();
            pedStateDebug.Clear();
            spotOwnerDebug.Clear();
            spawnedPedLabels.Clear();
        }

        // -------------------------------------------------------
        // Sending released peds back to their faction's spot
        // -------------------------------------------------------
        public bool TrySendReleasedPedToFactionSpot(Ped ped, GangId gang)
        {
            // Same as TrySendPedToFactionSpot with the 80 m release range.
            return TrySendPedToFactionSpot(ped, gang, ReleasedPedRange);
        }

        /// <summary>
        /// Sends a living non-player ped to the nearest spot its gang owns within maxRange, to a
        /// free slot if one exists or else to a random point 3 m from the center facing it; returns
        /// false when no spot is in range.
        /// </summary>
        public bool TrySendPedToFactionSpot(Ped ped, GangId gang, float maxRange)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
            {
                return false;
            }
            if (gang == GangId.None)
            {
                return false;
            }
            GangSpot spot = FindNearestOwnedSpot(ped.Position, gang, maxRange);
            if (spot == null)
            {
                return false;
            }

            if (!TryPickFreePosition(spot, out Vector3 target, out float heading))
            {
                Vector3 center = spot.GetCenter();
                // Random angle on a 3 m circle around the center; the heading from that point
                // toward the center makes the ped face inward.
                double angle = SpotRng.NextDouble() * Math.PI * 2d;
                target = center + new Vector3((float)Math.Cos(angle), (float)Math.Sin(angle), 0f) * SpotScatterRadius;
                heading = BearingBetween(target, center);
            }

            string name = GangPedSpawner.PickRandomName(SpotRng);
            // The walker is stored in spotWalkers and updated every frame by TickSpotWalkers until
            // its state reports done.
            PedStateMachine machine = new PedStateMachine(ped, null, StringTable.hh());
            machine.SetState(new SpotApproachState(ped, target, heading, name, false, 1f, 1.25f, true, null));
            spotWalkers.Add(machine);
            DebugUtils.Log(config, string.Format(StringTable.BEp(), ped.Handle, gang, spot.SpotId, name));
            return true;
        }

        /// <summary>
        /// Backwards so RemoveAt is safe; a machine done before or after its update is removed in
        /// the same frame.
        /// </summary>
        private void TickSpotWalkers()
        {
            for (int i = spotWalkers.Count - 1; i >= 0; i--)
            {
                PedStateMachine machine = spotWalkers[i];
                if (machine == null || machine.CurrentState == null || machine.IsStateDone())
                {
                    spotWalkers.RemoveAt(i);
                    continue;
                }
                machine.Update(DebugUtils.IsActive);
                if (machine.IsStateDone())
                {
                    spotWalkers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Nearest spot of the gang strictly closer than maxRange; null when none is.
        /// </summary>
        private GangSpot FindNearestOwnedSpot(Vector3 position, GangId gang, float maxRange)
        {
            GangSpot nearest = null;
            float nearestDist = maxRange;
            foreach (KeyValuePair<string, GangId> entry in ownedSpots)
            {
                if (entry.Value != gang)
                {
                    continue;
                }
                GangSpot spot = GangSpotStore.GetSpot(entry.Key);
                if (spot == null)
                {
                    continue;
                }
                float dist = spot.GetCenter().DistanceTo(position);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = spot;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Tries every slot once, starting at a random index and wrapping: with 5 slots and start 3
        /// the order is 3, 4, 0, 1, 2. Returns the first slot with no living non-player ped within
        /// 2.5 m.
        /// </summary>
        private bool TryPickFreePosition(GangSpot spot, out Vector3 position, out float heading)
        {
            position = Vector3.Zero;
            heading = 0f;
            if (spot?.Positions == null || spot.Positions.Count == 0)
            {
                return false;
            }
            int count = spot.Positions.Count;
            int start = SpotRng.Next(count);
            for (int i = 0; i < count; i++)
            {
                GangZonePosition candidate = spot.Positions[(start + i) % count];
                Vector3 point = candidate.ToVector3();
                if (IsPositionClear(point))
                {
                    position = point;
                    heading = candidate.Heading;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The player does not block a slot; any other living ped does.
        /// </summary>
        private static bool IsPositionClear(Vector3 position)
        {
            foreach (Ped ped in PedQuery.GetNearbyPeds(position, SpotPositionClearRadius))
            {
                if (ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer)
                {
                    return false;
                }
            }
            return true;
        }

        private static float BearingBetween(Vector3 from, Vector3 to)
        {
            return VectorMath.BearingBetween(from, to);
        }

        // -------------------------------------------------------
        // Reset / resume
        // -------------------------------------------------------
        /// <summary>
        /// Full reset — deletes the saved territory files, removes blips and spot ownership,
        /// and clears all rivalry and battle state.
        /// </summary>
        public void ResetTerritoryAndRivalries()
        {
            // Deletes both saved territory files, then clears blips, tracked peds, hostilities,
            // spot store, ownership, wins, rivalry scores and all battle, timer and debug state,
            // so the next TryScan starts over from an empty store.
            int deleted = 0;
            if (DeleteFileIfExists(PathConfig.GetGangZonesPath()))
            {
                deleted++;
            }
            if (DeleteFileIfExists(PathConfig.GetTerritoryWinsPath()))
            {
                deleted++;
            }

            DeleteTerritoryBlips();
            ReleaseAllTrackedPeds();
            // Hostilities are ended before scores are cleared, so relationships are reset through
            // the table while it still knows the feuds.
            GetRivalryTable().ClearAllHostilities(StringTable.BEQ());
            GangSpotStore.Clear();
            ownedSpots.Clear();
            spotBattleWins.Clear();
            spotFlipTimes.Clear();
            ClearDebugState();
            spotFlipCooldowns.Clear();
            trackedSpotPeds.Clear();
            GetRivalryTable().ClearScores();
            scenarioPeds.Clear();
            clusterBattles.Clear();
            pendingInteractionEnds.Clear();
            recentAggressors.Clear();
            encounterTracker.Reset();
            contestedBlipSpots.Clear();
            // Clearing spotsLoaded makes the next TryScan call LoadOwnedSpots again, now against
            // an empty store.
            hasScannedSpots = false;
            spotsLoaded = false;
            nextScanTime = -1;
            nextReplacementCheck = 0;
            nextTrackedPedCheck = -1;
            FactionEconomyService.Active?.ResetSpotProductsForTerritoryReset();
            DebugUtils.Log(config, string.Format(StringTable.BEq(), deleted));
        }

        /// <summary>
        /// Refreshes blip visibility and restarts the scan timers after a resume.
        /// </summary>
        public void OnResume()
        {
            // Blips are rebuilt only if spots were loaded; the timers are re-armed so scans
            // restart from the resume time.
            if (spotsLoaded)
            {
                RefreshTerritoryBlipVisibility();
            }
            nextScanTime = -1;
            nextReplacementCheck = 0;
            nextTrackedPedCheck = -1;
            DebugUtils.Log(config, StringTable.BER());
        }

        /// <summary>
        /// Recreates blips for all owned spots at the configured visibility.
        /// </summary>
        public void RefreshTerritoryBlipVisibility()
        {
            // Deletes all blips and, when blips are enabled, makes them again for every owned spot
            // at full alpha; pressure alpha comes back on that spot's next RestoreSpotBlip.
            DeleteTerritoryBlips();
            if (!Settings.ShowTerritoryBlips)
            {
                return;
            }
            foreach (KeyValuePair<string, GangId> entry in ownedSpots)
            {
                GangSpot spot = GangSpotStore.GetSpot(entry.Key);
                if (spot != null)
                {
                    EnsureSpotBlips(spot, entry.Value);
                }
            }
        }

        /// <summary>
        /// True only when a file was found and deleted; exceptions from File.Delete are not caught
        /// here.
        /// </summary>
        private static bool DeleteFileIfExists(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }

        /// <summary>
        /// Deletes every existing blip and empties the map, skipping null lists and destroyed
        /// blips.
        /// </summary>
        private void DeleteTerritoryBlips()
        {
            foreach (KeyValuePair<string, List<SpotBlipEntry>> entry in territoryBlips)
            {
                List<SpotBlipEntry> blips = entry.Value;
                if (blips == null)
                {
                    continue;
                }
                foreach (SpotBlipEntry blipEntry in blips)
                {
                    if (blipEntry?.blip != null && blipEntry.blip.Exists())
                    {
                        blipEntry.blip.Delete();
                    }
                }
            }
            territoryBlips.Clear();
        }

        /// <summary>
        /// Hands tracked and scenario peds back to the game without emptying the collections; the
        /// caller clears them.
        /// </summary>
        private void ReleaseAllTrackedPeds()
        {
            foreach (KeyValuePair<string, List<Ped>> entry in trackedSpotPeds)
            {
                List<Ped> peds = entry.Value;
                if (peds == null)
                {
                    continue;
                }
                foreach (Ped ped in peds)
                {
                    if (ped != null && ped.Exists())
                    {
                        ped.MarkAsNoLongerNeeded();
                    }
                }
            }
            foreach (KeyValuePair<int, Ped> entry in scenarioPeds)
            {
                Ped ped = entry.Value;
                if (ped != null && ped.Exists())
                {
                    ped.MarkAsNoLongerNeeded();
                }
            }
        }

        /// <summary>
        /// Fighting means existing, alive and in combat, shooting or in melee; TickBattles and the
        /// battle reinforcement check both use this.
        /// </summary>
        internal static bool IsPedFighting(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead && (ped.IsInCombat || ped.IsShooting || ped.IsInMeleeCombat);
        }

        /// <summary>
        /// Returns one of two StringTable texts for the routed flag, put into the win reason by
        /// ResolveWinnerByResolution.
        /// </summary>
        internal static string GetStateLabel(bool routed)
        {
            if (!routed)
            {
                return StringTable.BEa();
            }
            return StringTable.BEr();
        }

        /// <summary>
        /// One cluster battle at a spot. gangPeds holds every handle ever seen fighting per gang;
        /// ownerAtStart decides whether a win is a capture or a defence.
        /// </summary>
        private sealed class BattleState
        {
            public string spotId;
            public GangId ownerAtStart;
            public int startedAt;
            public int lastActivity;
            /// <summary>
            /// 0 while two gangs are active; otherwise the time one gang was first seen alone,
            /// which the one-sided settle rule measures from.
            /// </summary>
            public int oneSidedSince;
            public Dictionary<GangId, HashSet<int>> gangPeds = new Dictionary<GangId, HashSet<int>>();
        }

        /// <summary>
        /// A ped seen alive at an owned spot: its gang, the spot, and when it was recorded, which
        /// CleanupConquestState uses for retention.
        /// </summary>
        private sealed class SpotPedClaim
        {
            public GangId gang;
            public string spotId;
            public Vector3 lastPosition;
            public int claimedAt;
        }

        /// <summary>
        /// One credited guard death; handle lets several deaths of the same ped count once, and
        /// killedAt decides whether it is still inside the window.
        /// </summary>
        private sealed class ConquestKill
        {
            public string spotId;
            public GangId attacker;
            public GangId newOwner;
            public int handle;
            public int killedAt;
        }

        /// <summary>
        /// An attack declaration; a target of None matches any owner.
        /// </summary>
        private sealed class AttackContext
        {
            public GangId attacker;
            public GangId target;
            public Vector3 position;
            public int expiresAt;
            public string source;
        }

        /// <summary>
        /// One area blip and the gang whose color it was last set to.
        /// </summary>
        private sealed class SpotBlipEntry
        {
            public Blip blip;
            public GangId gang;
        }

        /// <summary>
        /// A locked interaction waiting to settle, with the zone and position read when it ended.
        /// </summary>
        private sealed class PendingInteractionEnd
        {
            public Interaction interaction;
            public string zone;
            public Vector3 position;
            public int settleAt;
            public int expiresAt;
        }

        /// <summary>
        /// A pending conquest claim: the flip happens at resolveAt only if an occupant survives.
        /// </summary>
        private sealed class PendingConquest
        {
            public string spotId;
            public GangId newOwner;
            public GangId previousOwner;
            public List<Ped> occupants;
            public int resolveAt;
        }

        /// <summary>
        /// One spot's ped snapshot for a scan pass; internal so other code in the assembly can use
        /// the type.
        /// </summary>
        internal struct SpotScan
        {
            public string spotId;
            public GangId gang;
            public GangSpot spot;
            public Vector3 center;
            public Ped[] peds;
        }

        /// <summary>
        /// Per-spot contest cooldown, a value type that callers must write back after changing it.
        /// </summary>
        private struct SpotFlipCooldown
        {
            public GangId gangA;
            public GangId gangB;
            public int cooldownUntil;
        }

        /// <summary>
        /// An overlay label that DrawWorldLabels drops once expiresAt passes.
        /// </summary>
        private struct WorldLabel
        {
            public Vector3 position;
            public string text;
            public Color color;
            public int expiresAt;
        }
    }
}
