/*
 * Spawns and drives a scene of two armed leader peds in front of the player, with an optional ally
 * and transport vehicle, and also builds multi-ped interactions from leaders and their followers.
 * RunAction either sends a request to another scene entry point or spawns peds, puts a new
 * PedStateMachine on leaderA with a state chosen from the rule, and then calls StartInteraction.
 * UpdateScene advances that machine and the ally machine each tick and calls ResetScene once a
 * state is done. The fields leaderA, leaderB, ally, transportVehicle, stateMachine,
 * allyStateMachine, ResetPending and finishedNaturally are shared by these methods, and ResetScene
 * is the main path that unwinds them. StartPairedInteraction, StartGroupInteraction and
 * StartVehicleInteraction go through TryStartInteraction and then attach extra peds as allies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActionDispatch;
using AmbulanceStates;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using Interactions;
using Interactions2;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Returns quietly when there is no config, no request or a blank rule; failures after that
        /// point are reported through tickers and the log instead of being thrown.
        /// </summary>
        private void RunAction(ActionRequest request)
        {
            if (config == null || request == null || string.IsNullOrWhiteSpace(request.Rule))
            {
                return;
            }

            string rule = request.Rule;
            GangId requestedGang = GangId.None;
            // The AlphaAlt, Gamma, GammaAlt, BetaAlt and Beta sources hand off to other entry
            // points and return; every other source continues into the spawn-and-state path below.
            switch (request.Source)
            {
                case SlotKind.AlphaAlt:
                    PerformLlmAction(rule, request.TargetPed);
                    return;
                case SlotKind.Gamma:
                    StartScene(rule);
                    return;
                case SlotKind.GammaAlt:
                    StartPedStateScene(rule);
                    return;
                case SlotKind.BetaAlt:
                    SetStateCommand(rule);
                    return;
                case SlotKind.Beta:
                    StartTimedScene();
                    return;
            }

            try
            {
                // A spawn command starts from a full despawn, so old peds and the vehicle never
                // mix with the command's spawn. ResetPending is then set, so the next request
                // without a command also despawns these peds before it spawns a fresh pair. If
                // SpawnByCommand fails, nothing more happens.
                if (request.SpawnCommand != null)
                {
                    ResetScene(true);

                    if (!SpawnByCommand(request.SpawnCommand, request.Rule, out requestedGang))
                    {
                        return;
                    }

                    ResetPending = true;
                }
                else
                {
                    // Without a spawn command the existing pair is reused while both leaders are
                    // alive, so only a pending reset forces a full despawn first.
                    if (ResetPending)
                    {
                        ResetScene(true);
                        ResetPending = false;
                    }

                    if (!SpawnPair())
                    {
                        return;
                    }

                    // ResetScene(false) keeps the pair but drops any earlier state machine. Unless
                    // the last state finished naturally, it also clears the peds' tasks and holds
                    // them standing, so the new state starts from idle peds.
                    ResetScene(false);

                    // Only the OffAlt layer needs the transport vehicle; EnsureVehicle spawns one
                    // when none exists and keeps an existing one.
                    if (request.Layer == LayerKind.OffAlt)
                    {
                        EnsureVehicle();
                    }
                }

                // Both leaders must exist before any state is built; otherwise a ticker is posted
                // and nothing more is started.
                if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
                {
                    Notification.PostTicker(StringTable.TextSlot984(), true, true);
                    return;
                }

                // The same rule that turns on MeleeApproachState drawing also moves leaderB to a
                // gang other than leaderA's.
                if (string.Equals(rule, StringTable.TextSlot985(), StringComparison.OrdinalIgnoreCase))
                {
                    AssignOpponentGang();
                }

                // These three static flags are set after the ResetScene calls above because
                // ResetScene clears all of them; each one is true only for its matching rule.
                HostageController.ForceEnabled = string.Equals(
                    rule, StringTable.TextSlot986(), StringComparison.OrdinalIgnoreCase);
                ArrestState2.ShowDebug = string.Equals(
                    rule, StringTable.TextSlot867(), StringComparison.OrdinalIgnoreCase);
                MeleeApproachState.DebugDraw = string.Equals(
                    rule, StringTable.TextSlot985(), StringComparison.OrdinalIgnoreCase);

                // The action type is the upper-cased rule, so a rule of "abc" becomes "ABC".
                // Because ?? keeps the request's own dictionary when it is not null, the entry
                // added below also appears in request.Parameters.
                ActorAction action = new ActorAction
                {
                    Type = rule.ToUpperInvariant(),
                    Target = StringTable.TextSlot889(),
                    Parameters = request.Parameters ?? new Dictionary<string, string>()
                };

                // The extra target entry is added only when the request already carries
                // parameters; an empty or missing dictionary stays empty.
                if (action.Parameters.Count > 0)
                {
                    action.Parameters[StringTable.TextSlot987()] = StringTable.TextSlot889();
                }

                // The step duration is the request timeout, the same value that is later passed to
                // StartInteraction and shown in the ticker.
                StepDefinition step = new StepDefinition { Duration = request.TimeoutMs };

                // leaderA is on side A with the gang from the spawn command, which stays
                // GangId.None when no command ran, and leaderB is on side B with no gang; a living
                // ally joins side A.
                Interaction interaction = new Interaction
                {
                    InteractionName = StringTable.TextSlot988(),
                    LeaderA = leaderA,
                    LeaderB = leaderB,
                    GangA = requestedGang,
                    GangB = GangId.None,
                    TransportVehicle = transportVehicle
                };

                if (ally != null && ally.Exists())
                {
                    interaction.AlliesA.Add(new Ally(ally));
                }

                // The scene context maps two fixed actor keys to leaderA and leaderB for the state
                // factory.
                SceneContext context = new SceneContext
                {
                    Interaction = interaction,
                    Actors = new Dictionary<string, Ped>
                    {
                        [StringTable.TextSlot888()] = leaderA,
                        [StringTable.TextSlot889()] = leaderB
                    }
                };

                // A new machine on leaderA replaces the earlier one, which ResetScene above has
                // already exited and unregistered.
                stateMachine = new PedStateMachine(leaderA, this, StringTable.TextSlot684());

                StateBase nextState;
                // One rule builds CopFootChaseDuo directly with the request timeout; every other
                // rule goes through ReactionStateFactory, which can return null.
                if (string.Equals(rule, StringTable.TextSlot989(), StringComparison.OrdinalIgnoreCase))
                {
                    nextState = new CopFootChaseDuo(
                        leaderA, request.TimeoutMs, leaderB, config,
                        null, null, interaction, false, null, null);
                }
                else
                {
                    nextState = ReactionStateFactory.CreateStateForAction(
                        leaderA, leaderB, action, step, context, config);
                }

                // When no state comes back, the fresh machine is unregistered and dropped, leaving
                // the peds spawned but idle, and the ticker names the rejected rule.
                if (nextState == null)
                {
                    PedStateRegistry.UnregisterState(leaderA, stateMachine);
                    stateMachine = null;
                    Notification.PostTicker(StringTable.TextSlot990() + rule + StringTable.TextSlot991(), true, true);
                    return;
                }

                stateMachine.SetState(nextState);

                // The interaction is started only once the state is in place; every earlier return
                // skips it.
                StartInteraction(request.SpawnCommand, interaction, request.TimeoutMs);

                // The ticker shows the rule, leaderA's handle and the timeout divided by 1000, so
                // 15000 is shown as 15.
                Notification.PostTicker(
                    string.Format(StringTable.TextSlot992(), rule, leaderA.Handle, request.TimeoutMs / 1000),
                    true, true);
            }
            catch (Exception ex)
            {
                // Any exception is logged together with the rule. ResetScene(false) then drops the
                // machine but keeps the peds, so a later request can reuse them through SpawnPair.
                DebugUtils.Log(config, string.Format(StringTable.TextSlot993(), rule, ex));
                ResetScene(false);
                Notification.PostTicker(StringTable.TextSlot994() + ex.Message, true, true);
            }
        }

        /// <summary>
        /// Uses the same spawn sequence as the no-command path of RunAction, but always installs a
        /// PedAlignmentState on leaderA with a fixed 60000 instead of a state chosen from a rule.
        /// SetStateCommand acts on the state installed here.
        /// </summary>
        private void StartTimedScene()
        {
            if (config == null)
            {
                return;
            }

            try
            {
                if (ResetPending)
                {
                    ResetScene(true);
                    ResetPending = false;
                }

                if (!SpawnPair())
                {
                    return;
                }

                ResetScene(false);

                if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
                {
                    Notification.PostTicker(StringTable.TextSlot984(), true, true);
                    return;
                }

                stateMachine = new PedStateMachine(leaderA, this, StringTable.TextSlot684());
                stateMachine.SetState(new PedAlignmentState(leaderA, 60000, leaderB, config));

                Notification.PostTicker(string.Format(StringTable.TextSlot995(), leaderA.Handle), true, true);
            }
            catch (Exception ex)
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot996(), ex));
                ResetScene(false);
                Notification.PostTicker(StringTable.TextSlot997() + ex.Message, true, true);
            }
        }

        /// <summary>
        /// Acts only when the current state of the main machine is a PedAlignmentState; otherwise a
        /// localized ticker is shown and nothing changes.
        /// </summary>
        private void SetStateCommand(string command)
        {
            PedAlignmentState alignmentState = stateMachine?.CurrentState as PedAlignmentState;
            if (alignmentState == null)
            {
                Notification.PostTicker(LocalizationUtils.Pick(
                    StringTable.TextSlot998(), StringTable.TextSlot999(), config?.Language), true, true);
                return;
            }

            PedAlignmentState.SceneCommand sceneCommand;
            // The command is trimmed and upper-cased before an exact comparison, so " abc " and
            // "ABC" match the same entry, and a null command becomes an empty string. An
            // unrecognized command is logged and ignored.
            string normalizedCommand = (command ?? string.Empty).Trim().ToUpperInvariant();
            if (normalizedCommand == StringTable.TextSlot1000())
                sceneCommand = PedAlignmentState.SceneCommand.ToggleDirection;
            else if (normalizedCommand == StringTable.TextSlot1001())
                sceneCommand = PedAlignmentState.SceneCommand.NudgeEarlier;
            else if (normalizedCommand == StringTable.TextSlot1002())
                sceneCommand = PedAlignmentState.SceneCommand.NudgeLater;
            else if (normalizedCommand == StringTable.TextSlot1003())
                sceneCommand = PedAlignmentState.SceneCommand.Cancel;
            else if (normalizedCommand == StringTable.TextSlot1004())
                sceneCommand = PedAlignmentState.SceneCommand.ResetToPaired;
            else
            {
                DebugUtils.Log(config, StringTable.TextSlot1005() + command + StringTable.TextSlot748());
                return;
            }

            alignmentState.HandleCommand(sceneCommand);
        }

        /// <summary>
        /// The result of StateTuning.Save picks the message pair: true picks the first pair shown
        /// and false the second, each resolved by the configured language.
        /// </summary>
        private void ReportTuningSaved()
        {
            Notification.PostTicker(StateTuning.Save()
                ? LocalizationUtils.Pick(StringTable.TextSlot1008(), StringTable.TextSlot1009(), config?.Language)
                : LocalizationUtils.Pick(StringTable.TextSlot1006(), StringTable.TextSlot1007(), config?.Language),
                true, true);
        }

        /// <summary>
        /// Keeps the peds and the vehicle; only the state machines and the scene are torn down.
        /// </summary>
        private void CancelScene()
        {
            ResetScene(false);

            Notification.PostTicker(StringTable.TextSlot1010(), true, true);
        }

        /// <summary>
        /// Works as a toggle. When both leaders are alive, it despawns the whole scene and returns
        /// false; otherwise it returns the result of spawning a fresh pair.
        /// </summary>
        private bool SpawnIfNeeded()
        {
            if (leaderA != null && leaderA.Exists() && !leaderA.IsDead
                && leaderB != null && leaderB.Exists() && !leaderB.IsDead)
            {
                ResetScene(true);
                Notification.PostTicker(StringTable.TextSlot1011(), true, true);
                return false;
            }

            return SpawnPair();
        }

        /// <summary>
        /// Reuses the current pair when both leaders exist and are alive. Otherwise any machine is
        /// stopped and unregistered, and the leaders, the ally and the vehicle are deleted and
        /// their fields cleared, so a half-dead pair is never mixed with new peds.
        /// </summary>
        private bool SpawnPair()
        {
            if (leaderA != null && leaderA.Exists() && !leaderA.IsDead
                && leaderB != null && leaderB.Exists() && !leaderB.IsDead)
            {
                return true;
            }

            if (stateMachine != null)
            {
                stateMachine.SetState(null);
                PedStateRegistry.UnregisterState(leaderA, stateMachine);
                stateMachine = null;
            }

            DeletePed(leaderA, true);
            DeletePed(leaderB, true);
            DeletePed(ally, true);

            DespawnVehicle();

            leaderA = null;
            leaderB = null;
            ally = null;

            // The old scene is already gone at this point, so a missing config or player leaves no
            // peds at all.
            if (config == null)
            {
                return false;
            }

            Ped playerPed = Game.Player.Character;

            if (playerPed == null || !playerPed.Exists())
            {
                return false;
            }

            // Both leaders spawn on the ground six units ahead of the player, at the same point,
            // with opposite headings; for a player heading of 90 that gives 90 and 270.
            Vector3 spawnPosition = GroundPosition(playerPed.Position + playerPed.ForwardVector * 6f);
            float spawnHeading = playerPed.Heading;

            // The default gang is the first loadout key the enumeration yields that is neither
            // None nor Civil, with Ballas as the fallback.
            GangId defaultGang = GangId.Ballas;
            if (config.GangLoadouts.Count > 0)
            {
                foreach (KeyValuePair<GangId, GangProfile> pair in config.GangLoadouts)
                {
                    if (pair.Key != GangId.None && pair.Key != GangId.Civil)
                    {
                        defaultGang = pair.Key;
                        break;
                    }
                }
            }

            List<int> modelHashes = PedUtils.GetModelHashesForGang(config, defaultGang);

            // The first model hash goes to leaderA and the second to leaderB. With one hash both
            // leaders share it, and with none each leader uses its own parsed fallback model.
            int leaderModelHash = modelHashes.Count > 0 ? modelHashes[0] : PedLookup.ParseHash(StringTable.TextSlot870());

            int secondModelHash = modelHashes.Count > 1
                ? modelHashes[1]
                : (modelHashes.Count == 1 ? modelHashes[0] : PedLookup.ParseHash(StringTable.TextSlot831()));

            leaderA = CreatePointLoadoutPed(leaderModelHash, spawnPosition, NormalizeHeading(spawnHeading));
            leaderB = CreatePointLoadoutPed(secondModelHash, spawnPosition, NormalizeHeading(spawnHeading + 180f));

            if (leaderA == null || leaderB == null)
            {
                Notification.PostTicker(StringTable.TextSlot1012(), true, true);
                return false;
            }

            // After spawning, leaderA turns to face the player and leaderB turns to face leaderA,
            // whatever their starting headings were.
            leaderA.Heading = NormalizeHeading((playerPed.Position - leaderA.Position).ToHeading());
            leaderB.Heading = NormalizeHeading((leaderA.Position - leaderB.Position).ToHeading());

            // Both leaders get the default gang's mission setup and, when that gang has one, its
            // loadout; a leader still unarmed afterwards is given a pistol with 60 rounds.
            PedQuery.PrepareMissionPed(leaderA, defaultGang);
            PedQuery.PrepareMissionPed(leaderB, defaultGang);

            GangProfile leaderProfile;

            if (config.GangLoadouts.TryGetValue(defaultGang, out leaderProfile))
            {
                PedUtils.ApplyLoadout(leaderA, leaderProfile, false, null);
                PedUtils.ApplyLoadout(leaderB, leaderProfile, false, null);
            }

            if (leaderA.Weapons.Current.Hash == WeaponHash.Unarmed)
            {
                leaderA.Weapons.Give(WeaponHash.Pistol, 60, false, true);
            }

            if (leaderB.Weapons.Current.Hash == WeaponHash.Unarmed)
            {
                leaderB.Weapons.Give(WeaponHash.Pistol, 60, false, true);
            }

            // ClearTasksOfAll leaves both leaders standing still with events blocked until a state
            // takes over.
            ClearTasksOfAll();

            Notification.PostTicker(string.Format(StringTable.TextSlot1013(), leaderA.Handle, leaderB.Handle), true, true);

            return true;
        }

        /// <summary>
        /// Also a toggle: an existing transport vehicle is deleted and false is returned. Otherwise
        /// the model is requested with a 5000 limit, the vehicle is placed on the ground ten units
        /// ahead of the player with the player's heading, and it is made persistent.
        /// </summary>
        private bool SpawnVehicle()
        {
            if (transportVehicle != null && transportVehicle.Exists())
            {
                DespawnVehicle();
                Notification.PostTicker(StringTable.TextSlot1014(), true, true);
                return false;
            }

            Ped playerPed = Game.Player.Character;
            if (playerPed == null || !playerPed.Exists())
                return false;

            Model vehicleModel = new Model(StringTable.TextSlot839());
            if (!vehicleModel.Request(5000))
            {
                vehicleModel.MarkAsNoLongerNeeded();
                Notification.PostTicker(StringTable.TextSlot1015(), true, true);
                return false;
            }

            Vector3 spawnPos = GroundPosition(playerPed.Position + playerPed.ForwardVector * 10f);
            transportVehicle = World.CreateVehicle(vehicleModel, spawnPos, playerPed.Heading);
            // The model is released once creation has been tried, whether or not the vehicle was
            // created.
            vehicleModel.MarkAsNoLongerNeeded();

            if (transportVehicle == null || !transportVehicle.Exists())
            {
                Notification.PostTicker(StringTable.TextSlot1016(), true, true);
                return false;
            }

            transportVehicle.IsPersistent = true;

            Notification.PostTicker(string.Format(StringTable.TextSlot1017(), transportVehicle.Handle), true, true);
            return true;
        }

        /// <summary>
        /// Unlike SpawnVehicle, this never removes an existing vehicle; it spawns one only when
        /// none exists.
        /// </summary>
        private void EnsureVehicle()
        {
            if (transportVehicle == null || !transportVehicle.Exists())
            {
                SpawnVehicle();
            }
        }

        /// <summary>
        /// The field is cleared even when the entity has already disappeared, so later code sees no
        /// vehicle at all.
        /// </summary>
        private void DespawnVehicle()
        {
            if (transportVehicle != null)
            {
                if (transportVehicle.Exists())
                {
                    transportVehicle.Delete();
                }

                transportVehicle = null;
            }
        }

        /// <summary>
        /// A full teardown: the leaders, the ally, the bystanders and the vehicle are all deleted.
        /// </summary>
        private void StopScene()
        {
            ResetScene(true);
            Notification.PostTicker(StringTable.TextSlot1011(), true, true);
        }

        private void RemoveVehicle()
        {
            DespawnVehicle();
            Notification.PostTicker(StringTable.TextSlot1014(), true, true);
        }

        /// <summary>
        /// Removes the attached vehicle props and every registered weapon drop.
        /// </summary>
        private void ClearWeaponDrops()
        {
            VehiclePropAttacher.DestroyAllProps();
            WeaponDropRegistry.CleanupAll();
            Notification.PostTicker(StringTable.TextSlot1018(), true, true);
        }

        /// <summary>
        /// Within 50 units of the player, it removes decals and clears blood damage from each
        /// existing ped; no ped is deleted or moved.
        /// </summary>
        private void ClearNearbyPeds()
        {
            Ped playerPed = Game.Player.Character;

            if (playerPed == null || !playerPed.Exists())
            {
                return;
            }

            Function.Call(
                Hash.REMOVE_DECALS_IN_RANGE,
                playerPed.Position.X,
                playerPed.Position.Y,
                playerPed.Position.Z,
                50f);

            foreach (Ped ped in PedQuery.GetNearbyPeds(playerPed.Position, 50f))
            {
                if (ped == null || !ped.Exists())
                {
                    continue;
                }

                Function.Call(Hash.CLEAR_PED_BLOOD_DAMAGE, ped.Handle);
            }

            Notification.PostTicker(StringTable.TextSlot1019(), true, true);
        }

        /// <summary>
        /// Always clears the three debug flags first, which is why RunAction sets them after its
        /// own ResetScene calls.
        /// </summary>
        private void ResetScene(bool despawnPeds)
        {
            HostageController.ForceEnabled = false;
            ArrestState2.ShowDebug = false;
            MeleeApproachState.DebugDraw = false;

            // The current scene is cleared when a scene executor exists or a gang has been
            // spawned.
            if (sceneExecutor != null || isGangSpawned)
            {
                ClearCurrentScene(StringTable.TextSlot1020());
            }

            // Each machine's current state is exited before the machine is unregistered and
            // dropped, and the same applies to the ally machine below.
            if (stateMachine != null)
            {
                if (stateMachine.CurrentState != null)
                {
                    stateMachine.CurrentState.ExitState();
                }

                PedStateRegistry.UnregisterState(leaderA, stateMachine);
                stateMachine = null;
            }

            if (allyStateMachine != null)
            {
                if (allyStateMachine.CurrentState != null)
                {
                    allyStateMachine.CurrentState.ExitState();
                }

                PedStateRegistry.UnregisterState(ally, allyStateMachine);
                allyStateMachine = null;
            }

            // With despawnPeds, every spawned ped, every bystander and the vehicle are deleted,
            // the fields are cleared and ResetPending is dropped. This path returns early and
            // leaves finishedNaturally as it was.
            if (despawnPeds)
            {
                DeletePed(leaderA, true);
                DeletePed(leaderB, true);
                DeletePed(ally, true);

                foreach (Ped ped in bystanderPeds)
                {
                    DeletePed(ped, true);
                }

                bystanderPeds.Clear();

                DespawnVehicle();

                leaderA = null;
                leaderB = null;
                ally = null;
                ResetPending = false;
                return;
            }

            // Without despawning, the peds are frozen by ClearTasksOfAll unless UpdateScene marked
            // the last state as finished naturally. In that case their current tasks keep running
            // and only a log line is written. The flag is then cleared, so it covers a single
            // reset.
            if (!finishedNaturally)
            {
                ClearTasksOfAll();
            }
            else
            {
                DebugUtils.Log(config, StringTable.TextSlot1021());
            }

            finishedNaturally = false;
        }

        private void ClearTasksOfAll()
        {
            ResetPedTasks(leaderA);
            ResetPedTasks(leaderB);
            ResetPedTasks(ally);
        }

        /// <summary>
        /// Null, missing or dead peds are skipped. Living ones lose all tasks, ignore permanent and
        /// non-temporary events, and stand still with -1 as the duration.
        /// </summary>
        private void ResetPedTasks(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            ped.Task.ClearAll();
            ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
            ped.Task.StandStill(-1);
        }

        /// <summary>
        /// Picks the first loadout key that is not None, not Civil and not leaderA's mission gang,
        /// with Vagos as the fallback, and prepares leaderB for that gang. With loadouts Ballas
        /// then Vagos and leaderA in Ballas, leaderB becomes Vagos.
        /// </summary>
        private void AssignOpponentGang()
        {
            if (leaderB == null || !leaderB.Exists() || config == null)
            {
                return;
            }

            GangId leaderGang = PedQuery.GetMissionGang(config, leaderA);
            GangId oppositeGang = GangId.Vagos;

            foreach (GangId candidate in config.GangLoadouts.Keys)
            {
                if (candidate != GangId.None && candidate != GangId.Civil && candidate != leaderGang)
                {
                    oppositeGang = candidate;
                    break;
                }
            }

            PedQuery.PrepareMissionPed(leaderB, oppositeGang);
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1022(),
                leaderB.Handle, oppositeGang, leaderGang));
        }

        /// <summary>
        /// Does nothing when deleteEntity is false; null or missing peds are ignored either way.
        /// </summary>
        private void DeletePed(Ped ped, bool deleteEntity)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            if (deleteEntity)
            {
                ped.Delete();
            }
        }

        /// <summary>
        /// Runs once per tick. It does nothing while the player belongs to another interaction, and
        /// it advances the ally machine before the main one.
        /// </summary>
        private void UpdateScene()
        {
            if (IsPlayerInAnotherInteraction())
            {
                return;
            }

            UpdateAllyState();

            if (stateMachine == null)
            {
                return;
            }

            // If leaderA has vanished, the scene resets but keeps whatever peds remain.
            if (leaderA == null || !leaderA.Exists())
            {
                ResetScene(false);
                return;
            }

            stateMachine.Update(true);

            // When the current state reports done, finishedNaturally is true only for a
            // MeleeApproachState that ended in Mode4 or a CopCuffState whose suspect is cuffed. In
            // those two cases ResetScene(false) leaves the peds' tasks running; any other ending
            // freezes them.
            if (stateMachine.CurrentState != null && stateMachine.CurrentState.IsDone)
            {
                bool selfSirenDespawn =
                    stateMachine.CurrentState is MeleeApproachState &&
                    ((MeleeApproachState)stateMachine.CurrentState).GetOutcome == MeleeApproachState.CompletionMode.Mode4;
                bool emergencyCallEnded =
                    stateMachine.CurrentState is CopCuffState &&
                    ((CopCuffState)stateMachine.CurrentState).IsSuspectCuffed();
                finishedNaturally = selfSirenDespawn | emergencyCallEnded;
                ResetScene(false);
            }
        }

        /// <summary>
        /// Stops the ally machine when the ally is gone or its state is done: the state is exited,
        /// the machine is unregistered, and a living ally is frozen in place by ResetPedTasks.
        /// </summary>
        private void UpdateAllyState()
        {
            if (allyStateMachine == null)
            {
                return;
            }

            if (ally == null || !ally.Exists() ||
                (allyStateMachine.CurrentState != null && allyStateMachine.CurrentState.IsDone))
            {
                if (allyStateMachine.CurrentState != null)
                {
                    allyStateMachine.CurrentState.ExitState();
                }

                PedStateRegistry.UnregisterState(ally, allyStateMachine);
                allyStateMachine = null;
                ResetPedTasks(ally);
                return;
            }

            allyStateMachine.Update(true);
        }

        /// <summary>
        /// Builds a new interaction between two sides, named by leftTarget and rightTarget, that
        /// are collected from an existing interaction. Returns false when either side lacks a
        /// usable leader or TryStartInteraction returns null.
        /// </summary>
        private bool StartPairedInteraction(
            Interaction interaction,
            InteractionDefinition definition,
            ConditionDef condition,
            string leftTarget,
            string rightTarget)
        {
            List<Ped> leftSide = CollectActors(interaction, condition, leftTarget);
            List<Ped> rightSide = CollectActors(interaction, condition, rightTarget);

            // A ped found on both sides is kept only on the right, so no ped belongs to both
            // sides.
            leftSide.RemoveAll(rightSide.Contains);

            // The first ped on each side becomes its leader, and the rest become allies through
            // AssignAllies.
            Ped leftLeader = leftSide.FirstOrDefault();
            Ped rightLeader = rightSide.FirstOrDefault();

            if (!IsPedUsable2(leftLeader) || !IsPedUsable2(rightLeader))
            {
                DebugUtils.Log(config,
                    StringTable.TextSlot1023() + definition.Name +
                    StringTable.TextSlot1024() + leftTarget +
                    StringTable.TextSlot1025() + rightTarget +
                    StringTable.TextSlot1026());
                return false;
            }

            // Each side's gang comes from its leader's mission gang, not from the definition.
            GangId leftGang = PedQuery.GetMissionGang(config, leftLeader);
            GangId rightGang = PedQuery.GetMissionGang(config, rightLeader);
            Interaction newInteraction = TryStartInteraction(
                leftLeader, rightLeader, leftGang, rightGang, definition);

            if (newInteraction == null)
            {
                return false;
            }

            AssignAllies(newInteraction, leftSide.Skip(1), true);
            AssignAllies(newInteraction, rightSide.Skip(1), false);

            DebugUtils.Log(config, string.Format(StringTable.TextSlot1027(), definition.Name, leftSide.Count, rightSide.Count));
            return true;
        }

        /// <summary>
        /// The side name is trimmed and lower-cased, then matched against five keys: side A, side
        /// B, both sides, peds near leaderA that meet the condition, or the single nearest such
        /// ped. Any other name gives an empty list, and every result passes through
        /// FilterValidPeds.
        /// </summary>
        private List<Ped> CollectActors(
            Interaction interaction,
            ConditionDef condition,
            string side)
        {
            List<Ped> peds = new List<Ped>();
            string normalizedSide = (side ?? string.Empty).Trim().ToLowerInvariant();

            if (normalizedSide == StringTable.TextSlot1028())
            {
                MergeAllies(peds, interaction.LeaderA, interaction.AlliesA);
            }
            else if (normalizedSide == StringTable.TextSlot1029())
            {
                MergeAllies(peds, interaction.LeaderB, interaction.AlliesB);
            }
            else if (normalizedSide == StringTable.TextSlot1030())
            {
                MergeAllies(peds, interaction.LeaderA, interaction.AlliesA);
                MergeAllies(peds, interaction.LeaderB, interaction.AlliesB);
            }
            else if (normalizedSide == StringTable.TextSlot1031())
            {
                CollectNearbyPeds(
                    peds, interaction.LeaderA.Position, condition, interaction);
            }
            else if (normalizedSide == StringTable.TextSlot1032())
            {
                AddNearestPed(
                    peds, interaction.LeaderA.Position, interaction, condition);
            }

            return FilterValidPeds(peds);
        }

        /// <summary>
        /// Nothing is added when there is no condition. The radius defaults to 30 and the group
        /// type to a fixed default, and only peds that pass IsPedUsable2 and are not already in the
        /// interaction are considered.
        /// </summary>
        private void CollectNearbyPeds(
            List<Ped> target,
            Vector3 origin,
            ConditionDef condition,
            Interaction interaction)
        {
            if (condition == null)
            {
                return;
            }

            float radius = condition.GetFloat(StringTable.TextSlot1033(), 30f);
            string groupType = condition.GetString(StringTable.TextSlot1034(), StringTable.TextSlot864());
            bool allowPedTypeFallback = string.Equals(
                groupType,
                StringTable.TextSlot851(),
                StringComparison.OrdinalIgnoreCase);

            foreach (Ped ped in PedQuery.GetNearbyPeds(origin, radius))
            {
                if (!IsPedUsable2(ped) || IsInInteraction(interaction, ped))
                {
                    continue;
                }

                GangProfile profile = PedQuery.GetPedGangProfile(config, ped);
                // A ped matches when the group type of its gang profile equals the requested one,
                // ignoring case. For one particular group type, a ped with no profile can still
                // match when GET_PED_TYPE returns 6 or 27.
                bool matches = profile != null &&
                               string.Equals(
                                   profile.GroupType,
                                   groupType,
                                   StringComparison.OrdinalIgnoreCase);

                if (!matches && allowPedTypeFallback && profile == null)
                {
                    int pedType = Function.Call<int>(
                        Hash.GET_PED_TYPE,
                        ped.Handle);
                    matches = pedType == 6 || pedType == 27;
                }

                if (matches)
                {
                    target.Add(ped);
                }
            }
        }

        /// <summary>
        /// Runs the same search as CollectNearbyPeds and adds only the candidate closest to origin,
        /// or nothing when there are no candidates.
        /// </summary>
        private void AddNearestPed(
            List<Ped> target,
            Vector3 origin,
            Interaction interaction,
            ConditionDef condition)
        {
            OriginDistance distance = new OriginDistance { Origin = origin };
            List<Ped> candidates = new List<Ped>();
            CollectNearbyPeds(candidates, distance.Origin, condition, interaction);
            Ped nearest = candidates.OrderBy(distance.DistanceFromOrigin).FirstOrDefault();

            if (nearest != null)
            {
                target.Add(nearest);
            }
        }

        /// <summary>
        /// These wrappers pass straight through to CombatantList.
        /// </summary>
        private static void MergeAllies(List<Ped> target, Ped leader, IEnumerable<Ally> allies)
            => CombatantList.MergeAllies(target, leader, allies);

        private static bool IsInInteraction(
            Interaction interaction,
            Ped ped)
            => CombatantList.IsInInteraction(interaction, ped);

        private static bool IsPedUsable2(Ped ped)
            => CombatantList.IsPedUsable(ped);

        private static List<Ped> FilterValidPeds(IEnumerable<Ped> peds)
            => CombatantList.FilterValidPeds(peds);

        private static void AddPedsFrom(List<Ped> target, List<Ped> source)
            => CombatantList.AddPedsFrom(target, source);

        /// <summary>
        /// Adds peds from source to side A or side B, skipping unusable peds and peds already
        /// listed. Each new ally is hardened for mission work and takes its current vehicle, unless
        /// originalVehicle still exists and originalSeats holds the ped's handle; then that vehicle
        /// and seat are recorded instead.
        /// </summary>
        private void AssignAllies(
            Interaction interaction,
            IEnumerable<Ped> source,
            bool allyA,
            bool isSquadOrigin = false,
            Vehicle originalVehicle = null,
            IReadOnlyDictionary<int, VehicleSeat> originalSeats = null)
        {
            List<Ally> allies = allyA ? interaction.AlliesA : interaction.AlliesB;

            foreach (Ped ped in source.Where(IsPedUsable2))
            {
                if (allies.Any(existing => existing.Ped == ped))
                {
                    continue;
                }

                PedQuery.HardenForMissionWork(ped, StringTable.TextSlot1035());
                Ally ally = new Ally(ped)
                {
                    ImmediateActor = true,
                    IsSquadOrigin = isSquadOrigin,
                    Vehicle = ped.IsInVehicle() ? ped.CurrentVehicle : null
                };
                VehicleSeat originalSeat;
                if (originalVehicle != null && originalVehicle.Exists() &&
                    originalSeats != null &&
                    originalSeats.TryGetValue(ped.Handle, out originalSeat))
                {
                    ally.Vehicle = originalVehicle;
                    ally.OriginalSeat = originalSeat;
                }

                allies.Add(ally);
            }
        }

        /// <summary>
        /// leaderA is accepted when IsPedUsable2 passes or when it is a living player ped, so the
        /// player can lead side A; leaderB must pass IsPedUsable2.
        /// </summary>
        internal bool StartGroupInteraction(
            Ped preparedLeaderA,
            IReadOnlyList<Ped> allyAExtras,
            Ped preparedLeaderB,
            IReadOnlyList<Ped> allyBExtras,
            GangId leaderAGang,
            GangId leaderBGang)
        {
            bool leaderAUsable = IsPedUsable2(preparedLeaderA) ||
                                 (preparedLeaderA != null && preparedLeaderA.Exists() &&
                                  !preparedLeaderA.IsDead && preparedLeaderA.IsPlayer);

            if (!leaderAUsable || !IsPedUsable2(preparedLeaderB))
            {
                DebugUtils.Log(config, StringTable.TextSlot1036() + string.Format(
                    StringTable.TextSlot1037(),
                    leaderAUsable, IsPedUsable2(preparedLeaderB)));
                return false;
            }

            InteractionDefinition rule = FindInteractionDefinition(StringTable.TextSlot1038());
            if (rule == null)
            {
                DebugUtils.Log(config,
                    StringTable.TextSlot1039());
                return false;
            }

            // The cloned definition has its line-of-sight requirement turned off before the
            // interaction starts.
            InteractionDefinition clonedRule = rule.Clone();
            clonedRule.RequireLos = false;

            Interaction newInteraction = TryStartInteraction(
                preparedLeaderA, preparedLeaderB,
                leaderAGang, leaderBGang, clonedRule);

            if (newInteraction == null)
            {
                DebugUtils.Log(config,
                    StringTable.TextSlot1040());
                return false;
            }

            // Side A extras are flagged as squad origin and side B extras are not; null lists are
            // treated as empty here and logged as zero.
            AssignAllies(
                newInteraction, allyAExtras ?? Enumerable.Empty<Ped>(), true,
                true, null, null);
            AssignAllies(
                newInteraction, allyBExtras ?? Enumerable.Empty<Ped>(), false,
                false, null, null);

            DebugUtils.Log(config, string.Format(
                StringTable.TextSlot1041(),
                leaderAGang, leaderBGang,
                allyAExtras != null ? allyAExtras.Count : 0,
                allyBExtras != null ? allyBExtras.Count : 0));
            return true;
        }

        /// <summary>
        /// Requires both leaders to be usable, on foot and free of the script-bound state, and
        /// requires a definition found by name.
        /// </summary>
        internal bool StartVehicleInteraction(
            Ped leaderA,
            IReadOnlyList<Ped> alliesA,
            Ped leaderB,
            GangId gangA,
            Vehicle originalVehicle,
            IReadOnlyDictionary<int, VehicleSeat> originalSeats)
        {
            if (!IsPedUsable2(leaderA) || !IsPedUsable2(leaderB) ||
                leaderA.IsInVehicle() || leaderB.IsInVehicle())
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1042(), IsPedUsable2(leaderA), IsPedUsable2(leaderB)));
                return false;
            }

            if (PedQuery.HasScriptBoundState(leaderA, PedQuery.ScriptBoundState) ||
                PedQuery.HasScriptBoundState(leaderB, PedQuery.ScriptBoundState))
            {
                DebugUtils.Log(config,
                    StringTable.TextSlot1043());
                return false;
            }

            InteractionDefinition rule = FindInteractionDefinition(StringTable.TextSlot1044());
            if (rule == null)
            {
                DebugUtils.Log(config,
                    StringTable.TextSlot1045());
                return false;
            }

            // Unlike ResetPedTasks, this clears both leaders' tasks and turns event blocking off,
            // so the game's event reactions apply to them again.
            leaderA.Task.ClearAll();
            leaderA.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, leaderA.Handle, false);

            leaderB.Task.ClearAll();
            leaderB.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, leaderB.Handle, false);

            // Side B is always given GangId.Commercial.
            Interaction interaction = TryStartInteraction(
                leaderA, leaderB, gangA, GangId.Commercial, rule);
            if (interaction == null)
            {
                DebugUtils.Log(config,
                    StringTable.TextSlot1046());
                return false;
            }

            // The original vehicle is stored as leaderA's, with the driver seat, only when it
            // exists, is not destroyed and can be driven; AssignAllies still uses it for allies
            // whenever it exists.
            if (originalVehicle != null && originalVehicle.Exists() &&
                !originalVehicle.IsDead && originalVehicle.IsDriveable)
            {
                interaction.LeaderAOriginalVehicle = originalVehicle;
                interaction.LeaderAOriginalSeat = VehicleSeat.Driver;
            }

            AssignAllies(
                interaction, alliesA ?? Enumerable.Empty<Ped>(), true,
                true, originalVehicle, originalSeats);

            // The logged count includes leaderA, so two allies are logged as 3.
            DebugUtils.Log(config, string.Format(
                StringTable.TextSlot1047(),
                gangA,
                alliesA != null ? alliesA.Count + 1 : 1,
                leaderB.Handle));
            return true;
        }

        /// <summary>Distance of a ped from a fixed point, for ordering candidates.</summary>
        private sealed class OriginDistance
        {
            public Vector3 Origin;

            internal float DistanceFromOrigin(Ped ped)
            {
                return ped.Position.DistanceTo(Origin);
            }
        }

        /// <summary>
        /// True while the player is a leader or ally of an active interaction other than the scene
        /// started from the menus.
        /// </summary>
        private bool IsPlayerInAnotherInteraction()
        {
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return false;
            }
            // Null interactions and sceneInteraction are skipped, and membership is checked by the
            // player's handle.
            return PedQuery.ActiveInteractions.Any(interaction => interaction != null && interaction != sceneInteraction && CombatantList.Contains(interaction, player.Handle));
        }
    }
}
