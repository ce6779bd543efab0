using Animations;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace InteractV;

public partial class InteractVScript : Script
{
	private void HandlePrimaryRadialOption(RadialMenuUI.RadialMenuResult ba)
	{
		PlayAnimation(StringTable.qF());
	}

	private void HandleSecondaryRadialOption(RadialMenuUI.RadialMenuResult ba)
	{
		PlayAnimation(StringTable.qf());
	}

	private void HandleTertiaryRadialOption(RadialMenuUI.RadialMenuResult ba)
	{
		PlayAnimation(StringTable.qG());
	}

	private void HandleQuaternaryRadialOption(RadialMenuUI.RadialMenuResult ba)
	{
		PlayAnimation(StringTable.qg());
	}

	private void HandleConvoyRadialOption(RadialMenuUI.RadialMenuResult ba)
	{
		ambientDirector2?.ApplyGroupOrder(ba.VariantId);
	}

	private void HandleMainRadialMenu(RadialMenuUI.RadialMenuResult ba)
	{
		// VariantId is matched against table ids in order. An unmatched id does nothing.
		// BeginTargeting runs even without ambientDirector2; the other options are skipped when it
		// is null.
		if (ba.VariantId == StringTable.TextSlot98())
		{
			ambientDirector2?.DismissFollowers();
		}
		else if (ba.VariantId == StringTable.TextSlot96())
		{
			BeginTargeting();
		}
		else if (ba.VariantId == StringTable.TextSlot258())
		{
			ambientDirector2?.MoveFollowersToTarget();
		}
		else if (ba.VariantId == StringTable.TextSlot261())
		{
			ambientDirector2?.RunFollowersToTarget();
		}
		else if (ba.VariantId == StringTable.TextSlot94())
		{
			ambientDirector2?.RecruitNearbyGang();
		}
		else if (ba.VariantId == StringTable.TextSlot179())
		{
			ambientDirector2?.StartGangRecruitment();
		}
		else if (ba.VariantId == StringTable.TextSlot268())
		{
			ambientDirector2?.AttemptCommandOnFollowers();
		}
	}

	private void HandleExitRadialOption(RadialMenuUI.RadialMenuResult ba)
	{
		ClearFocus();
	}

	private void HandleCloseRadialOption(RadialMenuUI.RadialMenuResult ba)
	{
		ClearFocus();
	}

	private void HandleConquestRadialOption(RadialMenuUI.RadialMenuResult ba)
	{
		ambientDirector2?.DispatchCommand(ba.VariantId);
	}

	private void HandleHelpRadialOption(RadialMenuUI.RadialMenuResult ba)
	{
		BH();
	}

	private void HandleTargetRadialOption(RadialMenuUI.RadialMenuResult ba)
	{
		ApplyConquestProposalScale(ba.VariantId);
	}

	private void HandleDismissRadialOption(RadialMenuUI.RadialMenuResult ba)
	{
		SpawnController?.RequestClose();
	}

	private void LogDebugMessage(string ba)
	{
		DebugUtils.Log(config, ba);
	}

	private string GetLanguage()
	{
		return config.Language;
	}

	private void ShowNotification(string ba)
	{
		A(ba, 9000, true);
	}

	private void ReportPlayerPosition(Vector3 ba)
	{
		ambientDirector?.SpawnPatrolAt(ba);
	}

	private int GetActiveConquestCount()
	{
		// Returns 0 when the director or its follower list is missing.
		return ambientDirector2?.GetFollowers()?.Count ?? 0;
	}

	private void RegisterGangEncounter(GangId ba, GangId bb, Vector3 bc, IReadOnlyCollection<int> bd, IReadOnlyCollection<int> be)
	{
		cleanupService.RegisterConvoy(ba, bb, bc, bd, be);
	}

	private bool TryStartPedTask(string ba, Vector3 bb, string bc, Ped bd)
	{
		return cleanupService.StartEventAtWithResponder(ba, bb, bc, bd);
	}

	private void RefreshTerritoryBlips()
	{
		territory?.RefreshTerritoryBlipVisibility();
	}

	private void ApplyGangStatus(GangId ba, string bb, bool bc)
	{
		ChangePlayerGang(ba, bb, bc);
	}

	private List<(int, string)> GetGangRosterEntries()
	{
		// Returns a fresh empty list when the service is missing, so callers can iterate without a
		// null check.
		return cleanupService?.ListActiveMissions() ?? new List<(int, string)>();
	}

	private void RemoveGangMember(int ba)
	{
		cleanupService?.AbortMissionByHandle(ba);
	}

	private void ClearGangRoster()
	{
		cleanupService?.ResetAll();
	}

	private IReadOnlyList<Ped> GetNearbyPeds()
	{
		return GetTrackedPeds();
	}

	private int GetGangMemberCount()
	{
		// Returns 0 when cleanupService is missing.
		return cleanupService?.CleanupAreaNow() ?? 0;
	}

	private IReadOnlyList<Ped> GetPedsWithinRange()
	{
		// The radius is 50 units.
		return GetNearbyPeds(50f);
	}

	private bool IsPedEligibleForGang(Ped ba)
	{
		return TryTakeOverPed(ba, false);
	}

	private void ResetEncounter()
	{
		LoadScenes();
	}

	private void ClearConquestState()
	{
		ambientDirector2?.ExtendDeadline();
	}

	private bool TryStartConvoy(ConquestVehicleConvoyContext ba)
	{
		// Returns false when no director is present, without attempting a start.
		if (ambientDirector2 != null)
		{
			return ambientDirector2.StartConquestConvoy(ba);
		}
		return false;
	}

	private bool IsPedEligibleForInteraction(Ped ba)
	{
		return TryTakeOverPed(ba, false);
	}

	private bool IsInterdicted()
	{
		if (bribeRegistry != null)
		{
			return bribeRegistry.IsActive();
		}
		return false;
	}

	/// <summary>
	/// The interdiction check runs before TryBeginRestraint, so no restraint is begun while the
	/// bribe registry is active. This also requires interactionGate to be set.
	/// </summary>
	private bool CanInteractWith(Ped ba, Ped bb)
	{
		if (IsInterdicted())
		{
			return false;
		}
		return interactionGate.TryBeginRestraint(ba, bb);
	}

	/// <summary>
	/// When interdicted, bc carries a message localized to the configured language and the gate is
	/// not consulted. A null config passes a null language to Pick.
	/// </summary>
	private bool TryConquestInteract(Ped ba, Ped bb, out string bc)
	{
		if (IsInterdicted())
		{
			bc = LocalizationUtils.Pick(StringTable.qH(), StringTable.qh(), config?.Language);
			return false;
		}
		return interactionGate.ValidateInteraction(ba, bb, out bc);
	}

	private bool IsInteractionGateOpen()
	{
		if (interactionGate != null)
		{
			return interactionGate.IsActive;
		}
		return false;
	}

	/// <summary>
	/// Assumes bribeRegistry is set; it is not null-checked here as it is in IsInterdicted.
	/// </summary>
	private bool TryCombatInteract(Ped ba, Ped bb, Step bc)
	{
		return bribeRegistry.Start(ba, bb, bc);
	}

	private bool TryCombatInteractWithReason(Ped ba, Ped bb, out string bc)
	{
		return bribeRegistry.CanStart(ba, bb, out bc);
	}

	/// <summary>
	/// The interaction gate is checked first and wins when active. Otherwise the bribe registry
	/// decides. A missing gate or registry counts as not blocking, so with both null this returns
	/// false.
	/// </summary>
	private bool IsAnyGateBlocking()
	{
		if (interactionGate == null || !interactionGate.IsActive)
		{
			if (bribeRegistry != null)
			{
				return bribeRegistry.IsActive();
			}
			return false;
		}
		return true;
	}

	private bool IsConquestParticipant(Ped ba)
	{
		return ambientDirector2?.TryEnlistBystander(ba) == true;
	}

	private bool IsHostileGang(GangId ba)
	{
		GangProfile value;
		// A gang is hostile only when it is neither None nor Civil, has a non-null loadout in
		// config, and that loadout's GroupType matches the table value case-insensitively. A
		// config entry for None or Civil is never consulted.
		return ba != GangId.None && ba != GangId.Civil && config.GangLoadouts.TryGetValue(ba, out value) && value != null && string.Equals(value.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// GroupType is compared case-insensitively. A matching type still fails when the gang has no
	/// model hashes. ba must be non-null here; only the IsNonNull and IsNamed variants accept null.
	/// </summary>
	private bool IsSecondaryGangWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsGangWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsSignatureGangWithModels(GangProfile ba)
	{
		// A null Aptitude makes the signature compare against null, which fails.
		if (string.Equals(ba.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase) && string.Equals(ba.Aptitude?.Signature, StringTable.qI(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsAltSignatureGangWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase) && string.Equals(ba.Aptitude?.Signature, StringTable.qi(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsSecondaryGroupWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsGroupWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsTertiaryGroupWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsTertiaryGangWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsQuaternaryGroupWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsQuaternaryGangWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsQuinaryGroupWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsQuinaryGangWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsSenaryGroupWithModels(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsNonReferenceGroupWithModels(GangProfile ba)
	{
		// One RefName is excluded even when the group type matches.
		if (string.Equals(ba.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase) && !string.Equals(ba.RefName, StringTable.qJ(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsGangWithModelsAlt(GangProfile ba)
	{
		if (string.Equals(ba.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsNonNullSecondaryGang(GangProfile ba)
	{
		if (ba != null && string.Equals(ba.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsNonNullGang(GangProfile ba)
	{
		if (ba != null && string.Equals(ba.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsNamedGangWithModels(GangProfile ba)
	{
		// Both RefName and GroupType must match before models are checked.
		if (ba != null && string.Equals(ba.RefName, StringTable.qj(), StringComparison.OrdinalIgnoreCase) && string.Equals(ba.GroupType, StringTable.Hi(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool IsNonNullGangWithModels(GangProfile ba)
	{
		if (ba != null && string.Equals(ba.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, ba.GangId).Count > 0;
		}
		return false;
	}

	private bool LogPedHandleState(string ba, ref InteractVScript.OwnerPed bb)
	{
		// Handles are read through ?. so a null ped formats as blank rather than throwing.
		DebugUtils.LogState(config, string.Format(StringTable.qK(), bb.Ped?.Handle), string.Format(StringTable.qk(), bb.Ped?.Handle, ba));
		// Always returns false, whatever was logged.
		return false;
	}

	private static void ReleasePedHandle(Ped ba, ref InteractVScript.IndexHolder bb)
	{
		// Only existing, living peds are passed on; others are silently skipped.
		if (ba != null && ba.Exists() && !ba.IsDead)
		{
			PedQuery.A(ba.Handle, bb.Index);
		}
	}

	private void ApplyPoliceReaction(Ped ba, int bb, ref InteractVScript.AllyScheduleContext bc)
	{
		// Missing or dead peds get no reaction.
		if (ba == null || !ba.Exists() || ba.IsDead)
		{
			return;
		}
		// Falls back to defaultPoliceReaction when the ped has no gang profile or its profile has no
		// PoliceReaction.
		PoliceReactionProfile bd = PedQuery.A(config, ba)?.PoliceReaction ?? defaultPoliceReaction;
		StartPoliceReaction(ba, bc.Ped, bd, bb);
	}

	internal static bool IsArmed(Ped ba)
	{
		if (ba == null || !ba.Exists() || ba.IsDead)
		{
			return false;
		}
		// A stun gun counts as unarmed here. Every other weapon, including melee and thrown,
		// counts as armed; see IsUsableWeapon for the stricter rule.
		WeaponHash hash = ba.Weapons.Current.Hash;
		if (hash != WeaponHash.Unarmed)
		{
			return hash != WeaponHash.StunGun;
		}
		return false;
	}

	/// <summary>
	/// Keeps a running minimum across calls. The caller seeds Distance, and only a strictly closer
	/// ped replaces the candidate. For example, with Distance 10, a ped at 7 becomes the candidate
	/// and Distance becomes 7; a later ped also at 7 is ignored, so ties keep the first seen.
	/// </summary>
	private static void TrackNearestPed(Ped ba, ref InteractVScript.InteractionCandidate bb)
	{
		// Players, dead peds and handles already in ExitedActors are never picked, whatever their
		// distance.
		if (ba == null || !ba.Exists() || ba.IsDead || ba.IsPlayer || bb.Interaction.ExitedActors.Contains(ba.Handle))
		{
			return;
		}
		float num = bb.Target.Position.DistanceTo(ba.Position);
		if (num < bb.Distance)
		{
			bb.Distance = num;
			bb.Candidate = ba;
		}
	}

	private static void CountOccupant(Ped ba, ref InteractVScript.CountHolder bb)
	{
		// Only living, non-player peds are counted. PedQuery.A runs for each of them before the
		// count rises.
		if (ba != null && ba.Exists() && !ba.IsDead && !ba.IsPlayer)
		{
			PedQuery.A(ba, null, VehicleSeat.None);
			bb.Count++;
		}
	}

	private bool IsCopPed(Ped ba)
	{
		if (ba != null && ba.Exists() && !ba.IsDead)
		{
			return PedQuery.B(config, ba) == GangId.Cop;
		}
		return false;
	}

	private bool IsCopPedAlive(Ped ba)
	{
		if (ba != null && ba.Exists() && !ba.IsDead)
		{
			return PedQuery.B(config, ba) == GangId.Cop;
		}
		return false;
	}

	private void SetPlayerBlocked()
	{
		A(true, null);
	}

	private void SetPedBlocked(Ped ba)
	{
		A(false, ba);
	}

	private bool IsInteractionAllowed(Interaction ba)
	{
		// An interaction is allowed unless it is in blockedInteractions.
		return !blockedInteractions.Contains(ba);
	}

	private void LogMessage(string ba)
	{
		DebugUtils.Log(config, ba);
	}

	private class PedSpawnState
	{
		public uint ElapsedMs;

		public int RetryCount;

		public bool IsActive;
	}

	private sealed class PedBehaviorState
	{
		public PedStateMachine StateMachine;

		public Ped Ped;

		public int Priority;

		public int Index;

		public string Label;
	}

	private sealed class PedOwnerContext
	{
		public Ped Ped;

		public PedStateMachine StateMachine;
	}

	private sealed class GangLimit
	{
		public string Name;

		public bool IsLocked;

		public string Description;

		public string Prefix;

		public string Body;

		public string Caption;

		public string Note;

		public string Suffix;

		public int Priority;

		public int Retries;

		public readonly List<string> Lines = new List<string>();
	}

	private sealed class DebugTextEntry
	{
		public Ped Ped;

		public string Title;

		public string Subtitle;

		public Color Tint;

		public int Width;

		public int Height;
	}

	private sealed class MovementContext
	{
		public Vector3 Destination;

		public bool IsRunning;

		public bool IsArrived;

		public int Speed;

		public string Mode;
	}

	private readonly struct PedSnapshot
	{
		public readonly Ped Ped;

		public readonly Vector3 Position;

		public readonly bool Exists;

		public readonly bool IsDead;

		public readonly bool IsLivingHuman;

		public readonly bool IsTracked;

		public readonly bool IsInSuitableVehicle;

		public readonly bool IsEligible;

		public readonly bool IsCandidate;

		public readonly bool IsInVehicle;

		public readonly bool IsUsingScenario;

		public readonly bool IsMale;

		public readonly bool HasRule;

		public readonly GangId GangId;

		public readonly GangProfile GangProfile;

		/// <summary>
		/// The parameter order differs from the field order: hasRule comes before gangId,
		/// and isInVehicle, isUsingScenario and isMale come last. Positional callers must follow the
		/// parameters, not the fields.
		/// </summary>
		public PedSnapshot(Ped ped, Vector3 position, bool exists, bool isDead, bool isLivingHuman, bool isTracked, bool isInSuitableVehicle, bool isEligible, bool isCandidate, bool hasRule, GangId gangId, GangProfile gangProfile, bool isInVehicle, bool isUsingScenario, bool isMale)
		{
			Ped = ped;
			Position = position;
			Exists = exists;
			IsDead = isDead;
			IsLivingHuman = isLivingHuman;
			IsTracked = isTracked;
			IsInSuitableVehicle = isInSuitableVehicle;
			IsEligible = isEligible;
			IsCandidate = isCandidate;
			HasRule = hasRule;
			GangId = gangId;
			GangProfile = gangProfile;
			IsInVehicle = isInVehicle;
			IsUsingScenario = isUsingScenario;
			IsMale = isMale;
		}
	}

	private sealed class FleeingPedState
	{
		public Ped Ped;

		public PedStateMachine StateMachine;
	}

	private sealed class ConvoyContext
	{
		public Ped Ped;

		public PedStateMachine StateMachine;

		public Vector3 TargetPosition;

		public bool IsDriver;

		public Vehicle Vehicle;

		public VehicleSeat Seat;
	}

	[Serializable]
	private sealed partial class PredicateCache
	{
		public static Func<Ped, bool> PedExists;

		public static Func<Ped, bool> PedAlive;

		public static Func<RadialMenuUI.RadialEntryDef, string> RadialEntryId;

		public static Func<StrategySpec, bool> StrategyNonNull;

		public static Func<StrategySpec, bool> StrategyArrivalTg;

		public static Func<StrategySpec, bool> StrategyArrivalDg;

		public static Func<StrategySpec, bool> StrategyFiring;

		public static Func<StrategySpec, bool> StrategyArrivalDh;

		public static Func<StrategySpec, bool> StrategyArrivalDi;

		public static Func<StrategySpec, int> StrategyCost;

		public static Func<string, bool> IsNotBlankString;

		public static Func<string, string> TrimString;

		public static Func<string, bool> HasRecentKills;

		public static Func<Ped, bool> PedNotPlayer;

		public static Action<IReadOnlyCollection<int>> HoldGetawayActors;

		public static Func<Ped, bool> PedIsValidTarget;

		public static Func<string> NullString;

		public static Func<string, bool> IsNotBlankStringAlt;

		public static Func<string, bool> IsNotBlankStringTwo;

		public static Func<string, bool> IsNotBlankStringThree;

		public static Func<string, bool> IsNotBlankStringFour;

		public static Func<GangProfile, bool> GangIsPlayerRef;

		public static Func<StepDefinition, bool> StepIsSpawnType;

		public static Func<ActorAction, bool> ActorActionIsSpawn;

		public static Func<StepDefinition, bool> StepHasSpawnAction;

		public static Func<string, bool> IsNotBlankStringFive;

		public static Func<ActorAction, bool> ActorActionIsMove;

		public static Func<StepDefinition, bool> StepHasMoveAction;

		public static Func<string, bool> IsNotBlankStringSix;

		public static Func<Weapon, bool> WeaponIsUsable;

		public static Comparison<GangProfile> CompareGangsByName;

		public static Predicate<int> IsPositiveInt;

		public static Func<PoliceReactionStateEntry, int> PoliceStateRank;

		public static Func<Ped, bool> PedIsHostileTarget;

		public static Func<ConditionDef, bool> ConditionMatches;

		public static Func<Ally, bool> AllyIsActive;

		public static Func<Ally, Ped> AllyToPed;

		public static Func<Ally, bool> AllyHasPed;

		public static Func<Ally, Ped> AllyPedSelector;

		public static Func<Ped, bool> PedIsAllyCandidate;

		public static Func<Ally, Ped> AllyPedSelectorAlt;

		public static Func<StateBase, bool> StateIsActive;

		public static Func<Ally, bool> AllyIsReady;

		public static Func<KeyValuePair<string, InteractVScript.GangLimit>, string> EntryKeySelector;

		public static Func<Ally, bool> AllyIsEngaged;

		public static Func<Ally, bool> AllyIsAvailable;

		public static Func<Ally, bool> AllyIsMounted;

		public static Func<Ally, bool> AllyIsFollowing;

		public static Func<Ally, bool> AllyIsSpawned;

		public static Func<Ally, bool> AllyIsAlive;

		public static Func<Interaction, bool> InteractionIsOpen;

		public static Func<Interaction, bool> InteractionIsReady;

		public static Func<GangId, bool> GangIsNotNone;

		public static Predicate<int> IsPositiveIntAlt;

		public static Predicate<int> IsPositiveIntTwo;

		public static Predicate<InteractionDefinition> DefinitionIsValid;

		public static Func<Ped, bool> PedIsTracked;

		public static Func<Ped, bool> PedIsPrimary;

		public static Func<Interaction, bool> InteractionIsPending;

		public static Func<Interaction, bool> InteractionIsQueued;

		public static Func<Interaction, bool> InteractionIsActive;

		public static Func<Interaction, string> InteractionLabel;

		public static Func<string, string> TrimStringAlt;

		public static Func<Ped, bool> PedIsCandidate;

		public static Func<Triple<Ped, int, float>, bool> ActorEntryHasPed;

		public static Func<Triple<Ped, int, float>, int> ActorEntryRank;

		public static Func<Triple<Ped, int, float>, float> ActorEntryWeight;

		public static Func<Triple<Ped, int, float>, Ped> ActorEntryPed;

		public static Func<Ped, int> PedHandle;

		public static Func<Interaction, bool> InteractionIsLive;

		public static Func<Interaction, bool> InteractionIsLoaded;

		public static Func<PedStateMachine, bool> MachineIsActive;

		public static readonly InteractVScript.PredicateCache Instance = new InteractVScript.PredicateCache();

		internal bool PedExistsAndValid(Ped ba)
		{
			if (ba != null)
			{
				return ba.Exists();
			}
			return false;
		}

		internal bool PedIsAlive(Ped ba)
		{
			if (ba != null && ba.Exists())
			{
				return !ba.IsDead;
			}
			return false;
		}

		internal string GetRadialEntryId(RadialMenuUI.RadialEntryDef ba)
		{
			return ba.Id;
		}

		internal bool HasStrategy(StrategySpec ba)
		{
			return ba != null;
		}

		internal bool HasArrivalTg(StrategySpec ba)
		{
			return string.Equals(ba.Arrival, StringTable.TG(), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A dg arrival counts only when Firing is not the firing value. For dg strategies, this
		/// and HasFiring never both return true.
		/// </summary>
		internal bool HasArrivalDgNotFiring(StrategySpec ba)
		{
			if (string.Equals(ba.Arrival, StringTable.dg(), StringComparison.OrdinalIgnoreCase))
			{
				return !string.Equals(ba.Firing, StringTable.bdg(), StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}

		internal bool HasFiring(StrategySpec ba)
		{
			return string.Equals(ba.Firing, StringTable.bdg(), StringComparison.OrdinalIgnoreCase);
		}

		internal bool HasArrivalDh(StrategySpec ba)
		{
			return string.Equals(ba.Arrival, StringTable.dh(), StringComparison.OrdinalIgnoreCase);
		}

		internal bool HasArrivalDi(StrategySpec ba)
		{
			return string.Equals(ba.Arrival, StringTable.di(), StringComparison.OrdinalIgnoreCase);
		}

		internal int GetStrategyCost(StrategySpec ba)
		{
			// Negative costs clamp to 0. For example, Cost -5 gives 0 and Cost 12 gives 12.
			return Math.Max(0, ba.Cost);
		}

		internal bool IsNotBlank(string ba)
		{
			return !string.IsNullOrWhiteSpace(ba);
		}

		internal string TrimInput(string ba)
		{
			// A null input throws NullReferenceException.
			return ba.Trim();
		}

		internal bool HasMultipleMatches(string ba)
		{
			// True when the model has at least 2 seats; a single-seat model gives false.
			return ReinforcementPlanner.GetModelSeats(ba) >= 2;
		}

		internal bool PedIsNonPlayerExisting(Ped ba)
		{
			if (ba != null && ba.Exists())
			{
				return !ba.IsPlayer;
			}
			return false;
		}

		internal void HoldBattleGetaway(IReadOnlyCollection<int> ba)
		{
			// PedQuery.A runs on the handles before the combat hold is applied.
			PedQuery.A(ba);
			CombatRelationshipUtils.HoldBattleGetawayActors(ba);
		}

		internal bool PedIsNeverTarget(Ped ba)
		{
			return false;
		}

		internal string GetNullString()
		{
			return null;
		}

		internal bool IsNotBlankInput(string ba)
		{
			return !string.IsNullOrWhiteSpace(ba);
		}

		internal bool IsNotBlankValue(string ba)
		{
			return !string.IsNullOrWhiteSpace(ba);
		}

		internal bool IsNotBlankText(string ba)
		{
			return !string.IsNullOrWhiteSpace(ba);
		}

		internal bool IsNotBlankEntry(string ba)
		{
			return !string.IsNullOrWhiteSpace(ba);
		}

		internal bool IsPlayerGangRef(GangProfile ba)
		{
			return string.Equals(ba.RefName, StringTable.TextSlot330(), StringComparison.OrdinalIgnoreCase);
		}

		internal bool IsSpawnStep(StepDefinition ba)
		{
			if (ba != null)
			{
				return string.Equals(ba.Type, StringTable.auF(), StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}

		internal bool StepHasSpawnActor(StepDefinition ba)
		{
			if (ba?.ActorActions != null)
			{
				// The delegate is built from Instance on first use and stored in the static field,
				// so later calls reuse it.
				return ba.ActorActions.Values.Any(ActorActionIsSpawn ?? (ActorActionIsSpawn = Instance.IsSpawnAction));
			}
			return false;
		}

		internal bool IsSpawnAction(ActorAction ba)
		{
			if (ba != null)
			{
				return string.Equals(ba.Type, StringTable.bCn(), StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}

		internal bool IsNotExcludedKey(string ba)
		{
			// Rejects two keys case-insensitively. A null key passes.
			if (!string.Equals(ba, StringTable.ip(), StringComparison.OrdinalIgnoreCase))
			{
				return !string.Equals(ba, StringTable.iQ(), StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}

		internal bool StepHasMoveActor(StepDefinition ba)
		{
			if (ba?.ActorActions != null)
			{
				return ba.ActorActions.Values.Any(ActorActionIsMove ?? (ActorActionIsMove = Instance.IsMoveAction));
			}
			return false;
		}

		internal bool IsMoveAction(ActorAction ba)
		{
			if (ba != null)
			{
				// Prefix match, case-insensitive. A null Type gives false.
				return ba.Type?.StartsWith(StringTable.bQH(), StringComparison.OrdinalIgnoreCase) ?? false;
			}
			return false;
		}

		internal bool IsNotBlankEnd(string ba)
		{
			return !string.IsNullOrWhiteSpace(ba);
		}

		internal bool IsUsableWeapon(Weapon ba)
		{
			// Stricter than IsArmed: the weapon must be present and outside the Unarmed, Melee and
			// Thrown groups.
			if (ba != null && ba.IsPresent && ba.Hash != WeaponHash.Unarmed && ba.Group != WeaponGroup.Unarmed && ba.Group != WeaponGroup.Melee)
			{
				return ba.Group != WeaponGroup.Thrown;
			}
			return false;
		}

		/// <summary>True for a handle whose entity no longer exists.</summary>
		internal bool IsPedHandleGone(int ba)
		{
			return !GTA.Native.Function.Call<bool>(GTA.Native.Hash.DOES_ENTITY_EXIST, ba);
		}

		internal bool IsReactiveAIState(StateBase ba)
		{
			return ba is StateReactiveAI;
		}

		/// <summary>None and Civil are not gangs a player can belong to.</summary>
		internal bool IsRealGang(GangId ba)
		{
			if (ba != GangId.None)
			{
				return ba != GangId.Civil;
			}
			return false;
		}

		internal bool IsLivePedE(Ped ba)
		{
			if (ba != null && ba.Exists())
			{
				return !ba.IsDead;
			}
			return false;
		}

		internal bool IsArrestActive(Interaction ba)
		{
			return ba?.IsGangArrestActive ?? false;
		}
	}

	/// <summary>
	/// The help entry of the faction menu: shows the open menu's title again with the control
	/// hints, even when the same prompt is already up.
	/// </summary>
	private void BH()
	{
		currentFactionKey = null;
		ShowPrompt(string.Concat(GetMenuLabel(currentLocation), StringTable.TextSlot63(), BuildHelpText()));
	}

	/// <summary>
	/// Ends the down state from the down menu. With standUp the player gets up where he lies,
	/// his health set just above the down window so the next tick does not put him down again;
	/// otherwise the player takes over target and the downed body stays behind. Nothing happens
	/// outside the down state, during the hospital transport, or for a target that is gone or
	/// dead.
	/// </summary>
	private void A(bool standUp, Ped target)
	{
		if (!isDownActive || dst != null)
		{
			return;
		}
		if (!standUp && (target == null || !target.Exists() || target.IsDead))
		{
			return;
		}
		if (standUp)
		{
			Game.Player.Character.Health = ComputeDownHealth(Game.Player.Character) + 1;
		}
		ResetDownState();
		if (!standUp)
		{
			TryTakeOverPed(target, true);
		}
	}

	/// <summary>The speaker TryStartAmbientInteraction checks, for its rejection log.</summary>
	private struct OwnerPed
	{
		public InteractVScript Owner;

		public Ped Ped;
	}

	/// <summary>The interaction index ApplyInteractionTags hands to each of its peds.</summary>
	private struct IndexHolder
	{
		public int Index;
	}

	/// <summary>The target every staggered police reaction of one interaction is aimed at.</summary>
	private struct AllyScheduleContext
	{
		public InteractVScript Owner;

		public Ped Ped;
	}

	/// <summary>The running nearest-ped search of TrackNearestPed: the ped closest to Target so far.</summary>
	private struct InteractionCandidate
	{
		public Interaction Interaction;

		public Ped Target;

		public float Distance;

		public Ped Candidate;
	}

	/// <summary>The running count of CountOccupant.</summary>
	private struct CountHolder
	{
		public int Count;
	}

	/// <summary>Three values carried together, such as a ped with its rank and weight.</summary>
	private readonly struct Triple<TFirst, TSecond, TThird>
	{
		public readonly TFirst First;

		public readonly TSecond Second;

		public readonly TThird Third;

		public Triple(TFirst first, TSecond second, TThird third)
		{
			First = first;
			Second = second;
			Third = third;
		}
	}
}
