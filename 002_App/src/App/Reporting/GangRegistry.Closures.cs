/*
 * Holds small helper objects for the GangRegistry partial class, plus one lazy ped sequence. Each
 * helper keeps one or a few captured values in public fields: a reference ped, a handle set, an
 * event or model name, a point or a radius. Its instance methods serve as predicates, distance
 * keys or projections in LINQ queries over peds, convoy slots, event definitions, gang profiles
 * and missions. The caller must fill the fields before passing a method as a delegate, because the
 * methods read them on every call without checks. Some helpers hold an Owner back-reference so a
 * filter can call GangRegistry members such as IsPositionClear, TryLocateSpawn, IsPedRelevant or
 * TrySpawnGroup. GangPedSequence walks the peds near a mission's rally point and yields those
 * whose gang profile group type matches a condition, skipping peds the mission already holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Runtime;
using App.MilitaryPatrols;
using Support;
using Localization;

namespace App.Reporting
{
  internal sealed partial class GangRegistry
  {
    /// <summary>
    /// Six states in three pairs, where each plain state has a Locked counterpart.
    /// </summary>
    public enum ConquestProposalDetails
    {
      Idle,
      IdleLocked,
      Approach,
      ApproachLocked,
      Engage,
      EngageLocked,
    }

    /// <summary>
    /// Static delegate slots, so one cached delegate per slot is shared by every GangRegistry
    /// instance; each stays null until something assigns it.
    /// </summary>
    private static class PredicateCache
    {
      public static Func<ConquestMission, float> ZoneDistance;
      public static Func<GTA.Ped, bool> PedFilter;
      public static Func<GTA.Ped, bool> GangPedFilter;
      public static Func<GTA.Ped, bool> ValidPedFilter;
    }

    /// <summary>
    /// Pairs a blip with a slot index; as a struct it is copied on assignment, so changing a copy
    /// does not change the stored entry.
    /// </summary>
    private struct BlipEntry
    {
      public GTA.Blip Blip;
      public int SlotIndex;
    }

    /// <summary>
    /// Value-type snapshot of one gang target: an active and pending flag, the target ped, a
    /// position and the gang it belongs to.
    /// </summary>
    private struct GangTargetState
    {
      public bool IsActive;
      public bool IsPending;
      public GTA.Ped Target;
      public GTA.Math.Vector3 Position;
      public InteractV.Enums.GangId Gang;
    }

    /// <summary>
    /// Three response modes, where only the passive mode has a Locked variant.
    /// </summary>
    private enum ResponseMode
    {
      Passive,
      PassiveLocked,
      Aggressive,
    }

    private sealed partial class ConvoyVehicleMatcher
    {
      /// <summary>
      /// The slot vehicle is checked for null and existence first, so a missing or deleted slot
      /// vehicle returns false before Driver.CurrentVehicle is read; a match compares game handles,
      /// not object references.
      /// </summary>
      internal bool IsDriverVehicle(InteractV.Models.ConquestConvoyVehicleSlot slot)
      {
        return slot.Vehicle != null && slot.Vehicle.Exists() && slot.Vehicle.Handle == this.Driver.CurrentVehicle.Handle;
      }
    }

    private sealed class SlotOccupantFilter
    {
      public InteractV.Models.ConquestConvoyVehicleSlot Slot;

      /// <summary>
      /// The checks run in order and short-circuit, so IsInVehicle is only called on a ped that
      /// exists and is alive; a slot whose Vehicle is unset is not guarded here.
      /// </summary>
      internal bool IsAliveSlotOccupant(GTA.Ped ped)
      {
        return ped != null && ped.Exists() && !ped.IsDead && ped.IsInVehicle(this.Slot.Vehicle);
      }
    }

    private sealed class SlotPassengerFilter
    {
      public InteractV.Models.ConquestConvoyVehicleSlot Slot;

      /// <summary>
      /// Applies the same alive-and-in-vehicle test as SlotOccupantFilter, against the captured
      /// Slot's vehicle.
      /// </summary>
      internal bool IsAliveSlotPassenger(GTA.Ped ped)
      {
        return ped != null && ped.Exists() && !ped.IsDead && ped.IsInVehicle(this.Slot.Vehicle);
      }
    }

    private sealed class SlotVehicleMatcher
    {
      public GTA.Vehicle TargetVehicle;

      internal bool MatchesTargetVehicle(InteractV.Models.ConquestConvoyVehicleSlot slot)
      {
        // The null-conditional also accepts a null slot and returns false; TargetVehicle itself
        // must be non-null because its Handle is read directly.
        return slot?.Vehicle != null && slot.Vehicle.Exists() && slot.Vehicle.Handle == this.TargetVehicle.Handle;
      }
    }

    private sealed class SlotDistanceCalculator
    {
      public GTA.Ped Target;

      /// <summary>
      /// Reads slot.Vehicle.Position with no null check, so callers should pass only slots that
      /// already passed an existence filter such as MatchesTargetVehicle.
      /// </summary>
      internal float DistanceToTarget(InteractV.Models.ConquestConvoyVehicleSlot slot)
      {
        return slot.Vehicle.Position.DistanceTo(this.Target.Position);
      }
    }

    private sealed class PedHandleMatcher
    {
      public GTA.Ped Reference;

      internal bool IsSamePed(GTA.Ped ped)
      {
        // Compares by game handle; neither ped is null-checked, so a null item in the sequence
        // throws.
        return ped.Handle == this.Reference.Handle;
      }
    }

    private sealed class SlotPedDistanceCalculator
    {
      public GTA.Ped Anchor;

      /// <summary>
      /// Distance key for ordering convoy slots by how far their vehicle is from Anchor; same
      /// precondition on slot.Vehicle as SlotDistanceCalculator.
      /// </summary>
      internal float DistanceFromAnchor(InteractV.Models.ConquestConvoyVehicleSlot slot)
      {
        return slot.Vehicle.Position.DistanceTo(this.Anchor.Position);
      }
    }

    private sealed class InteractionNameMatcher
    {
      public string TargetName;

      internal bool HasName(InteractV.Models.InteractionDefinition definition)
      {
        // A null definition yields false instead of throwing; the name comparison ignores case, so
        // "Alpha" matches "ALPHA".
        return definition != null && string.Equals(definition.Name, this.TargetName, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class EventCooldownUpdater
    {
      public ConquestMission Session;
      public GangRegistry Owner;
      public InteractV.Models.EventDefinition Definition;

      /// <summary>
      /// Sets the holding and arrived flags but leaves IsDone untouched, unlike MarkFullyActive
      /// below.
      /// </summary>
      internal void MarkActive()
      {
        this.Session.IsHolding = true;
        this.Session.HasArrived = true;
      }

      /// <summary>
      /// Sets all three flags, so the session counts as holding, arrived and done at once.
      /// </summary>
      internal void MarkFullyActive()
      {
        this.Session.IsHolding = true;
        this.Session.IsDone = true;
        this.Session.HasArrived = true;
      }

      /// <summary>
      /// Sets the owner's next allowed lead proposal time, with the configured cooldown floored at
      /// 30000 ms: a cooldown of 10000 gives GameTime + 30000, and one of 45000 gives GameTime +
      /// 45000.
      /// </summary>
      internal void StartLeadCooldown()
      {
        this.Owner.nextLeadProposalMs = Game.GameTime + Math.Max(30000, this.Definition.PlayerLeadProposalCooldownMs);
      }
    }

    private sealed class PedStateMatcher
    {
      public GTA.Ped Reference;

      /// <summary>
      /// Skips state machines that have no ped, then matches on handle; Reference must be non-null.
      /// </summary>
      internal bool HasSamePed(InteractV.Runtime.PedStateMachine machine)
      {
        return machine.Ped != null && machine.Ped.Handle == this.Reference.Handle;
      }
    }

    private sealed class PedStateHandleMatcher
    {
      public GTA.Ped Reference;

      /// <summary>
      /// Same handle test as PedStateMatcher, kept as a separate captured context.
      /// </summary>
      internal bool HasSameHandlePed(InteractV.Runtime.PedStateMachine machine)
      {
        return machine.Ped != null && machine.Ped.Handle == this.Reference.Handle;
      }
    }

    private sealed class PedProximityFilter
    {
      public ConquestMission Origin;
      public float Radius;

      /// <summary>
      /// Distance key measured to the mission's Origin point, not its RallyPoint.
      /// </summary>
      internal float DistanceFromOrigin(GTA.Ped ped)
      {
        return ped.Position.DistanceTo(this.Origin.Origin);
      }

      /// <summary>
      /// The radius bound is inclusive: a ped exactly Radius metres from Origin passes.
      /// </summary>
      internal bool IsWithinRadius(GTA.Ped ped)
      {
        return ped.Position.DistanceTo(this.Origin.Origin) <= this.Radius;
      }
    }

    private sealed class InteractionMatch
    {
      public string Name;
      public HashSet<int> Handles;

      /// <summary>
      /// Definition must be non-null here, unlike InteractionNameMatcher.HasName, which guards
      /// against null.
      /// </summary>
      internal bool HasName(InteractV.Models.InteractionDefinition definition)
      {
        return string.Equals(definition.Name, this.Name, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Membership test on the captured handle set; it is empty-safe, since an empty set rejects
      /// every ped.
      /// </summary>
      internal bool IsInHandles(GTA.Ped ped)
      {
        return this.Handles.Contains(ped.Handle);
      }
    }

    private sealed class EventRouteContext
    {
      public ConquestMission Origin;

      /// <summary>
      /// Measures to the mission's RallyPoint, whereas PedProximityFilter uses Origin.
      /// </summary>
      internal float DistanceFromCenter(GTA.Ped ped)
      {
        return ped.Position.DistanceTo(this.Origin.RallyPoint);
      }
    }

    private sealed class HandleSetPedFilter
    {
      public HashSet<int> Handles;
      public Func<GTA.Ped, bool> Predicate;

      /// <summary>
      /// Only peds that still exist and whose handle is in Handles pass; the Predicate field is not
      /// read by this method.
      /// </summary>
      internal bool IsTrackedPed(GTA.Ped ped)
      {
        return ped != null && ped.Exists() && this.Handles.Contains(ped.Handle);
      }
    }

    private sealed class PedPairDistanceCalculator
    {
      public GTA.Ped Other;

      internal float DistanceToOther(GTA.Ped ped)
      {
        // Distance key to the captured Other ped, used to sort peds nearest first.
        return ped.Position.DistanceTo(this.Other.Position);
      }
    }

    private sealed class PedPairDistanceSelector
    {
      public GTA.Ped Other;

      internal float DistanceToOtherPed(GTA.Ped ped)
      {
        return ped.Position.DistanceTo(this.Other.Position);
      }
    }

    private sealed class ConvoyIdFilter
    {
      public int ConvoyId;

      /// <summary>
      /// A null mission gives false; a match needs the same InstanceId and a CombatTask other than
      /// Slot.Step8Alt.
      /// </summary>
      internal bool IsActiveConvoy(ConquestMission mission)
      {
        if (mission == null)
          return false;
        return mission.InstanceId == this.ConvoyId && !(mission.CombatTask == Slot.Step8Alt);
      }
    }

    private sealed class EligibilityContext
    {
      public GTA.Ped Reference;

      internal bool IsSameExistingPed(GTA.Ped ped)
      {
        // Null or deleted peds are rejected before the handle is read, so stale entries in a list
        // are skipped safely.
        if (ped == null || !ped.Exists())
          return false;
        return ped.Handle == this.Reference.Handle;
      }
    }

    private sealed class RivalSpotContext
    {
      public GangRegistry Owner;
      public HashSet<int> Handles;
      public List<GTA.Math.Vector3> Points;

      internal bool IsInZone(GangZonePosition zone)
      {
        // Passes the shared handle set and point list by reference to IsPositionClear, so whatever
        // that method changes in them carries over to the next zone tested.
        return this.Owner.IsPositionClear(zone.ToVector3(), this.Handles, this.Points);
      }
    }

    private sealed class PedSpotFilter
    {
      public GangRegistry Owner;
      public ConquestMission Zone;

      internal bool IsInSpot(GTA.Ped ped)
      {
        // Forwards to the owner's IsPedRelevant with the captured mission.
        return this.Owner.IsPedRelevant(this.Zone, ped);
      }
    }

    private sealed class UntrackedPedFilter
    {
      public HashSet<int> Handles;

      internal bool IsNotTracked(GTA.Ped ped)
      {
        // Negated membership, so peds already in Handles are filtered out; ped must be non-null.
        return !this.Handles.Contains(ped.Handle);
      }
    }

    private sealed class PedPointDistance
    {
      public GTA.Math.Vector3 Point;

      internal float DistanceToPoint(GTA.Ped ped)
      {
        // Distance key to a fixed point captured when the filter was built.
        return ped.Position.DistanceTo(this.Point);
      }
    }

    private sealed class PedOutOfRangeFilter
    {
      public NearestPedFinder Resolver;
      public ConquestMission Zone;

      /// <summary>
      /// Dead, deleted or null peds count as out of range, so a removal pass drops them as well.
      /// </summary>
      internal bool IsOutOfRange(GTA.Ped ped)
      {
        if (ped == null || !ped.Exists() || ped.IsDead)
          return true;
        GTA.Math.Vector3 vector3;
        // When the resolver knows a last position for the ped, distance is measured from there;
        // otherwise from the zone's RallyPoint. Example: a ped 130 m from its last recorded
        // position gives 130 > 120, so it is out of range.
        if (this.Resolver != null && this.Resolver.TryGetLastPosition(ped, out vector3))
          return ped.Position.DistanceTo(vector3) > 120f;
        return ped.Position.DistanceTo(this.Zone.RallyPoint) > 120f;
      }
    }

    private sealed class AllyPedMatcher
    {
      public GTA.Ped Reference;

      /// <summary>
      /// Allies with no ped or a deleted ped never match.
      /// </summary>
      internal bool HasSameAllyPed(InteractV.Models.Ally ally)
      {
        if (ally?.Ped == null || !ally.Ped.Exists())
          return false;
        return ally.Ped.Handle == this.Reference.Handle;
      }
    }

    private sealed class PedTupleMatcher
    {
      public GTA.Ped Reference;

      /// <summary>
      /// Matches a (Ped, PedSize) tuple by the ped's handle only; PedSize is ignored.
      /// </summary>
      internal bool MatchesPedTuple((GTA.Ped Ped, int PedSize) entry)
      {
        if (entry.Ped == null || !entry.Ped.Exists())
          return false;
        return entry.Ped.Handle == this.Reference.Handle;
      }

      /// <summary>
      /// Same test as MatchesPedTuple, exposed as a second delegate target.
      /// </summary>
      internal bool MatchesPedTupleAlt((GTA.Ped Ped, int PedSize) entry)
      {
        if (entry.Ped == null || !entry.Ped.Exists())
          return false;
        return entry.Ped.Handle == this.Reference.Handle;
      }
    }

    private sealed class LivePedMatcher
    {
      public GTA.Ped Reference;

      /// <summary>
      /// Null or deleted peds are rejected before the handle comparison.
      /// </summary>
      internal bool IsSameLivePed(GTA.Ped ped)
      {
        if (ped == null || !ped.Exists())
          return false;
        return ped.Handle == this.Reference.Handle;
      }
    }

    private sealed class SlotSearchContext
    {
      public GTA.Math.Vector3 Point;

      /// <summary>
      /// entry.Target is a position, so this orders spawn entries by distance from the captured
      /// point.
      /// </summary>
      internal float DistanceFromZoneCenter(GangRegistry.PedSpawnData entry)
      {
        return entry.Target.DistanceTo(this.Point);
      }
    }

    private sealed class EventOwnerMatcher
    {
      public InteractV.Models.EventDefinition Definition;

      internal bool HasSameEventName(ConquestMission mission)
      {
        // A null mission or a mission with no Event gives false; names compare without regard to
        // case.
        return mission?.Event != null && string.Equals(mission.Event.Name, this.Definition.Name, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class UntrackedPedPredicate
    {
      public HashSet<int> Handles;
      public Func<GTA.Ped, bool> Predicate;

      internal bool IsUntracked(GTA.Ped ped)
      {
        // Same negated membership as UntrackedPedFilter; the Predicate field is not read here.
        return !this.Handles.Contains(ped.Handle);
      }
    }

    private sealed class ConditionalPedFilter
    {
      public HashSet<int> Handles;
      public GTA.Ped Reference;

      internal bool IsCandidate(GTA.Ped ped)
      {
        // A ped must pass IsPedAlive and be absent from Handles; a dead ped fails even when it is
        // untracked.
        if (GangRegistry.IsPedAlive(ped))
          return !this.Handles.Contains(ped.Handle);
        return false;
      }

      internal float DistanceToReference(GTA.Ped ped)
      {
        // Distance key to Reference, used after IsCandidate to rank the remaining peds.
        return ped.Position.DistanceTo(this.Reference.Position);
      }
    }

    private sealed class EventNameMatcher
    {
      public string EventName;

      internal bool HasEventName(InteractV.Models.EventDefinition definition)
      {
        // Case-insensitive name test; definition must be non-null.
        return string.Equals(definition.Name, this.EventName, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class EventNameFinder
    {
      public string EventName;

      internal bool HasEventName(InteractV.Models.EventDefinition definition)
      {
        // Same comparison as EventNameMatcher, kept as a separate context.
        return string.Equals(definition.Name, this.EventName, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class EventNameDistanceFilter
    {
      public string EventName;
      public GTA.Math.Vector3 Origin;
      public Func<GTA.Ped, float> DistanceSelector;

      /// <summary>
      /// Name test for definitions; DistanceFromOrigin below serves a second query over peds.
      /// </summary>
      internal bool HasEventName(InteractV.Models.EventDefinition definition)
      {
        return string.Equals(definition.Name, this.EventName, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Measures from Origin to the ped; the DistanceSelector field is not used by this method.
      /// </summary>
      internal float DistanceFromOrigin(GTA.Ped ped)
      {
        return this.Origin.DistanceTo(ped.Position);
      }
    }

    private sealed class EventNameSelector
    {
      public string EventName;

      internal bool HasEventName(InteractV.Models.EventDefinition definition)
      {
        // Case-insensitive match on the captured event name.
        return string.Equals(definition.Name, this.EventName, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class EventNameLookup
    {
      public string EventName;

      internal bool HasEventName(InteractV.Models.EventDefinition definition)
      {
        // Case-insensitive match on the captured event name.
        return string.Equals(definition.Name, this.EventName, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class SpawnVehicleSpecCloner
    {
      public InteractV.Models.ResponderSourceSpec Source;

      /// <summary>
      /// Builds a new spec whose Model is the trimmed source vehicle name, with the listed fields
      /// copied from spec; any SpawnVehicleSpec property not listed keeps its default value instead
      /// of being copied.
      /// </summary>
      internal InteractV.Models.SpawnVehicleSpec CloneWithSourceModel(InteractV.Models.SpawnVehicleSpec spec)
      {
        return new InteractV.Models.SpawnVehicleSpec()
        {
          Model = this.Source.Vehicle.Trim(),
          GroupRef = spec.GroupRef,
          Count = spec.Count,
          CountMin = spec.CountMin,
          CountMax = spec.CountMax,
          SpawnDistance = spec.SpawnDistance,
          UseSiren = spec.UseSiren,
          SpawnDelay = spec.SpawnDelay,
          PedCount = spec.PedCount
        };
      }
    }

    private sealed class GangGroupTypeMatcher
    {
      public InteractV.Models.EventDefinition Definition;

      internal bool HasResponderGroupType(InteractV.Models.GangProfile profile)
      {
        // Selects gang profiles whose GroupType equals the event's ResponderGroupType, ignoring
        // case.
        return string.Equals(profile.GroupType, this.Definition.ResponderGroupType, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class EventMatchContext
    {
      public InteractV.Models.EventDefinition Definition;

      internal bool IsSameEvent(ConquestMission mission)
      {
        // Uses ==, an ordinal and case-sensitive comparison, unlike the other name matchers;
        // mission.Event must be non-null.
        return mission.Event.Name == this.Definition.Name;
      }
    }

    private sealed class PointProximityFilter
    {
      public GTA.Math.Vector3 Point;

      internal bool IsWithinContactRange(GTA.Math.Vector3 point)
      {
        // Inclusive 2.5 m threshold: a point exactly 2.5 m away counts as in contact.
        return point.DistanceTo(this.Point) <= 2.5f;
      }
    }

    private sealed class InteractionSearchContext
    {
      public GangRegistry Owner;
      public InteractV.Models.EventDefinition Definition;
      public Func<GTA.Ped, bool> Predicate;
      public Func<GTA.Ped, bool> FallbackPredicate;

      internal bool IsEligible(GTA.Ped ped)
      {
        // Group matching is delegated to the owner with the captured definition.
        return this.Owner.MatchesPedGroup(this.Definition, ped);
      }

      internal bool IsEligibleFallback(GTA.Ped ped)
      {
        // Same test as IsEligible, exposed as the delegate for a fallback query; neither Predicate
        // field is read here.
        return this.Owner.MatchesPedGroup(this.Definition, ped);
      }
    }

    private sealed class LieutenantPayoutContext
    {
      public InteractV.Models.ResponderSourceSpec Source;
      public GangRegistry Owner;
      public InteractV.Models.EventDefinition Definition;
      public InteractV.Models.GangProfile Gang;
      public GTA.Ped Target;
      public List<InteractV.Models.SpawnVehicleSpec> SpawnSpecs;
      public InteractV.Models.StrategySpec Strategy;
      public int Index;
      public InteractV.Models.Interaction Interaction;

      /// <summary>
      /// Same clone rule as SpawnVehicleSpecCloner: the model comes from Source.Vehicle and the
      /// other listed fields from spec.
      /// </summary>
      internal InteractV.Models.SpawnVehicleSpec CloneForSource(InteractV.Models.SpawnVehicleSpec spec)
      {
        return new InteractV.Models.SpawnVehicleSpec()
        {
          Model = this.Source.Vehicle.Trim(),
          GroupRef = spec.GroupRef,
          Count = spec.Count,
          CountMin = spec.CountMin,
          CountMax = spec.CountMax,
          SpawnDistance = spec.SpawnDistance,
          UseSiren = spec.UseSiren,
          SpawnDelay = spec.SpawnDelay,
          PedCount = spec.PedCount
        };
      }

      internal bool Pay(InteractV.Runtime.LieutenantPayer payer)
      {
        // Forwards every captured value plus the current Game.GameTime to TrySpawnGroup, so each
        // payer attempt reuses the same definition, gang, target, specs, strategy, index and
        // interaction.
        return this.Owner.TrySpawnGroup(this.Definition, this.Gang, this.Target, Game.GameTime, this.SpawnSpecs, this.Strategy, this.Index, this.Interaction, payer);
      }
    }

    private sealed class StrategyHourFilter
    {
      public int Hour;

      internal bool IsActiveAtHour(InteractV.Models.StrategySpec strategy)
      {
        // A null strategy has no hour limits, so it counts as active at every hour.
        if (strategy == null)
          return true;
        return strategy.IsActiveAtHour(this.Hour);
      }
    }

    private sealed class SpawnVehicleSpecFactory
    {
      public float SpawnDistance;
      public bool UseSiren;

      internal InteractV.Models.SpawnVehicleSpec CreateSpawnSpec(string model)
      {
        // Makes a single-vehicle spec with the trimmed model and no peds; GroupRef, CountMin,
        // CountMax and SpawnDelay keep their defaults. model must be non-null, since Trim is
        // called on it.
        return new InteractV.Models.SpawnVehicleSpec()
        {
          Model = model.Trim(),
          Count = 1,
          SpawnDistance = this.SpawnDistance,
          UseSiren = this.UseSiren,
          PedCount = 0
        };
      }
    }

    private sealed class EventNamePairMatcher
    {
      public string PrimaryName;
      public string SecondaryName;

      internal bool HasPrimaryName(InteractV.Models.EventDefinition definition)
      {
        // Case-insensitive match against the first of the two captured names.
        return string.Equals(definition.Name, this.PrimaryName, StringComparison.OrdinalIgnoreCase);
      }

      internal bool HasSecondaryName(InteractV.Models.EventDefinition definition)
      {
        // Case-insensitive match against the second captured name.
        return string.Equals(definition.Name, this.SecondaryName, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class ModelNameMatcher
    {
      public string ModelName;

      internal bool IsModelName(string model)
      {
        // Case-insensitive, and a null model equals a null ModelName.
        return string.Equals(model, this.ModelName, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class GroupRefMatcher
    {
      public InteractV.Models.SpawnVehicleSpec Spec;

      internal bool HasGroupRef(InteractV.Models.GangProfile profile)
      {
        if (profile == null)
          return false;
        // Null profiles are skipped; RefName is compared with the spec's GroupRef, ignoring case.
        return string.Equals(profile.RefName, this.Spec.GroupRef, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class LivePedReferenceMatcher
    {
      public GTA.Ped Reference;

      internal bool IsSameLivePedRef(GTA.Ped ped)
      {
        // Null and deleted peds are rejected before the handle comparison.
        return ped != null && ped.Exists() && ped.Handle == this.Reference.Handle;
      }
    }

    private sealed class ZoneTargetFilter
    {
      public HashSet<int> ExcludedHandles;
      public GTA.Math.Vector3 Center;
      public GangRegistry Owner;
      public HashSet<int> TrackedHandles;
      public List<GTA.Math.Vector3> Points;

      internal bool IsNotExcluded(GTA.Ped ped)
      {
        // A null exclusion set lets every ped through.
        if (this.ExcludedHandles != null)
          return !this.ExcludedHandles.Contains(ped.Handle);
        return true;
      }

      internal float DistanceToZoneCenter(GangRegistry.SpotZoneBinding binding)
      {
        // Distance from the binding's spot center to Center.
        return binding.Spot.GetCenter().DistanceTo(this.Center);
      }

      internal float DistanceToZonePoint(GangRegistry.SpotZoneBinding binding)
      {
        // Distance from the binding's own zone position, which can differ from the spot center, to
        // Center.
        return binding.ZonePosition.ToVector3().DistanceTo(this.Center);
      }

      internal bool IsInZone(GangRegistry.SpotZoneBinding binding)
      {
        // Calls TryLocateSpawn with the shared handle set and point list, so effects of earlier
        // calls carry over to later bindings in the same query.
        return this.Owner.TryLocateSpawn(binding.ZonePosition.ToVector3(), this.TrackedHandles, this.Points);
      }
    }

    private sealed class ZoneEntryFactory
    {
      public GangSpot Spot;

      internal GangRegistry.SpotZoneBinding CreateZoneEntry(GangZonePosition zone)
      {
        // Each zone position becomes its own binding that points to the one captured spot.
        GangRegistry.SpotZoneBinding binding = new GangRegistry.SpotZoneBinding();
        binding.Spot = this.Spot;
        binding.ZonePosition = zone;
        return binding;
      }
    }

    private sealed class EventNameContext
    {
      public string EventName;

      internal bool HasEventName(InteractV.Models.EventDefinition definition)
      {
        // A null definition gives false instead of throwing.
        if (definition == null)
          return false;
        return string.Equals(definition.Name, this.EventName, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class EventNameRangeMatcher
    {
      public string FirstName;
      public string SecondName;

      internal bool HasFirstName(InteractV.Models.EventDefinition definition)
      {
        // Case-insensitive match on FirstName.
        return string.Equals(definition.Name, this.FirstName, StringComparison.OrdinalIgnoreCase);
      }

      internal bool HasSecondName(InteractV.Models.EventDefinition definition)
      {
        // Case-insensitive match on SecondName.
        return string.Equals(definition.Name, this.SecondName, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class VehicleModelMatcher
    {
      public string ModelName;
      public Func<string, bool> ModelPredicate;

      internal bool IsModelName(string model)
      {
        // Direct comparison for a single model string, ignoring case.
        return string.Equals(model, this.ModelName, StringComparison.OrdinalIgnoreCase);
      }

      internal bool HasMatchingModel(InteractV.Models.VehicleClassSpec spec)
      {
        if (spec?.Models == null)
          return false;
        // A spec with no models never matches; the per-model delegate is created on first use and
        // stored in ModelPredicate, so later calls reuse it.
        return Enumerable.Any<string>(spec.Models, this.ModelPredicate ?? (this.ModelPredicate = new Func<string, bool>(this.MatchesModelName)));
      }

      internal bool MatchesModelName(string model)
      {
        return string.Equals(model, this.ModelName, StringComparison.OrdinalIgnoreCase);
      }
    }

    private sealed class PedReferenceMatcher
    {
      public GTA.Ped Reference;

      internal bool IsSamePedReference(GTA.Ped ped)
      {
        // A null ped gives false; deleted peds are not filtered out here.
        if (ped != null)
          return ped.Handle == this.Reference.Handle;
        return false;
      }
    }

    private sealed class SpawnFilterContext
    {
      /// <summary>
      /// Radius is held in its own object so several PickupCandidate instances can share it; a
      /// change to it is seen by all of them.
      /// </summary>
      public float Radius;
    }

    private sealed class PickupCandidate
    {
      public GTA.Math.Vector3 Center;
      public GangRegistry.SpawnFilterContext Radius;

      internal bool IsInsideZone(GTA.Math.Vector3 point)
      {
        // The bound is strict: a point exactly at Radius is outside. Example: Radius 50 and a
        // distance of 50 gives false.
        return point.DistanceTo(this.Center) < this.Radius.Radius;
      }

      internal bool IsInsideZoneAlt(GTA.Math.Vector3 point)
      {
        // Same strict test as IsInsideZone.
        return point.DistanceTo(this.Center) < this.Radius.Radius;
      }
    }

    private sealed class HandleSetFilter
    {
      public HashSet<int> Handles;

      internal bool IsHandleTracked(GTA.Ped ped)
      {
        // Null peds are rejected; deleted peds are still matched on handle.
        return ped != null && this.Handles.Contains(ped.Handle);
      }
    }

    private sealed class PedPairDistanceFilter
    {
      public GTA.Ped Other;

      /// <summary>
      /// Distance key to the captured Other ped.
      /// </summary>
      internal float DistanceToOtherPed(GTA.Ped ped)
      {
        return ped.Position.DistanceTo(this.Other.Position);
      }
    }

    /// <summary>
    /// Lazy ped sequence with states -2 (fresh, before GetEnumerator), 0 (ready to start), 1 (a ped
    /// was just yielded) and -1 (running or finished). Zone and Condition are copied into private
    /// fields when GetEnumerator is called, so changing them later does not affect an enumeration
    /// already under way.
    /// </summary>
    private sealed class GangPedSequence : IEnumerable<GTA.Ped>, IEnumerable, IEnumerator<GTA.Ped>, IDisposable, IEnumerator
    {
      private int state;
      private GTA.Ped current;
      private int initialThreadId;
      private InteractV.Models.ConditionDef conditionSource;
      public InteractV.Models.ConditionDef Condition;
      private ConquestMission zoneSource;
      public ConquestMission Zone;
      public GangRegistry Owner;
      private string gangType;
      private bool matchesDefaultType;
      private HashSet<int> handles;
      private GTA.Ped[] pedBuffer;
      private int index;

      [DebuggerHidden]
      public GangPedSequence(int state)
      {
        // Records the creating thread so GetEnumerator can hand back this same instance only on
        // that thread.
        this.state = state;
        this.initialThreadId = Environment.CurrentManagedThreadId;
      }

      [DebuggerHidden]
      void IDisposable.Dispose()
      {
        // Drops the buffer and handle set and returns the state to -2.
        this.gangType = null;
        this.handles = null;
        this.pedBuffer = null;
        this.state = -2;
      }

      bool IEnumerator.MoveNext()
      {
        GangRegistry owner = this.Owner;
        switch (this.state)
        {
          case 0:
            this.state = -1;
            // With no condition the sequence is empty.
            if (this.conditionSource == null)
              return false;
            // The group type to match comes from the condition; a blank value ends the sequence at
            // once.
            this.gangType = this.conditionSource.GetString(StringTable.jX(), StringTable.IQ());
            if (string.IsNullOrWhiteSpace(this.gangType))
              return false;
            // Search radius comes from the condition and defaults to 30.
            float radius = this.conditionSource.GetFloat(StringTable.jw(), 30f);
            this.matchesDefaultType = string.Equals(this.gangType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase);
            // Handles of the mission's own peds that pass the cached alive filter; nearby peds
            // with these handles are never yielded.
            this.handles = new HashSet<int>(this.zoneSource.EnumeratePeds()
              .Where(PredicateCache2.CachedPedFilterE ?? (PredicateCache2.CachedPedFilterE = new Func<GTA.Ped, bool>(PredicateCache2.Instance.IsPedAlive)))
              .Select(PredicateCache2.CachedPedHandleSelectorH ?? (PredicateCache2.CachedPedHandleSelectorH = new Func<GTA.Ped, int>(PredicateCache2.Instance.GetPedHandleJ))));
            // The nearby peds are captured once, around the rally point, so peds that appear later
            // in this enumeration are not seen.
            this.pedBuffer = PedQuery.GetNearbyPeds(this.zoneSource.RallyPoint, radius);
            this.index = 0;
            break;
          case 1:
            this.state = -1;
            // Resuming after a yield steps past the ped that was just returned.
            this.index++;
            break;
          default:
            return false;
        }
        while (this.index < this.pedBuffer.Length)
        {
          GTA.Ped ped = this.pedBuffer[this.index];
          // Only valid peds that the mission does not already hold are considered.
          if (GangRegistry.IsValidPed(ped) && !this.handles.Contains(ped.Handle))
          {
            InteractV.Models.GangProfile profile = PedQuery.GetGangProfile(owner.config, ped);
            bool matches = profile != null && string.Equals(profile.GroupType, this.gangType, StringComparison.OrdinalIgnoreCase);
            // The native ped-type fallback is used only when the ped has no gang profile and the
            // configured type equals the string compared at the start; a ped with a profile of
            // another group type never reaches it.
            if (!matches & this.matchesDefaultType && profile == null)
            {
              int pedType = Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle);
              // Ped types 6 and 27 are the only values accepted by this fallback.
              matches = pedType == 6 || pedType == 27;
            }
            if (matches)
            {
              // Saves the match and sets state 1 so the next MoveNext continues from this index.
              this.current = ped;
              this.state = 1;
              return true;
            }
          }
          this.index++;
        }
        // Releases the buffer once every ped has been checked.
        this.pedBuffer = null;
        return false;
      }

      GTA.Ped IEnumerator<GTA.Ped>.Current
      {
        [DebuggerHidden]
        get
        {
          return this.current;
        }
      }

      [DebuggerHidden]
      void IEnumerator.Reset()
      {
        // Restarting is not supported; call GetEnumerator again to enumerate from the start.
        throw new NotSupportedException();
      }

      object IEnumerator.Current
      {
        [DebuggerHidden]
        get
        {
          return this.current;
        }
      }

      [DebuggerHidden]
      IEnumerator<GTA.Ped> IEnumerable<GTA.Ped>.GetEnumerator()
      {
        GangPedSequence sequence;
        // Hands out this instance for the first enumeration on the creating thread; otherwise
        // makes a new one sharing Owner, so two loops never share a cursor.
        if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
        {
          this.state = 0;
          sequence = this;
        }
        else
        {
          sequence = new GangPedSequence(0);
          sequence.Owner = this.Owner;
        }
        sequence.zoneSource = this.Zone;
        sequence.conditionSource = this.Condition;
        return sequence;
      }

      [DebuggerHidden]
      IEnumerator IEnumerable.GetEnumerator()
      {
        return ((IEnumerable<GTA.Ped>) this).GetEnumerator();
      }
    }
  }
}
