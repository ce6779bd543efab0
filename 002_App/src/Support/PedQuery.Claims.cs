using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Models;

namespace Support
{
    /// <summary>
    /// Holds on peds: timed reservations, tags, managed and assigned handles, exclusions, and
    /// the checks that decide whether a ped is free for new work.
    /// </summary>
    public static partial class PedQuery
    {
        /// <summary>How long a checked ped is skipped by CanPedInteract.</summary>
        private const int CheckedPedCooldownMs = 30000;

        // IS_PED_USING_SCENARIO (no named entry in Hash).
        private const Hash IsPedUsingScenarioNative = (Hash)0x1BF094736DD62C2E;

        // GET_ENTITY_ATTACHED_TO (no named entry in Hash).
        private const Hash GetEntityAttachedTo = (Hash)0x48C2BED9180FE123;

        /// <summary>Reserved handles and the game time their hold ends.</summary>
        private static readonly Dictionary<int, int> reservations = new Dictionary<int, int>();

        /// <summary>The tag (claim, role or mark) each tagged ped carries.</summary>
        private static readonly Dictionary<int, string> pedTags = new Dictionary<int, string>();

        /// <summary>The state name shown for each ped a state machine runs.</summary>
        private static readonly Dictionary<int, string> stateTags = new Dictionary<int, string>();

        private static readonly HashSet<int> managedHandles = new HashSet<int>();
        private static readonly HashSet<int> assignedPeds = new HashSet<int>();
        private static readonly HashSet<int> victims = new HashSet<int>();

        /// <summary>When each checked ped was last looked at for an interaction start.</summary>
        private static readonly Dictionary<int, int> checkedPeds = new Dictionary<int, int>();

        /// <summary>Holds the handle for durationMs; an existing longer hold is kept.</summary>
        public static void Reserve(int handle, int durationMs)
        {
            if (handle == 0)
            {
                return;
            }

            int until = Game.GameTime + Math.Max(0, durationMs);
            if (!reservations.TryGetValue(handle, out int current) || current < until)
            {
                reservations[handle] = until;
            }
        }

        /// <summary>Same as Reserve.</summary>
        public static void ReservePed(int handle, int durationMs) => Reserve(handle, durationMs);

        /// <summary>Same as Reserve.</summary>
        public static void ReserveHandle(int handle, int durationMs) => Reserve(handle, durationMs);

        /// <summary>Same as Reserve: the hold runs at least durationMs from now.</summary>
        public static void ExtendPedHold(int handle, int durationMs) => Reserve(handle, durationMs);

        /// <summary>True while the handle's hold lasts.</summary>
        public static bool IsHandleReserved(int handle)
        {
            return handle != 0 && reservations.TryGetValue(handle, out int until) && until > Game.GameTime;
        }

        /// <summary>Same as IsHandleReserved.</summary>
        public static bool IsReservedHandle(int handle) => IsHandleReserved(handle);

        /// <summary>True while the ped's hold lasts.</summary>
        public static bool IsPedReserved(Ped ped) => IsValid(ped) && IsHandleReserved(ped.Handle);

        /// <summary>True while the handle is held or waits in the deferred getaway queue.</summary>
        public static bool IsHandleLocked(int handle) => IsHandleReserved(handle) || PedTracker.IsTracked(handle);

        /// <summary>Ends the handle's hold.</summary>
        public static void ReleaseHandle(int handle)
        {
            reservations.Remove(handle);
        }

        /// <summary>Same as ReleaseHandle.</summary>
        public static void Release(int handle) => ReleaseHandle(handle);

        /// <summary>Same as ReleaseHandle.</summary>
        public static void ReleasePed(int handle) => ReleaseHandle(handle);

        /// <summary>Ends the hold of every handle.</summary>
        public static void ReleaseHandles(IEnumerable<int> handles)
        {
            foreach (int handle in handles ?? Enumerable.Empty<int>())
            {
                ReleaseHandle(handle);
            }
        }

        /// <summary>
        /// Ends the holds and hands the handles waiting in the deferred getaway queue back now;
        /// with preferWaitingGetaway they wait where they are instead of leaving.
        /// </summary>
        public static void ReleasePedHandles(List<int> handles, Config config, bool preferWaitingGetaway)
        {
            if (handles == null)
            {
                return;
            }

            ReleaseHandles(handles);
            PedTracker.ReleaseHandles(handles, config, preferWaitingGetaway);
        }

        /// <summary>Keeps the handles out of the deferred getaway until ReleasePedHandles.</summary>
        public static void ExcludeFromGetaway(IReadOnlyCollection<int> handles)
        {
            PedTracker.AddHandles(handles);
        }

        /// <summary>
        /// Tags the ped for a job; the tag replaces an earlier one. A squad member also gets the
        /// tag as an order from outside the squad (gxs).
        /// </summary>
        public static void TagPed(Ped ped, string tag)
        {
            if (!IsValid(ped) || ped.IsPlayer)
            {
                return;
            }

            pedTags[ped.Handle] = tag ?? string.Empty;
            if (IsPlayerSquadMember(ped))
            {
                gxs?.Invoke(ped, tag);
            }
        }

        /// <summary>Same as TagPed.</summary>
        public static void Tag(Ped ped, string tag) => TagPed(ped, tag);

        /// <summary>Same as TagPed.</summary>
        public static void ClaimPed(Ped ped, string tag) => TagPed(ped, tag);

        /// <summary>Same as TagPed.</summary>
        public static void Apply(Ped ped, string tag) => TagPed(ped, tag);

        /// <summary>Same as TagPed; the role is the ped's mark.</summary>
        public static void MarkPedAsTarget(Ped ped, string role) => TagPed(ped, role);

        /// <summary>True when the ped carries this tag (ignoring case).</summary>
        public static bool HasTag(Ped ped, string tag)
        {
            return IsValid(ped) && pedTags.TryGetValue(ped.Handle, out string current) && string.Equals(current, tag ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Same as HasTag.</summary>
        public static bool IsPedMarked(Ped ped, string tag) => HasTag(ped, tag);

        /// <summary>Same as HasTag.</summary>
        public static bool IsReserved(Ped ped, string tag) => HasTag(ped, tag);

        /// <summary>True when the handle carries any tag.</summary>
        public static bool IsPedMarkedAsTarget(int handle) => pedTags.ContainsKey(handle);

        /// <summary>The handle's tag, or null.</summary>
        public static string GetPedTag(int handle) => pedTags.TryGetValue(handle, out string tag) ? tag : null;

        /// <summary>True when the ped carries a tag of ambient work.</summary>
        public static bool IsAmbientClaimed(Ped ped) => IsValid(ped) && pedTags.ContainsKey(ped.Handle);

        /// <summary>The ped's job: its tag, blank when only assigned, null when free.</summary>
        public static string GetPedAssignment(Ped ped)
        {
            if (!IsValid(ped))
            {
                return null;
            }

            if (pedTags.TryGetValue(ped.Handle, out string tag))
            {
                return tag;
            }

            return assignedPeds.Contains(ped.Handle) ? string.Empty : null;
        }

        /// <summary>Marks the handle as given a job by an operation.</summary>
        public static void MarkPedAssigned(int handle)
        {
            if (handle != 0)
            {
                assignedPeds.Add(handle);
            }
        }

        /// <summary>True when the handle is tagged, assigned, held or a recorded victim.</summary>
        public static bool IsPedClaimed(int handle)
        {
            return pedTags.ContainsKey(handle) || assignedPeds.Contains(handle) || victims.Contains(handle) || IsHandleReserved(handle);
        }

        /// <summary>Drops the handle's tag, job and hold.</summary>
        public static void ClearPedClaim(int handle)
        {
            pedTags.Remove(handle);
            assignedPeds.Remove(handle);
            victims.Remove(handle);
            reservations.Remove(handle);
        }

        /// <summary>Records the handle as the victim of a crime the script runs.</summary>
        public static void RegisterVictim(int handle)
        {
            if (handle != 0)
            {
                victims.Add(handle);
            }
        }

        /// <summary>True when the handle runs an operation's job or is a mission ped of the script.</summary>
        public static bool OnMission(int handle) => assignedPeds.Contains(handle) || managedHandles.Contains(handle);

        /// <summary>Same as OnMission.</summary>
        public static bool HasMissionTask(int handle) => OnMission(handle);

        /// <summary>True when the script manages the handle (its mission peds).</summary>
        public static bool IsManagedHandle(int handle) => managedHandles.Contains(handle);

        /// <summary>True for a mission entity of another owner: not managed, tagged or in an interaction here.</summary>
        public static bool IsScriptMissionEntity(int handle)
        {
            if (!EntityExists(handle) || !Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, handle))
            {
                return false;
            }

            Ped ped = Entity.FromHandle(handle) as Ped;
            return !managedHandles.Contains(handle) && !pedTags.ContainsKey(handle) && !assignedPeds.Contains(handle)
                && !(ped != null && IsInInteraction(ped, ActiveInteractions));
        }

        /// <summary>True when the script holds the ped in any way: managed, decorated, held, tagged or run by a state.</summary>
        public static bool IsScriptControlled(Ped ped)
        {
            return IsValid(ped) && (IsManagedHandle(ped.Handle) || HasDecorator(ped, ManagedDecorator) || IsHandleReserved(ped.Handle)
                || pedTags.ContainsKey(ped.Handle) || PedStateRegistry.TryGetStateName(ped, out _, null));
        }

        /// <summary>True for peds the script must leave alone: squad members, quest and excluded peds.</summary>
        public static bool IsProtectedPed(Ped ped)
        {
            return IsValid(ped) && (IsPlayerSquadMember(ped) || QuestPeds.Contains(ped.Handle) || ExcludedPeds.Contains(ped.Handle));
        }

        /// <summary>True for protected peds and peds with the exclusion decorator.</summary>
        public static bool IsExcludedPed(Ped ped) => IsProtectedPed(ped) || HasDecorator(ped, ExcludeDecorator);

        /// <summary>Same as IsExcludedPed.</summary>
        public static bool IsExcluded(Ped ped) => IsExcludedPed(ped);

        /// <summary>True when the ped is in the given handle set or otherwise excluded.</summary>
        public static bool IsExcluded(Ped ped, HashSet<int> excluded) => IsValid(ped) && ((excluded != null && excluded.Contains(ped.Handle)) || IsExcludedPed(ped));

        /// <summary>True when the ped is in the given quest set.</summary>
        public static bool IsQuestPed(Ped ped, HashSet<int> questPeds) => IsValid(ped) && questPeds != null && questPeds.Contains(ped.Handle);

        /// <summary>True when the ped follows the player's squad.</summary>
        public static bool IsPlayerSquadMember(Ped ped) => IsValid(ped) && gxq != null && gxq(ped);

        /// <summary>True while the ped belongs to the player's squad, which locks it against other recruiters.</summary>
        public static bool IsSquadOriginLocked(Ped ped) => IsPlayerSquadMember(ped);

        /// <summary>Takes a ped recruited into an interaction out of the squad, which ends its lock.</summary>
        public static void ClearSquadOriginLockAfterRecruit(Ped ped)
        {
            if (IsValid(ped))
            {
                gxt?.Invoke(ped);
            }
        }

        /// <summary>True when the named decorator is on the ped.</summary>
        public static bool HasDecorator(Ped ped, string decorator)
        {
            return IsValid(ped) && !string.IsNullOrEmpty(decorator) && Function.Call<bool>(Hash.DECOR_EXIST_ON, ped.Handle, decorator);
        }

        /// <summary>True when the named int decorator is on the ped and not zero.</summary>
        public static bool GetDecoratorFlag(Ped ped, string decorator)
        {
            return HasDecorator(ped, decorator) && Function.Call<int>(Hash.DECOR_GET_INT, ped.Handle, decorator) != 0;
        }

        /// <summary>True when a state machine runs the ped, in the named state when a name is given.</summary>
        public static bool HasScriptBoundState(Ped ped, string stateName)
        {
            return IsValid(ped) && PedStateRegistry.TryGetStateName(ped, out string current, null)
                && (string.IsNullOrEmpty(stateName) || string.Equals(current, stateName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True when the ped uses one of the scenarios, or any scenario when none is named.</summary>
        public static bool IsUsingScenario(Ped ped, string[] scenarios)
        {
            if (!IsValid(ped))
            {
                return false;
            }

            string[] named = (scenarios ?? new string[0]).Where(s => !string.IsNullOrEmpty(s)).ToArray();
            if (named.Length == 0)
            {
                return Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle);
            }

            return named.Any(s => Function.Call<bool>(IsPedUsingScenarioNative, ped.Handle, s));
        }

        /// <summary>True when the ped stands in the security guard scenario.</summary>
        public static bool IsPedSecurity(Ped ped, string scenario)
        {
            return IsValid(ped) && !string.IsNullOrEmpty(scenario) && Function.Call<bool>(IsPedUsingScenarioNative, ped.Handle, scenario);
        }

        /// <summary>True when every given config flag is set on the ped.</summary>
        public static bool PedHasGangHostileFlags(Ped ped, int[] flags)
        {
            return IsValid(ped) && (flags ?? new int[0]).All(flag => Function.Call<bool>(Hash.GET_PED_CONFIG_FLAG, ped.Handle, flag, true));
        }

        /// <summary>The ped the given ped is attached to (dragged, carried), or null.</summary>
        public static Ped GetHolder(Ped ped)
        {
            if (!IsValid(ped))
            {
                return null;
            }

            int holder = Function.Call<int>(GetEntityAttachedTo, ped.Handle);
            return holder != 0 ? Entity.FromHandle(holder) as Ped : null;
        }

        /// <summary>True when the handle's ped is dying, writhing, cuffed or restrained.</summary>
        public static bool IsPedIncapacitated(int handle)
        {
            if (!EntityExists(handle))
            {
                return false;
            }

            Ped ped = Entity.FromHandle(handle) as Ped;
            return Function.Call<bool>(Hash.IS_PED_DEAD_OR_DYING, handle, true) || Function.Call<bool>(Hash.IS_PED_IN_WRITHE, handle)
                || Function.Call<bool>(Hash.IS_PED_CUFFED, handle) || (ped != null && HandcuffService.IsRestrained(ped));
        }

        /// <summary>True when the ped exists and lives.</summary>
        public static bool IsAlive(Ped ped) => IsValid(ped) && !ped.IsDead;

        /// <summary>
        /// True when the ped takes part in an interaction, is run by a state, is held, fights or
        /// flees, or is a squad member the squad logic must leave alone (gxr).
        /// </summary>
        public static bool IsPedBusy(Ped ped)
        {
            return IsValid(ped) && (IsInInteraction(ped, ActiveInteractions) || PedStateRegistry.TryGetStateName(ped, out _, null)
                || IsPedReserved(ped) || ped.IsInCombat || ped.IsInMeleeCombat || ped.IsFleeing || ped.IsRagdoll
                || (IsPlayerSquadMember(ped) && gxr != null && gxr(ped)));
        }

        /// <summary>True when the ped fights, shoots, takes part in an interaction or is run by a state.</summary>
        public static bool IsPedEngaged(Ped ped)
        {
            return IsValid(ped) && (ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting
                || IsInInteraction(ped, ActiveInteractions) || PedStateRegistry.TryGetStateName(ped, out _, null));
        }

        /// <summary>True when the living ped stands about on foot: no fight, flight, ragdoll, aim or vehicle.</summary>
        public static bool IsPedIdle(Ped ped)
        {
            return IsValid(ped) && !ped.IsDead && !ped.IsInVehicle() && !ped.IsInCombat && !ped.IsInMeleeCombat && !ped.IsFleeing
                && !ped.IsRagdoll && !ped.IsShooting && !ped.IsAiming && !ped.IsRunning && !ped.IsSprinting;
        }

        /// <summary>Marks the ped as looked at; CanPedInteract skips it for CheckedPedCooldownMs.</summary>
        public static void MarkPedChecked(int handle)
        {
            if (handle != 0)
            {
                checkedPeds[handle] = Game.GameTime;
            }
        }

        /// <summary>
        /// True when the ped may be picked for new work: a living non-player human, not excluded,
        /// held, tagged, on a mission, in an interaction or another owner's mission entity; on foot
        /// unless allowInVehicle; and, unless allowBusy, not run by a state and not looked at lately.
        /// </summary>
        public static bool IsEligiblePed(Ped ped, Config config, bool allowInVehicle, bool allowBusy)
        {
            if (!IsValid(ped) || ped.IsDead || ped.IsPlayer || !Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle))
            {
                return false;
            }

            if (!allowInVehicle && ped.IsInVehicle())
            {
                return false;
            }

            int handle = ped.Handle;
            if (IsExcludedPed(ped) || IsHandleReserved(handle) || pedTags.ContainsKey(handle) || OnMission(handle)
                || IsScriptMissionEntity(handle) || IsInInteraction(ped, ActiveInteractions))
            {
                return false;
            }

            if (allowBusy)
            {
                return true;
            }

            return !PedStateRegistry.TryGetStateName(ped, out _, null)
                && !(checkedPeds.TryGetValue(handle, out int checkedAt) && Game.GameTime - checkedAt < CheckedPedCooldownMs);
        }

        /// <summary>Same as IsEligiblePed.</summary>
        public static bool CanPedInteract(Ped ped, Config config, bool allowInVehicle, bool allowBusy) => IsEligiblePed(ped, config, allowInVehicle, allowBusy);

        /// <summary>Same as IsEligiblePed.</summary>
        public static bool IsInteractionCandidate(Ped ped, Config config, bool allowInVehicle, bool allowBusy) => IsEligiblePed(ped, config, allowInVehicle, allowBusy);

        /// <summary>Same as IsEligiblePed.</summary>
        public static bool IsEnemyCandidate(Ped ped, Config config, bool allowInVehicle, bool allowBusy) => IsEligiblePed(ped, config, allowInVehicle, allowBusy);

        /// <summary>Shows the state name of a ped a state machine runs; a blank name removes it.</summary>
        public static void UpdateStateTag(Ped ped, Config config, string stateName)
        {
            if (!IsValid(ped))
            {
                return;
            }

            if (string.IsNullOrEmpty(stateName))
            {
                stateTags.Remove(ped.Handle);
            }
            else
            {
                stateTags[ped.Handle] = stateName;
            }
        }

        /// <summary>Removes the handle's state name.</summary>
        public static void RemoveStateTag(int handle)
        {
            stateTags.Remove(handle);
        }

        /// <summary>
        /// How much one leader holds against the other: the largest grudge a running interaction
        /// recorded from a's side against b. Zero when none.
        /// </summary>
        public static float GetStoredRelation(int handleA, int handleB)
        {
            float best = 0f;
            foreach (Interaction interaction in ActiveInteractions.Where(i => i != null))
            {
                bool aOnA = interaction.IsHandleTeamA(handleA);
                Dictionary<int, float> grudges = aOnA ? interaction.GrudgeA : interaction.GrudgeB;
                if (grudges != null && grudges.TryGetValue(handleB, out float grudge) && grudge > best)
                {
                    best = grudge;
                }
            }

            return best;
        }

        /// <summary>Drops everything known about the handle: holds, tags, jobs, gang and marks.</summary>
        public static void ForgetHandle(int handle)
        {
            reservations.Remove(handle);
            pedTags.Remove(handle);
            stateTags.Remove(handle);
            managedHandles.Remove(handle);
            assignedPeds.Remove(handle);
            assignedGangs.Remove(handle);
            victims.Remove(handle);
            checkedPeds.Remove(handle);
            vehiclePreferences.Remove(handle);
            watchStarts.Remove(handle);
        }

        /// <summary>Same as ForgetHandle.</summary>
        public static void ForgetPed(int handle) => ForgetHandle(handle);

        /// <summary>Same as ForgetHandle, for a ped.</summary>
        public static void ForgetPed(Ped ped)
        {
            if (ped != null)
            {
                ForgetHandle(ped.Handle);
            }
        }

        /// <summary>Same as ForgetPed.</summary>
        public static void ReleasePed(Ped ped) => ForgetPed(ped);

        private static void MarkManaged(Ped ped)
        {
            managedHandles.Add(ped.Handle);
            if (!string.IsNullOrEmpty(ManagedDecorator))
            {
                Function.Call(Hash.DECOR_SET_INT, ped.Handle, ManagedDecorator, 1);
            }
        }

        private static void UnmarkManaged(Ped ped)
        {
            managedHandles.Remove(ped.Handle);
            if (!string.IsNullOrEmpty(ManagedDecorator) && Function.Call<bool>(Hash.DECOR_EXIST_ON, ped.Handle, ManagedDecorator))
            {
                Function.Call(Hash.DECOR_REMOVE, ped.Handle, ManagedDecorator);
            }
        }
    }
}
