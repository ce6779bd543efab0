/*
 * Spawns and wires up test scenes around the player. Each entry point picks gang profiles from
 * config.GangLoadouts, places peds at offsets along the player's forward and right vectors, and
 * assigns them to gangs. The peds go into the shared leaderA, leaderB, ally, alliesA and alliesB
 * fields. StartScene and StartDefinedScene then wrap the leaders in an Interaction and run them
 * through a new SceneExecutor, while StartPedStateScene drives a single ped through a
 * PedStateMachine instead. StartScene, StartDefinedScene and StartPedStateScene call ResetScene
 * before spawning, and the Try spawners call it when a leader fails to appear. DrawPedDebugLabels
 * and its two helpers draw gang and state labels above nearby peds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Runtime;
using InteractV.Constants;
using InteractV.Models;
using InteractV.Enums;
using InteractV.Helpers;
using Animations;
using Support;
using SceneParams = InteractEngine.GTA.MainMenuSelection;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Spawns a two-ped setup ahead of the player and reports the first ped's gang through
        /// gangIdA, which stays GangId.None when no attacker profile matches. Returns false without
        /// spawning when config or the player is missing, and resets the scene if either ped fails
        /// to appear.
        /// </summary>
        private bool TrySpawnGangPair(out InteractV.Enums.GangId gangIdA)
        {
            gangIdA = GangId.None;
            Ped player = Game.Player.Character;
            if (config == null || player == null || !player.Exists()) return false;

            // Each side takes the first loadout accepted by its predicate. Either can be null, in
            // which case no gang assignment is made for that ped below.
            GangProfile attacker = config.GangLoadouts.Values.FirstOrDefault(IsQuinaryGroupWithModels);
            GangProfile defender = config.GangLoadouts.Values.FirstOrDefault(IsQuinaryGangWithModels);

            Vector3 forward = player.ForwardVector;
            // Offsets follow the player's facing: attackerSpawn is 14 units ahead and targetSpawn
            // 2.25 units back from it, i.e. 11.75 ahead, so the two peds start close together.
            Vector3 attackerSpawn = GroundPos(player.Position + forward * 14.0f);
            Vector3 targetSpawn = GroundPos(attackerSpawn - forward * 2.25f);

            // leaderA uses the attacker model but is placed at targetSpawn facing the player
            // (heading + 180), while leaderB uses the defender model at the farther point, facing
            // away.
            leaderA = FindOrCreatePed(GetPrimaryModelHash(attacker, AT.LEADER_A), targetSpawn, NormalizeHeading(player.Heading + 180.0f));
            leaderB = FindOrCreatePed(GetPrimaryModelHash(defender, AT.LEADER_B), attackerSpawn, NormalizeHeading(player.Heading));
            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
            {
                Notification.PostTicker(StringRes.Error_ActorCreation, true, true);
                ResetScene(true);
                return false;
            }

            if (attacker != null)
            {
                gangIdA = attacker.GangId;
                PedQuery.AssignPedToGang(leaderA, attacker.GangId);
            }

            if (defender != null)
                PedQuery.AssignPedToGang(leaderB, defender.GangId);

            PedUtils.SetupLawPed(leaderA);
            // Re-aims leaderA at leaderB after spawning, since the spawn heading only pointed back
            // toward the player.
            leaderA.Heading = NormalizeHeading((leaderB.Position - leaderA.Position).ToHeading());
            ResetPedTasks(leaderA);

            // Knocks leaderB into ragdoll right after setup, passing 5000 for both timing
            // arguments, while leaderA stays upright and facing it.
            Function.Call(Hash.SET_PED_TO_RAGDOLL, leaderB.Handle, 5000, 5000, 0, true, true, false);
            Notification.PostTicker(string.Format(StringRes.Msg_TestSetup, leaderB.Handle), true, true);
            DebugUtils.Log(config, string.Format("[DEBUG] Law test setup spawned Attacker={0} Target={1}", leaderA.Handle, leaderB.Handle));
            return true;
        }

        /// <summary>
        /// Builds a one-ped test in which a law-configured ped spawned behind the player runs a
        /// single state, created from curatedType, against the player. Any exception during setup
        /// is logged, the scene is reset with false, and the message is shown in a ticker.
        /// </summary>
        private void StartPedStateScene(string curatedType)
        {
            if (config == null) return;

            try
            {
                ResetScene(true);
                // ResetPending is set before spawning, so it is already true even when the early
                // returns below leave no actor.
                ResetPending = true;
                Ped player = Game.Player.Character;
                if (player == null || !player.Exists())
                {
                    Notification.PostTicker(LocalizationUtils.Pick(StringRes.Error_SpawnActorsFailed, StringRes.Error_SpawnActorsFailed_CN, config.Language), true, true);
                    return;
                }

                GangProfile defender = config.GangLoadouts.Values.FirstOrDefault(IsSenaryGroupWithModels);
                Vector3 forward = player.ForwardVector;
                // The spawn point is 7 units behind the player, and the spawn heading (player +
                // 180) points away from the player. The heading is turned toward the player once
                // the ped exists.
                Vector3 defenderSpawn = GroundPos(player.Position - forward * 7.0f);

                leaderA = FindOrCreatePed(GetPrimaryModelHash(defender, AT.LEADER_A), defenderSpawn, NormalizeHeading(player.Heading + 180.0f));
                if (leaderA == null || !leaderA.Exists())
                {
                    // Clears leaderA so a non-existent ped is not left in the shared field.
                    leaderA = null;
                    Notification.PostTicker(LocalizationUtils.Pick(StringRes.Error_SpawnLeaderFailed, StringRes.Error_SpawnLeaderFailed_CN, config.Language), true, true);
                    return;
                }

                if (defender != null)
                    PedQuery.AssignPedToGang(leaderA, defender.GangId);

                PedUtils.SetupLawPed(leaderA);
                leaderA.Heading = NormalizeHeading((player.Position - leaderA.Position).ToHeading());
                ResetPedTasks(leaderA);

                // No second ped is spawned in this test. The player stands in as LEADER_B in both
                // the Interaction and the actor map below.
                leaderB = null;

                var testInteraction = new InteractV.Models.Interaction
                {
                    InteractionName = StringRes.Interaction_TestScene_Name,
                    LeaderA = leaderA,
                    LeaderB = player,
                    GangA = defender != null ? defender.GangId : InteractV.Enums.GangId.None,
                    GangB = InteractV.Enums.GangId.None,
                    TransportVehicle = null
                };

                var ctx = new InteractV.Runtime.SceneContext
                {
                    Interaction = testInteraction,
                    Actors = new Dictionary<string, Ped>
                    {
                        [AT.LEADER_A] = leaderA,
                        [AT.LEADER_B] = player
                    }
                };

                // A blank curatedType falls back to AT.ACTION_TALK, and either way the type is
                // upper-cased, e.g. "flee" becomes "FLEE". The action targets LEADER_B, which the
                // context maps to the player.
                var curatedAction = new ActorAction
                {
                    Type = (string.IsNullOrWhiteSpace(curatedType) ? AT.ACTION_TALK : curatedType).ToUpperInvariant(),
                    Target = AT.LEADER_B,
                    Parameters = new Dictionary<string, string>()
                };

                var curatedStep = new StepDefinition();
                // The state machine is created before its state exists. If the factory returns
                // null, the machine is unregistered from PedStateRegistry and the field is
                // cleared.
                stateMachine = new InteractV.Runtime.PedStateMachine(leaderA, this, ST.STATE_CURATED_TEST);
                var runtimeState = ReactionStateFactory.CreateStateForAction(leaderA, player, curatedAction, curatedStep, ctx, config);
                if (runtimeState == null)
                {
                    PedStateRegistry.UnregisterState(leaderA, stateMachine);
                    stateMachine = null;
                    Notification.PostTicker(LocalizationUtils.Pick(StringRes.Error_BuildBehaviorFailed, StringRes.Error_BuildBehaviorFailed_CN, config.Language), true, true);
                    return;
                }

                stateMachine.SetState(runtimeState);

                Notification.PostTicker(LocalizationUtils.Pick(StringRes.Msg_PressF1, StringRes.Msg_PressF1_CN, config.Language), true, true);
                DebugUtils.Log(config, string.Format(StringRes.Log_CuratedTestSetup, leaderA.Handle, curatedAction.Type));
            }
            catch (Exception ex)
            {
                DebugUtils.Log(config, string.Format(StringRes.Log_CuratedTestSetupFailed, ex));
                ResetScene(false);
                // The ticker text is the localized prefix followed directly by ex.Message.
                Notification.PostTicker(LocalizationUtils.Pick(StringRes.Error_CuratedTestFailed_Prefix + ex.Message, StringRes.Error_CuratedTestFailed_Prefix_CN + ex.Message, config.Language), true, true);
            }
        }

        /// <summary>
        /// Reads the dive profile id from StateTuning and returns the matching SpawnTable entry. It
        /// returns null when the id is zero or negative, no entry has that id, or the entry has
        /// AllowDive set to false.
        /// </summary>
        private DiveProfile GetTuningState()
        {
            int profileId = StateTuning.GetInt(StringRes.Tuning_DiveProfileId);
            if (profileId <= 0) return null;
            DiveProfile profile = SpawnTable.GetEntryById(profileId);
            if (profile == null || !profile.AllowDive) return null;
            return profile;
        }

        /// <summary>
        /// Spawns two law peds and a target ahead of the player, with the target fleeing from the
        /// first law ped. The law side's gang comes back through gangIdA and falls back to
        /// GangId.Cop when no law profile is found.
        /// </summary>
        private bool TrySpawnArrestScene(string sceneKey, out InteractV.Enums.GangId gangIdA)
        {
            gangIdA = InteractV.Enums.GangId.None;
            Ped player = Game.Player.Character;
            if (config == null || player == null || !player.Exists()) return false;

            GangProfile attacker = null;
            GangProfile mappedCop;
            // Law profiles are looked up in this order: the loadout keyed GangId.Cop, else the
            // first whose RefName matches SpawnData.METRO_POLICE, else the first accepted by
            // IsNonReferenceGroupWithModels. The result can still be null.
            if (config.GangLoadouts.TryGetValue(GangId.Cop, out mappedCop)) attacker = mappedCop;
            else attacker = config.GangLoadouts.Values.FirstOrDefault(profile => HasRef(profile.RefName, SpawnData.METRO_POLICE)) ?? config.GangLoadouts.Values.FirstOrDefault(IsNonReferenceGroupWithModels);
            GangProfile defender = config.GangLoadouts.Values.FirstOrDefault(IsGangWithModelsAlt);

            Vector3 forward = player.ForwardVector;
            Vector3 right = player.RightVector;
            // Distances along the player's forward vector: leaderB at 14 units, leaderA at 7, and
            // ally at 5.5 units and 1.8 units to the right. This puts both law peds between the
            // player and the target.
            Vector3 attackerSpawn = GroundPos(player.Position + forward * 14.0f);
            Vector3 attackerSpawnA = GroundPos(attackerSpawn - forward * 7.0f);
            Vector3 defenderSpawn = GroundPos(attackerSpawn - forward * 8.5f + right * 1.8f);

            leaderA = FindOrCreatePed(GetPrimaryModelHash(attacker, AT.LEADER_A), attackerSpawnA, NormalizeHeading(player.Heading + 180.0f));
            ally = FindOrCreatePed(GetPrimaryModelHash(attacker, AT.LAW_PED_C), defenderSpawn, NormalizeHeading(player.Heading + 180.0f));

            leaderB = FindOrCreatePed(GetPrimaryModelHash(defender, AT.LEADER_B), attackerSpawn, NormalizeHeading(player.Heading));
            if (leaderA == null || !leaderA.Exists() || ally == null || !ally.Exists() || leaderB == null || !leaderB.Exists())
            {
                Notification.PostTicker(StringRes.Error_NoCopProfiles, true, true);
                ResetScene(true);
                return false;
            }

            if (attacker != null)
            {
                gangIdA = attacker.GangId;
                PedQuery.AssignPedToGang(leaderA, attacker.GangId);
                PedQuery.AssignPedToGang(ally, attacker.GangId);
            }
            else
            {
                // With no law profile, both law peds are still put in GangId.Cop, so they share
                // one side.
                gangIdA = InteractV.Enums.GangId.Cop;
                PedQuery.AssignPedToGang(leaderA, InteractV.Enums.GangId.Cop);
                PedQuery.AssignPedToGang(ally, InteractV.Enums.GangId.Cop);
            }
            if (defender != null) PedQuery.AssignPedToGang(leaderB, defender.GangId);

            PedUtils.SetupLawPed(leaderA);
            PedUtils.SetupLawPed(ally);
            // Both law peds are switched to unarmed and turned toward leaderB before their tasks
            // are reset.
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, leaderA.Handle, (uint)WeaponHash.Unarmed, true);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, ally.Handle, (uint)WeaponHash.Unarmed, true);
            leaderA.Heading = NormalizeHeading((leaderB.Position - leaderA.Position).ToHeading());
            ally.Heading = NormalizeHeading((leaderB.Position - ally.Position).ToHeading());
            ResetPedTasks(leaderA);
            ResetPedTasks(ally);

            Function.Call((Hash)0x9F8AA94D6D97DBF4, leaderB.Handle, false);
            // leaderB is allowed to react to events and its tasks are cleared, so the flee task
            // issued next is its only task. It flees leaderA within 150 units, with -1 as the time
            // argument.
            leaderB.BlockPermanentEvents = false;
            leaderB.Task.ClearAll();
            Function.Call(Hash.TASK_SMART_FLEE_PED, leaderB.Handle, leaderA.Handle, 150f, -1, false, false);

            Notification.PostTicker(StringRes.Msg_ComparisonSetup, true, true);
            DebugUtils.Log(config, string.Format(StringRes.Log_ComparisonSetup, leaderA.Handle, ally.Handle, leaderB.Handle));
            return true;
        }

        /// <summary>
        /// Labels every non-player ped within 45 units of the player, but only when ShowPedGroups
        /// is on or the debug level is FULL. The text is the gang label, then the registered state
        /// name and suffix when PedStateRegistry has one, then the dead marker. The colour comes
        /// from GetGangColor.
        /// </summary>
        private void DrawPedDebugLabels()
        {
            if (!DebugUtils.ShowPedGroups && DebugUtils.Level != DebugLevel.FULL) return;
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists()) return;

            foreach (Ped ped in World.GetNearbyPeds(player, 45f))
            {
                if (ped == null || !ped.Exists() || ped.IsPlayer) continue;
                InteractV.Enums.GangId gangId = PedQuery.GetGangId(config, ped);
                string text = GetGangLabel(gangId);
                string state;
                if (PedStateRegistry.TryGetStateName(ped, out state, null)) text = text + " | " + state + StringRes.Debug_StateSuffix;
                if (ped.IsDead) text += StringRes.Debug_Dead;
                DebugUtils.DrawWorldText(ped, text, GetGangColor(gangId), 0.35f);
            }
        }

        private string GetGangLabel(InteractV.Enums.GangId gangId)
        {
            // None and Civil get fixed labels. Any other gang shows its profile's RefName, or the
            // enum name when there is no config, no matching profile or a blank RefName.
            if (gangId == InteractV.Enums.GangId.None) return StringRes.Debug_GangNone;
            if (gangId == InteractV.Enums.GangId.Civil) return StringRes.Debug_Civil;
            GangProfile profile;
            if (config == null || config.GangLoadouts == null || !config.GangLoadouts.TryGetValue(gangId, out profile) || string.IsNullOrWhiteSpace(profile.RefName)) return gangId.ToString();
            return profile.RefName;
        }

        private static Color GetGangColor(InteractV.Enums.GangId gangId)
        {
            if (gangId == InteractV.Enums.GangId.None) return Color.Gray;
            if (gangId == InteractV.Enums.GangId.Civil) return Color.LightGray;
            // Other gangs map onto gangColors by absolute hash modulo the array length, so a gang
            // keeps the same colour. For example, a hash of 7 with 5 colours gives index 2, and
            // several gangs can share a colour.
            int index = Math.Abs(gangId.GetHashCode()) % gangColors.Length;
            return gangColors[index];
        }

        /// <summary>
        /// Starts a named scene from loadedScenes. Scenes where any step names an actor go to
        /// StartDefinedScene. The rest are spawned by one of four spawners, wrapped in an
        /// Interaction, given allies and run by a new SceneExecutor. Nothing happens when config is
        /// null or the name is blank.
        /// </summary>
        private void StartScene(string sceneName, SceneParams sceneParams = null)
        {
            if (config == null || string.IsNullOrWhiteSpace(sceneName)) return;

            // The trimmed name is both the lookup key and the text used in interaction names and
            // messages.
            string key = sceneName.Trim();
            ResetScene(true);

            SceneDefinition scene;
            if (!loadedScenes.TryGetValue(key, out scene))
            {
                DebugUtils.Log(config, StringRes.Error_SceneNotFoundLogPrefix + key + StringRes.Error_SceneNotFoundLogSuffix);
                Notification.PostTicker(LocalizationUtils.Pick(
                    StringRes.Error_SceneNotFound_Prefix + key + StringRes.Error_SceneNotFound_Suffix,
                    StringRes.Error_SceneNotFound_Prefix_CN + key + StringRes.Error_SceneNotFound_Suffix_CN,
                    config.Language
                ), true, true);
                return;
            }

            // One step with a non-blank Actor is enough to route the whole scene to the
            // crowd-based path, which does its own ResetScene.
            bool hasExplicitActor = scene.Steps.Any(s => !string.IsNullOrWhiteSpace(s.Actor));
            if (hasExplicitActor)
            {
                StartDefinedScene(key, scene, sceneParams);
                return;
            }

            InteractV.Enums.GangId gangIdA;
            InteractV.Enums.GangId gangIdB;
            bool spawnSuccess;

            // Transport is needed when any step's action is put-in-vehicle-via-passenger-seat or
            // enter-vehicle, compared case-insensitively.
            bool requiresTransport = scene.Steps.Any(s => s.Action != null && (s.Action.Type.Equals(ST.ACAT_PUTINVEHICLEVIAPASSENGERSEAT, StringComparison.OrdinalIgnoreCase) || s.Action.Type.Equals(ST.ACAT_ENTERVEHICLE, StringComparison.OrdinalIgnoreCase)));
            bool isCopAttacker = key.StartsWith(AT.LAWPED, StringComparison.OrdinalIgnoreCase);
            bool isLawPed = string.Equals(key, ST.LAW_PED_C, StringComparison.OrdinalIgnoreCase);

            // Branches are tried in order and the first match wins: a key starting with AT.LAWPED,
            // then a key equal to ST.LAW_PED_C, then transport scenes, then point scenes. Only the
            // first two set gangIdB here, while the others get it from their spawner.
            if (isCopAttacker)
            {
                spawnSuccess = SpawnGangVehicle(out gangIdA);
                gangIdB = spawnSuccess ? PedQuery.ResolveGangId(config, leaderB) : InteractV.Enums.GangId.None;
            }
            else if (isLawPed)
            {
                spawnSuccess = SpawnVehicleWithGangPeds(out gangIdA);
                gangIdB = InteractV.Enums.GangId.None;
            }
            else if (requiresTransport)
            {
                spawnSuccess = TrySpawnScene(scene, out gangIdA, out gangIdB, sceneParams);
            }
            else
            {
                spawnSuccess = TrySpawnPointScene(scene, out gangIdA, out gangIdB, sceneParams);
            }

            if (!spawnSuccess) return;

            // Both leaders must exist before an Interaction is built. If either is missing after a
            // reported success, the partial scene is reset.
            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
            {
                ResetScene(true);
                return;
            }

            // leaderA is recorded as the transport's driver. leaderB's original vehicle and seat
            // depend on the branch: none for cop-attacker scenes, its current vehicle as Driver
            // for the law-ped scene when it is already seated, and otherwise transportVehicle as
            // Passenger.
            sceneInteraction = new InteractV.Models.Interaction
            {
                InteractionName = StringRes.Interaction_SceneTest_Prefix + key,
                LeaderA = leaderA,
                LeaderB = leaderB,
                GangA = gangIdA,
                GangB = gangIdB,
                PosA = leaderA.Position,
                PosB = leaderB.Position,
                UseXmlScenario = true,
                ScenarioName = scene.Name,
                RuleDef = new InteractV.Models.InteractionDefinition { Name = StringRes.Interaction_SceneTest_Prefix + key, AllowActiveCombat = true },
                LeaderAOriginalVehicle = transportVehicle,
                LeaderAOriginalSeat = VehicleSeat.Driver,
                LeaderBOriginalVehicle = isCopAttacker ? null : ((isLawPed && leaderB.IsInVehicle()) ? leaderB.CurrentVehicle : transportVehicle),
                LeaderBOriginalSeat = isCopAttacker ? VehicleSeat.None : ((isLawPed && leaderB.IsInVehicle()) ? VehicleSeat.Driver : VehicleSeat.Passenger),
                TransportVehicle = transportVehicle
            };

            // SpawnSceneAllies is passed the finished Interaction, so it runs after the object is
            // built and before the executor starts.
            SpawnSceneAllies(scene, sceneInteraction, gangIdA, gangIdB, sceneParams);

            // The actor map holds only the two leaders; allies are not keyed here.
            var actorById = new Dictionary<string, Ped>
            {
                [AT.LEADER_A] = leaderA,
                [AT.LEADER_B] = leaderB
            };

            // A fresh SceneExecutor is created for each start, and its Context is copied into
            // sceneContext after Start. ResetPending is set only once the scene is running.
            sceneExecutor = new SceneExecutor(config);
            sceneExecutor.Start(scene, actorById, sceneInteraction);
            sceneContext = sceneExecutor.Context;
            ResetPending = true;

            // The vehicle handle is logged as 0 when there is no transport or it no longer exists.
            DebugUtils.Log(config, string.Format(StringRes.Log_SceneSpawn_Prefix, key, scene.Name, leaderA.Handle) 
                + string.Format(StringRes.Log_SceneSpawn_Suffix1, leaderB.Handle, alliesA.Count) 
                + string.Format(StringRes.Log_SceneSpawn_Suffix2, alliesB.Count) 
                + string.Format(StringRes.Log_SceneSpawn_Suffix3, (transportVehicle != null && transportVehicle.Exists() ? transportVehicle.Handle : 0)));
            Notification.PostTicker(LocalizationUtils.Pick(StringRes.Msg_SceneActive + scene.Name, StringRes.Msg_SceneActive_CN + scene.Name, config.Language), true, true);
        }

        /// <summary>
        /// Spawns two crowds with TrySpawnCrowd and runs the scene on them. Group sizes come from
        /// sceneParams and are clamped to at least 1, so null params, 0 or negatives all give one
        /// ped per side, just the leader.
        /// </summary>
        private void StartDefinedScene(string sceneName, SceneDefinition scene, SceneParams sceneParams = null)
        {
            if (config == null || scene == null) return;

            int countA = Math.Max(1, sceneParams != null ? sceneParams.GroupCountA : 1);
            int countB = Math.Max(1, sceneParams != null ? sceneParams.GroupCountB : 1);

            // StartScene has already reset before routing here, so this second reset covers direct
            // callers.
            ResetScene(true);

            InteractV.Enums.GangId gangIdA;
            InteractV.Enums.GangId gangIdB;

            // TrySpawnCrowd returns false when a gang pool is missing or a leader fails to spawn,
            // and nothing more is done here.
            if (!TrySpawnCrowd(countA, countB, out gangIdA, out gangIdB))
            {
                return;
            }

            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
            {
                ResetScene(true);
                return;
            }

            sceneInteraction = new InteractV.Models.Interaction
            {
                InteractionName = StringRes.Interaction_SceneTest_Prefix + sceneName,
                LeaderA = leaderA,
                LeaderB = leaderB,
                GangA = gangIdA,
                GangB = gangIdB,
                PosA = leaderA.Position,
                PosB = leaderB.Position,
                UseXmlScenario = true,
                ScenarioName = scene.Name,
                RuleDef = new InteractV.Models.InteractionDefinition { Name = StringRes.Interaction_SceneTest_Prefix + sceneName, AllowActiveCombat = true },
                TransportVehicle = transportVehicle
            };

            // Allies from the crowd spawn are added here; StartScene uses SpawnSceneAllies
            // instead.
            foreach (Ped alliedPed in alliesA) sceneInteraction.AlliesA.Add(new Ally(alliedPed));
            foreach (Ped alliedPed in alliesB) sceneInteraction.AlliesB.Add(new Ally(alliedPed));

            var actorById = new Dictionary<string, Ped>
            {
                [AT.LEADER_A] = leaderA,
                [AT.LEADER_B] = leaderB
            };

            sceneExecutor = new SceneExecutor(config);
            sceneExecutor.Start(scene, actorById, sceneInteraction);
            sceneContext = sceneExecutor.Context;
            ResetPending = true;

            DebugUtils.Log(config, StringRes.Log_XmlSceneSpawn_Prefix + sceneName + StringRes.Log_XmlSceneSpawn_Separator
                + string.Format(StringRes.Log_XmlSceneSpawn_Suffix1, countA, leaderA.Handle, alliesA.Count) 
                + string.Format(StringRes.Log_XmlSceneSpawn_Suffix2, countB, leaderB.Handle, alliesB.Count) 
                + string.Format(StringRes.Log_XmlSceneSpawn_Suffix3, (transportVehicle != null && transportVehicle.Exists() ? transportVehicle.Handle : 0)));
            // The ticker reports the requested counts, not alliesA.Count and alliesB.Count, which
            // can be smaller when allied peds fail to spawn.
            Notification.PostTicker(LocalizationUtils.Pick(string.Format(StringRes.Msg_SceneSpawn_Count, countA, countB), string.Format(StringRes.Msg_SceneSpawn_Count_CN, countA, countB), config.Language), true, true);
        }

        /// <summary>
        /// Spawns two facing groups 12 units ahead of the player, gang A's leader and allies on one
        /// side and gang B's on the other, then a vehicle for gang A. It fills leaderA, leaderB,
        /// alliesA and alliesB and returns both gangs through the out parameters.
        /// </summary>
        private bool TrySpawnCrowd(int countA, int countB, out InteractV.Enums.GangId gangIdA, out InteractV.Enums.GangId gangIdB)
        {
            gangIdA = InteractV.Enums.GangId.None;
            gangIdB = InteractV.Enums.GangId.None;

            Ped player = Game.Player.Character;
            if (config == null || player == null || !player.Exists()) return false;

            // Both pools are required. If either predicate finds no profile, the method logs,
            // posts an error and returns false without spawning or resetting.
            GangProfile leaderGang = config.GangLoadouts.Values.FirstOrDefault(IsNonNullSecondaryGang);
            GangProfile playerGang = config.GangLoadouts.Values.FirstOrDefault(IsNonNullGang);

            if (leaderGang == null || playerGang == null)
            {
                DebugUtils.Log(config, StringRes.Log_MixedScene_MissingPools);
                Notification.PostTicker(LocalizationUtils.Pick(StringRes.Error_SpawnActorsFailed, StringRes.Error_SpawnActorsFailed_CN, config.Language), true, true);
                return false;
            }

            Vector3 forward = player.ForwardVector;
            // right is the horizontal perpendicular Cross(WorldUp, forward); with forward (0, 1,
            // 0) it is (-1, 0, 0). All side offsets below use this vector as computed.
            Vector3 right = Vector3.Cross(Vector3.WorldUp, forward);
            Vector3 basePos = player.Position + forward * 12f;
            float headingA = NormalizeHeading(player.Heading);

            int modelA = GetPrimaryModelHash(leaderGang, AT.LEADER_A);
            int modelB = GetPrimaryModelHash(playerGang, AT.LEADER_B);

            // leaderA stands 3 units along -right from basePos with the player's heading, and
            // leaderB stands at basePos facing the opposite way.
            leaderA = FindOrCreatePed(modelA, GroundPos(basePos - right * 3f), headingA);
            leaderB = FindOrCreatePed(modelB, GroundPos(basePos), NormalizeHeading(headingA + 180f));

            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
            {
                ResetScene(true);
                return false;
            }

            gangIdA = leaderGang.GangId;
            gangIdB = playerGang.GangId;
            PedQuery.AssignPedToGang(leaderA, gangIdA);
            PedQuery.AssignPedToGang(leaderB, gangIdB);
            PedUtils.SetupLawPed(leaderA);
            // Loadouts are applied to both leaders, but only gang A's peds get SetupLawPed.
            PedUtils.ApplyLoadout(leaderA, leaderGang, false, null);
            PedUtils.ApplyLoadout(leaderB, playerGang, false, null);

            // A leader B without a shooter weapon is given a pistol with 60 rounds, and the same
            // rule applies to each gang B ally below.
            if (!IsShooterPed(leaderB))
            {
                leaderB.Weapons.Give(WeaponHash.Pistol, 60, false, true);
                DebugUtils.Log(config, string.Format(StringRes.Log_EnemyArmedWithBat, leaderB.Handle));
            }

            // Ally lists are cleared before refilling. Each group gets count minus one allies,
            // since the leader is its first member.
            alliesA.Clear(); alliesB.Clear();
            // Gang A allies use the secondary model derived from the leader's model, while gang B
            // allies reuse modelB.
            int alliedModelA = GetSecondaryModelHash(leaderGang, modelA);
            for (int i = 0; i < countA - 1; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                // Allies fan out behind leaderA: step i sits 1.6 + 0.8i units back and alternates
                // sides by 1.6. For example, i = 0 goes 1.6 back on the -1 side and i = 1 goes 2.4
                // back on the +1 side. Failed spawns are skipped, so alliesA can be shorter than
                // countA - 1.
                Vector3 alliedPos = GroundPos(basePos - right * 3f - forward * (1.6f + i * 0.8f) + right * (side * 1.6f));
                Ped alliedPed = FindOrCreatePed(alliedModelA, alliedPos, headingA);
                if (alliedPed != null && alliedPed.Exists())
                {
                    PedQuery.AssignPedToGang(alliedPed, gangIdA);
                    PedUtils.SetupLawPed(alliedPed);
                    PedUtils.ApplyLoadout(alliedPed, leaderGang, false, null);
                    alliesA.Add(alliedPed);
                }
            }

            for (int i = 0; i < countB - 1; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                // Gang B allies use the same spacing but forward of basePos, farther from the
                // player, facing back toward gang A.
                Vector3 alliedPos = GroundPos(basePos + forward * (1.6f + i * 0.8f) + right * (side * 1.6f));
                Ped alliedPed = FindOrCreatePed(modelB, alliedPos, NormalizeHeading(headingA + 180f));
                if (alliedPed != null && alliedPed.Exists())
                {
                    PedQuery.AssignPedToGang(alliedPed, gangIdB);
                    PedUtils.ApplyLoadout(alliedPed, playerGang, false, null);
                    if (!IsShooterPed(alliedPed))
                    {
                        alliedPed.Weapons.Give(WeaponHash.Pistol, 60, false, true);
                        DebugUtils.Log(config, string.Format(StringRes.Log_EnemyArmedWithBat, alliedPed.Handle));
                    }
                    alliesB.Add(alliedPed);
                }
            }

            // The vehicle is spawned from gang A's profile after all peds exist, and
            // ClearTasksOfAll runs last.
            TrySpawnVehicle(player, forward, leaderGang, true);
            ClearTasksOfAll();

            DebugUtils.Log(config, string.Format(StringRes.Log_SceneTeamSpawn_Prefix, gangIdB, gangIdA, alliesA.Count + 1) + string.Format(StringRes.Log_SceneTeamSpawn_Suffix, alliesB.Count + 1));
            // The undersized warning is logged only when gang A has fewer than 3 members and gang
            // B fewer than 2, e.g. counts of 2 and 1 with every ally spawned.
            if (alliesA.Count + 1 < 3 && alliesB.Count + 1 < 2)
            {
                DebugUtils.Log(config, StringRes.Log_SceneTeamSpawn_Undersized);
            }
            return true;
        }

        /// <summary>
        /// True when a profile's RefName names the given reference, ignoring case and surrounding
        /// blanks. A blank RefName never matches.
        /// </summary>
        private static bool HasRef(string refName, string reference)
        {
            // Only refName is trimmed; reference is compared exactly as passed.
            return !string.IsNullOrWhiteSpace(refName) && string.Equals(refName.Trim(), reference, StringComparison.OrdinalIgnoreCase);
        }
    }
}
