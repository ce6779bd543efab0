using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using InteractAI.Runtime;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using Interactions;
using Support;

namespace InteractV.Runtime
{
    /// <summary>
    /// Manages gang dog soldier recruitment and cleanup.
    /// <para>
    /// <b>Recruitment:</b> scans for eligible dogs near any combat participant (leader or crew)
    /// on each side, caps at 2 per side per fight, and assigns them to the dog AI state machine.
    /// </para>
    /// <para>
    /// <b>Relationship gate:</b> dogs already assigned to a different gang group are never
    /// claimed — only un-gang dogs or dogs from a non-gang group are recruited.
    /// </para>
    /// <para>
    /// <b>S5 integration:</b> on each recruitment scan, an interaction that has dogs assigned
    /// gains bonus points on its S5 dog score (capped at 100).
    /// </para>
    /// <para>
    /// <b>Cleanup:</b> dogs are removed from tracking when they die, their AI state machine
    /// reaches a terminal state, or their parent interaction ends. <see cref="Reset"/> clears
    /// all tracked dogs.
    /// </para>
    /// </summary>
    public sealed class DogAllyManager
    {
        private readonly Config _config;
        private readonly Random _rng = new Random();

        private int _nextScanTime;
        private const int RecruitScanInterval = 3000;
        private const float RecruitRadius = 25f;
        private const int MaxDogsPerSide = 2;
        /// <summary>
        /// This is added once per scan to a fight that has any dog, not once per kill: at 6 points
        /// every 3 seconds it reaches the cap of 100 after 17 scans.
        /// </summary>
        private const int S5PointPerKill = 6;
        /// <summary>
        /// Built lazily on first use from every configured gang, and never rebuilt afterwards, even
        /// if the config changes.
        /// </summary>
        private HashSet<uint> _knownGangRelationshipHashes;

        /// <summary>Maps dog ped handle → tracking entry.</summary>
        private readonly Dictionary<int, DogAllyEntry> _dogs = new Dictionary<int, DogAllyEntry>();

        /// <summary>Creates a new dog ally manager with the given config.</summary>
        public DogAllyManager(Config config)
        {
            _config = config;
        }

        /// <summary>
        /// Per-tick update.
        /// Performs cleanup and state machine updates every tick, and
        /// recruitment scans on a throttled interval.
        /// </summary>
        public void Tick()
        {
            // Cleanup runs every tick, before the throttle, so dead or orphaned dogs drop out of
            // the side counts before the next recruitment scan.
            CleanupDeadOrInactiveEntries();

            if (Game.GameTime < _nextScanTime)
                return;
            _nextScanTime = Game.GameTime + RecruitScanInterval;

            RecruitForActiveInteractions();
        }

        /// <summary>Removes entries for dead dogs or dogs whose owner interaction left the active list.</summary>
        private void CleanupDeadOrInactiveEntries()
        {
            if (_dogs.Count == 0)
                return;

            var toRemove = new List<int>();
            foreach (var kv in _dogs)
            {
                var entry = kv.Value;

                // Dog is dead
                if (entry.Dog == null || !entry.Dog.Exists() || entry.Dog.IsDead)
                {
                    toRemove.Add(kv.Key);
                    continue;
                }

                // Owner interaction ended
                if (entry.OwnerInteraction == null || !PedQuery.gyi.Contains(entry.OwnerInteraction))
                {
                    try { entry.Dog.Task.ClearAll(); } catch { }
                    toRemove.Add(kv.Key);
                    continue;
                }

                // AI state completed (terminal state)
                entry.StateMachine.Update(DebugUtils.IsActive);
                if (entry.StateMachine.IsStateDone())
                {
                    toRemove.Add(kv.Key);
                    continue;
                }
            }

            // Removal waits until after the loop because a dictionary cannot be changed while it
            // is being enumerated.
            foreach (int handle in toRemove)
            {
                _dogs.Remove(handle);
            }
        }

        /// <summary>Scans for and recruits dogs near each side of active gang interactions.</summary>
        private void RecruitForActiveInteractions()
        {
            var interactions = PedQuery.gyi;
            for (int i = 0; i < interactions.Count; i++)
            {
                var interaction = interactions[i];
                if (interaction == null) continue;
                // Both sides must be real gangs; a fight against cops or civilians recruits no
                // dogs for either side.
                if (!IsGangBacked(interaction.GangA) || !IsGangBacked(interaction.GangB))
                    continue;

                var combatantsA = GetCombatants(interaction, isSideA: true);
                var combatantsB = GetCombatants(interaction, isSideA: false);

                RecruitForSide(interaction, interaction.GangA, isSideA: true, combatantsA);
                RecruitForSide(interaction, interaction.GangB, isSideA: false, combatantsB);

                if (HasDogsAssigned(interaction))
                {
                    // The bonus only goes to a fight that already has a dog, and 100 is passed as
                    // its cap.
                    interaction.AddScore(ScoreKey.S5DogExists, S5PointPerKill, 100f);
                }
            }
        }

        /// <summary>
        /// Scans a combat mass (leader + recruited crew) for eligible gang dogs and assigns
        /// them to order against the opposing side. Respects both per-individual recruitment
        /// radius and the 2-dog cap per side per fight.
        /// </summary>
        private void RecruitForSide(Interaction interaction, GangId gang, bool isSideA, List<Ped> combatants)
        {
            // A side with no combatants gets no dogs, because every scan is centred on a
            // combatant.
            if (combatants.Count == 0) return;

            if (!TryGetGangRelationshipHash(gang, out var gangHash)) return;

            // Dogs recruited in earlier scans count toward the cap of 2, so a side that already
            // has 2 skips the scan.
            int recruitedSoFar = CountDogsForSide(interaction, isSideA);
            if (recruitedSoFar >= MaxDogsPerSide) return;

            float scanRadius = isSideA ? interaction.RecruitRangeA : interaction.RecruitRangeB;
            // A zero or negative recruit range in the fight falls back to the default of 25.
            if (scanRadius <= 0f) scanRadius = RecruitRadius;

            // Combatants standing close together see the same dogs; this set makes each dog be
            // checked only once per side scan.
            var excluded = new HashSet<int>();

            foreach (var participant in combatants)
            {
                if (participant == null || !participant.Exists() || participant.IsDead) continue;

                foreach (var candidate in PedQuery.GetNearbyPeds(participant.Position, scanRadius))
                {
                    if (candidate == null || !candidate.Exists() || candidate.IsDead) continue;
                    if (candidate.IsPlayer) continue;
                    if (!PedUtils.IsDog(candidate)) continue;
                    if (!excluded.Add(candidate.Handle)) continue;

                    // A dog already tracked for any fight, either side included, is never
                    // reassigned.
                    if (_dogs.ContainsKey(candidate.Handle)) continue;

                    uint currentGroup = Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH,
                        candidate.Handle);
                    if (currentGroup != gangHash)
                    {
                        // Don't hijack dogs belonging to other gangs — only claim un-gang or non-gang dogs.
                        if (IsGangRelationshipHash(currentGroup, gangHash))
                            continue;

                        Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH,
                            candidate.Handle, gangHash);
                    }

                    var sm = new PedStateMachine(candidate, null, "dog_recruited");
                    sm.SetState(new CombatApproachState(candidate, interaction, isSideA, _config, _rng));
                    _dogs[candidate.Handle] = new DogAllyEntry
                    {
                        Dog = candidate,
                        StateMachine = sm,
                        OwnerInteraction = interaction,
                        IsSideA = isSideA
                    };

                    DebugUtils.Log(_config,
                        $"[DogAllyManager] Recruited dog {candidate.Handle} for {gang} " +
                        $"(side A: {isSideA}, already_owned={currentGroup == gangHash})");

                    // Checked after each recruit so a scan stops at exactly 2, even partway
                    // through a combatant's neighbours.
                    if (CountDogsForSide(interaction, isSideA) >= MaxDogsPerSide)
                        return;
                }
            }
        }

        /// <summary>Returns list of leader + all crew allies non-null on a given side.</summary>
        private static List<Ped> GetCombatants(Interaction interaction, bool isSideA)
        {
            var result = new List<Ped>();

            var leader = isSideA ? interaction.LeaderA : interaction.LeaderB;
            if (leader != null) result.Add(leader);

            var crewAllies = isSideA ? interaction.AlliesA : interaction.AlliesB;
            if (crewAllies != null)
            {
                foreach (var ally in crewAllies)
                {
                    // Only null is filtered here; dead or missing peds are skipped later, in
                    // RecruitForSide.
                    if (ally?.Ped != null) result.Add(ally.Ped);
                }
            }

            return result;
        }

        /// <summary>True when the given GangId is a real gang (not None, Cop, Civil, Commercial, Bum).</summary>
        private static bool IsGangBacked(GangId gang)
        {
            return gang != GangId.None &&
                   gang != GangId.Cop &&
                   gang != GangId.Civil &&
                   gang != GangId.Commercial &&
                   gang != GangId.Bum;
        }

        /// <summary>Attempts to get the relationship group hash for a gang from config.</summary>
        private bool TryGetGangRelationshipHash(GangId gang, out uint hash)
        {
            hash = 0;
            if (_config?.GangLoadouts == null) return false;

            if (!_config.GangLoadouts.TryGetValue(gang, out var profile) || profile == null)
                return false;

            if (string.IsNullOrWhiteSpace(profile.RelationshipGroup))
                return false;

            hash = (uint)AtHashValue.FromString(profile.RelationshipGroup);
            return true;
        }

        private bool IsGangRelationshipHash(uint currentGroup, uint targetGroup)
        {
            // A dog already in the target gang's group is not treated as foreign.
            if (currentGroup == targetGroup)
                return false;

            EnsureKnownGangRelationshipHashesLoaded();
            return _knownGangRelationshipHashes != null && _knownGangRelationshipHashes.Contains(currentGroup);
        }

        private void EnsureKnownGangRelationshipHashesLoaded()
        {
            if (_knownGangRelationshipHashes != null)
                return;

            _knownGangRelationshipHashes = new HashSet<uint>();
            if (_config?.GangLoadouts == null)
                return;

            foreach (var kv in _config.GangLoadouts)
            {
                var profile = kv.Value;
                if (profile == null || string.IsNullOrWhiteSpace(profile.RelationshipGroup))
                    continue;

                // The group name is hashed the same way as in TryGetGangRelationshipHash, so the
                // two results can be compared directly.
                _knownGangRelationshipHashes.Add((uint)AtHashValue.FromString(profile.RelationshipGroup));
            }
        }

        /// <summary>Counts the number of dogs recruited on a specific side of an interaction.</summary>
        private int CountDogsForSide(Interaction interaction, bool isSideA)
        {
            int count = 0;
            foreach (var kv in _dogs)
            {
                if (kv.Value.OwnerInteraction == interaction && kv.Value.IsSideA == isSideA)
                    count++;
            }
            return count;
        }

        /// <summary>True if any dog is assigned to the given interaction.</summary>
        private bool HasDogsAssigned(Interaction interaction)
        {
            foreach (var kv in _dogs)
            {
                if (kv.Value.OwnerInteraction == interaction)
                    return true;
            }
            return false;
        }

        /// <summary>Stops all tracked dogs and clears tracking.</summary>
        public void Reset()
        {
            foreach (var kv in _dogs)
            {
                try
                {
                    if (kv.Value.Dog != null && kv.Value.Dog.Exists())
                        kv.Value.Dog.Task.ClearAll();
                }
                catch { }
            }
            _dogs.Clear();
        }

        /// <summary>Tracking entry for one recruited gang dog.</summary>
        private sealed class DogAllyEntry
        {
            public Ped Dog;
            public PedStateMachine StateMachine;
            public Interaction OwnerInteraction;
            public bool IsSideA;
        }
    }
}
