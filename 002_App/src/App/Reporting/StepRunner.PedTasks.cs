/*
 * Keeps per-ped task records and vehicle group records, and decides which peds may still take
 * part. Most of the predicates check that a ped exists, is alive, and is neither in
 * assignedHandles nor engaged or assigned elsewhere. The assignedHandles set is shared:
 * ProcessDeadOrFleeingPeds and ReleaseTask both add handles to it, so any ped added there is
 * rejected by the later checks that read it. ReleaseTask puts a task in the Sitting stance, moves
 * its active ped to a follow state and resets the assignment modes of the task's peds.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.Threading.Tasks;
using GTA; using GTA.Math; using GTA.Native;
using InteractV.Configuration; using InteractV.Models; using InteractV.Helpers; using InteractV.Runtime;
using ActionDispatch; using AmbulanceStates; using App.PhoneSettings; using Interactions; using Interactions2; using Localization;
namespace App.Reporting
{
    internal sealed partial class StepRunner : IDisposable
    {
        private sealed class PedTask
        {
            public GTA.Ped owner;
            public GTA.Ped primaryPed, secondaryPed, targetPed;
            public bool isCompleted, isActive;
            public AllyStance state;
            public GTA.Math.Vector3 startPosition, destination;
            public double timeout;
            public int attempts, retries;
            public CopSearchSuspectState searchState;
            public int priority;
            public AmbulanceStates.SurrenderState condition;
            public HandsUpState4 behavior;
            public ArrestState2 directive;
            public int group;
            public GTA.Ped companionPed;
            public ConfrontPedState stepBehavior;
            public AmbulanceStates.FollowState sequence;
            public Interaction taskInteraction;
            public bool isRequested, isFlagged, isSettled;
            public AllyRank handler;
            public MeleeApproachState pedGroup;
            /// <summary>
            /// Returns the first non-null of secondaryPed, primaryPed and owner, without checking
            /// whether that ped still exists.
            /// </summary>
            public GTA.Ped GetActivePed() => secondaryPed ?? primaryPed ?? owner;
            public void SetPrimaryPed(GTA.Ped af) => primaryPed = af;
        }
        private sealed class VehicleGroup
        {
            public List<PedTask> Members;
            public Interaction interaction;
            public GTA.Vehicle vehicle;
            public IVehicleState controller;
            public App.PhoneSettings.EncounterTracker route;
            public GangProfile2 formation;
            public GTA.Math.Vector3 destination;
            public bool isHolding;
            public int capacity;
            public float radius, minDistance, maxDistance;
            public int passengers, seats, count;
        }
        private bool IsNotAssigned(GTA.Ped af) => !IsEngaged(af);
        private bool IsFreePed(GTA.Ped af) => !IsEngaged(af);
        /// <summary>
        /// Same test as IsAvailablePed: the ped must exist, be alive, and have a handle that is not
        /// in assignedHandles.
        /// </summary>
        private bool IsValidLivingPed(GTA.Ped af) => af != null && af.Exists() && !af.IsDead && !assignedHandles.Contains(af.Handle);
        private bool IsAvailablePed(GTA.Ped af) => af != null && af.Exists() && !af.IsDead && !assignedHandles.Contains(af.Handle);
        private bool IsLiveUnassignedPed(GTA.Ped af) => af != null && af.Exists() && !af.IsDead && !IsEngaged(af);
        /// <summary>
        /// The strictest filter, which also asks IsPedAssigned to return false.
        /// </summary>
        private bool IsAvailableUnassignedPed(GTA.Ped af) => af != null && af.Exists() && !af.IsDead && !assignedHandles.Contains(af.Handle) && !IsPedAssigned(af);
        /// <summary>
        /// Ignores the task argument and returns a fresh uniform value in [0, 1), as RollPriority
        /// does.
        /// </summary>
        private double RollChance(PedTask af) => random.NextDouble();
        private double RollPriority(PedTask af) => random.NextDouble();
        /// <summary>
        /// True only when the target still exists and its handle equals lockedHandle.
        /// </summary>
        private bool IsTargetHandle(PedTask af) => af.targetPed != null && af.targetPed.Exists() && af.targetPed.Handle == lockedHandle;
        /// <summary>
        /// Requires the Cover stance and a companion whose handle matches bystanderPed.
        /// </summary>
        private bool IsHoldingTarget(PedTask af) => af.state == AllyStance.Cover && af.companionPed != null && af.companionPed.Exists() && af.companionPed.Handle == bystanderPed.Handle;
        private void LogPedState(GTA.Ped af, int ag)
            => DebugUtils.Log(config, $"[Arrest] Waiting — lying player [{anchorPed?.Handle ?? 0}] is not restrained." + string.Format(StringTable.PedStateLogFormat(), af?.Handle ?? 0, ag));
        private bool IsLivingUnclaimedPed(GTA.Ped af) => af != null && af.Exists() && !af.IsDead && !IsInActiveInteraction(af);
        private void ProcessDeadOrFleeingPeds()
        {
            // The flee radius comes from the step definition and defaults to 35 units.
            float af = StepDefinitionLookup.GetFloatParameter(stepDefinition, StringTable.FleeRadiusParameter(), 35f);
            // Loops over a snapshot, so changes made to candidatePeds by calls inside the loop
            // don't break the enumeration.
            foreach (GTA.Ped ag in candidatePeds.ToList())
            {
                // Handles already in assignedHandles are skipped, so each ped is retired at most
                // once.
                if (ag == null || assignedHandles.Contains(ag.Handle)) continue;
                bool ah = !ag.Exists() || ag.IsDead;
                // A fleeing ped counts only at or beyond the radius. With the default of 35, a ped
                // fleeing at 20 units stays in play, while one at 40 is retired.
                bool ai = !ah && ag.IsFleeing && ag.Position.DistanceTo(origin) >= af;
                if (ah || ai)
                {
                    // The handle is added before any release, so the other filters reject this ped
                    // from now on.
                    assignedHandles.Add(ag.Handle);
                    // Only the first suspect task whose target matches this ped is released.
                    PedTask aj = suspects.FirstOrDefault(ak => ak.targetPed != null && ak.targetPed.Handle == ag.Handle);
                    if (aj != null) ReleaseTask(aj, ah ? "died" : "ped fled");
                    DebugUtils.Log(config, $"[Hit] Target [{ag.Handle}] {(ah ? "died" : "fled")} — hit marked done");
                }
            }
        }
        private bool ShouldAssignPed(GTA.Ped af)
        {
            // A ped qualifies when it is alive, not the primary ped, and not excluded. It must
            // also be either unassigned or the owner of a suspect task in the Engaged stance, so
            // engaged owners stay eligible.
            return af != null && af.Exists() && !af.IsDead && !IsPrimaryPed(af)
                && !excludedHandles.Contains(af.Handle)
                && (!pedAssignments.IsAssigned(af) || suspects.Any(ak => ak.state == AllyStance.Engaged && ak.owner != null && ak.owner.Handle == af.Handle));
        }
        private float DistanceFromOrigin(GTA.Ped af) => af.Position.DistanceTo(origin);
        private void OnPedEscaped(GTA.Ped af, int ag)
        {
            hasEscaped = true;
            DebugUtils.Log(config, $"[Riot] [{leadPed.Handle}] moving to incident on foot from {af.Handle}");
        }
        private void OnPedCounted(GTA.Ped af, int ag)
        {
            count++;
            DebugUtils.Log(config, $"[Hazard] Officer #{count} deployed from {ag}" + $": [{leadPed.Handle}] → incident on foot from {af.Handle}");
        }
        private void ReleaseTask(PedTask af, string ag)
        {
            // Sitting marks a task as released, so repeated calls return here and change nothing.
            if (af == null || af.state == AllyStance.Sitting) return;
            af.state = AllyStance.Sitting;
            if (af.targetPed != null) { assignedHandles.Add(af.targetPed.Handle); ReleaseAllyFromVehicle(af.targetPed); }
            // The active ped is moved to a follow state with 120000 as its duration argument, and
            // only if that ped still exists.
            if (af.GetActivePed() != null && af.GetActivePed().Exists())
            { GetStateMachine(af.GetActivePed())?.SetState(new AllyFollowState(af.GetActivePed(), 120000, interaction, config, true)); }
            // The companion and secondary peds get alternate modes, and the owner's mode is
            // cleared to null.
            pedAssignments.SetMode(af.companionPed, Mode2.Rank1Alt);
            pedAssignments.SetMode(af.secondaryPed, Mode2.Rank2Alt);
            pedAssignments.SetMode(af.owner, null);
            DebugUtils.Log(config, $"[Evidence] Collect done for ped [{af.targetPed?.Handle ?? 0}] ({ag}) officer [{af.GetActivePed()?.Handle ?? 0}]");
        }
        /// <summary>
        /// Holds the same six kinds as the values of roleByName, in the same order.
        /// </summary>
        private static readonly MeleeApproachState.InteractionKind[] emptyTaskTypes = { MeleeApproachState.InteractionKind.Kind02, MeleeApproachState.InteractionKind.Kind01, MeleeApproachState.InteractionKind.Kind03, MeleeApproachState.InteractionKind.Kind15, MeleeApproachState.InteractionKind.Kind17, MeleeApproachState.InteractionKind.Kind18 };
        /// <summary>
        /// Lookups ignore case, so "hands_up_ground" finds Kind18.
        /// </summary>
        private static readonly Dictionary<string, MeleeApproachState.InteractionKind> roleByName = new Dictionary<string, MeleeApproachState.InteractionKind>(StringComparer.OrdinalIgnoreCase)
        { { "Blocking", MeleeApproachState.InteractionKind.Kind02 },{ "Pointing", MeleeApproachState.InteractionKind.Kind01 },{ "Cautious", MeleeApproachState.InteractionKind.Kind03 }, { "Hands_In_Air", MeleeApproachState.InteractionKind.Kind15 },{ "Hands_On_Head", MeleeApproachState.InteractionKind.Kind17 },{ "Hands_Up_Ground", MeleeApproachState.InteractionKind.Kind18 } };
        /// <summary>
        /// A separate static generator shared by every instance; RollChance and RollPriority use
        /// the random field instead.
        /// </summary>
        private static readonly Random random2 = new Random();
    }
}
