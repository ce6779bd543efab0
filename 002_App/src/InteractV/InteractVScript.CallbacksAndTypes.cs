/*
 * Connects radial-menu choices and other callbacks of the script to the collaborators it holds:
 * ambientDirector, ambientDirector2, gangRegistry, territory, hostageController, dragController
 * and radialMenuManager. Most methods here forward one call and, where they use ?., return false,
 * 0 or an empty list when that collaborator is null. A group of gang-profile predicates tests a
 * profile's GroupType and other text against StringTable entries, ignoring case. Only when that
 * test passes does it ask PedUtils whether the gang has any model hashes. Per-ped helpers take
 * small structs by ref, so a caller can carry an index, a target, a running nearest-ped search or
 * a count across calls. Nested data types and a static cache of delegates back the rest of the
 * class.
 */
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
	/// <summary>
	/// The primary, secondary, tertiary and quaternary handlers ignore result and each play one
	/// animation, named by its own StringTable entry.
	/// </summary>
	private void HandlePrimaryRadialOption(RadialMenuUI.RadialMenuResult result)
	{
		PlayAnimation(StringTable.qF());
	}

	private void HandleSecondaryRadialOption(RadialMenuUI.RadialMenuResult result)
	{
		PlayAnimation(StringTable.qf());
	}

	private void HandleTertiaryRadialOption(RadialMenuUI.RadialMenuResult result)
	{
		PlayAnimation(StringTable.qG());
	}

	private void HandleQuaternaryRadialOption(RadialMenuUI.RadialMenuResult result)
	{
		PlayAnimation(StringTable.qg());
	}

	/// <summary>
	/// Passes the chosen variant id to ambientDirector2 as a group order. When there is no
	/// director, nothing happens.
	/// </summary>
	private void HandleConvoyRadialOption(RadialMenuUI.RadialMenuResult result)
	{
		ambientDirector2?.ApplyGroupOrder(result.VariantId);
	}

	/// <summary>
	/// VariantId is compared with one StringTable entry per command, in order, and the first match
	/// runs. An id that matches none of the seven does nothing. Apart from BeginTargeting, every
	/// branch goes through ambientDirector2 and is skipped when it is null.
	/// </summary>
	private void HandleMainRadialMenu(RadialMenuUI.RadialMenuResult result)
	{
		if (result.VariantId == StringTable.TextSlot98())
		{
			ambientDirector2?.DismissFollowers();
		}
		else if (result.VariantId == StringTable.TextSlot96())
		{
			BeginTargeting();
		}
		else if (result.VariantId == StringTable.TextSlot258())
		{
			ambientDirector2?.MoveFollowersToTarget();
		}
		else if (result.VariantId == StringTable.TextSlot261())
		{
			ambientDirector2?.RunFollowersToTarget();
		}
		else if (result.VariantId == StringTable.TextSlot94())
		{
			ambientDirector2?.RecruitNearbyGang();
		}
		else if (result.VariantId == StringTable.TextSlot179())
		{
			ambientDirector2?.StartGangRecruitment();
		}
		else if (result.VariantId == StringTable.TextSlot268())
		{
			ambientDirector2?.AttemptCommandOnFollowers();
		}
	}

	/// <summary>
	/// The exit and close options both end in ClearFocus, so they behave the same.
	/// </summary>
	private void HandleExitRadialOption(RadialMenuUI.RadialMenuResult result)
	{
		ClearFocus();
	}

	private void HandleCloseRadialOption(RadialMenuUI.RadialMenuResult result)
	{
		ClearFocus();
	}

	/// <summary>
	/// The variant id is handed on unchanged as the command for ambientDirector2.
	/// </summary>
	private void HandleConquestRadialOption(RadialMenuUI.RadialMenuResult result)
	{
		ambientDirector2?.DispatchCommand(result.VariantId);
	}

	private void HandleHelpRadialOption(RadialMenuUI.RadialMenuResult result)
	{
		ShowFactionMenuHelp();
	}

	/// <summary>
	/// The chosen variant id becomes the argument of ApplyConquestProposalScale.
	/// </summary>
	private void HandleTargetRadialOption(RadialMenuUI.RadialMenuResult result)
	{
		ApplyConquestProposalScale(result.VariantId);
	}

	/// <summary>
	/// Asks radialMenuManager to close the menu rather than closing it here. With no manager,
	/// nothing happens.
	/// </summary>
	private void HandleDismissRadialOption(RadialMenuUI.RadialMenuResult result)
	{
		radialMenuManager?.RequestClose();
	}

	private void LogDebugMessage(string message)
	{
		DebugUtils.Log(config, message);
	}

	/// <summary>
	/// config is read without a null check, unlike TryConquestInteract, which uses
	/// config?.Language.
	/// </summary>
	private string GetLanguage()
	{
		return config.Language;
	}

	/// <summary>
	/// Every notification goes through DisplayHelpText with the same arguments, 9000 and true,
	/// whatever the message.
	/// </summary>
	private void ShowNotification(string message)
	{
		DisplayHelpText(message, 9000, true);
	}

	/// <summary>
	/// A patrol is spawned at the reported position through ambientDirector, not ambientDirector2.
	/// </summary>
	private void ReportPlayerPosition(Vector3 position)
	{
		ambientDirector?.SpawnPatrolAt(position);
	}

	/// <summary>
	/// The count is the size of ambientDirector2's follower list. Both a null director and a null
	/// list give 0. For example, three followers give 3.
	/// </summary>
	private int GetActiveConquestCount()
	{
		return ambientDirector2?.GetFollowers()?.Count ?? 0;
	}

	/// <summary>
	/// The encounter is registered as a convoy with the same attacker, defender, position and
	/// handle collections. gangRegistry is not null-checked here.
	/// </summary>
	private void RegisterGangEncounter(GangId attacker, GangId defender, Vector3 position, IReadOnlyCollection<int> pedHandles, IReadOnlyCollection<int> vehicleHandles)
	{
		gangRegistry.RegisterConvoy(attacker, defender, position, pedHandles, vehicleHandles);
	}

	/// <summary>
	/// The result is whatever StartEventAtWithResponder returns for the event name, position,
	/// responder group and target.
	/// </summary>
	private bool TryStartPedTask(string eventName, Vector3 position, string responderGroupRef, Ped target)
	{
		return gangRegistry.StartEventAtWithResponder(eventName, position, responderGroupRef, target);
	}

	private void RefreshTerritoryBlips()
	{
		territory?.RefreshTerritoryBlipVisibility();
	}

	private void ApplyGangStatus(GangId gang, string modelName, bool randomizeOutfit)
	{
		ChangePlayerGang(gang, modelName, randomizeOutfit);
	}

	/// <summary>
	/// With no gangRegistry, a new empty list comes back on each call, so callers can enumerate
	/// without a null check.
	/// </summary>
	private List<(int, string)> GetGangRosterEntries()
	{
		return gangRegistry?.ListActiveMissions() ?? new List<(int, string)>();
	}

	/// <summary>
	/// The ped handle is passed to AbortMissionByHandle. With no registry, nothing happens.
	/// </summary>
	private void RemoveGangMember(int handle)
	{
		gangRegistry?.AbortMissionByHandle(handle);
	}

	private void ClearGangRoster()
	{
		gangRegistry?.ResetAll();
	}

	/// <summary>
	/// Returns whatever GetTrackedPeds returns, without filtering.
	/// </summary>
	private IReadOnlyList<Ped> GetNearbyPeds()
	{
		return GetTrackedPeds();
	}

	/// <summary>
	/// The count comes from CleanupAreaNow, so every read of this value also runs that call on the
	/// registry.
	/// </summary>
	private int GetGangMemberCount()
	{
		// Returns 0 when gangRegistry is missing.
		return gangRegistry?.CleanupAreaNow() ?? 0;
	}

	/// <summary>
	/// Passes 50f to the GetNearbyPeds overload that takes a float; the overload without arguments,
	/// above, returns the tracked peds.
	/// </summary>
	private IReadOnlyList<Ped> GetPedsWithinRange()
	{
		return GetNearbyPeds(50f);
	}

	/// <summary>
	/// The answer is TryTakeOverPed with false as its second argument. LeaveDownState calls the
	/// same method with true when it actually hands the ped over.
	/// </summary>
	private bool IsPedEligibleForGang(Ped ped)
	{
		return TryTakeOverPed(ped, false);
	}

	private void ResetEncounter()
	{
		LoadScenes();
	}

	/// <summary>
	/// Calls ExtendDeadline on ambientDirector2; with no director, nothing happens.
	/// </summary>
	private void ClearConquestState()
	{
		ambientDirector2?.ExtendDeadline();
	}

	/// <summary>
	/// With no ambientDirector2 the convoy is never started and the result is false.
	/// </summary>
	private bool TryStartConvoy(ConquestVehicleConvoyContext context)
	{
		if (ambientDirector2 != null)
		{
			return ambientDirector2.StartConquestConvoy(context);
		}
		return false;
	}

	private bool IsPedEligibleForInteraction(Ped ped)
	{
		return TryTakeOverPed(ped, false);
	}

	/// <summary>
	/// A missing dragController counts as not interdicted.
	/// </summary>
	private bool IsInterdicted()
	{
		if (dragController != null)
		{
			return dragController.IsActive();
		}
		return false;
	}

	/// <summary>
	/// The interdiction check runs before TryBeginRestraint, so no restraint is begun while the
	/// drag controller is active. This also requires hostageController to be set.
	/// </summary>
	private bool CanInteractWith(Ped attacker, Ped target)
	{
		if (IsInterdicted())
		{
			return false;
		}
		return hostageController.TryBeginRestraint(attacker, target);
	}

	/// <summary>
	/// When interdicted, reason carries a message localized to the configured language and the gate is
	/// not consulted. A null config passes a null language to Pick.
	/// </summary>
	private bool TryConquestInteract(Ped attacker, Ped target, out string reason)
	{
		if (IsInterdicted())
		{
			reason = LocalizationUtils.Pick(StringTable.qH(), StringTable.qh(), config?.Language);
			return false;
		}
		// When not interdicted, both the result and reason come from ValidateInteraction.
		// hostageController must then be set, because it is used without a null check.
		return hostageController.ValidateInteraction(attacker, target, out reason);
	}

	/// <summary>
	/// A null hostageController reads as a closed gate.
	/// </summary>
	private bool IsInteractionGateOpen()
	{
		if (hostageController != null)
		{
			return hostageController.IsActive;
		}
		return false;
	}

	/// <summary>
	/// Assumes dragController is set; it is not null-checked here as it is in IsInterdicted.
	/// </summary>
	private bool TryCombatInteract(Ped dragger, Ped target, Step mode)
	{
		return dragController.Start(dragger, target, mode);
	}

	/// <summary>
	/// Like TryCombatInteract, this needs dragController to be set. CanStart fills failureReason.
	/// </summary>
	private bool TryCombatInteractWithReason(Ped dragger, Ped target, out string failureReason)
	{
		return dragController.CanStart(dragger, target, out failureReason);
	}

	/// <summary>
	/// The hostage controller is checked first and wins when active. Otherwise the drag controller
	/// decides. A missing controller counts as not blocking, so with both null this returns
	/// false.
	/// </summary>
	private bool IsAnyGateBlocking()
	{
		// Worked cases: hostage active gives true whatever the drag state; hostage null or
		// inactive with drag active gives true; hostage inactive with no drag controller gives
		// false.
		if (hostageController == null || !hostageController.IsActive)
		{
			if (dragController != null)
			{
				return dragController.IsActive();
			}
			return false;
		}
		return true;
	}

	private bool IsConquestParticipant(Ped ped)
	{
		// Comparing the nullable result with true turns a missing director into false.
		return ambientDirector2?.TryEnlistBystander(ped) == true;
	}

	private bool IsHostileGang(GangId gangId)
	{
		// None and Civil are rejected before the loadout lookup. The gang must then have a
		// non-null profile in config.GangLoadouts whose GroupType matches the table entry gr.
		// Unlike IsGangWithModels, no model hashes are needed here.
		GangProfile value;
		return gangId != GangId.None && gangId != GangId.Civil && config.GangLoadouts.TryGetValue(gangId, out value) && value != null && string.Equals(value.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// GroupType is compared case-insensitively. A matching type still fails when the gang has no
	/// model hashes. profile must be non-null here; only the IsNonNull and IsNamed variants accept null.
	/// </summary>
	private bool IsSecondaryGangWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	/// <summary>
	/// Each predicate from here down matches GroupType against either gr or Ij, ignoring case, and
	/// only then calls PedUtils.GetModelHashesForGang, so the lookup never runs for a profile of
	/// another type. A gang with an empty hash list fails even when its type matches.
	/// </summary>
	private bool IsGangWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsSignatureGangWithModels(GangProfile profile)
	{
		// The Aptitude?.Signature step passes null to the comparison, instead of throwing, when
		// the profile has no Aptitude.
		if (string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase) && string.Equals(profile.Aptitude?.Signature, StringTable.qI(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsAltSignatureGangWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase) && string.Equals(profile.Aptitude?.Signature, StringTable.qi(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsSecondaryGroupWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsGroupWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsTertiaryGroupWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsTertiaryGangWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsQuaternaryGroupWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsQuaternaryGangWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsQuinaryGroupWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsQuinaryGangWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsSenaryGroupWithModels(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsNonReferenceGroupWithModels(GangProfile profile)
	{
		// The RefName test is negated: an Ij profile whose RefName equals qJ, ignoring case, is
		// rejected even when it has models.
		if (string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase) && !string.Equals(profile.RefName, StringTable.qJ(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsGangWithModelsAlt(GangProfile profile)
	{
		if (string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsNonNullSecondaryGang(GangProfile profile)
	{
		// These three Non-null variants return false for a null profile instead of throwing.
		if (profile != null && string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsNonNullGang(GangProfile profile)
	{
		if (profile != null && string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsNamedGangWithModels(GangProfile profile)
	{
		// Three text tests must all pass: RefName against qj, then GroupType against Hi, a third
		// group type that the other predicates do not use.
		if (profile != null && string.Equals(profile.RefName, StringTable.qj(), StringComparison.OrdinalIgnoreCase) && string.Equals(profile.GroupType, StringTable.Hi(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	private bool IsNonNullGangWithModels(GangProfile profile)
	{
		if (profile != null && string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
		{
			return PedUtils.GetModelHashesForGang(config, profile.GangId).Count > 0;
		}
		return false;
	}

	/// <summary>
	/// Writes two formatted lines through DebugUtils.LogState, both carrying the speaker's handle
	/// and the second also the reason. With no ped, Ped?.Handle is null, which string.Format
	/// renders as empty. The method always returns false, so a caller can log and reject in one
	/// return.
	/// </summary>
	private bool LogPedHandleState(string reason, ref InteractVScript.OwnerPed speaker)
	{
		DebugUtils.LogState(config, string.Format(StringTable.qK(), speaker.Ped?.Handle), string.Format(StringTable.qk(), speaker.Ped?.Handle, reason));
		return false;
	}

	private static void ReleasePedHandle(Ped ped, ref InteractVScript.IndexHolder holder)
	{
		// Only a ped that exists and is alive has its handle reserved under holder.Index. Other
		// peds are skipped without a message.
		if (ped != null && ped.Exists() && !ped.IsDead)
		{
			PedQuery.Reserve(ped.Handle, holder.Index);
		}
	}

	private void ApplyPoliceReaction(Ped ped, int delay, ref InteractVScript.AllyScheduleContext context)
	{
		if (ped == null || !ped.Exists() || ped.IsDead)
		{
			return;
		}
		// Falls back to defaultPoliceReaction when the ped has no gang profile or its profile has no
		// PoliceReaction.
		PoliceReactionProfile profile = PedQuery.GetGangProfile(config, ped)?.PoliceReaction ?? defaultPoliceReaction;
		// context.Ped is the target shared by every reaction of the interaction, and delay is
		// passed through unchanged.
		StartPoliceReaction(ped, context.Ped, profile, delay);
	}

	/// <summary>
	/// A null, missing or dead ped is never armed.
	/// </summary>
	internal static bool IsArmed(Ped ped)
	{
		if (ped == null || !ped.Exists() || ped.IsDead)
		{
			return false;
		}
		WeaponHash hash = ped.Weapons.Current.Hash;
		// Only the current weapon counts. Unarmed and the stun gun both read as not armed, and any
		// other hash reads as armed.
		if (hash != WeaponHash.Unarmed)
		{
			return hash != WeaponHash.StunGun;
		}
		return false;
	}

	private static void TrackNearestPed(Ped ped, ref InteractVScript.InteractionCandidate search)
	{
		// The player, dead or missing peds, and peds whose handle is in the interaction's
		// ExitedActors are never candidates.
		if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || search.Interaction.ExitedActors.Contains(ped.Handle))
		{
			return;
		}
		// search.Target is read without a null check, so the caller must set it. The caller's
		// starting Distance is the cutoff; a large starting value lets the first valid ped win.
		float distance = search.Target.Position.DistanceTo(ped.Position);
		// The comparison is strict, so on a tie the earlier ped stays. For example, with Distance
		// 10, a ped at 7 becomes Candidate and Distance drops to 7; a later ped also at 7 leaves
		// both unchanged.
		if (distance < search.Distance)
		{
			search.Distance = distance;
			search.Candidate = ped;
		}
	}

	private static void CountOccupant(Ped ped, ref InteractVScript.CountHolder counter)
	{
		// Only living, non-player peds are counted. PedQuery.ReleasePedSeat runs for each of them before the
		// count rises.
		if (ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer)
		{
			PedQuery.ReleasePedSeat(ped, null, VehicleSeat.None);
			counter.Count++;
		}
	}

	/// <summary>
	/// The gang comes from PedQuery.GetGangId with the current config. A null, missing or dead ped
	/// is never a cop. IsCopPedAlive below makes the same test.
	/// </summary>
	private bool IsCopPed(Ped ped)
	{
		if (ped != null && ped.Exists() && !ped.IsDead)
		{
			return PedQuery.GetGangId(config, ped) == GangId.Cop;
		}
		return false;
	}

	private bool IsCopPedAlive(Ped ped)
	{
		if (ped != null && ped.Exists() && !ped.IsDead)
		{
			return PedQuery.GetGangId(config, ped) == GangId.Cop;
		}
		return false;
	}

	/// <summary>
	/// Stands the player up by ending the down state through LeaveDownState.
	/// </summary>
	private void SetPlayerBlocked()
	{
		LeaveDownState(true, null);
	}

	/// <summary>
	/// Ends the down state by handing the player over to ped. LeaveDownState ignores the call when
	/// ped is null, gone or dead.
	/// </summary>
	private void SetPedBlocked(Ped ped)
	{
		LeaveDownState(false, ped);
	}

	/// <summary>
	/// An interaction is allowed unless blockedInteractions contains it.
	/// </summary>
	private bool IsInteractionAllowed(Interaction interaction)
	{
		return !blockedInteractions.Contains(interaction);
	}

	private void LogMessage(string message)
	{
		DebugUtils.Log(config, message);
	}

	/// <summary>
	/// Plain data holders follow. They have no behavior, and their fields are set and read by
	/// callers of this class.
	/// </summary>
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

		/// <summary>
		/// The Lines reference is readonly and made once per instance, but its contents can still
		/// be added to or cleared.
		/// </summary>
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

	/// <summary>
	/// Every field is readonly, so a snapshot keeps the values it was built with. Reading it later
	/// does not query the ped again, even after the ped has changed or died.
	/// </summary>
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

	/// <summary>
	/// Groups a ped and its state machine with a target position, a vehicle, a seat and whether the
	/// ped drives.
	/// </summary>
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
		/// <summary>
		/// The static delegate fields are caches: a field stays null until first use, is then set
		/// to a method of Instance, and is reused on later calls. StepHasSpawnActor and
		/// StepHasMoveActor fill ActorActionIsSpawn and ActorActionIsMove this way.
		/// </summary>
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

		/// <summary>
		/// A single shared instance whose methods the cached delegates point to.
		/// </summary>
		public static readonly InteractVScript.PredicateCache Instance = new InteractVScript.PredicateCache();

		internal bool PedExistsAndValid(Ped ped)
		{
			if (ped != null)
			{
				return ped.Exists();
			}
			return false;
		}

		internal bool PedIsAlive(Ped ped)
		{
			if (ped != null && ped.Exists())
			{
				return !ped.IsDead;
			}
			return false;
		}

		internal string GetRadialEntryId(RadialMenuUI.RadialEntryDef entry)
		{
			return entry.Id;
		}

		internal bool HasStrategy(StrategySpec strategy)
		{
			return strategy != null;
		}

		internal bool HasArrivalTg(StrategySpec strategy)
		{
			return string.Equals(strategy.Arrival, StringTable.TG(), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True only when Arrival matches dg and Firing does not match bdg; HasFiring tests that
		/// same Firing value on its own.
		/// </summary>
		internal bool HasArrivalDgNotFiring(StrategySpec strategy)
		{
			if (string.Equals(strategy.Arrival, StringTable.dg(), StringComparison.OrdinalIgnoreCase))
			{
				return !string.Equals(strategy.Firing, StringTable.bdg(), StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}

		internal bool HasFiring(StrategySpec strategy)
		{
			return string.Equals(strategy.Firing, StringTable.bdg(), StringComparison.OrdinalIgnoreCase);
		}

		internal bool HasArrivalDh(StrategySpec strategy)
		{
			return string.Equals(strategy.Arrival, StringTable.dh(), StringComparison.OrdinalIgnoreCase);
		}

		internal bool HasArrivalDi(StrategySpec strategy)
		{
			return string.Equals(strategy.Arrival, StringTable.di(), StringComparison.OrdinalIgnoreCase);
		}

		internal int GetStrategyCost(StrategySpec strategy)
		{
			// Negative costs are clamped to zero: a cost of -5 gives 0, and a cost of 12 gives 12.
			return Math.Max(0, strategy.Cost);
		}

		internal bool IsNotBlank(string value)
		{
			return !string.IsNullOrWhiteSpace(value);
		}

		/// <summary>
		/// value must not be null, because Trim is called on it directly.
		/// </summary>
		internal string TrimInput(string value)
		{
			return value.Trim();
		}

		internal bool HasMultipleMatches(string modelName)
		{
			// True when ReinforcementPlanner reports two or more seats for the model: 1 gives
			// false, 4 gives true.
			return ReinforcementPlanner.GetModelSeats(modelName) >= 2;
		}

		internal bool PedIsNonPlayerExisting(Ped ped)
		{
			if (ped != null && ped.Exists())
			{
				return !ped.IsPlayer;
			}
			return false;
		}

		internal void HoldBattleGetaway(IReadOnlyCollection<int> handles)
		{
			// PedQuery.ExcludeFromGetaway runs on the handles before the combat hold is applied.
			PedQuery.ExcludeFromGetaway(handles);
			CombatRelationshipUtils.HoldBattleGetawayActors(handles);
		}

		internal bool PedIsNeverTarget(Ped ped)
		{
			return false;
		}

		internal string GetNullString()
		{
			return null;
		}

		internal bool IsNotBlankInput(string value)
		{
			return !string.IsNullOrWhiteSpace(value);
		}

		internal bool IsNotBlankValue(string value)
		{
			return !string.IsNullOrWhiteSpace(value);
		}

		internal bool IsNotBlankText(string value)
		{
			return !string.IsNullOrWhiteSpace(value);
		}

		internal bool IsNotBlankEntry(string value)
		{
			return !string.IsNullOrWhiteSpace(value);
		}

		internal bool IsPlayerGangRef(GangProfile profile)
		{
			// profile is not null-checked; RefName is compared with TextSlot330, ignoring case.
			return string.Equals(profile.RefName, StringTable.TextSlot330(), StringComparison.OrdinalIgnoreCase);
		}

		internal bool IsSpawnStep(StepDefinition step)
		{
			if (step != null)
			{
				return string.Equals(step.Type, StringTable.auF(), StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}

		internal bool StepHasSpawnActor(StepDefinition step)
		{
			if (step?.ActorActions != null)
			{
				// Any stops at the first spawn action, so later actions in the step are not
				// examined.
				return step.ActorActions.Values.Any(ActorActionIsSpawn ?? (ActorActionIsSpawn = Instance.IsSpawnAction));
			}
			return false;
		}

		internal bool IsSpawnAction(ActorAction action)
		{
			if (action != null)
			{
				return string.Equals(action.Type, StringTable.bCn(), StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}

		internal bool IsNotExcludedKey(string key)
		{
			// A key is rejected when it matches either ip or iQ, ignoring case; any other key,
			// including null, is compared against both.
			if (!string.Equals(key, StringTable.ip(), StringComparison.OrdinalIgnoreCase))
			{
				return !string.Equals(key, StringTable.iQ(), StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}

		internal bool StepHasMoveActor(StepDefinition step)
		{
			if (step?.ActorActions != null)
			{
				return step.ActorActions.Values.Any(ActorActionIsMove ?? (ActorActionIsMove = Instance.IsMoveAction));
			}
			return false;
		}

		internal bool IsMoveAction(ActorAction action)
		{
			if (action != null)
			{
				// This is a prefix test, so every Type that starts with bQH counts as a move. A
				// null Type gives false through ?? false.
				return action.Type?.StartsWith(StringTable.bQH(), StringComparison.OrdinalIgnoreCase) ?? false;
			}
			return false;
		}

		internal bool IsNotBlankEnd(string value)
		{
			return !string.IsNullOrWhiteSpace(value);
		}

		internal bool IsUsableWeapon(Weapon weapon)
		{
			// A usable weapon must be present and must not be unarmed, melee or thrown.
			if (weapon != null && weapon.IsPresent && weapon.Hash != WeaponHash.Unarmed && weapon.Group != WeaponGroup.Unarmed && weapon.Group != WeaponGroup.Melee)
			{
				return weapon.Group != WeaponGroup.Thrown;
			}
			return false;
		}

		/// <summary>True for a handle whose entity no longer exists.</summary>
		internal bool IsPedHandleGone(int handle)
		{
			// The check goes to the game's DOES_ENTITY_EXIST native, so it reflects the live
			// entity rather than any cached ped object.
			return !GTA.Native.Function.Call<bool>(GTA.Native.Hash.DOES_ENTITY_EXIST, handle);
		}

		internal bool IsReactiveAIState(StateBase state)
		{
			return state is StateReactiveAI;
		}

		/// <summary>None and Civil are not gangs a player can belong to.</summary>
		internal bool IsRealGang(GangId gangId)
		{
			if (gangId != GangId.None)
			{
				return gangId != GangId.Civil;
			}
			return false;
		}

		internal bool IsLivePedE(Ped ped)
		{
			if (ped != null && ped.Exists())
			{
				return !ped.IsDead;
			}
			return false;
		}

		internal bool IsArrestActive(Interaction interaction)
		{
			// A null interaction reads as no active arrest.
			return interaction?.IsGangArrestActive ?? false;
		}
	}

	/// <summary>
	/// The help entry of the faction menu: shows the open menu's title again with the control
	/// hints, even when the same prompt is already up.
	/// </summary>
	private void ShowFactionMenuHelp()
	{
		// currentFactionKey is cleared before the prompt is built.
		currentFactionKey = null;
		// The prompt joins three parts in this order: the label for currentLocation, the
		// TextSlot63 string, and BuildHelpText.
		ShowPrompt(string.Concat(GetMenuLabel(currentLocation), StringTable.TextSlot63(), BuildHelpText()));
	}

	/// <summary>
	/// Ends the down state from the down menu. With standUp the player gets up where he lies,
	/// his health set just above the down window so the next tick does not put him down again;
	/// otherwise the player takes over target and the downed body stays behind. Nothing happens
	/// outside the down state, during the hospital transport, or for a target that is gone or
	/// dead.
	/// </summary>
	private void LeaveDownState(bool standUp, Ped target)
	{
		// isDownActive must be set, and hospitalSpawn must be null.
		if (!isDownActive || hospitalSpawn != null)
		{
			return;
		}
		// The target is checked only on the takeover path; with standUp, target is ignored.
		if (!standUp && (target == null || !target.Exists() || target.IsDead))
		{
			return;
		}
		if (standUp)
		{
			// For example, if ComputeDownHealth returns 120, health becomes 121. The health is set
			// before ResetDownState runs.
			Game.Player.Character.Health = ComputeDownHealth(Game.Player.Character) + 1;
		}
		// The down state is reset before any takeover, so TryTakeOverPed runs with the down state
		// already ended.
		ResetDownState();
		if (!standUp)
		{
			TryTakeOverPed(target, true);
		}
	}

	/// <summary>The speaker TryStartAmbientInteraction checks, for its rejection log.</summary>
	private struct OwnerPed
	{
		/// <summary>
		/// Owner is the script; Ped is the speaker whose handle LogPedHandleState prints.
		/// </summary>
		public InteractVScript Owner;

		public Ped Ped;
	}

	/// <summary>The interaction index ApplyInteractionTags hands to each of its peds.</summary>
	private struct IndexHolder
	{
		/// <summary>
		/// Passed by ref, so ReleasePedHandle reads the caller's index directly.
		/// </summary>
		public int Index;
	}

	/// <summary>The target every staggered police reaction of one interaction is aimed at.</summary>
	private struct AllyScheduleContext
	{
		/// <summary>
		/// Owner is the script; Ped is the target that ApplyPoliceReaction passes to
		/// StartPoliceReaction.
		/// </summary>
		public InteractVScript Owner;

		public Ped Ped;
	}

	/// <summary>The running nearest-ped search of TrackNearestPed: the ped closest to Target so far.</summary>
	private struct InteractionCandidate
	{
		/// <summary>
		/// Interaction supplies the ExitedActors to skip, Target is the point measured from, and
		/// Distance and Candidate hold the best match so far.
		/// </summary>
		public Interaction Interaction;

		public Ped Target;

		public float Distance;

		public Ped Candidate;
	}

	/// <summary>The running count of CountOccupant.</summary>
	private struct CountHolder
	{
		/// <summary>
		/// Passed by ref, so each call to CountOccupant adds to the caller's own counter.
		/// </summary>
		public int Count;
	}

	/// <summary>Three values carried together, such as a ped with its rank and weight.</summary>
	private readonly struct Triple<TFirst, TSecond, TThird>
	{
		public readonly TFirst First;

		public readonly TSecond Second;

		public readonly TThird Third;

		/// <summary>
		/// All three values are fixed at construction; the cached ActorEntry delegates read a Ped,
		/// an int rank and a float weight from them.
		/// </summary>
		public Triple(TFirst first, TSecond second, TThird third)
		{
			First = first;
			Second = second;
			Third = third;
		}
	}
}
