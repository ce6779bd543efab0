/*
 * Runs inbound buyer waves for the player's gang and builds interaction menus. Tick works on two
 * timers: once a second it cancels the wave near a blocking activity or interaction, or else
 * reviews buyers on their way and dispatches the next one. Every 20 seconds it may start a new
 * wave sized from the economy tuning. Buyers are nearby walk-in peds or freshly spawned ones, sent
 * toward the player or redirected to a tout or gang seller, and those that reach the player start
 * a negotiation. ScaredCount, EscapeCount, PanicCount, activeBuyers and formationOffsets carry the
 * wave state between ticks, and ShotLog switches ShowOptions between showing the menu and
 * collecting options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Animations;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime.Economy;
using Interactions2;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// Sends a ped to stand near the player. It prefers the nearest spot of the player's first
        /// gang affiliation, and otherwise uses a fallback offset around the player, then plays a
        /// random idle scenario there.
        /// </summary>
        private void ApproachPlayer(Ped ped)
        {
            if (!ped.Exists())
            {
                return;
            }
            // Joins the group before the player check, so the ped is grouped even when the later
            // steps return early.
            JoinPlayerGroup(ped);
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return;
            }
            Vector3 playerPosition = player.Position;
            // A zero vector from FindNearestGangSpot means no matching spot within 15 m.
            Vector3 target = FindNearestGangSpot(playerPosition);
            float heading;
            if (target != default(Vector3))
            {
                // Heading of the vector from the spot to the player, so the ped ends up facing the
                // player.
                heading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, (playerPosition - target).X, (playerPosition - target).Y);
            }
            else
            {
                // IndexOf gives -1 for a ped not in nearbyPeds, which is clamped to slot 0.
                // Otherwise peds cycle through the offsets: index 5 with 4 offsets uses offset 1.
                Vector3 offset = fallbackPositions[Math.Max(0, nearbyPeds.IndexOf(ped)) % fallbackPositions.Length];
                target = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS, player.Handle, offset.X, offset.Y, 0f);
                // Offsets with positive Y lie ahead of the player, and the ped turns to face the
                // player. Other offsets copy the player's heading.
                heading = offset.Y > 0f
                    ? Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, (playerPosition - target).X, (playerPosition - target).Y)
                    : player.Heading;
            }
            string[] scenarios = config?.PlayerCommandIdleScenarios;
            if (scenarios == null || scenarios.Length == 0)
            {
                // Used when the config has no idle scenario list or an empty one.
                scenarios = new[] { StringTable.IdleScenarioPrimary(), StringTable.IdleScenarioSecondary() };
            }
            string scenario = scenarios[random.Next(scenarios.Length)];
            GetOrCreateStateMachine(ped).SetState(new SpotApproachState(ped, target, heading, scenario, false, 1f, 1.25f, false, null));
        }

        /// <summary>
        /// Only the first gang affiliation is matched, case-insensitively. Returns the centre of
        /// the closest owned spot strictly inside 15 m, or the zero vector when there is none.
        /// </summary>
        private Vector3 FindNearestGangSpot(Vector3 position)
        {
            if (config?.PlayerGangAffiliations == null || config.PlayerGangAffiliations.Count == 0)
            {
                return default(Vector3);
            }
            string ownerRef = config.PlayerGangAffiliations[0].Ref;
            if (string.IsNullOrEmpty(ownerRef))
            {
                return default(Vector3);
            }
            Vector3 nearest = default(Vector3);
            float nearestDistance = 15f;
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                if (string.Equals(spot.OwnerRefName, ownerRef, StringComparison.OrdinalIgnoreCase))
                {
                    float distance = spot.GetCenter().DistanceTo(position);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = spot.GetCenter();
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Floored at 1, so a tuning value of 0 or less still allows one buyer.
        /// </summary>
        private int MaxConcurrentBuyers => Math.Max(1, economy.Tuning.InboundBuyerMaxConcurrent);

        /// <summary>
        /// Per-frame driver. It does nothing without config or economy, or while the economy is
        /// disabled.
        /// </summary>
        public void Tick()
        {
            if (config == null || economy == null || !economy.IsEnabled)
            {
                return;
            }
            int now = Game.GameTime;
            // One-second gate for buyer upkeep. While CancelWave reports a nearby blocking
            // activity or interaction, review and spawning are skipped.
            if (now >= HideCount)
            {
                HideCount = now + 1000;
                if (!CancelWave())
                {
                    ReviewActiveBuyers(now);
                    TrySpawnNextBuyer(now);
                }
            }
            if (now < FleeCount)
            {
                return;
            }
            // The 20-second timer moves forward before the checks below, so a failed check waits a
            // full period before the next try.
            FleeCount = now + 20000;
            // A wave is still dispatching buyers.
            if (ScaredCount > 0)
            {
                return;
            }
            // Cooldown after a finished or failed wave.
            if (now < PanicCount)
            {
                return;
            }
            if (activeBuyers.Count >= MaxConcurrentBuyers)
            {
                return;
            }
            if (!TryGetEligiblePlayer(out _))
            {
                return;
            }
            EconomyTuning tuning = economy.Tuning;
            int minSize = Math.Max(1, tuning.InboundWaveMinSize);
            int maxSize = Math.Max(minSize, tuning.InboundWaveMaxSize);
            // Random size, min and max inclusive, capped by the free buyer slots. Example: min 2,
            // max 4, cap 3 with 1 active gives at most 2. The earlier slot check keeps this at 1
            // or more.
            ScaredCount = Math.Min(random.Next(minSize, maxSize + 1), MaxConcurrentBuyers - activeBuyers.Count);
            // Clears the headings of the previous wave, so new buyers may again come from any
            // direction.
            formationOffsets.Clear();
            // Lets the first buyer go out on the next one-second upkeep pass.
            EscapeCount = now;
            DebugUtils.Log(config, string.Format(StringTable.LogWaveStarted(), ScaredCount));
        }

        /// <summary>
        /// Dispatches one buyer of the current wave once the gap time EscapeCount has passed.
        /// Afterwards it schedules either the next gap or, after the last buyer, the cooldown.
        /// </summary>
        private void TrySpawnNextBuyer(int now)
        {
            if (ScaredCount <= 0)
            {
                return;
            }
            if (now < EscapeCount)
            {
                return;
            }
            if (!TryGetEligiblePlayer(out Ped player))
            {
                // Ends the wave without a cooldown, so a new one can start at the next 20-second
                // check.
                ScaredCount = 0;
                return;
            }
            if (activeBuyers.Count >= MaxConcurrentBuyers)
            {
                // All slots are busy; the wave waits one random gap and tries again.
                EscapeCount = now + GetWaveGapMs();
                return;
            }
            bool spawned = false;
            // A nearby walk-in is tried first. A new ped is created only if none fits, and only
            // created peds are flagged IsDone, so only they are released to the engine later.
            Ped buyer = FindWalkInBuyer(player, formationOffsets);
            if (buyer == null)
            {
                buyer = CreateBuyerPed(player, formationOffsets);
                spawned = buyer != null;
            }
            if (buyer == null)
            {
                // No buyer could be found or created: the wave is dropped and the full cooldown
                // starts.
                ScaredCount = 0;
                PanicCount = now + GetCooldownMs();
                DebugUtils.Log(config, StringTable.LogNoBuyerFound());
                return;
            }
            // Saves the buyer's direction from the player so later buyers of this wave avoid a
            // 70-degree cone around it.
            formationOffsets.Add(HeadingBetween(player.Position, buyer.Position));
            // Attempts holds an absolute deadline in game time, at least 20 seconds from now.
            var session = new PedRecord
            {
                Ped = buyer,
                Attempts = now + Math.Max(20000, economy.Tuning.InboundBuyerTimeoutMs),
                IsDone = spawned
            };
            // A buyer redirected to a tout right away is left to the crowd tracker and is not
            // tracked here.
            bool redirected = TryAssignBuyer(session, buyer, player);
            if (!redirected)
            {
                activeBuyers.Add(session);
                Function.Call(Hash.TASK_GO_TO_ENTITY, buyer.Handle, player.Handle, -1, 1.8f, 0.8f, 0, 0);
            }
            ScaredCount--;
            if (ScaredCount <= 0)
            {
                PanicCount = now + GetCooldownMs();
            }
            else
            {
                EscapeCount = now + GetWaveGapMs();
            }
            if (!redirected)
            {
                DebugUtils.Log(config, string.Format(StringTable.LogBuyerDispatched(), buyer.Handle)
                    + string.Format(StringTable.LogBuyerDetails(), spawned ? StringTable.BuyerSourceSpawned() : StringTable.BuyerSourceNearby(), activeBuyers.Count, MaxConcurrentBuyers)
                    + string.Format(StringTable.LogWaveRemaining(), ScaredCount));
            }
        }

        private int GetCooldownMs()
        {
            // The cooldown is never shorter than 5 seconds.
            return Math.Max(5000, economy.Tuning.InboundBuyerCooldownMs);
        }

        /// <summary>
        /// Random gap between buyers, max inclusive. The minimum is floored at 1 second, and a max
        /// below the min is raised to it: tuning 0 and 0 gives 1000 ms.
        /// </summary>
        private int GetWaveGapMs()
        {
            EconomyTuning tuning = economy.Tuning;
            int minGap = Math.Max(1000, tuning.InboundWaveGapMinMs);
            int maxGap = Math.Max(minGap, tuning.InboundWaveGapMaxMs);
            return random.Next(minGap, maxGap + 1);
        }

        /// <summary>
        /// The player can receive buyers when alive and on foot, no ready check or blocking
        /// activity is active, they are not within 60 m of a customer-group interaction, they
        /// belong to a gang and they are within 90 m of one of its spots.
        /// </summary>
        private bool TryGetEligiblePlayer(out Ped player)
        {
            player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead || player.IsInVehicle())
            {
                return false;
            }
            if (IsReadyCheck != null && IsReadyCheck())
            {
                return false;
            }
            if (PedQuery.IsBlockingActivityActive())
            {
                return false;
            }
            if (IsNearActiveInteraction(player.Position))
            {
                return false;
            }
            GangId gang = PedQuery.GetPlayerGang(config);
            if (gang == GangId.None)
            {
                return false;
            }
            if (!IsNearGangSpot(player, gang))
            {
                return false;
            }
            // Off the road the player always qualifies. On a road they qualify only when a gang
            // member is nearby.
            return !IsStreetPositionValid(player) || FindGangMemberNear(player.Position, false) != null;
        }

        /// <summary>
        /// Goes backwards so RemoveAt does not skip entries. The checks run in this order: invalid
        /// peds, timeout, fallback redirect, tout redirect, arrival within 4 m.
        /// </summary>
        private void ReviewActiveBuyers(int now)
        {
            if (activeBuyers.Count == 0)
            {
                return;
            }
            Ped player = Game.Player.Character;
            for (int i = activeBuyers.Count - 1; i >= 0; i--)
            {
                PedRecord session = activeBuyers[i];
                Ped buyer = session.Ped;
                // A dead or missing buyer, or a missing player, drops the session without clearing
                // tasks.
                if (buyer == null || !buyer.Exists() || buyer.IsDead || player == null || !player.Exists())
                {
                    activeBuyers.RemoveAt(i);
                    ReleaseBuyer(session, false);
                }
                else if (now >= session.Attempts)
                {
                    activeBuyers.RemoveAt(i);
                    ReleaseBuyer(session, true);
                    DebugUtils.Log(config, string.Format(StringTable.LogBuyerTimedOut(), buyer.Handle));
                }
                else if (TryFallbackBuyer(session, buyer, player))
                {
                    activeBuyers.RemoveAt(i);
                }
                else if (TryAssignBuyer(session, buyer, player))
                {
                    activeBuyers.RemoveAt(i);
                }
                else if (!(buyer.Position.DistanceTo(player.Position) > 4f))
                {
                    activeBuyers.RemoveAt(i);
                    ReleaseBuyer(session, false);
                    if (TryStartNegotiation(buyer))
                    {
                        NotificationHelper.ShowLocalizedMessage(config, StringTable.BuyerArrivedTitle(), StringTable.BuyerArrivedText(), 5000);
                    }
                    else
                    {
                        // The negotiation could not start, so the buyer walks off.
                        buyer.Task.ClearAll();
                        buyer.Task.Wander(40000f, false);
                    }
                }
            }
        }

        /// <summary>
        /// Spawned buyers (IsDone) are handed back to the engine. Walk-in peds only lose their
        /// tasks when clearTasks is set and they are alive.
        /// </summary>
        private void ReleaseBuyer(PedRecord session, bool clearTasks)
        {
            Ped buyer = session != null ? session.Ped : null;
            if (buyer == null || !buyer.Exists())
            {
                return;
            }
            if (clearTasks && !buyer.IsDead)
            {
                buyer.Task.ClearAll();
            }
            if (session.IsDone)
            {
                buyer.MarkAsNoLongerNeeded();
            }
        }

        /// <summary>
        /// Returns true when the buyer was sent to a nearby gang member and registered with the
        /// crowd tracker. It returns false without a tracker or a tout.
        /// </summary>
        private bool TryAssignBuyer(PedRecord session, Ped buyer, Ped player)
        {
            if (crowdTracker == null || buyer == null || !buyer.Exists() || player == null || !player.Exists())
            {
                return false;
            }
            Ped tout = FindGangMemberNear(buyer.Position, false);
            if (tout == null || !tout.Exists())
            {
                return false;
            }
            float toutDistance = buyer.Position.DistanceTo(tout.Position);
            float playerDistance = buyer.Position.DistanceTo(player.Position);
            // Off the road, the buyer goes to the tout only if the tout is closer than the player.
            // Example: tout 10 m, player 8 m gives false. On a road any found tout is used.
            if (!IsStreetPositionValid(player) && toutDistance >= playerDistance)
            {
                return false;
            }
            Function.Call(Hash.TASK_GO_TO_ENTITY, buyer.Handle, tout.Handle, -1, 2.5f, 0.8f, 0, 0);
            crowdTracker.TrackToutBuyer(buyer, tout);
            // A spawned buyer is released to the engine here because the caller stops tracking it.
            if (session != null && session.IsDone)
            {
                buyer.MarkAsNoLongerNeeded();
            }
            DebugUtils.Log(config, string.Format(StringTable.LogBuyerToTout(), buyer.Handle, tout.Handle)
                + string.Format(StringTable.LogToutDistances(), toutDistance, playerDistance));
            return true;
        }

        /// <summary>
        /// Acts only while the ready check is active or the buyer or player is within 40 m of the
        /// customer group type. It returns true both when it redirects and when it dismisses, so
        /// the caller drops the session either way.
        /// </summary>
        private bool TryFallbackBuyer(PedRecord session, Ped buyer, Ped player)
        {
            if (buyer == null || !buyer.Exists() || player == null || !player.Exists())
            {
                return false;
            }
            bool busy = IsReadyCheck != null && IsReadyCheck();
            bool inTerritory = IsInGangTerritory(buyer.Position) || IsInGangTerritory(player.Position);
            if (!busy && !inTerritory)
            {
                return false;
            }
            Ped seller = FindNearestSeller(buyer.Position);
            if (seller != null && seller.Exists())
            {
                Function.Call(Hash.TASK_GO_TO_ENTITY, buyer.Handle, seller.Handle, -1, 2.5f, 0.8f, 0, 0);
                if (crowdTracker != null)
                {
                    crowdTracker.TrackToutBuyer(buyer, seller);
                }
                if (session != null && session.IsDone)
                {
                    buyer.MarkAsNoLongerNeeded();
                }
                DebugUtils.Log(config, string.Format(StringTable.LogBuyerToGangMember(), buyer.Handle, seller.Handle)
                    + string.Format(StringTable.LogRedirectReason(), busy, inTerritory));
                return true;
            }
            // No seller within 70 m: the buyer is released with tasks cleared and left to wander.
            ReleaseBuyer(session, true);
            buyer.Task.Wander(40000f, false);
            DebugUtils.Log(config, string.Format(StringTable.LogBuyerDismissed(), buyer.Handle)
                + string.Format(StringTable.LogRedirectReason(), busy, inTerritory));
            return true;
        }

        private bool IsInGangTerritory(Vector3 position)
        {
            return PedQuery.IsGroupTypeNear(config, position, StringTable.GroupTypeKey(), 40f);
        }

        /// <summary>
        /// Returns the closest alive, on-foot member of the player's gang within 70 m that passes
        /// the checker's position filter. It returns null when the player has no gang.
        /// </summary>
        private Ped FindNearestSeller(Vector3 position)
        {
            var checker = new GangZoneChecker();
            checker.Controller = this;
            checker.Position = position;
            checker.Gang = PedQuery.GetPlayerGang(config);
            if (checker.Gang == GangId.None)
            {
                return null;
            }
            return PedQuery.GetNearbyPeds(checker.Position, 70f)
                .Where(PredicateCache.Instance.IsAliveOnFootCheck)
                .Where(checker.IsInGang)
                .Where(checker.IsOutsidePosition)
                .OrderBy(checker.GetDistanceToPosition)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns true whenever a blocking activity or a nearby customer interaction is active,
        /// even with no wave to stop, so Tick skips upkeep for that pass.
        /// </summary>
        private bool CancelWave()
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return false;
            }
            if (!PedQuery.IsBlockingActivityActive() && !IsNearActiveInteraction(player.Position))
            {
                return false;
            }
            if (ScaredCount > 0 || activeBuyers.Count > 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.LogWaveCancelled(), ScaredCount, activeBuyers.Count));
                ScaredCount = 0;
                formationOffsets.Clear();
                // Every tracked buyer has its tasks cleared, and spawned ones are released before
                // the list is emptied.
                for (int i = activeBuyers.Count - 1; i >= 0; i--)
                {
                    ReleaseBuyer(activeBuyers[i], true);
                }
                activeBuyers.Clear();
            }
            return true;
        }

        /// <summary>
        /// Only interactions where either side is a customer group count. Leader A is used if it
        /// exists, otherwise leader B, and it must be within 60 m.
        /// </summary>
        private bool IsNearActiveInteraction(Vector3 position)
        {
            List<Interaction> interactions = PedQuery.ActiveInteractions;
            for (int i = 0; i < interactions.Count; i++)
            {
                Interaction interaction = interactions[i];
                if (interaction == null)
                {
                    continue;
                }
                if (HasCustomerGroup(interaction.GangA) || HasCustomerGroup(interaction.GangB))
                {
                    Ped leader = interaction.LeaderA != null && interaction.LeaderA.Exists() ? interaction.LeaderA : interaction.LeaderB;
                    if (leader != null && leader.Exists() && leader.Position.DistanceTo(position) <= 60f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the gang's loadout profile has a group type equal to the customer group key,
        /// ignoring case.
        /// </summary>
        private bool HasCustomerGroup(GangId gang)
        {
            return config != null
                && config.GangLoadouts.TryGetValue(gang, out GangProfile profile)
                && profile != null
                && string.Equals(profile.GroupType, StringTable.GroupTypeKey(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Asks the game whether the ped's position lies on a road. A null or missing ped counts as
        /// not on a road.
        /// </summary>
        private static bool IsStreetPositionValid(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }
            return Function.Call<bool>(Hash.IS_POINT_ON_ROAD, ped.Position.X, ped.Position.Y, ped.Position.Z, 0);
        }

        /// <summary>
        /// Spots are matched to the gang by owner name, ignoring case, within 90 m of the ped.
        /// </summary>
        private bool IsNearGangSpot(Ped ped, GangId gang)
        {
            foreach (GangSpot spot in GangSpotStore.GetAllSpots())
            {
                if (spot != null && string.Equals(spot.OwnerRefName, gang.Ref, StringComparison.OrdinalIgnoreCase))
                {
                    if (spot.GetCenter().DistanceTo(ped.Position) <= 90f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Turns a ped next to the player (6 m or less) into a buyer straight away, without a wave.
        /// Peds in completedHandles2 or already in an interaction are refused.
        /// </summary>
        public bool TryEnlistBystander(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return false;
            }
            if (economy == null || !economy.IsEnabled)
            {
                return false;
            }
            if (completedHandles2.Contains(ped.Handle))
            {
                return false;
            }
            if (PedQuery.GetPlayerGang(config) == GangId.None)
            {
                return false;
            }
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead || player.IsInVehicle())
            {
                return false;
            }
            if (PedQuery.FindInteraction(ped) != null)
            {
                return false;
            }
            if (ped.Position.DistanceTo(player.Position) > 6f)
            {
                return false;
            }
            // Tasks are cleared and events unblocked before the negotiation attempt, and this is
            // not undone if the attempt fails.
            ped.Task.ClearAll();
            ped.BlockPermanentEvents = false;
            Function.Call((Hash)0x9F8AA94D6D97DBF4, ped.Handle, false);
            if (!TryStartNegotiation(ped))
            {
                return false;
            }
            NotificationHelper.ShowLocalizedMessage(config, StringTable.BuyerArrivedTitle(), StringTable.BuyerArrivedText(), 5000);
            DebugUtils.Log(config, string.Format(StringTable.LogNegotiationStarted(), ped.Handle));
            return true;
        }

        /// <summary>
        /// Picks an untracked, gangless, alive on-foot ped within 30 m, nearest first. Once
        /// headings are taken it prefers the nearest one outside their cones, and falls back to the
        /// nearest overall.
        /// </summary>
        private Ped FindWalkInBuyer(Ped player, List<float> takenHeadings = null)
        {
            var collector = new DistanceCollector();
            collector.Controller = this;
            collector.Target = player;
            collector.Distances = takenHeadings;
            List<Ped> candidates = PedQuery.GetNearbyPeds(collector.Target.Position, 30f)
                .Where(PredicateCache.Instance.IsAliveOnFootAlt)
                .Where(collector.IsOutsideGroup)
                .Where(collector.IsNotTracked)
                .Where(PredicateCache.Instance.HasNoGang)
                .Where(PredicateCache.Instance.IsNotStateLocked)
                .Where(collector.HasOwnershipState)
                .OrderBy(collector.DistanceToTarget)
                .ToList();
            if (candidates.Count == 0)
            {
                return null;
            }
            if (collector.Distances == null || collector.Distances.Count == 0)
            {
                return candidates[0];
            }
            return candidates.FirstOrDefault(collector.IsOutsideHeadingCone) ?? candidates[0];
        }

        /// <summary>
        /// Returns null when no model loads or no spawn point is found. The model is released on
        /// every path after a successful load.
        /// </summary>
        private Ped CreateBuyerPed(Ped player, List<float> takenHeadings)
        {
            Model model = PickCustomerModel();
            if (!model.IsValid)
            {
                return null;
            }
            Vector3 spawnPoint = FindSpawnPointAround(player, takenHeadings);
            // The zero vector is FindSpawnPointAround's failure value.
            if (spawnPoint == Vector3.Zero)
            {
                model.MarkAsNoLongerNeeded();
                return null;
            }
            Ped buyer = World.CreatePed(model, spawnPoint, 0f);
            model.MarkAsNoLongerNeeded();
            if (buyer == null || !buyer.Exists())
            {
                return null;
            }
            buyer.BlockPermanentEvents = false;
            return buyer;
        }

        /// <summary>
        /// Gathers ped models from every customer-group gang and tries at most three random ones,
        /// without repeats. Each must be a valid human model that loads within 1500 ms. Otherwise
        /// it returns the default, invalid model, which callers check with IsValid.
        /// </summary>
        private Model PickCustomerModel()
        {
            var hashes = new List<int>();
            if (config?.GangLoadouts != null)
            {
                foreach (KeyValuePair<GangId, GangProfile> entry in config.GangLoadouts)
                {
                    if (entry.Value != null && economy.IsCustomerGroup(entry.Value.RefName))
                    {
                        hashes.AddRange(PedUtils.GetModelHashesForGang(config, entry.Key));
                    }
                }
            }
            for (int attempt = 0; attempt < 3 && hashes.Count > 0; attempt++)
            {
                int index = random.Next(hashes.Count);
                var model = new Model(hashes[index]);
                hashes.RemoveAt(index);
                if (model.IsValid && model.IsHumanPed && model.Request(1500))
                {
                    return model;
                }
                model.MarkAsNoLongerNeeded();
            }
            return default(Model);
        }

        /// <summary>
        /// Tries 12 directions 30 degrees apart, starting at a random one, first at 26 m and then
        /// at 40 m. Directions inside a taken cone are skipped.
        /// </summary>
        private Vector3 FindSpawnPointAround(Ped player, List<float> takenHeadings)
        {
            Vector3 origin = player.Position;
            int start = random.Next(12);
            for (int ring = 0; ring < 2; ring++)
            {
                float radius = ring == 0 ? 26f : 40f;
                for (int step = 0; step < 12; step++)
                {
                    // Angles run from -180 to 150 in the same atan2 convention as HeadingBetween.
                    // Example: start 5 and step 2 give 7 * 30 - 180 = 30 degrees.
                    float heading = (start + step) % 12 * 30f - 180f;
                    if (IsHeadingTaken(heading, takenHeadings))
                    {
                        continue;
                    }
                    double radians = heading * Math.PI / 180d;
                    Vector3 candidate = World.GetNextPositionOnStreet(origin + new Vector3((float)Math.Cos(radians) * radius, (float)Math.Sin(radians) * radius, 0f), true);
                    // A snapped street point is rejected when it is zero, closer than 15.6 m to
                    // the player or fails the native check around a point 1 m above it.
                    if (candidate != Vector3.Zero
                        && !(candidate.DistanceTo(origin) < 15.6f)
                        && !Function.Call<bool>((Hash)0xE33D59DA70B58FDF, candidate.X, candidate.Y, candidate.Z + 1f, 2f))
                    {
                        return candidate;
                    }
                }
            }
            return Vector3.Zero;
        }

        /// <summary>
        /// Angle of the vector from one point to the other, measured from the X axis in degrees, in
        /// the range -180 to 180.
        /// </summary>
        private static float HeadingBetween(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            return (float)(Math.Atan2(delta.Y, delta.X) * 180d / Math.PI);
        }

        /// <summary>
        /// A heading is taken when it lies within 70 degrees of any taken heading, with
        /// wrap-around. Example: 170 and -170 give 340, folded to 20, so taken.
        /// </summary>
        private static bool IsHeadingTaken(float heading, List<float> takenHeadings)
        {
            if (takenHeadings == null)
            {
                return false;
            }
            foreach (float taken in takenHeadings)
            {
                float difference = Math.Abs(heading - taken) % 360f;
                if (difference > 180f)
                {
                    difference = 360f - difference;
                }
                if (difference < 70f)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsMenuOpen => menu != null && menu.IsMenuVisible;

        public void CloseMenu()
        {
            menu?.Process2();
        }

        /// <summary>
        /// While ShotLog is set by BuildInteractionOptions, options and title are collected rather
        /// than shown. With no menu and no collector, nothing happens.
        /// </summary>
        private void ShowOptions(Ped ped, List<(string, string, Ped, Action)> options, string title = null, Action onBack = null)
        {
            if (ShotLog != null)
            {
                ShotLog.AddRange(options);
                LastMessage = title;
                return;
            }
            if (menu == null)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(title))
            {
                menu.SetPendingTitle(title);
            }
            menu.ShowOptions(options, null, onBack);
        }

        /// <summary>
        /// Runs OfferInteraction in collect mode and returns what it would have shown. The finally
        /// block always restores normal menu display, even on an exception.
        /// </summary>
        internal List<(string, string, Ped, Action)> BuildInteractionOptions(Ped initiator, Ped target, bool flag, out string title)
        {
            var options = new List<(string, string, Ped, Action)>();
            ShotLog = options;
            LastMessage = null;
            try
            {
                OfferInteraction(initiator, target, flag);
            }
            finally
            {
                title = LastMessage;
                ShotLog = null;
                LastMessage = null;
            }
            return options;
        }

        /// <summary>
        /// False when no matcher has been set. The matcher's out value is ignored.
        /// </summary>
        private bool PassesConversationCheck(Ped first, Ped second)
        {
            if (PlanState == null)
            {
                return false;
            }
            return PlanState(first, second, out _);
        }

        /// <summary>
        /// Both peds must exist, be alive and be on foot, and the second must not be the player.
        /// </summary>
        private bool AreEligiblePair(Ped first, Ped second)
        {
            if (first == null || !first.Exists() || first.IsDead || first.IsInVehicle())
            {
                return false;
            }
            if (second == null || !second.Exists() || second.IsDead || second.IsPlayer || second.IsInVehicle())
            {
                return false;
            }
            return true;
        }

        internal Ped ResolveInteractionPartner(Ped ped)
        {
            return ResolvePartner(ped);
        }

        internal List<Ped> GetNearbyCandidates(Ped ped)
        {
            return GetNearestRivals(ped);
        }

        /// <summary>
        /// True when one of the ped's rivals is in an interaction the ped is affiliated with, as
        /// leader or ally.
        /// </summary>
        internal bool HasNearbySeller(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return false;
            }
            return FindInteractingPartner(ped, GetNearestRivals(ped)) != null;
        }

        internal void SetConversationCheck(Func<Ped, Ped, bool> check, PedPairMatcher matcher)
        {
            PedPairCheck = check;
            PlanState = matcher;
        }

        internal void SetConversationFilter(Func<Ped, Ped, Step, bool> filter, PedPairValidator validator)
        {
            TargetCheck = filter;
            ReactionState = validator;
        }

        /// <summary>
        /// economy and crowdTracker are optional. Without an economy, Tick does nothing, and
        /// without a crowd tracker buyers are never redirected to touts.
        /// </summary>
        public void Initialize(PedActionMenu menu, Func<Ped, Ped, bool> pairFilter, Func<Ped, bool> canFlee, Func<Ped, bool> canHide, FactionEconomyService economy = null, StreetCrowdTracker crowdTracker = null, Func<Ped, bool> canAim = null, Func<Ped, bool> canFire = null, Action<Ped, string> log = null)
        {
            this.menu = menu;
            PairFilter = pairFilter;
            CanFlee = canFlee;
            CanHide = canHide;
            this.economy = economy;
            this.crowdTracker = crowdTracker;
            CanAim = canAim;
            CanFire = canFire;
            this.log = log;
        }

        /// <summary>
        /// True if a rival or civilian is near, or a weapon drop is waiting.
        /// </summary>
        public bool HasPendingItems(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle())
            {
                return false;
            }
            if (GetNearestRivals(ped).Count > 0)
            {
                return true;
            }
            if (GetNearestCivilians(ped).Count > 0)
            {
                return true;
            }
            return WeaponDropRegistry.PeekNearest(ped, out Vector3 _, out WeaponHash _, out Prop _);
        }

        /// <summary>
        /// The first rival is preferred, then the first civilian.
        /// </summary>
        public Ped GetPendingPed(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle())
            {
                return null;
            }
            return GetNearestRivals(ped).FirstOrDefault() ?? GetNearestCivilians(ped).FirstOrDefault();
        }

        private void HandleInteractionRequest(Ped ped)
        {
            if (menu == null)
            {
                // Without a menu the request falls back to commanding the nearest ped.
                CommandNearestPed();
                return;
            }
            Ped partner = ResolvePartner(ped);
            DebugUtils.Log(config, string.Format(StringTable.LogInteractionRequest(), nearbyPeds.Count, 4)
                + string.Format(StringTable.LogInteractionPartner(), partner != null ? partner.Handle.ToString() : StringTable.TextSlot104(), menu != null));
            if (partner == null)
            {
                ShowCrowdTicker(ped);
                return;
            }
            OfferInteraction(ped, partner, false);
        }

        private Ped FindInteractingPartner(Ped ped, List<Ped> candidates)
        {
            if (ped == null || !ped.Exists() || candidates == null)
            {
                return null;
            }
            foreach (Ped candidate in candidates)
            {
                Interaction interaction = PedQuery.FindInteraction(candidate);
                if (interaction != null && IsPlayerAffiliated(ped, interaction) && IsLeaderOrAlly(interaction, candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Order of choice: the ped the player is free-aiming at, a rival in the ped's interaction,
        /// the first rival, then the first civilian.
        /// </summary>
        private Ped ResolvePartner(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return null;
            }
            List<Ped> rivals = GetNearestRivals(ped);
            List<Ped> civilians = GetNearestCivilians(ped);
            Ped aimed = FindPedAllyOfPlayer(ped, rivals, civilians);
            if (aimed != null)
            {
                return aimed;
            }
            Ped partner = FindInteractingPartner(ped, rivals);
            if (partner != null)
            {
                return partner;
            }
            if (rivals.Count > 0)
            {
                return rivals[0];
            }
            if (civilians.Count > 0)
            {
                return civilians[0];
            }
            return null;
        }

        /// <summary>
        /// Returns the first rival, then the first civilian, that the player is free-aiming at. The
        /// ped argument is not used.
        /// </summary>
        private static Ped FindPedAllyOfPlayer(Ped ped, List<Ped> rivals, List<Ped> civilians)
        {
            foreach (Ped rival in rivals)
            {
                if (Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, rival.Handle))
                {
                    return rival;
                }
            }
            foreach (Ped civilian in civilians)
            {
                if (Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, civilian.Handle))
                {
                    return civilian;
                }
            }
            return null;
        }
    }
}
