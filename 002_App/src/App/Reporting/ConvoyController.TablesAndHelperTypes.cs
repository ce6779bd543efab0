/*
 * Holds the fixed lookup tables, small helper methods and nested helper types that the convoy
 * controller uses for ped, prop, gang and shop-menu logic. The static sets and arrays are built
 * once when the type loads, mostly from localized string-table entries, and the helper methods
 * read shared controller state such as config, random, convoyRole, IsDriving and lastHitTimes.
 * Most nested classes keep a few captured values in public fields next to parameterless or
 * single-argument methods, so those methods can be bound as Func, Predicate, Comparison or Action
 * delegates. PredicateCache instead keeps its delegates in static fields that stay null until
 * assigned, with one shared instance as their target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// Model hashes made from three string-table names with AtHashValue.FromString. The
        /// uint-to-int cast lets them match prop.Model.Hash, which is an int. A HashSet merges
        /// duplicate names into one entry.
        /// </summary>
        private static readonly HashSet<int> ignoredPropHashes = new HashSet<int>
        {
            (int)(uint)GTA.AtHashValue.FromString(StringTable.ave()),
            (int)(uint)GTA.AtHashValue.FromString(StringTable.avF()),
            (int)(uint)GTA.AtHashValue.FromString(StringTable.avf())
        };
        /// <summary>
        /// Membership set of four gang ids, giving constant-time lookups.
        /// </summary>
        private static readonly HashSet<GangId> recruitableGangs = new HashSet<GangId>
        {
            GangId.Ballas, GangId.Family,
            GangId.Vagos, GangId.Salva
        };
        /// <summary>
        /// Three vectors 2.5 units from the origin along +X, -X and +Y, all at zero height.
        /// </summary>
        private static readonly GTA.Math.Vector3[] fallbackPositions =
        {
            new GTA.Math.Vector3( 2.5f, 0f,  0f),
            new GTA.Math.Vector3(-2.5f, 0f,  0f),
            new GTA.Math.Vector3( 0f,  2.5f, 0f)
        };
        /// <summary>
        /// Animation dictionary and clip names, read from the string table once at type load.
        /// </summary>
        private static readonly string PlayerAnimDict = StringTable.adP();
        private static readonly string ApproachAnim = StringTable.adQ();
        private static readonly string ReactAnim = StringTable.BMm();
        /// <summary>
        /// Five ascending price values from 10 to 75.
        /// </summary>
        private static readonly int[] priceSteps = { 10, 20, 35, 50, 75 };
        /// <summary>
        /// Two message keys. Its first key, StringTable.aLN(), also opens messageKeysTertiary.
        /// </summary>
        private static readonly string[] messageKeysPrimary = { StringTable.aLN(), StringTable.aSv() };
        /// <summary>
        /// Six message keys, none shared with the other two key arrays.
        /// </summary>
        private static readonly string[] messageKeysExtended =
        {
            StringTable.BMN(), StringTable.kI(), StringTable.aLm(),
            StringTable.BMn(), StringTable.aSl(), StringTable.aSU()
        };
        /// <summary>
        /// Three message keys, starting with the same key as messageKeysPrimary.
        /// </summary>
        private static readonly string[] messageKeysTertiary = { StringTable.aLN(), StringTable.aMl(), StringTable.aSo() };

        /// <summary>
        /// The ped argument plays no part in the result, which is a fresh draw from the
        /// controller's shared random field.
        /// </summary>
        private int RollDice(GTA.Ped ped) => random.Next();

        /// <summary>
        /// Finds the ped's gang loadout and records the hash of the first melee weapon the ped
        /// already has in lastHitTimes, keyed by ped handle. It gives the ped nothing. It does
        /// nothing if the ped is null or gone, no loadouts are configured, or no gang or default
        /// entry has a loadout.
        /// </summary>
        private void TryAssignMeleeWeapon(GTA.Ped ped) {
            if (ped == null || !ped.Exists()) return;
            // Look up the configured per-gang loadout for this ped's gang.
            GangProfile gangProfile = null;
            // With no loadout table, gangProfile stays null and the check below returns early.
            if (config.GangLoadouts != null) {
                GangId gangId = PedQuery.GetGangId(config, ped);
                // An exact gang entry wins. Otherwise the GangId.None entry serves as the default
                // for every unlisted gang.
                if (config.GangLoadouts.ContainsKey(gangId))
                    gangProfile = config.GangLoadouts[gangId];
                else if (config.GangLoadouts.ContainsKey(GangId.None))
                    gangProfile = config.GangLoadouts[GangId.None];
            }
            // The null-conditional covers both cases: no profile found, and a profile with a null
            // Loadout.
            if (gangProfile?.Loadout == null) return;
            // Record the first melee item of the loadout that the ped already carries.
            foreach (var item in gangProfile.Loadout) {
                // A zero hash marks a loadout item with no weapon, so it is never checked.
                if (!item.Melee || item.Hash == 0) continue;
                if (Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, ped.Handle, item.Hash, false)) {
                    // Any earlier entry for this handle is overwritten. Returning at once makes
                    // loadout order the priority, so the earliest owned melee item wins.
                    lastHitTimes[ped.Handle] = item.Hash;
                    return;
                }
            }
        }
        /// <summary>
        /// False for any ped in a vehicle. On foot, the ped counts if it is within radius plus one
        /// unit of either the drop point or the ped spawn. For example, with Radius 10, a distance
        /// of 10.8 qualifies and 11.2 does not.
        /// </summary>
        private bool IsWithinTerritory(GTA.Ped ped) => !ped.IsInVehicle() &&
                            (ped.Position.DistanceTo(Coordinator.DropPoint.Position) <= Coordinator.DropPoint.Radius + 1.0f ||
                             ped.Position.DistanceTo(Coordinator.PedSpawn.Position) <= Coordinator.PedSpawn.Radius + 1.0f);
        /// <summary>
        /// Like RollDice, the argument is ignored and the result comes straight from random.Next().
        /// </summary>
        private int RollForZone(SpawnPoint zone) => random.Next();
        private void LogDebug(string message) => InteractV.Helpers.DebugUtils.Log(config, message);
        /// <summary>
        /// Only the handle is compared, so the check never tests whether the ped still exists.
        /// </summary>
        private bool IsFocusPed(GTA.Ped ped) => ped.Handle == ChatterIndex;
        /// <summary>
        /// IsRunning, IsRunningFlag and IsRunningState all return IsDriving unchanged.
        /// </summary>
        private bool IsRunning() => IsDriving;
        /// <summary>
        /// GetDrivingSpeed, GetDrivingFlags and GetDrivingSnapshot are identical. Each deconstructs
        /// the four-part GetDrivingStyle result for the current convoyRole and keeps only speed and
        /// flags.
        /// </summary>
        private (float, GTA.VehicleDrivingFlags) GetDrivingSpeed() { var (speed, flags, _, _) = GetDrivingStyle(convoyRole); return (speed, flags); }
        private bool IsRunningFlag() => IsDriving;
        private (float, GTA.VehicleDrivingFlags) GetDrivingFlags() { var (speed, flags, _, _) = GetDrivingStyle(convoyRole); return (speed, flags); }
        private bool IsRunningState() => IsDriving;
        private (float, GTA.VehicleDrivingFlags) GetDrivingSnapshot() { var (speed, flags, _, _) = GetDrivingStyle(convoyRole); return (speed, flags); }

        /// <summary>
        /// Progress state for a convoy run: its leader, its state machine, the waypoint list and
        /// the current index. IsConvoyComplete and AnchoredPedMatcher read these fields.
        /// </summary>
        private sealed class ConvoyContext
        {
            public GTA.Ped Leader;
            public PedStateMachine StateMachine;
            public List<SpawnPoint> Waypoints;
            public int WaypointIndex;
            public float Progress;
        }

        /// <summary>
        /// Data holder for one recruit in progress: the owner, the companion, an optional prop, a
        /// stage number, an attempt count and a ready flag.
        /// </summary>
        private sealed class PendingRecruit
        {
            public GTA.Ped Owner;
            public GTA.Ped Companion;
            public GTA.Prop Prop;
            public int Stage;
            public int Attempts;
            public bool IsReady;
        }

        /// <summary>
        /// Tracks a ped together with an attempt counter and a done flag.
        /// </summary>
        private sealed class PedRecord
        {
            public GTA.Ped Ped;
            public int Attempts;
            public bool IsDone;
        }

        /// <summary>
        /// Holds one passenger's task data: its state machine, destination, driving flag, vehicle
        /// and seat.
        /// </summary>
        private sealed class AttackTask
        {
            public GTA.Ped Passenger;
            public PedStateMachine StateMachine;
            public Vector3 Destination;
            public bool IsDriving;
            public GTA.Vehicle Vehicle;
            public VehicleSeat Seat;
        }

        /// <summary>
        /// Bundles the convoy state and plan with the driver, rider, goal, state machine, current
        /// state and the arrival and completion flags for one drive.
        /// </summary>
        private sealed class ConvoyDriveContext
        {
            public ConvoyState Context;
            public ConvoyPlanner Plan;
            public GTA.Ped Driver;
            public GTA.Ped Rider;
            public Vector3 Goal;
            public bool IsArrived;
            public PedStateMachine Machine;
            public StateBase CurrentState;
            public bool IsComplete;
        }

        /// <summary>
        /// Links a conquest convoy vehicle slot to the state machine driving it and records whether
        /// the slot is taken.
        /// </summary>
        private sealed class ConvoySlotContext
        {
            public ConquestConvoyVehicleSlot Slot;
            public PedStateMachine Machine;
            public bool IsOccupied;
        }

        /// <summary>
        /// Several methods here have identical bodies, for example the five alive, on-foot,
        /// non-player checks. A change meant to apply to all of them must be repeated in each one.
        /// </summary>
        [Serializable]
        private sealed class PredicateCache
        {
            /// <summary>
            /// Every static delegate field starts as null. SumWeights shows how they are used: a
            /// field is filled on first use, bound to Instance, and reused after that.
            /// </summary>
            public static Func<GTA.Ped, bool> PedIsAliveFilter;
            public static Func<GTA.Ped, bool> PedIsOnFootFilter;
            public static Func<GTA.Ped, bool> PedIsNonPlayerFilter;
            public static Func<GTA.Prop, bool> PropNotExcludedFilter;
            public static Func<GTA.Ped, int> PedHandleSelector;
            public static Func<PropAttachment, int> WeightSelector;
            public static Func<List<PropAttachment>, int> WeightSumSelector;
            public static Func<GTA.Prop, bool> PropIsExcludedFilter;
            public static Func<GTA.Prop, bool> PropExistsFilter;
            public static Func<GTA.Prop, bool> PropIsIgnoredFilter;
            public static Func<GTA.Ped, bool> PedIsOnFootAliveFilter;
            public static Func<GTA.Ped, bool> PedIsAliveCheckFilter;
            public static Func<SpawnPoint, bool> ZoneIsEmptyFilter;
            public static Func<GangProfile, GangId> ProfileGangSelector;
            public static Func<IGrouping<GangId, GangProfile>, GangProfile> GroupFirstProfileSelector;
            public static Func<ConvoyContext, bool> ConvoyIsFinishedFilter;
            public static Func<GTA.Ped, bool> PedIsNotInVehicleFilter;
            public static Func<ConvoyContext, GTA.Ped> ConvoyPedSelector;
            public static Func<GTA.Ped, bool> PedIsAliveNonPlayerFilter;
            public static Func<GTA.Ped, bool> PedIsAwakeFilter;
            public static Func<GTA.Ped, bool> PedIsFreeRoamingFilter;
            public static Func<GTA.Ped, bool> PedIsDeadOrMissingFilter;
            public static Func<GTA.Ped, bool> PedIsAvailableFilter;
            public static Func<(string, string, GTA.Ped, Action), string> MessageTextSelector;
            public static Func<GTA.Ped, bool> PedIsCombatReadyFilter;
            public static Func<GTA.Ped, bool> PedIsRecruitableFilter;
            public static Func<GTA.Ped, bool> PedIsTerritoryFilter;
            public static Func<GTA.Ped, bool> PedIsSpawnCandidateFilter;
            public static Func<GTA.Ped, bool> PedIsGangMemberFilter;
            public static Predicate<int> HandleIsMissingPredicate;
            public static Predicate<int> HandleIsStalePredicate;
            public static Predicate<Interaction> InteractionIsUnlistedPredicate;
            public static Func<GTA.Ped, bool> PedIsNearbyFilter;
            public static Func<GTA.Ped, bool> PedIsHeadingToPlayerFilter;
            public static Func<GTA.Ped, bool> PedIsWanderingFilter;
            public static Func<RobberyShop, bool> ShopHasPositionFilter;
            public static Func<GTA.Ped, bool> PedIsUnarmedFilter;
            public static Comparison<(GangSpot, float)> SpotDistanceComparison;
            public static Func<GTA.Ped, bool> PedIsCandidateFilter;
            public static Func<GangSpot, string> SpotIdSelector;
            public static Func<GangSpot, string> SpotNameSelector;
            public static Func<GTA.Ped, bool> PedIsEligibleFilter;
            public static Func<GTA.Ped, bool> PedIsDrivableFilter;
            public static Func<GTA.Ped, bool> PedIsPatrolFilter;
            public static Func<GTA.Ped, bool> PedIsLootableFilter;
            public static Func<GTA.Ped, bool> PedIsEscortFilter;
            public static Func<GTA.Ped, int> PedIndexSelector;
            public static Func<StartingRecruitSpec, bool> RecruitSpecIsValidFilter;
            public static Func<GTA.Ped, bool> PedIsFollowerFilter;
            public static Func<GTA.Ped, bool> PedIsHiredFilter;
            public static Func<GTA.Ped, bool> PedIsDriverFilter;
            public static Func<GTA.Ped, bool> PedIsPassengerFilter;
            public static Func<GTA.Ped, bool> PedIsSeatedFilter;
            public static Func<GTA.Ped, int> PedNetworkIdSelector;
            public static Func<(VehicleSeat, float), float> SeatWeightSelector;
            /// <summary>
            /// Created once when the type initializes, and shared as the target object for every
            /// cached delegate.
            /// </summary>
            public static readonly PredicateCache Instance = new PredicateCache();

            /// <summary>
            /// The null test comes first, so Exists() and IsDead are never called on a null ped.
            /// </summary>
            internal bool IsAliveAndValid(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead;
            internal bool IsAliveOnFoot(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsInVehicle();
            internal bool IsAliveNonPlayer(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer;
            /// <summary>
            /// Has no null check, so the prop must be non-null. IsPropExcluded and IsPropIgnored
            /// return the opposite result from the same set.
            /// </summary>
            internal bool IsPropNotExcluded(GTA.Prop prop) => !ignoredPropHashes.Contains(prop.Model.Hash);
            internal int GetPedHandle(GTA.Ped ped) => ped.Handle;
            /// <summary>
            /// Adds up GetRetryCount over the list. For example, counts 2, 0 and 3 give 5, and an
            /// empty list gives 0. The first call stores the selector in WeightSelector, and later
            /// calls reuse whatever delegate that field holds.
            /// </summary>
            internal int SumWeights(List<PropAttachment> attachments) =>
                attachments.Sum(WeightSelector ?? (WeightSelector = new Func<PropAttachment, int>(Instance.GetWeight)));
            internal int GetWeight(PropAttachment attachment) => attachment.GetRetryCount();
            internal bool PropExists(GTA.Prop prop) => prop != null && prop.Exists();
            internal bool IsPropExcluded(GTA.Prop prop) => ignoredPropHashes.Contains(prop.Model.Hash);
            internal bool IsPropIgnored(GTA.Prop prop) => ignoredPropHashes.Contains(prop.Model.Hash);
            internal bool IsAliveNotDead(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead;
            internal bool IsAliveNonPlayerCheck(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer;
            /// <summary>
            /// Calls a native by raw hash with the zone centre raised one unit on Z and the zone
            /// radius, then returns the opposite of its result.
            /// </summary>
            internal bool IsZoneClear(SpawnPoint zone) =>
                !Function.Call<bool>((Hash)0xE33D59DA70B58FDF, zone.Position.X, zone.Position.Y, zone.Position.Z + 1f, zone.Radius);
            internal GangId GetGangId(GangProfile profile) => profile.GangId;
            /// <summary>
            /// A group produced by GroupBy is never empty, so First() does not throw for one.
            /// </summary>
            internal GangProfile GetFirstProfile(IGrouping<GangId, GangProfile> group) => group.First();
            /// <summary>
            /// True only when the waypoint list is non-empty, the index is at or past the last
            /// waypoint, and the state machine is missing, has no current state, or reports its
            /// state done. For example, with 4 waypoints, index 3 qualifies and index 2 does not.
            /// The object casts test for null by reference and bypass any overloaded == operator.
            /// </summary>
            internal bool IsConvoyComplete(ConvoyContext convoy) =>
                convoy != null && convoy.Waypoints != null && convoy.Waypoints.Count > 0 &&
                convoy.WaypointIndex >= convoy.Waypoints.Count - 1 &&
                (convoy.StateMachine == null || (object)convoy.StateMachine.CurrentState == null || convoy.StateMachine.CurrentState.IsDone);
            internal bool IsOnFoot(GTA.Ped ped) => !ped.IsInVehicle();
            internal GTA.Ped GetConvoyPed(ConvoyContext convoy) => convoy.Leader;
            internal bool IsAliveOnFootNonPlayer(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsInVehicle();
            internal bool IsAliveOnFootCheck(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsInVehicle();
            internal bool IsAliveOnFootAlt(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsInVehicle();
            /// <summary>
            /// True when PedQuery finds no interaction for the ped.
            /// </summary>
            internal bool HasNoGang(GTA.Ped ped) => PedQuery.FindInteraction(ped) == null;
            /// <summary>
            /// True when the registry holds no state name for the ped. The name that comes out is
            /// discarded.
            /// </summary>
            internal bool IsNotStateLocked(GTA.Ped ped) => !PedStateRegistry.TryGetStateName(ped, out string stateName, null);
            /// <summary>
            /// Returns the first string of the option tuple without calling its Action.
            /// </summary>
            internal string GetMessageText((string, string, GTA.Ped, Action) option) => option.Item1;
            /// <summary>
            /// Passes the ped handle to a native given by raw hash. IsNativeFlagSetAlt calls the
            /// same native.
            /// </summary>
            internal bool IsNativeFlagSet(GTA.Ped ped) => Function.Call<bool>((Hash)0xB980061DA992779D, ped.Handle);
            internal bool IsOnFootSimple(GTA.Ped ped) => !ped.IsInVehicle();
            /// <summary>
            /// Matches an existing ped that is dead, unless PedWeaponUtils reports its weapon as
            /// protected.
            /// </summary>
            internal bool IsDeadWithoutRevive(GTA.Ped ped) => ped != null && ped.Exists() && ped.IsDead && !PedWeaponUtils.IsWeaponProtected(ped);
            internal bool IsNativeFlagSetAlt(GTA.Ped ped) => Function.Call<bool>((Hash)0xB980061DA992779D, ped.Handle);
            internal bool IsNotInVehicleCheck(GTA.Ped ped) => !ped.IsInVehicle();
            /// <summary>
            /// FromHandle followed by an as-cast means a handle with no entity, or one that belongs
            /// to a vehicle or prop, both count as stale. IsHandleStaleAlt is identical.
            /// </summary>
            internal bool IsHandleStale(int handle) {
                var ped = Entity.FromHandle(handle) as GTA.Ped;
                return (object)ped == null || !ped.Exists();
            }
            internal bool IsHandleStaleAlt(int handle) {
                var ped = Entity.FromHandle(handle) as GTA.Ped;
                return (object)ped == null || !ped.Exists();
            }
            /// <summary>
            /// True when the interaction is not contained in PedQuery.gyi.
            /// </summary>
            internal bool IsInteractionUnlisted(Interaction interaction) => !PedQuery.gyi.Contains(interaction);
            internal bool IsInCombatOrShooting(GTA.Ped ped) => ped.IsInCombat || ped.IsShooting;
            /// <summary>
            /// Another raw-hash native check on the ped handle, using a different hash from
            /// IsNativeFlagSet.
            /// </summary>
            internal bool IsNativeHashTrue(GTA.Ped ped) => Function.Call<bool>((Hash)0x729072355FA39EC9, ped.Handle);
            internal bool IsAliveNonPlayerPlain(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer;
            /// <summary>
            /// A position exactly equal to Vector3.Zero counts as unset. Any non-zero component,
            /// however small, counts as a real position.
            /// </summary>
            internal bool HasShopPosition(RobberyShop shop) => shop != null && shop.Position != Vector3.Zero;
            internal bool IsAliveNonPlayerStrict(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer;
            /// <summary>
            /// Sorts ascending by the float part. float.CompareTo places NaN before every number.
            /// </summary>
            internal int CompareSpotDistance((GangSpot, float) first, (GangSpot, float) second) => first.Item2.CompareTo(second.Item2);
            internal bool IsAliveNonPlayerCore(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer;
            internal string GetSpotId(GangSpot spot) => spot.SpotId;
            internal string GetSpotIdAlt(GangSpot spot) => spot.SpotId;
            internal bool IsAliveNotDeadFlag(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead;
            internal bool IsNotInVehicleFlag(GTA.Ped ped) => !ped.IsInVehicle();
            internal bool IsNotInVehicleSimple(GTA.Ped ped) => !ped.IsInVehicle();
            internal bool IsAliveOnFootNonPlayerFlag(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsInVehicle();
            internal bool IsPedValid(GTA.Ped ped) => ped != null && ped.Exists();
            internal int GetPedHandleValue(GTA.Ped ped) => ped.Handle;
            /// <summary>
            /// Only filters out null specs. The fields of a spec are not checked.
            /// </summary>
            internal bool IsRecruitSpecPresent(StartingRecruitSpec spec) => spec != null;
            internal bool IsAliveNotDeadOnly(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead;
            internal bool IsAliveOnFootOnlyCheck(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsInVehicle();
            /// <summary>
            /// A third raw-hash native, different from the other two, called with the ped handle.
            /// </summary>
            internal bool IsNativeCheckPed(GTA.Ped ped) => Function.Call<bool>((Hash)0x57AB4A3080F85143, ped.Handle);
            internal bool IsAliveOnFootPlain(GTA.Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsInVehicle();
            internal bool IsPedExists(GTA.Ped ped) => ped != null && ped.Exists();
            internal int GetPedHandleId(GTA.Ped ped) => ped.Handle;
            /// <summary>
            /// Returns the float weight part of a seat and weight pair.
            /// </summary>
            internal float GetSeatWeight((VehicleSeat, float) seat) => seat.Item2;
        }

        /// <summary>
        /// Matches by handle alone, with no Exists check. Reference must be set before use, or the
        /// comparison throws.
        /// </summary>
        private sealed class EncounterPedFilter
        {
            public GTA.Ped Reference;

            internal bool IsSamePed(GTA.Ped ped) => ped != null && ped.Handle == Reference.Handle;
        }

        private sealed class GangSearchContext
        {
            public GangId Gang;
            public TerritoryEngine Territory;

            /// <summary>
            /// A rival must belong to a real gang other than Gang, and its GroupType must match the
            /// string-table value, ignoring case. When Territory is null, the alliance check is
            /// skipped and every such gang counts as a rival.
            /// </summary>
            internal bool IsRivalProfile(GangProfile profile) =>
                profile != null && profile.GangId != GangId.None && profile.GangId != Gang &&
                string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase) &&
                (Territory == null || !Territory.AreAllied(Gang, profile.GangId));
        }

        private sealed class NearbyCheckContext
        {
            public float Radius;
        }

        private sealed class ConvoyRangeMatcher
        {
            public ConvoyContext Convoy;
            public NearbyCheckContext Range;

            /// <summary>
            /// The bound is inclusive. Convoy, its Leader and Range must all be non-null.
            /// </summary>
            internal bool IsWithinRange(GTA.Ped ped) => ped.Position.DistanceTo(Convoy.Leader.Position) <= Range.Radius;
        }

        private sealed class EncounterContext
        {
            public List<GTA.Ped> Candidates;
            public GTA.Ped Origin;
            public GTA.Ped Exclude;

            /// <summary>
            /// Uses the ped passed in, not the Origin field, as the reference point, and returns
            /// the smallest distance from any candidate to it. Enumerable.Min throws on an empty
            /// Candidates list.
            /// </summary>
            internal float GetMinDistance(GTA.Ped ped) {
                var calculator = new DistanceCalculator { Origin = ped };
                return Candidates.Min(new Func<GTA.Ped, float>(calculator.GetDistanceToOrigin));
            }
            internal float GetDistanceFromOrigin(GTA.Ped ped) => ped.Position.DistanceTo(Origin.Position);
            /// <summary>
            /// Exclude must be set, and the candidate must be non-null, because neither side is
            /// null-checked.
            /// </summary>
            internal bool IsNotExcluded(GTA.Ped ped) => ped.Handle != Exclude.Handle;
            internal bool IsNotOrigin(GTA.Ped ped) => ped.Handle != Origin.Handle;
        }

        private sealed class DistanceCalculator
        {
            public GTA.Ped Origin;

            internal float GetDistanceToOrigin(GTA.Ped ped) => ped.Position.DistanceTo(Origin.Position);
        }

        /// <summary>
        /// Matches a convoy by its leader's handle, or finds a living ped for which a raw-hash
        /// native returns true when called with the anchor handle and that ped's handle.
        /// </summary>
        private sealed class AnchoredPedMatcher
        {
            public GTA.Ped Anchor;

            internal bool IsAnchorConvoy(ConvoyContext convoy) => convoy.Leader != null && convoy.Leader.Handle == Anchor.Handle;
            internal bool IsLinkedPed(GTA.Ped ped) =>
                ped != null && ped.Exists() && !ped.IsDead &&
                Function.Call<bool>((Hash)0x4859F1FC66A6278E, Anchor.Handle, ped.Handle);
        }

        /// <summary>
        /// Matches only an existing ped whose handle equals TargetHandle. HandleFilter,
        /// HandleMatchFilter and ExistingHandleFilter apply the same test.
        /// </summary>
        private sealed class FollowerHandleFilter
        {
            public int TargetHandle;

            internal bool IsTargetHandle(GTA.Ped ped) => ped != null && ped.Exists() && ped.Handle == TargetHandle;
        }

        /// <summary>
        /// Compares handles without an Exists check, the same way PedFilter2 and AnchorFilter do.
        /// </summary>
        private sealed class FollowerPedFilter
        {
            public GTA.Ped Subject;

            internal bool IsSameHandle(GTA.Ped ped) => ped != null && ped.Handle == Subject.Handle;
        }

        /// <summary>
        /// Parameterless methods that fit the Action type and forward the stored target and text to
        /// controller menus. EquipPlayer and EquipPlayerOnce both offer the interaction from the
        /// player's character to Target, with false.
        /// </summary>
        private sealed class InteractionMenuActions
        {
            public ConvoyController Controller;
            public GTA.Ped Target;
            public string Text;

            internal void ApplyText() => Controller.EngagementMode(Target, Text);
            internal void ApplyTextAlt() => Controller.ShowAmmoShopMenu(Target, Text);
            internal void EquipPlayer() => Controller.OfferInteraction(Game.Player.Character, Target, false);
            internal void EquipPlayerOnce() => Controller.OfferInteraction(Game.Player.Character, Target, false);
        }

        /// <summary>
        /// All three methods open the same interaction menu with the same target and text.
        /// </summary>
        private sealed class NotifyActions
        {
            public ConvoyController Controller;
            public GTA.Ped Target;
            public string Text;

            internal void Notify() => Controller.ShowInteractionMenu(Target, Text);
            internal void NotifyAlt() => Controller.ShowInteractionMenu(Target, Text);
            internal void NotifyOnce() => Controller.ShowInteractionMenu(Target, Text);
        }

        /// <summary>
        /// Inner must be set. Its controller, target and text are combined with this object's Label
        /// and Count to open the training menu.
        /// </summary>
        private sealed class DelayedNotify
        {
            public string Label;
            public int Count;
            public NotifyActions Inner;

            internal void Execute() => Inner.Controller.ShowTrainingMenu(Inner.Target, Inner.Text, Label, Count);
        }

        private sealed class CostMessageActions
        {
            public string Prefix;
            public int Multiplier;
            public int BaseCost;
            public ConvoyController Controller;
            public GTA.Ped Target;
            public string Key;
            public string Suffix;

            /// <summary>
            /// The total is count times Multiplier. For example, count 3 with Multiplier 50 formats
            /// 3, Prefix, 150 and BaseCost into both templates. LocalizationUtils.Pick then chooses
            /// between them by the configured language.
            /// </summary>
            internal string BuildMessage(int count) =>
                InteractV.Helpers.LocalizationUtils.Pick(
                    string.Format(StringTable.Cwn(), count, Prefix, count * Multiplier, BaseCost),
                    string.Format(StringTable.CwO(), count, Prefix, count * Multiplier, BaseCost),
                    Controller.config?.Language);
            /// <summary>
            /// Passes the unit count and the same count times Multiplier total that BuildMessage
            /// shows.
            /// </summary>
            internal void ApplyCost(int count) =>
                Controller.OfferWeaponPurchase(Target, Key, Suffix, count, count * Multiplier, StringTable.BWc());
            internal void Announce() => Controller.EngagementMode(Target, Key);
        }

        private sealed class CostActionRunner
        {
            public ConvoyController Controller;
            public GTA.Ped Target;
            public string Key;
            public string Name;
            public int Count;
            public int Cost;

            /// <summary>
            /// Runs the stored purchase, always passing true as the final flag.
            /// </summary>
            internal void Execute() => Controller.PurchaseWeapon(Target, Key, Name, Count, Cost, true);
        }

        private sealed class PurchaseActions
        {
            public ConvoyController Controller;
            public string Key;
            public bool IsWeaponMode;
            public GTA.Ped Target;
            public uint WeaponHash;
            public string Text;
            public Action OnComplete;

            /// <summary>
            /// Gives the weapon for Key first. In weapon mode it then offers a trade with
            /// OnComplete as the callback. Otherwise it opens the engagement menu straight away.
            /// </summary>
            internal void Run() {
                Controller.GivePlayerWeapon(Key);
                if (IsWeaponMode) {
                    Controller.OfferWeaponTrade(Game.Player.Character, Target, (GTA.WeaponHash)WeaponHash,
                        OnComplete ?? (OnComplete = new Action(RunFallback)), true);
                    return;
                }
                Controller.EngagementMode(Target, Text);
            }
            /// <summary>
            /// Does the same as the non-weapon branch of Run, so a finished trade ends in the same
            /// menu.
            /// </summary>
            internal void RunFallback() => Controller.EngagementMode(Target, Text);
        }

        /// <summary>
        /// All three methods open the interaction menu with the stored target and text.
        /// </summary>
        private sealed class AmmoShopActions
        {
            public ConvoyController Controller;
            public GTA.Ped Target;
            public string Text;

            internal void Notify() => Controller.ShowInteractionMenu(Target, Text);
            internal void NotifyAlt() => Controller.ShowInteractionMenu(Target, Text);
            internal void NotifyOnce() => Controller.ShowInteractionMenu(Target, Text);
        }

        private sealed class AmmoSaleAction
        {
            public string Prefix;
            public string Suffix;
            public int Cost;
            public AmmoShopActions Inner;

            /// <summary>
            /// Inner supplies the controller, target and text, and this object adds its own prefix,
            /// suffix and cost.
            /// </summary>
            internal void Execute() => Inner.Controller.ShowPaymentMenu(Inner.Target, Inner.Text, Prefix, Suffix, Cost);
        }

        private sealed class PaymentActions
        {
            public int Multiplier;
            public int BaseCost;
            public ConvoyController Controller;
            public GTA.Ped Target;
            public string Key;
            public string Name;

            /// <summary>
            /// The first number shown is count times 10, and the price is count times Multiplier.
            /// For example, count 4 with Multiplier 25 formats 40, 100 and BaseCost.
            /// </summary>
            internal string BuildMessage(int count) =>
                InteractV.Helpers.LocalizationUtils.Pick(
                    string.Format(StringTable.Cwo(), count * 10, count * Multiplier, BaseCost),
                    string.Format(StringTable.CwP(), count * 10, count * Multiplier, BaseCost),
                    Controller.config?.Language);
            /// <summary>
            /// BuyAmmo receives the raw count, not the count times 10 that BuildMessage displays,
            /// along with the total price.
            /// </summary>
            internal void ApplyCost(int count) => Controller.BuyAmmo(Target, Key, Name, count, count * Multiplier);
            internal void Announce() => Controller.ShowAmmoShopMenu(Target, Key);
        }

        private sealed class OtherPedFilter
        {
            public GTA.Ped Subject;

            /// <summary>
            /// Neither ped is null-checked, so both must be non-null.
            /// </summary>
            internal bool IsNotSubject(GTA.Ped ped) => ped.Handle != Subject.Handle;
        }

        private sealed class HandleFilter
        {
            public int TargetHandle;

            internal bool IsTargetHandleValid(GTA.Ped ped) => ped != null && ped.Exists() && ped.Handle == TargetHandle;
        }

        private sealed class PedFilter2
        {
            public GTA.Ped Reference;

            internal bool IsReferenceHandle(GTA.Ped ped) => ped != null && ped.Handle == Reference.Handle;
        }

        private sealed class AnchorFilter
        {
            public GTA.Ped Anchor;

            internal bool IsAnchorHandle(GTA.Ped ped) => ped != null && ped.Handle == Anchor.Handle;
        }

        private sealed class HandleMatchFilter
        {
            public int Handle;

            internal bool IsHandleMatch(GTA.Ped ped) => ped != null && ped.Exists() && ped.Handle == Handle;
        }

        /// <summary>
        /// Orders peds by distance to Origin, nearest first. For example, distances 3 and 7 give a
        /// negative result. Both distances are recomputed on every comparison.
        /// </summary>
        internal sealed class DistanceComparer
        {
            public GTA.Ped Origin;

            internal int CompareDistance(GTA.Ped first, GTA.Ped second) {
                float firstDistance = first.Position.DistanceTo(Origin.Position);
                return firstDistance.CompareTo(second.Position.DistanceTo(Origin.Position));
            }
        }

        private sealed class ExistingHandleFilter
        {
            public int Handle;

            internal bool MatchesHandle(GTA.Ped ped) => ped != null && ped.Exists() && ped.Handle == Handle;
        }

        private sealed class GangZoneChecker
        {
            public ConvoyController Controller;
            public GangId Gang;
            public Vector3 Position;

            /// <summary>
            /// Resolves the ped's gang through the controller's config and compares it with Gang.
            /// </summary>
            internal bool IsInGang(GTA.Ped ped) => PedQuery.GetGangId(Controller.config, ped) == Gang;
            /// <summary>
            /// Ignores Position and asks the controller whether the ped's own position lies outside
            /// gang territory.
            /// </summary>
            internal bool IsOutsidePosition(GTA.Ped ped) => !Controller.IsInGangTerritory(ped.Position);
            internal float GetDistanceToPosition(GTA.Ped ped) => ped.Position.DistanceTo(Position);
        }

        private sealed partial class DistanceCollector
        {
            /// <summary>
            /// Holds the controller, a target ped and a list of collected distances. All three
            /// fields start as null until assigned.
            /// </summary>
            public ConvoyController Controller;
            public GTA.Ped Target;
            public List<float> Distances;
        }
    }
}
