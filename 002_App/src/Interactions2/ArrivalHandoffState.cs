/*
 * Gathers a leader ped and its living allies into a crew, boards them into one vehicle, then
 * either hands the scene to an external handler or starts interaction combat. OnEnter builds the
 * crew from the interaction side whose leader is this ped and picks the ped's current vehicle or
 * that leader's original vehicle. Each Process tick retries seating any member not yet aboard, on
 * a shared 1.5 s window, until everyone is in or 6 s have passed. Finish then runs once: it passes
 * the other living members and the target's gang to SceneArrivalHandoff.Handler, recording the
 * crew as handed off on success and falling back to combat otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using InteractEngine.GTA.Fsm;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using GTAVector3 = GTA.Math.Vector3;
using InteractV.Runtime;

namespace Interactions2
{
/// <summary>
/// Arrival branching state implementation for dismount and drive-by outcomes.
/// </summary>
    [StateAction("ARRIVAL_HANDOFF")]
    [EditorInfo("Branchement arrival (dismount / drive-by)", "Vehicles")]
    class ArrivalHandoffState : InteractV.Runtime.StateBase
    {
        private readonly InteractV.Models.Interaction interaction;
        private readonly InteractV.Configuration.Config config;
        private readonly GTA.Ped target;
        /// <summary>
        /// Holds the leader first, then its qualifying allies; OwnedCrewHandles reports the live
        /// handles from this same list.
        /// </summary>
        private readonly System.Collections.Generic.List<GTA.Ped> crew = new System.Collections.Generic.List<GTA.Ped>();
        private readonly string sceneKey;
        private GTA.Vehicle vehicle;
        /// <summary>
        /// Starts at 0, so the first Process tick can issue seating calls immediately.
        /// </summary>
        private int nextBoardTime;
        /// <summary>
        /// Set by Finish so that later Process ticks only keep IsDone true instead of re-running
        /// the handoff.
        /// </summary>
        private bool finished;
        private const int BoardTimeoutMs = 6000;
        private const int BoardRetryMs = 1500;

        public override string DisplayName
        {
            get
            {
                return Localization.StringTable.PooledText12720();
            }
        }

        public override System.Drawing.Color DebugColor
        {
            get
            {
                return System.Drawing.Color.DarkOrange;
            }
        }

        public override bool IsBlocking
        {
            get
            {
                return true;
            }
        }

        public override System.Collections.Generic.IReadOnlyCollection<int> OwnedCrewHandles
        {
            get
            {
                return InteractEngine.GTA.Fsm.StateBase.LiveHandles(crew);
            }
        }

        /// <summary>
        /// Initializes the state with the required runtime dependencies.
        /// </summary>
        public ArrivalHandoffState(GTA.Ped ped, int duration, GTA.Ped targetPed, InteractV.Models.Interaction currentInteraction, InteractV.Configuration.Config currentConfig, string key) : base(ped, duration)
        {
            target = targetPed;
            interaction = currentInteraction;
            config = currentConfig;
            // A null, empty or whitespace key falls back to a default table string; otherwise the
            // key is used trimmed.
            sceneKey = string.IsNullOrWhiteSpace(key) ? Localization.StringTable.dg() : key.Trim();
        }

        public override void OnEnter()
        {
            crew.Add(Ped);
            // Only a match with LeaderA selects side A; every other case, including a missing
            // LeaderA, reads AlliesB.
            bool isSideA = interaction != null && interaction.LeaderA != null && interaction.LeaderA.Handle == Ped.Handle;
            System.Collections.Generic.List<InteractV.Models.Ally> allies = interaction == null ? null : isSideA ? interaction.AlliesA : interaction.AlliesB;
            if (allies != null)
            {
                foreach (InteractV.Models.Ally ally in allies)
                {
                    // Null, missing or dead allies are skipped, and so is the leader itself, so it
                    // is not added twice.
                    if (ally?.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead && ally.Ped.Handle != Ped.Handle)
                    {
                        crew.Add(ally.Ped);
                    }
                }
            }
            // May end up null when the ped is on foot and leads neither side; Process then
            // finishes on its first tick.
            vehicle = Ped != null && Ped.Exists() && Ped.IsInVehicle() ? Ped.CurrentVehicle : GetOriginalVehicle();
        }

        public override void Process()
        {
            if (finished)
            {
                IsDone = true;
                return;
            }
            // With no existing, driveable vehicle nobody can board, so the handoff runs at once
            // with whoever is present.
            if (vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable)
            {
                Finish();
                return;
            }
            bool allAboard = true;
            foreach (GTA.Ped member in crew)
            {
                // Missing or dead members count as aboard so they cannot hold the state open.
                if (member == null || !member.Exists() || member.IsDead || member.IsInVehicle(vehicle))
                {
                    continue;
                }
                allAboard = false;
                // Outside the retry window, or while a member is already entering, the seating
                // call is not reissued, so an entry in progress is not restarted every tick.
                if (GTA.Game.GameTime < nextBoardTime || global::Support.PedVehicleActions.IsEnteringVehicle(member))
                {
                    continue;
                }
                global::Support.PedVehicleActions.SeatPedInVehicle(member, vehicle, GTA.VehicleSeat.Any, 20000, 2f);
            }
            // The window is rearmed after the loop, so all members share it: at GameTime 10000
            // with nextBoardTime 0 everyone outside is seated and the next retry is at 11500.
            if (GTA.Game.GameTime >= nextBoardTime)
            {
                nextBoardTime = GTA.Game.GameTime + ArrivalHandoffState.BoardRetryMs;
            }
            // The timeout counts from StartTime, so after 6000 ms the handoff proceeds even with
            // members still outside.
            if (allAboard || GTA.Game.GameTime - StartTime > ArrivalHandoffState.BoardTimeoutMs)
            {
                Finish();
            }
        }

        private void Finish()
        {
            finished = true;
            // Passengers are the living crew other than the leader, whether or not they actually
            // boarded.
            System.Collections.Generic.List<GTA.Ped> passengers = new System.Collections.Generic.List<GTA.Ped>();
            foreach (GTA.Ped member in crew)
            {
                if (member != null && member.Exists() && !member.IsDead && member.Handle != Ped.Handle)
                {
                    passengers.Add(member);
                }
            }
            InteractV.Enums.GangId targetGang = target != null && target.Exists() ? global::Support.PedQuery.GetGangId(config, target) : InteractV.Enums.GangId.None;
            // The handler is invoked even when interaction is null, but the handoff is only
            // recorded when it returns true and an interaction exists; otherwise the combat branch
            // runs.
            if (InteractV.Runtime.SceneArrivalHandoff.Handler != null && InteractV.Runtime.SceneArrivalHandoff.Handler(sceneKey, Ped, passengers, target, targetGang) && interaction != null)
            {
                foreach (GTA.Ped member in crew)
                {
                    if (member != null && member.Exists())
                    {
                        // Every existing crew member is recorded here, the leader and dead members
                        // included.
                        interaction.HandedOffActors.Add(member.Handle);
                    }
                }
                Status = Localization.StringTable.PooledText12721() + sceneKey + Localization.StringTable.TextSlot7();
            }
            else
            {
                Status = Localization.StringTable.PooledText12722();
                InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.PooledText12723(), sceneKey, InteractV.Runtime.SceneArrivalHandoff.Handler != null));
                StartCombat();
            }
            RequestEnd = true;
            IsDone = true;
        }

        private void StartCombat()
        {
            // Without an interaction there is nothing to mark as in combat.
            if (interaction == null)
            {
                return;
            }
            interaction.EverInCombat = true;
            InteractV.Helpers.CombatRelationshipUtils.BeginInteractionCombatHate(config, interaction);
            InteractV.Helpers.DebugUtils.Log(config, Localization.StringTable.CSS() + string.Format(Localization.StringTable.PooledText12725(), interaction.GangA, interaction.GangB));
        }

        private GTA.Vehicle GetOriginalVehicle()
        {
            if (interaction == null)
            {
                return null;
            }
            // LeaderA is checked first, so a ped leading both sides gets LeaderA's vehicle.
            if (interaction.LeaderA != null && interaction.LeaderA.Handle == Ped.Handle)
            {
                return interaction.LeaderAOriginalVehicle;
            }
            if (interaction.LeaderB != null && interaction.LeaderB.Handle == Ped.Handle)
            {
                return interaction.LeaderBOriginalVehicle;
            }
            return null;
        }
    }
}
