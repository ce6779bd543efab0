/*
 * Orders scene leaders and allies out of their vehicles once they are near the leaders, slow or
 * stalled. ProcessInteraction stops early during a departing arrest and whenever the current step
 * keeps actors in vehicles. That happens through a lockdown parameter, a pursuit-type step or
 * action, or an ally directive to enter a vehicle. Otherwise it gathers leaders and allies,
 * skipping peds marked to stay in their vehicle and passengers who share the armed-standoff
 * leader's vehicle. For each vehicle it tracks a reference position and when that last changed, so
 * a vehicle that has not moved counts as stalled. The per-vehicle and per-ped dictionaries persist
 * across calls and are keyed by game handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Constants;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Configuration;
using InteractV.Runtime;
using Support;

namespace ActionDispatch
{
    /// <summary>
    /// Orders scene actors out of their vehicles once they are close to the leaders or have stalled.
    /// </summary>
    internal sealed class VehicleExitController
    {
        /// <summary>Last recorded position per vehicle (vehicle handle -> position).</summary>
        private readonly Dictionary<int, Vector3> lastReferencePositions = new Dictionary<int, Vector3>();
        /// <summary>Vehicle handle -> game time when position last changed (for stuck threshold).</summary>
        private readonly Dictionary<int, int> lastReferenceChangeTimes = new Dictionary<int, int>();

        // Throttle per ped to avoid spamming the native call:
        private readonly Dictionary<int, int> nextExitAttempt = new Dictionary<int, int>();

        private readonly Config config;
        private readonly Func<SceneContext> contextProvider;

        public VehicleExitController(Config config, Func<SceneContext> contextProvider)
        {
            this.config = config;
            this.contextProvider = contextProvider ?? throw new ArgumentNullException(nameof(contextProvider));
        }

        /// <summary>
        /// The provider is called on every access, so the step checks always read the context it
        /// returns at that moment.
        /// </summary>
        private SceneContext Context
        {
            get { return contextProvider(); }
        }

        /// <summary>
        /// Meant to be called repeatedly. Each call re-evaluates every actor, and the stored
        /// positions and retry times carry state between calls.
        /// </summary>
        public void ProcessInteraction(Interaction interaction)
        {
            if (interaction == null)
                return;

            if (interaction.ArrestState == ArrestState.Departing)
                return;

            if (IsVehicleLockdownOverrideActive())
                return;

            Ped standoffLeader = GetArmedStandoffLeader(interaction);

            // Distances are measured from LeaderA when it exists, otherwise from LeaderB. If
            // neither exists, the pass ends with nothing ordered.
            Vector3 referencePosition = Vector3.Zero;
            if (interaction.LeaderA != null && interaction.LeaderA.Exists())
                referencePosition = interaction.LeaderA.Position;
            else if (interaction.LeaderB != null && interaction.LeaderB.Exists())
                referencePosition = interaction.LeaderB.Position;
            else
                return;

            // Each tuple holds the ped, its stay-in-vehicle flag and its immediate-actor flag. A
            // leader not listed among its team's allies defaults to leaving freely and counts as
            // an immediate actor. A leader that is also listed is added twice, but the per-ped
            // retry time set on the first pass makes the second pass skip it.
            List<Tuple<Ped, bool, bool>> actors = new List<Tuple<Ped, bool, bool>>();
            if (interaction.LeaderA != null)
            {
                Ally alA = FindAlly(interaction.AlliesA, interaction.LeaderA);
                actors.Add(Tuple.Create(interaction.LeaderA, alA?.StayInVehicle ?? false, alA?.ImmediateActor ?? true));
            }
            if (interaction.LeaderB != null)
            {
                Ally alB = FindAlly(interaction.AlliesB, interaction.LeaderB);
                actors.Add(Tuple.Create(interaction.LeaderB, alB?.StayInVehicle ?? false, alB?.ImmediateActor ?? true));
            }
            if (interaction.AlliesA != null)
            {
                foreach (Ally a in interaction.AlliesA)
                    actors.Add(Tuple.Create(a.Ped, a.StayInVehicle, a.ImmediateActor));
            }
            if (interaction.AlliesB != null)
            {
                foreach (Ally a in interaction.AlliesB)
                    actors.Add(Tuple.Create(a.Ped, a.StayInVehicle, a.ImmediateActor));
            }

            foreach (var ta in actors)
            {
                Ped ped = ta.Item1;
                bool stayInVehicle = ta.Item2;
                bool immediateActor = ta.Item3;

                // Players and dead peds are never ordered out.
                if (ped == null || !ped.Exists() || !ped.IsAlive || ped.IsPlayer)
                    continue;

                if (!ped.IsInVehicle())
                    continue;

                if (stayInVehicle)
                    continue;

                Vehicle vehicle = ped.CurrentVehicle;
                if (vehicle == null || !vehicle.Exists())
                    continue;

                // Passengers sharing a vehicle with the armed-standoff leader stay seated.
                if (standoffLeader != null && standoffLeader.Exists() &&
                    standoffLeader.IsInVehicle(vehicle) && ped.Handle != standoffLeader.Handle)
                    continue;

                float distToReference = vehicle.Position.DistanceTo(referencePosition);
                float vehicleSpeed = vehicle.Speed;

                int now = Game.GameTime;
                int vehHandle = vehicle.Handle;
                // The first time a vehicle is seen, its reference position and change time are
                // seeded with the current values, so it must sit for 5000 ms before it can count
                // as stalled.
                if (!lastReferencePositions.TryGetValue(vehHandle, out Vector3 lastRef))
                {
                    lastReferencePositions[vehHandle] = vehicle.Position;
                    lastReferenceChangeTimes[vehHandle] = now;
                    lastRef = vehicle.Position;
                }
                // The reference only moves when the vehicle is more than 0.8 m from it. Slow creep
                // therefore adds up against the stored point until it passes 0.8 m and resets the
                // timer.
                if (vehicle.Position.DistanceTo(lastRef) > 0.8f)
                {
                    lastReferencePositions[vehHandle] = vehicle.Position;
                    lastReferenceChangeTimes[vehHandle] = now;
                }

                bool stationary;
                int changeTime = lastReferenceChangeTimes.TryGetValue(vehHandle, out int ct) ? ct : now;
                // Stalled means no reference change for over 5000 ms, speed at most 2.8 and
                // distance under 60. For example, a vehicle 50 away doing 1 that last moved 6000
                // ms ago counts as stalled.
                stationary = (now - changeTime > 5000) && vehicleSpeed <= 2.8f && distToReference < 60f;

                // Any one trigger is enough. An immediate actor doing 3 exits even 200 away, while
                // a non-immediate actor at 30 away doing 3 only exits once stalled.
                bool shouldExit = (distToReference < 40f && vehicleSpeed < 2f) ||
                                  stationary ||
                                  (immediateActor && vehicleSpeed < 4f);

                if (!shouldExit)
                    continue;

                // This per-ped retry time stops the exit order from being reissued on every call.
                if (nextExitAttempt.TryGetValue(ped.Handle, out int retry) && now < retry)
                    continue;

                // When this native check with argument 162 returns true, no exit is ordered and
                // the ped is checked again after 1000 ms.
                if (Function.Call<bool>((Hash)0xB0760331C7AA4155, ped.Handle, 162))
                {
                    nextExitAttempt[ped.Handle] = now + 1000;
                    continue;
                }

                // After an exit is ordered, the ped is not ordered again for 4000 ms.
                nextExitAttempt[ped.Handle] = now + 4000;
                PedUtils.TaskLeaveVehicle(config, ped, vehicle, 0, "INTERACT_V_VEHICLE_LOCKDOWN");
                PedQuery.OnVehicleExitOrdered(vehicle);
            }
        }

        /// <summary>
        /// Matches by ped handle and returns null for a null team, a null ped or no match.
        /// </summary>
        private Ally FindAlly(List<Ally> team, Ped ped)
        {
            if (team == null || ped == null) return null;
            foreach (var a in team)
                if (a != null && a.Ped != null && a.Ped.Handle == ped.Handle)
                    return a;
            return null;
        }

        /// <summary>
        /// Returns the leader that the current armed-standoff step assigns an armed-standoff action to, if any.
        /// </summary>
        private Ped GetArmedStandoffLeader(Interaction interaction)
        {
            if (Context == null || Context.Definition == null || interaction == null)
                return null;

            if (Context.CurrentStepIndex < 0 || Context.CurrentStepIndex >= Context.Definition.Steps.Count)
                return null;

            StepDefinition step = Context.Definition.Steps[Context.CurrentStepIndex];
            if (step == null || !string.Equals(step.Type, InteractV.Constants.InteractConstants.STEP_TYPE_ARMED_STANDOFF, StringComparison.OrdinalIgnoreCase))
                return null;

            if (step.ActorActions == null || step.ActorActions.Count == 0)
                return null;

            foreach (var kv in step.ActorActions)
            {
                string actorTag = kv.Key;
                ActorAction action = kv.Value;

                if (action == null || !string.Equals(action.Type, InteractV.Constants.InteractConstants.STEP_TYPE_ARMED_STANDOFF, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (string.Equals(actorTag, InteractV.Constants.InteractConstants.ACTOR_LEADER_B, StringComparison.OrdinalIgnoreCase))
                {
                    return (interaction.LeaderB != null && interaction.LeaderB.Exists()) ? interaction.LeaderB : null;
                }

                if (string.Equals(actorTag, InteractV.Constants.InteractConstants.ACTOR_LEADER_A, StringComparison.OrdinalIgnoreCase))
                {
                    return (interaction.LeaderA != null && interaction.LeaderA.Exists()) ? interaction.LeaderA : null;
                }
            }

            return null;
        }

        private bool IsVehicleLockdownOverrideActive()
        {
            if (Context == null || Context.Definition == null)
                return false;

            if (Context.CurrentStepIndex < 0 || Context.CurrentStepIndex >= Context.Definition.Steps.Count)
                return false;

            StepDefinition step = Context.Definition.Steps[Context.CurrentStepIndex];
            if (step == null)
                return false;

            // The lockdown parameter counts only if bool.TryParse reads it as true, which accepts
            // any casing. Missing, unparseable or false values fall through to the other checks.
            if (step.Parameters != null &&
                step.Parameters.TryGetValue(InteractV.Constants.InteractConstants.PARAM_VEHICLE_LOCKDOWN, out string vehicleLockdownRaw) &&
                bool.TryParse(vehicleLockdownRaw, out bool stepVehicleLockdown) &&
                stepVehicleLockdown)
            {
                return true;
            }

            if (IsPursuitStepType(step.Type))
                return true;

            // A single pursuit-type actor action is enough to keep everyone seated, even when the
            // step's own type is not a pursuit type.
            IEnumerable<ActorAction> actionValues = step.ActorActions?.Values;
            foreach (ActorAction action in actionValues ?? Enumerable.Empty<ActorAction>())
            {
                if (action == null || string.IsNullOrWhiteSpace(action.Type))
                    continue;

                if (IsPursuitStepType(action.Type))
                    return true;
            }

            if (step.AllyDirectives != null)
            {
                foreach (AllyDirective dir in step.AllyDirectives)
                {
                    if (dir?.Options == null)
                        continue;

                    // An ally directive offering a vehicle-entry reaction also suppresses exits,
                    // so exit orders do not work against it.
                    if (dir.Options.Any(o => o != null && o.Type == AllyReactionType.ENTER_VEHICLE))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The type is upper-cased before it is compared, so a mixed-case value matches a constant
        /// only if that constant is itself upper-case. Null or blank input is never a pursuit type.
        /// </summary>
        private static bool IsPursuitStepType(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return false;

            string normalized = type.ToUpperInvariant();
            return normalized == InteractV.Constants.InteractConstants.STEP_TYPE_PURSUIT ||
                   normalized == InteractV.Constants.InteractConstants.STEP_TYPE_LAW_PURSUIT ||
                   normalized == InteractV.Constants.InteractConstants.STEP_TYPE_FULLCHASE ||
                   normalized == InteractV.Constants.InteractConstants.STEP_TYPE_WANTED_COMBAT ||
                   normalized == InteractV.Constants.InteractConstants.STEP_TYPE_SHADOW ||
                   normalized == InteractV.Constants.InteractConstants.STEP_TYPE_AUTO_CHASE_LAW ||
                   normalized == InteractV.Constants.InteractConstants.STEP_TYPE_PERMIT_CONFRONTATION ||
                   normalized == InteractV.Constants.InteractConstants.STEP_TYPE_LAW_GROUP_JOIN ||
                   normalized == InteractV.Constants.InteractConstants.STEP_TYPE_STATE_EMERGENCY_DEPLOYMENT_RESPONSE ||
                   normalized == InteractV.Constants.InteractConstants.STEP_TYPE_VEHICLE_PURSUIT ||
                   normalized == InteractV.Constants.InteractConstants.STEP_TYPE_ESCORT;
        }
    }
}
