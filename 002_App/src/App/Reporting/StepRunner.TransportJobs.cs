/*
 * Runs the transport jobs that move detained suspects away in a vehicle, and the ally bookkeeping
 * around them. On each update, UpdateTransports walks every job. A job with no controller waits
 * until its retry time, then ProcessJob gets a vehicle: it finds a nearby one, spawns one on the
 * street, or spawns a backup at a spot, depending on the route phase. AttachJobVehicle then hands
 * the driver the vehicle state. While that state runs, members chase or escort their targets. When
 * it ends, EndTransport unloads the suspects and CompleteTransport frees the vehicle and resets
 * the job. The shared lists and handle maps (jobs, activeStates, orderedHandles, allyByHandle,
 * alliedHandles, allyBHandles) tie these steps together across ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Arrest;
using ActionDispatch;
using AmbulanceStates;
using Interactions;
using App.PhoneSettings;
using Support;
using Animations;
using Localization;

namespace App.Reporting
{
    internal sealed partial class StepRunner : IDisposable
    {
        /// <summary>
        /// Tries once to give a job a vehicle and driver. It either attaches a controller and
        /// returns, or records the failure on the route and sets the job's retry time 500 ms ahead.
        /// </summary>
        private void ProcessJob(VehicleGroup job)
        {
            // A job that already has a controller, or is still unloading in the holding state,
            // must not get a second vehicle.
            if (job == null || job.controller != null || job.isHolding) { return; }
            // Starts from the vehicles the route already used, then adds every vehicle taken by
            // another job, the interaction's transport and allied units. This stops the
            // nearby-vehicle search from reusing any of them.
            HashSet<int> excludedHandles = new HashSet<int>(job.route.GetVehicleHandles());

            foreach (VehicleGroup other in jobs)
            {
                if (other != job && other.vehicle != null && other.vehicle.Exists()) { excludedHandles.Add(other.vehicle.Handle); }
            }

            if (interaction.TransportVehicle != null && interaction.TransportVehicle.Exists())
            { excludedHandles.Add(interaction.TransportVehicle.Handle); }

            if (interaction.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                {
                    if (ally?.Vehicle != null && ally.Vehicle.Exists())
                    { excludedHandles.Add(ally.Vehicle.Handle); }
                }
            }

            Vehicle vehicle = null;
            Ped driver = null;
            Vector3 spawnPoint = Vector3.Zero;
            string status = null;
            // The route phase picks the source: Lane0 reuses a vehicle near origin, Lane0Alt
            // spawns one on the street, and any other phase spawns a backup transport at a found
            // spot.
            Lane lane = job.route.GetPhase();

            if (lane == Lane.Lane0)
            {
                // The search gets the member count and formation so it can match seating, and it
                // skips every handle in excludedHandles.
                vehicle = this.FindTransportVehicle(origin, job.Members.Count, excludedHandles, job.formation, out driver);
                if (vehicle == null) { status = StringTable.Boj(); }
                else { spawnPoint = vehicle.Position; }
            }
            else if (lane == Lane.Lane0Alt)
            {
                // The model choice takes the member count and the job capacity plus the route's
                // step count.
                VehicleHash model = PickVehicleModel(job.formation.PreferredVehicles, job.Members.Count, job.capacity + job.route.GetStepCount());
                // Reads the first member's target ped, so the job must have at least one member
                // here.
                vehicle = StreetVehicleSpawner.SpawnVehicleOnStreet(job.interaction, job.Members[0].targetPed, model, job.formation.PrimaryPedModel, job.route.GetPrimaryPoints(), out spawnPoint);
                // The spawner returns no driver. It is read back from the interaction's
                // TransportDriver, and both vehicle and driver must exist for this path to go on.
                driver = job.interaction.TransportDriver;
                if (vehicle == null || !vehicle.Exists() || driver == null || !driver.Exists())
                {
                    status = StringTable.BoK();
                }
            }
            else
            {
                // Backup spawns wait while another job still holds an unreleased crew. The job is
                // retried 500 ms later without touching the route record.
                if (jobs.Any(other => other != job && other.controller != null && !other.controller.IsCrewReleased()))
                { job.seats = Game.GameTime + 500; return; }

                // This branch passes null for exclusions and does not use excludedHandles.
                if (!SpotFinder.FindSpotWithExclusions(origin, config, job.route.GetSecondaryPoints(), null, out Vector3 spot, out float spotHeading))
                { status = StringTable.Bok(); }
                else
                {
                    spawnPoint = spot;
                    // Cycles through the backup models by step count. For example, with 3 models
                    // and step count 4, index 4 % 3 = 1 is used.
                    VehicleHash model = job.formation.BackupVehicles[job.route.GetStepCount() % job.formation.BackupVehicles.Length];
                    vehicle = TransportVehicleSpawner.SpawnTransport(job.interaction, job.Members.Select(t => t.targetPed).ToList(), model, job.formation.SecondaryPedModel, spot, config, null, out driver, out Vector3 transportSpawn, out status);

                    if (vehicle != null && vehicle.Exists() && driver != null && driver.Exists())
                    {
                        // A backup transport gets a VehicleStopState at the found spot and heading
                        // instead of the PullOverState used below. Because it returns after
                        // attaching, it never reaches the seat check.
                        VehicleStopState stopState = new VehicleStopState(driver, vehicle, job.Members.Select(t => t.targetPed), origin, spot, spotHeading, job.minDistance, job.maxDistance, config);
                        this.AttachJobVehicle(job, vehicle, driver, stopState, spawnPoint);
                        // Shows the text for the configured language for 5000 ms.
                        Screen.ShowSubtitle(LocalizationUtils.Pick(StringTable.BoL(), StringTable.Bol(), config.Language), 5000);
                        return;
                    }
                }
            }

            // Only the first two phases can reach this with a live vehicle and driver. The vehicle
            // must also have rear room for the job's one or two suspects.
            if (vehicle != null && vehicle.Exists() && driver != null && driver.Exists() && CanCarrySuspects(vehicle, job.Members.Count))
            {
                PullOverState pullOver = new PullOverState(driver, 0, vehicle, job.Members.Select(t => t.targetPed), origin, job.radius, job.minDistance, job.maxDistance, job.passengers, config);
                this.AttachJobVehicle(job, vehicle, driver, pullOver, spawnPoint);
                return;
            }

            // A vehicle was obtained but no failure text was set. In the first two phases this
            // means the driver was missing or CanCarrySuspects rejected it, so a generic status is
            // recorded.
            if (vehicle != null && vehicle.Exists() && string.IsNullOrEmpty(status))
            { status = StringTable.BoM(); }

            // Every failed attempt is recorded on the route with its spawn point and status. After
            // that, seats, driver and vehicle are released and the interaction's transport slots
            // are cleared.
            job.route.Record(vehicle, spawnPoint, status);
            TransportSeatRegistry.ReleaseVehicle(vehicle);
            ReleasePed(driver);
            ReleaseVehicle(vehicle);
            job.interaction.TransportVehicle = null;
            job.interaction.TransportDriver = null;
            // job.seats holds the game time in milliseconds of the next attempt, which
            // UpdateTransports compares against Game.GameTime.
            job.seats = Game.GameTime + 500;
            DebugUtils.Log(config, string.Format(StringTable.Bom(), job.capacity, lane) + string.Format(StringTable.BoN(), job.route.GetStepCount(), job.route.GetCycleCount(), status));
        }

        /// <summary>
        /// Binds the vehicle, driver and controller to the job and the interaction. It reserves a
        /// seat for each member's target and makes the driver an allied unit that stays in the
        /// vehicle. The controller is added to activeStates and set as the driver's current state.
        /// </summary>
        private void AttachJobVehicle(VehicleGroup job, Vehicle vehicle, Ped driver, IVehicleState state, Vector3 spawnPoint)
        {
            job.vehicle = vehicle; job.controller = state; job.destination = spawnPoint;
            job.interaction.TransportVehicle = vehicle;
            job.interaction.TransportDriver = driver;
            PedUtils.SetupLawPed(driver);
            TransportAssigner.PrepareLawPed(driver);

            // Each member's target ped reserves a seat. CompleteTransport and the failure path
            // later release these together through ReleaseVehicle.
            foreach (PedTask task in job.Members)
            {
                TransportSeatRegistry.Reserve(vehicle, task.targetPed, config);
            }

            // The driver joins AlliesA. CompleteTransport removes this entry by ped when the job
            // ends.
            Ally driverAlly = new Ally(driver) { Vehicle = vehicle, StayInVehicle = true, IsInVehicle = true, OriginalSeat = VehicleSeat.Driver };
            interaction.AlliesA.Add(driverAlly);

            PedQuery.TagPed(driver, StringTable.Boe());
            activeStates.Add(state);
            // The state is cast to StateBase here; a controller of another type would be passed as
            // null.
            this.GetOrCreateStateMachine(driver)?.SetState(state as InteractV.Runtime.StateBase);
            DebugUtils.Log(config, string.Format(StringTable.Bon(), job.capacity, job.route.GetPhase()) + string.Format(StringTable.BoO(), job.route.GetStepCount() + 1, 2) + string.Format(StringTable.Boo(), job.route.GetCycleCount(), job.formation.GroupName, vehicle.Handle) + string.Format(StringTable.BoP(), (VehicleHash)vehicle.Model.Hash, driver.Handle));
        }

        /// <summary>
        /// Checks that the vehicle can seat the suspects in the back. TransportSeatRegistry must
        /// allow at least suspectCount, and the needed rear seats must be free.
        /// </summary>
        private static bool CanCarrySuspects(Vehicle vehicle, int suspectCount)
        {
            // Only one or two suspects are supported. Two need both rear seats; one needs whatever
            // PedQuery.IsRearSeatFree accepts.
            if (vehicle == null || !vehicle.Exists() || suspectCount < 1 || suspectCount > 2) { return false; }
            // Example: a registry limit of 1 with two suspects returns false before any seat is
            // checked.
            if (TransportSeatRegistry.MaxSuspects(vehicle) < suspectCount) { return false; }
            if (suspectCount == 1) { return PedQuery.IsRearSeatFree(vehicle); }
            else { return PedQuery.IsSeatFree(vehicle, VehicleSeat.LeftRear) && PedQuery.IsSeatFree(vehicle, VehicleSeat.RightRear); }
        }

        /// <summary>
        /// Marks a ped in AlliesB to stay in its vehicle. An entry created here is remembered in
        /// allyBHandles so ReleaseAllyFromVehicle can remove it entirely later.
        /// </summary>
        private void KeepAllyInVehicle(Ped ped)
        {
            if (ped == null || !ped.Exists()) { return; }

            int handle = ped.Handle;
            // Allies are matched by ped handle. Entries whose ped no longer exists are ignored.
            Ally existing = interaction.AlliesB?.FirstOrDefault(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == handle);

            // An ally that already existed only gets its flag set, and it is not tracked, so a
            // later release clears the flag instead of removing it.
            if (existing != null)
            {
                existing.StayInVehicle = true;
                DebugUtils.Log(config, string.Format(StringTable.Bop(), handle));
                return;
            }

            Ally added = new Ally(ped) { StayInVehicle = true };
            interaction.AlliesB.Add(added);
            allyBHandles[handle] = added;
            DebugUtils.Log(config, string.Format(StringTable.BoQ(), handle));
        }

        /// <summary>
        /// Undoes KeepAllyInVehicle. An entry it created is removed from AlliesB. For an ally that
        /// already existed, only StayInVehicle is cleared.
        /// </summary>
        private void ReleaseAllyFromVehicle(Ped ped)
        {
            if (ped == null) { return; }

            int handle = ped.Handle;
            // This needs only a non-null ped, because the handle lookup does not depend on the ped
            // still existing.
            if (allyBHandles.TryGetValue(handle, out Ally added) && added != null)
            {
                interaction.AlliesB?.Remove(added);
                allyBHandles.Remove(handle);
                DebugUtils.Log(config, string.Format(StringTable.Boq(), handle));
                return;
            }

            Ally existing = interaction.AlliesB?.FirstOrDefault(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == handle);
            if (existing != null && existing.StayInVehicle)
            {
                existing.StayInVehicle = false;
                DebugUtils.Log(config, string.Format(StringTable.BoR(), handle));
            }
        }

        /// <summary>
        /// Makes each live ped an AlliesA member that stays in its vehicle, while recording what
        /// ClearTemporaryAllies has to undo.
        /// </summary>
        private void RegisterPedAllies(IEnumerable<Ped> peds)
        {
            if (peds == null) { return; }

            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists()) { continue; }
                int handle = ped.Handle;

                // Existing allies are not replaced. Their handle goes into alliedHandles so that
                // ClearTemporaryAllies later turns their StayInVehicle back off.
                Ally existing = interaction.AlliesA?.FirstOrDefault(ally => ally.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == handle);
                if (existing != null)
                {
                    if (!existing.StayInVehicle)
                    {
                        existing.StayInVehicle = true;
                        DebugUtils.Log(config, string.Format(StringTable.Bor(), handle));
                    }
                    alliedHandles.Add(handle);
                    continue;
                }

                // A ped already added by an earlier call is skipped, so repeated calls create no
                // duplicate ally.
                if (allyByHandle.TryGetValue(handle, out Ally known) && known != null) { continue; }

                Ally added = new Ally(ped) { StayInVehicle = true };
                interaction.AlliesA.Add(added);
                allyByHandle[handle] = added;
                DebugUtils.Log(config, string.Format(StringTable.BoS(), handle));
            }
        }

        /// <summary>
        /// Reverses RegisterPedAllies. Allies it created are removed from AlliesA. Existing allies
        /// whose handle was recorded have StayInVehicle cleared. Both tracking collections end
        /// empty.
        /// </summary>
        private void ClearTemporaryAllies()
        {
            // Entries are logged even when their value is null, but only non-null ones are
            // removed.
            foreach (KeyValuePair<int, Ally> entry in allyByHandle)
            {
                if (entry.Value != null) { interaction.AlliesA?.Remove(entry.Value); }
                DebugUtils.Log(config, string.Format(StringTable.Bos(), entry.Key));
            }
            allyByHandle.Clear();

            // Only allies that exist, still stay in a vehicle, and were recorded in alliedHandles
            // are changed.
            if (interaction.AlliesA != null)
            {
                foreach (Ally ally in interaction.AlliesA)
                {
                    if (ally == null || ally.Ped == null || !ally.Ped.Exists() || !ally.StayInVehicle) { continue; }
                    int handle = ally.Ped.Handle;
                    if (!alliedHandles.Contains(handle)) { continue; }
                    ally.StayInVehicle = false;
                    DebugUtils.Log(config, string.Format(StringTable.BoT(), handle));
                }
            }

            alliedHandles.Clear();
        }

        /// <summary>
        /// The per-update driver. Each job is handled by state in a fixed order: ending, holding,
        /// no controller, moving, stopped. Then suspect requests, crew release, rally points and
        /// vehicle spawning are updated.
        /// </summary>
        private void UpdateTransports()
        {
            foreach (VehicleGroup job in jobs)
            {
                // An ending controller is unloaded first. EndTransport sets isHolding, so
                // following updates go to the branch below.
                if (job.controller != null && !job.isHolding && job.controller.IsEnding())
                {
                    this.EndTransport(job);
                    continue;
                }

                // Holding jobs keep calling CompleteTransport until no suspect is left inside the
                // vehicle.
                if (job.isHolding)
                {
                    this.CompleteTransport(job);
                    continue;
                }

                // With no vehicle yet, the job retries ProcessJob once its retry time has passed.
                // Meanwhile members keep pursuing their live targets.
                if (job.controller == null)
                {
                    if (Game.GameTime >= job.seats) { this.ProcessJob(job); }
                    foreach (PedTask task in job.Members.Where(t => !t.isCompleted))
                    {
                        if (task.GetActivePed() == null || !task.GetActivePed().Exists() || task.GetActivePed().IsDead) { continue; }
                        if (task.targetPed == null || !task.targetPed.Exists() || task.targetPed.IsDead) { continue; }
                        this.AssignPursuitTarget(task.GetActivePed(), task.targetPed);
                    }
                    continue;
                }

                // While the vehicle is still driving, members keep or resume pursuit. Once it is
                // stopped or detaining, they switch to escorting suspects to it.
                bool stopped = job.controller != null && job.controller.IsStoppedOrDetaining();
                if (!stopped)
                {
                    foreach (PedTask task in job.Members.Where(t => !t.isCompleted).ToList())
                    {
                        if (task.GetActivePed() == null || !task.GetActivePed().Exists() || task.GetActivePed().IsDead) { continue; }
                        if (task.targetPed == null || !task.targetPed.Exists() || task.targetPed.IsDead) { continue; }

                        // Members already following, arresting, searching or pursuing are left
                        // alone. So is a follower that uses its fallback leader, so a running
                        // behaviour is not restarted each update.
                        InteractEngine.GTA.Fsm.StateBase current = this.GetOrCreateStateMachine(task.GetActivePed())?.CurrentState;
                        AllyFollowState follower = current as AllyFollowState;
                        bool usesFallbackLeader = follower != null && follower.IsUsingFallbackLeader;
                        bool busy = current is AmbulanceStates.FollowState || current is ArrestState2 || current is CopSearchSuspectState || current is PursueTargetState || current is ArrestState3;

                        if (usesFallbackLeader || busy) { continue; }
                        this.AssignPursuitTarget(task.GetActivePed(), task.targetPed);
                    }
                    continue;
                }

                // Logs each live suspect of an unfinished task that is not yet in this job's
                // vehicle.
                foreach (PedTask task in job.Members.Where(t => !t.isCompleted).ToList())
                {
                    if (task.targetPed == null || !task.targetPed.Exists() || task.targetPed.IsDead || task.targetPed.IsInVehicle(job.vehicle)) { continue; }
                    DebugUtils.LogState(config, string.Format(StringTable.Bot(), task.targetPed.Handle), string.Format(StringTable.BoU(), task.targetPed.Handle) + string.Format(StringTable.Bou(), job.vehicle?.Handle ?? 0) + StringTable.BoV());
                }

                // A dead or missing escort is replaced by the task's owner if it is alive,
                // otherwise by FindCandidateForTask. Without either, the suspect is skipped this
                // update.
                foreach (PedTask task in job.Members.Where(t => !t.isCompleted).ToList())
                {
                    if (task.secondaryPed == null || !task.secondaryPed.Exists() || task.secondaryPed.IsDead)
                    {
                        // A dead or missing escort is replaced by the task's owner if it is alive,
                        // otherwise by FindCandidateForTask. Without either, the suspect is skipped this tick.
                        Ped replacement = task.owner != null && task.owner.Exists() && !task.owner.IsDead ? task.owner : this.FindCandidateForTask(task);
                        if (replacement != null)
                        {
                            DebugUtils.Log(config, string.Format(StringTable.Bov(), task.targetPed.Handle) + string.Format(StringTable.BoW(), replacement.Handle));
                            task.secondaryPed = replacement;
                            pedAssignments.Assign(replacement, Mode2.Rank2Alt, task.targetPed.Handle);
                        }
                    }

                    if (task.secondaryPed == null || !task.secondaryPed.Exists() || task.secondaryPed.IsDead) { continue; }

                    // If the active ped is still linked to the suspect, the surrender state is
                    // applied again at the existing anchor, or at the suspect's position if there
                    // is none.
                    if (this.IsPedLinkedToSuspect(task.GetActivePed(), task))
                    {
                        Vector3 position = task.condition != null ? task.condition.GetAnchorPosition : task.targetPed.Position;
                        task.condition = this.ApplySurrenderState(task.targetPed, position, true, true, false);
                        continue;
                    }

                    // Clears the suspect's own state before the active ped starts a FollowState on
                    // it. The task is marked Fleeing, with FollowState's transport handling turned
                    // off.
                    this.SetPedState(task.targetPed, (InteractV.Runtime.StateBase)null);
                    AmbulanceStates.FollowState follow = new AmbulanceStates.FollowState(task.GetActivePed(), 180000, task.targetPed, job.interaction, config, false, null);
                    task.sequence = follow;
                    this.GetOrCreateStateMachine(task.GetActivePed())?.SetState(follow);
                    task.state = AllyStance.Fleeing;
                    follow.SetTransportEnabled(false);
                    this.LogPassengerAssignment(job, task, job.Members.Count(other => other != task && !other.isCompleted));
                }

                if (!stopped) { continue; }
                // This point is reached only for stopped or detaining controllers.
                this.AssignPrimaryTarget(job);
            }

            // A WanderingAlt suspect that is in a vehicle is marked requested once, which counts
            // it as done for the crew release below.
            foreach (PedTask task in suspects)
            {
                if (task.isActive && !task.isCompleted && !task.isRequested
                    && task.state == AllyStance.WanderingAlt && task.targetPed != null && task.targetPed.Exists() && task.targetPed.IsInVehicle())
                {
                    task.isRequested = true;
                    DebugUtils.Log(config, string.Format(StringTable.Bow(), task.targetPed.Handle));
                }

                // A WanderingAlt task's active ped that is on foot and not yet given a slot is
                // sent to a rally point, unless isInVehicle is set.
                if (task.state != AllyStance.WanderingAlt || task.GetActivePed() == null || !task.GetActivePed().Exists() || task.GetActivePed().IsDead) { continue; }
                if (task.GetActivePed().IsInVehicle() || orderedHandles.Contains(task.GetActivePed().Handle) || isInVehicle) { continue; }
                this.AssignRallyPoint(task.GetActivePed());
            }

            // Releases a job's crew when each member is completed or requested, but only while no
            // other job still has an unreleased controller.
            foreach (VehicleGroup job in jobs)
            {
                if (job.controller == null || job.controller.IsCrewReleased()) { continue; }
                if (!job.Members.All(t => t.isCompleted || t.isRequested)) { continue; }
                if (jobs.Any(other => other != job && other.controller != null && !other.controller.IsCrewReleased())) { continue; }
                job.route.Complete();
                job.controller.SetCrewReleased(true);
                DebugUtils.Log(config, string.Format(StringTable.BoX(), job.vehicle?.Handle ?? 0) + StringTable.Box() + string.Join(StringTable.TextSlot153(), job.Members.Select(t => t.targetPed?.Handle ?? 0)) + StringTable.BoY());
            }

            // With no suspects at all this is true. In that case every free squad ped is sent to a
            // rally point unless isInVehicle is set.
            bool allSettled = suspects.All(t => !t.isActive && t.state != AllyStance.WanderingAlt && t.state != AllyStance.Fleeing);
            if (allSettled && !isInVehicle)
            {
                foreach (Ped ped in this.GetSquadPeds())
                {
                    if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle() || orderedHandles.Contains(ped.Handle)) { continue; }
                    this.AssignRallyPoint(ped);
                }
            }

            // Labels use the active ped's handle, or the Question text when the task has no active
            // ped.
            List<string> activeLabels = suspects.Where(t => t.isActive || t.state == AllyStance.WanderingAlt).Select(t => t.GetActivePed() != null ? t.GetActivePed().Handle.ToString() : ValueStrings.Question).ToList();
            if (activeLabels.Count > 0)
            { DebugUtils.LogState(config, StringTable.Boy(), string.Format(StringTable.BoZ(), activeLabels.Count) + string.Join(StringTable.TextSlot137(), activeLabels)); }

            // True when there are no jobs or none has a controller. UpdateVehicleSpawn receives
            // this together with allSettled.
            bool noControllers = jobs.Count == 0 || jobs.All(j => j.controller == null);
            this.UpdateVehicleSpawn(allSettled, noControllers);
        }

        /// <summary>
        /// Starts unloading a finished transport. It puts the job on hold, stops the driver and
        /// escort states, orders suspects still inside to get out and resets the others, then tries
        /// to finish at once.
        /// </summary>
        private void EndTransport(VehicleGroup job)
        {
            IVehicleState controller = job.controller;
            string status = controller?.GetLastStatus() ?? StringTable.Boz();

            // Setting isHolding first routes later updates to CompleteTransport and makes
            // ProcessJob refuse the job.
            job.isHolding = true;

            Ped driver = job.interaction?.TransportDriver;
            PedStateMachine driverMachine = this.GetOrCreateStateMachine(driver);
            // The driver's state machine is cleared only if it still runs this controller, so a
            // newer state is kept.
            if (driverMachine?.CurrentState == controller as InteractV.Runtime.StateBase) { driverMachine.SetState(null); }

            foreach (PedTask task in job.Members)
            {
                task.isRequested = false;
                // An active ped's state is cleared only when it is still the task's own sequence.
                if (task.GetActivePed() != null && task.GetActivePed().Exists())
                {
                    PedStateMachine machine = this.GetOrCreateStateMachine(task.GetActivePed());
                    if (machine?.CurrentState == task.sequence) { machine.SetState(null); }
                }

                // A suspect still in the job vehicle gets a LeaveVehicleState. CompleteTransport
                // waits until it has left.
                if (task.targetPed != null && task.targetPed.Exists() && !task.targetPed.IsDead && job.vehicle != null && job.vehicle.Exists() && task.targetPed.IsInVehicle(job.vehicle))
                {
                    this.SetPedState(task.targetPed, new LeaveVehicleState(task.targetPed, job.vehicle, config));
                    continue;
                }

                this.ResetSuspect(task);
            }

            DebugUtils.Log(config, string.Format(StringTable.BPA(), job.capacity, job.route.GetPhase()) + string.Format(StringTable.BPa(), job.vehicle?.Handle ?? 0, status));
            // If a suspect is still inside, this call returns early and the held job is retried on
            // the next update.
            this.CompleteTransport(job);
        }

        /// <summary>
        /// Finishes a held job once no living suspect remains in its vehicle. It records the result
        /// on the route, frees seats, parking data, the driver ally, the driver and the vehicle,
        /// and resets the job so ProcessJob can run again.
        /// </summary>
        private void CompleteTransport(VehicleGroup job)
        {
            bool anyStillInside = false;
            foreach (PedTask task in job.Members)
            {
                if (task.targetPed == null || !task.targetPed.Exists() || task.targetPed.IsDead) { continue; }
                if (job.vehicle != null && job.vehicle.Exists() && task.targetPed.IsInVehicle(job.vehicle)) { anyStillInside = true; continue; }
                // Suspects that are Engaged, Sitting or Waiting are left alone; any other living
                // suspect outside the vehicle is reset.
                if (task.state == AllyStance.Engaged || task.state == AllyStance.Sitting || task.state == AllyStance.Waiting) { continue; }
                this.ResetSuspect(task);
            }
            // Returning here keeps isHolding set, so UpdateTransports calls this again on the next
            // update.
            if (anyStillInside) { return; }

            Vehicle vehicle = job.vehicle;
            Ped driver = job.interaction?.TransportDriver;
            string status = job.controller?.GetLastStatus() ?? StringTable.Boz();
            Lane previousLane = job.route.GetPhase();

            // The phase is read before Record, and the log prints it next to the phase read
            // afterwards, which may differ.
            job.route.Record(vehicle, job.destination, status);
            activeStates.Remove(job.controller);
            TransportSeatRegistry.ReleaseVehicle(vehicle);
            ParkingSpotFinder.ForgetVehicle(vehicle);

            if (interaction.AlliesA != null && driver != null)
            { interaction.AlliesA.RemoveAll(ally => ally.Ped == driver); }

            ReleasePed(driver);
            ReleaseVehicle(vehicle);

            job.interaction.TransportVehicle = null;
            job.interaction.TransportDriver = null;
            job.vehicle = null; job.controller = null;
            job.destination = Vector3.Zero;
            job.isHolding = false;
            job.count = 0;
            // Setting the retry time to now lets the next update call ProcessJob for this job
            // straight away.
            job.seats = Game.GameTime;

            DebugUtils.Log(config, string.Format(StringTable.BPB(), job.capacity, previousLane) + string.Format(StringTable.BPb(), job.route.GetPhase(), job.route.GetStepCount() + 1) + string.Format(StringTable.BPC(), job.route.GetCycleCount(), status));
        }

        /// <summary>
        /// Puts a suspect back into the Engaged surrender state at its current position. Tasks that
        /// are Sitting or Waiting are left untouched.
        /// </summary>
        private void ResetSuspect(PedTask task)
        {
            if (task == null || task.state == AllyStance.Sitting || task.state == AllyStance.Waiting) { return; }
            task.isRequested = false;
            task.sequence = null;
            task.state = AllyStance.Engaged;
            // A missing or dead suspect still gets its task fields reset, but no surrender state.
            if (task.targetPed == null || !task.targetPed.Exists() || task.targetPed.IsDead) { return; }
            Vector3 position = task.targetPed.Position;
            task.condition = this.ApplySurrenderState(task.targetPed, position, true, true, false);
        }

        /// <summary>
        /// Sends a free ped to a slot on a circle around the focus point. It skips peds in
        /// vehicles, peds running a backup-vehicle or unfinished follow state, and peds linked to a
        /// suspect.
        /// </summary>
        private void AssignRallyPoint(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle()) { return; }
            if (isInVehicle) { return; }
            InteractEngine.GTA.Fsm.StateBase current = this.GetOrCreateStateMachine(ped)?.CurrentState;
            if (current is BackupVehicleState) { return; }
            if (current is AmbulanceStates.FollowState follow && !follow.IsDone) { return; }
            if (this.IsPedLinkedToSuspect(ped, null)) { return; }

            // A ped keeps the slot index of its first call, because orderedHandles is only ever
            // added to here.
            if (!orderedHandles.Contains(ped.Handle)) { orderedHandles.Add(ped.Handle); }
            // A zero focusPoint counts as unset, so the circle is centred on origin.
            Vector3 center = focusPoint != Vector3.Zero ? focusPoint : origin;
            int slot = orderedHandles.IndexOf(ped.Handle);
            // There are always at least 4 slots. Since the count grows as peds are added, earlier
            // peds keep angles worked out with a smaller count.
            int slotCount = Math.Max(4, orderedHandles.Count);
            // Example: slot 1 with 4 slots gives angle 1 × 2π / 4 = π/2. With the default radius
            // 2.2, the spot is center + (0, 2.2, 0).
            float angle = (float)(slot * (2 * Math.PI / slotCount));
            float radius = StepDefinitionLookup.GetFloatParameter(stepDefinition, StringTable.BPc(), 2.2f);
            Vector3 spot = center + new Vector3((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius, 0f);
            // If that spot is blocked, the same angle is tried at half the radius, for example 1.1
            // instead of 2.2. It is not checked again.
            if (IsPositionBlocked(spot)) { spot = center + new Vector3((float)Math.Cos(angle) * (radius * 0.5f), (float)Math.Sin(angle) * (radius * 0.5f), 0f); }
            float heading = VectorMath.BearingBetween(spot, center);
            // One CrowdSpawner is created on first use and shared by all later rally states.
            if (crowdSpawner == null) { crowdSpawner = new CrowdSpawner(config); }
            AllyFollowState followState = new AllyFollowState(ped, 120000, interaction, config, spot, heading, crowdSpawner, slot);
            this.GetOrCreateStateMachine(ped)?.SetState(followState);
            DebugUtils.Log(config, string.Format(StringTable.BPD(), ped.Handle, slot, slotCount) + string.Format(StringTable.BPd(), spot, heading, center));
        }
    }
}
