/*
 * Spawns, runs and tears down two-sided scenes around the player. TrySpawnScene places two facing
 * leaders and a vehicle, while TrySpawnPointScene places a shooter, dead victims and an ambulance;
 * both write the shared fields leaderA, leaderB, bystanderPeds and transportVehicle.
 * SpawnSceneAllies then fills alliesA and alliesB when the scene or a linked scene has ally
 * directives for a side. On each call UpdateActiveScene advances the executor, and once it stops
 * FinishActiveScene sets isGangSpawned and stores a game time in gangMemberCount.
 * WaitForSceneSettleAndCleanup then waits until no tracked ped has been fighting for 5000 ms, and
 * ClearCurrentScene deletes the extra peds and resets the shared fields. Key handling, event
 * triggers and ped creation and grounding helpers complete the file.
 */
using Animations;
using App.Hostage;
using App.Reporting;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractAI;
using InteractEngine.GTA;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using LemonUI;
using LemonUI.Menus;
using Localization;
using Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Returns false with both out gangs at None if config, scene or player is missing, if any
        /// RequiredActors entry is blank, or if either leader fails to spawn. On success the out
        /// values hold the gangs of the profiles used, which can still be None when no profile was
        /// found.
        /// </summary>
        private bool TrySpawnScene(SceneDefinition scene, out GangId safGang, out GangId ennsGang, MainMenuSelection mainSelection = null)
        {
            safGang = GangId.None;
            ennsGang = GangId.None;
            Ped player = Game.Player.Character;
            if (config == null || scene == null || player == null || !player.Exists())
            {
                return false;
            }

            // Only blank or whitespace names count as missing. A null RequiredActors list is
            // treated as empty, so it passes this check.
            var missingActors = (scene.RequiredActors ?? new List<string>()).Where(name => string.IsNullOrWhiteSpace(name)).ToList();
            if (missingActors.Count > 0)
            {
                DebugUtils.Log(config, "Scene '" + scene.Name + "' skipped: missing RequiredActors entries → " + string.Join(", ", missingActors));
                GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("Error: scene has missing RequiredActors — see Mp\\Scenes\\", "错误：场景缺少 RequiredActors — 请查看 Mp\\Scenes\\", this.config.Language), true, true);
                return false;
            }

            // Any step with TriggerCarJack makes this a hijack scene. Side A then defaults to the
            // first friendly gang with models, and the vehicle becomes the police model.
            bool isHijackScene = scene.Steps.Any(step => step.TriggerCarJack);
            // Viable presets are every loadout passing IsGangWithModels, in the order the
            // dictionary enumerates its Values.
            var viableScenePresets = this.config.GangLoadouts.Values.Where(profile => this.IsGangWithModels(profile)).ToList();
            var lawProfile = this.config.GangLoadouts.Values.FirstOrDefault(profile => IsFriendlyGang(profile) && this.IsGangWithModels(profile));
            // A menu choice replaces the default only if FindProfile accepts it. A GangA of None
            // goes straight to the default.
            var defaultProfile = this.FindProfile(mainSelection != null ? mainSelection.GangA : GangId.None, isHijackScene ? lawProfile : viableScenePresets.FirstOrDefault());
            // Side B's fallback prefers the first viable profile whose gang differs from side A's.
            // It reuses the first viable profile only when none differs, so both sides can still
            // share a gang.
            var oppositeProfile = this.FindProfile(mainSelection != null ? mainSelection.GangB : GangId.None, viableScenePresets.FirstOrDefault(profile => profile.GangId != defaultProfile?.GangId) ?? viableScenePresets.FirstOrDefault());

            Vector3 forward = player.ForwardVector;
            // The cross product of world up and forward is a horizontal vector at right angles to
            // the player's facing, used to push the leaders apart sideways.
            Vector3 side = Vector3.Cross(Vector3.WorldUp, forward);
            // The leaders stand 6 units ahead of the player and 0.9 to either side of this centre,
            // so they are 1.8 units apart.
            Vector3 spawnCenter = player.Position + forward * 6f;

            // The fallback argument to GetPrimaryModelHash differs between hijack and normal
            // scenes. Leader B faces the reverse of the player's heading.
            leaderA = this.CreatePointLoadoutPed(this.GetPrimaryModelHash(defaultProfile, isHijackScene ? StringTable.hZ() : StringTable.IF()), this.GroundPosition(spawnCenter - side * 0.9f), player.Heading);
            leaderB = this.CreatePointLoadoutPed(this.GetPrimaryModelHash(oppositeProfile, StringTable.If()), this.GroundPosition(spawnCenter + side * 0.9f), this.NormalizeHeading(player.Heading + 180f));
            // If either leader is missing, ResetScene(true) clears whatever was spawned before
            // this returns false.
            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
            {
                this.ResetScene(true);
                return false;
            }

            // A null profile yields None here, which skips the faction-group calls below.
            safGang = defaultProfile?.GangId ?? GangId.None;
            ennsGang = oppositeProfile?.GangId ?? GangId.None;
            if (safGang != GangId.None)
            {
                PedQuery.SetPedFactionGroup(leaderA, safGang);
            }
            if (ennsGang != GangId.None)
            {
                PedQuery.SetPedFactionGroup(leaderB, ennsGang);
            }
            if (IsFriendlyGang(defaultProfile))
            {
                PedUtils.SetupLawPed(leaderA);
            }
            if (IsFriendlyGang(oppositeProfile))
            {
                PedUtils.SetupLawPed(leaderB);
            }
            if (defaultProfile != null)
            {
                PedUtils.ApplyLoadout(leaderA, defaultProfile, false, null);
            }
            if (oppositeProfile != null)
            {
                PedUtils.ApplyLoadout(leaderB, oppositeProfile, false, null);
            }
            // CreatePointLoadoutPed can move a ped to a street position. Each leader is therefore
            // turned toward the other's actual position after spawning.
            leaderA.Heading = this.NormalizeHeading((leaderB.Position - leaderA.Position).ToHeading());
            leaderB.Heading = this.NormalizeHeading((leaderA.Position - leaderB.Position).ToHeading());
            // A failed vehicle spawn does not fail the scene; the log below then reports vehicle
            // 0.
            this.TrySpawnVehicle(player, forward, defaultProfile, isHijackScene);
            ClearTasksOfAll();
            DebugUtils.Log(config, string.Format("Spawned IV-style scene '{0}' (randomVariant={1})", scene.Name, isHijackScene) + string.Format(" safGang={0} ped='{1}' ::: enemy={2} ped='{3}'", safGang, leaderA.Handle, ennsGang, leaderB.Handle) + string.Format(" ::: vehicle={0}", transportVehicle != null && transportVehicle.Exists() ? transportVehicle.Handle : 0));
            return true;
        }

        /// <summary>
        /// Uses the first profile passing IsNamedGangWithModels for the shooter and the first
        /// passing IsNonNullGangWithModels for the victims. Of the menu selection, only GroupCountB
        /// is read.
        /// </summary>
        private bool TrySpawnPointScene(SceneDefinition scene, out GangId safGang, out GangId ennsGang, MainMenuSelection mainSelection = null)
        {
            safGang = GangId.None;
            ennsGang = GangId.None;
            Ped player = Game.Player.Character;
            if (config == null || scene == null || player == null || !player.Exists())
            {
                return false;
            }

            var threatProfile = this.config.GangLoadouts.Values.FirstOrDefault(profile => this.IsNamedGangWithModels(profile));
            var victimProfile = this.config.GangLoadouts.Values.FirstOrDefault(profile => this.IsNonNullGangWithModels(profile));
            if (threatProfile == null || victimProfile == null)
            {
                DebugUtils.Log(config, "Point scene skipped: no shooter or victim gang profile with ped models.");
                GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("Point scene needs gang profiles with ped models — check GangLoadouts.", "点场景需要带有角色模型的帮派配置 — 请检查 GangLoadouts。", this.config.Language), true, true);
                return false;
            }

            Vector3 forward = player.ForwardVector;
            Vector3 side = Vector3.Cross(Vector3.WorldUp, forward);
            Vector3 spawnCenter = player.Position + forward * 6f;

            float enemyHeading = this.NormalizeHeading(player.Heading);
            // The shooter and every victim use index 0 of their gang's model list.
            int threatPedModel = PedUtils.GetModelHashesForGang(config, threatProfile.GangId)[0];
            int enemyPedModel = PedUtils.GetModelHashesForGang(config, victimProfile.GangId)[0];
            // The victim is spawned and killed first so the shooter walks up to a body.
            bystanderPeds.Clear();
            leaderB = this.CreatePointLoadoutPed(enemyPedModel, this.GroundPosition(spawnCenter), enemyHeading);
            if (leaderB == null || !leaderB.Exists())
            {
                this.ResetScene(true);
                return false;
            }
            PedQuery.SetPedFactionGroup(leaderB, victimProfile.GangId);
            PedUtils.ApplyLoadout(leaderB, victimProfile, false, null);
            // Marked persistent so the body is kept as a script-owned entity after Kill.
            leaderB.IsPersistent = true;
            leaderB.Kill();

            // The count comes from GroupCountB, or 3 without a menu, with a floor of 1. LeaderB is
            // the first body, so the loop adds count minus one more. For example, 3 gives leaderB
            // plus corpses at ci=1 and ci=2.
            int corpseCount = Math.Max(1, mainSelection != null ? mainSelection.GroupCountB : 3);
            for (int ci = 1; ci < corpseCount; ci++)
            {
                // Odd ci go to +side and even ci to -side. Worked offsets: ci=1 gives side +2.9
                // and back 0.7; ci=2 gives side -3.8 and back 1.4; ci=3 gives side +4.7 and back
                // 0.1, because 2.1 % 2 is 0.1.
                float extSide = ci % 2 == 0 ? -1f : 1f;
                float extOffset = 2.0f + ((ci * 0.9f) % 3f);
                Vector3 corpsePos = this.GroundPosition(spawnCenter + side * (extSide * extOffset) - forward * ((ci * 0.7f) % 2f));
                // Failed corpse spawns are skipped without a message, so bystanderPeds can hold
                // fewer than corpseCount minus one peds.
                Ped corpse = this.CreatePointLoadoutPed(enemyPedModel, corpsePos, enemyHeading);
                if (corpse != null && corpse.Exists())
                {
                    PedQuery.SetPedFactionGroup(corpse, victimProfile.GangId);
                    PedUtils.ApplyLoadout(corpse, victimProfile, false, null);
                    corpse.IsPersistent = true;
                    corpse.Kill();
                    bystanderPeds.Add(corpse);
                }
            }

            // The shooter stands 1.2 units toward -side and 4 units back from the centre, which is
            // 2 units ahead of the player. It faces the reverse of the player's heading.
            leaderA = this.CreatePointLoadoutPed(threatPedModel, this.GroundPosition(spawnCenter - side * 1.2f - forward * 4f), this.NormalizeHeading(enemyHeading + 180f));
            if (leaderA == null || !leaderA.Exists())
            {
                this.ResetScene(true);
                return false;
            }

            safGang = threatProfile.GangId;
            ennsGang = victimProfile.GangId;
            PedQuery.SetPedFactionGroup(leaderA, safGang);
            PedUtils.ApplyLoadout(leaderA, threatProfile, false, null);

            // The ambulance goes 9 units back from the centre, which is 3 units behind the player,
            // at the player's heading. If the model does not load within 5000 ms, no vehicle is
            // created and the scene still succeeds.
            Model ambulanceModel = new Model(VehicleHash.Ambulance);
            if (ambulanceModel.Request(5000))
            {
                transportVehicle = World.CreateVehicle(ambulanceModel, this.GroundPosition(spawnCenter - forward * 9f), enemyHeading);
                ambulanceModel.MarkAsNoLongerNeeded();
                if (transportVehicle != null && transportVehicle.Exists())
                {
                    transportVehicle.IsPersistent = true;
                }
            }

            ClearTasksOfAll();
            // The victim count adds one for leaderB, which is not in bystanderPeds.
            DebugUtils.Log(config, string.Format("Spawned point scene '{0}' shooterGang={1} shooter='{2}'", scene.Name, safGang, leaderA.Handle) + string.Format(" ::: victims={0} victimGang={1}", bystanderPeds.Count + 1, ennsGang) + string.Format(" ::: vehicle={0}", transportVehicle != null && transportVehicle.Exists() ? transportVehicle.Handle : 0));
            return true;
        }

        /// <summary>
        /// Returns the configured profile only if it exists, is non-null and its gang has at least
        /// one model hash. Otherwise it logs and returns the fallback, which may itself be null.
        /// </summary>
        private GangProfile FindProfile(GangId gang, GangProfile fallback)
        {
            if (gang == GangId.None)
            {
                return fallback;
            }

            GangProfile profile;
            if (config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gang, out profile) && profile != null && PedUtils.GetModelHashesForGang(config, gang).Count > 0)
            {
                return profile;
            }

            DebugUtils.Log(config, string.Format("Selected gang {0} has no loadout with ped models; using scene default.", gang));
            return fallback;
        }

        /// <summary>
        /// Both ally lists are emptied first, even on the early return. A side gets allies only
        /// when some step of the scene or of a linked scene has a directive for that side's team
        /// string.
        /// </summary>
        private void SpawnSceneAllies(SceneDefinition scene, Interaction interaction, GangId gangA, GangId gangB, MainMenuSelection mainSelection = null)
        {
            alliesA.Clear();
            alliesB.Clear();
            if (scene?.Steps == null || interaction == null)
            {
                return;
            }

            if (this.HasTeamDirective(scene, StringTable.ip()))
            {
                this.SpawnAllies(true, interaction.LeaderA, gangA, interaction.AlliesA, alliesA, GetExtraAllyCount(mainSelection, true));
            }

            if (this.HasTeamDirective(scene, StringTable.iQ()))
            {
                this.SpawnAllies(false, interaction.LeaderB, gangB, interaction.AlliesB, alliesB, GetExtraAllyCount(mainSelection, false));
            }
        }

        /// <summary>
        /// Team names match case-insensitively. The scene's own steps are searched first, then each
        /// step's linked scene; only one level of links is followed.
        /// </summary>
        private bool HasTeamDirective(SceneDefinition scene, string team)
        {
            if (scene?.Steps == null)
            {
                return false;
            }

            Func<AllyDirective, bool> matchesTeam = directive => directive != null && string.Equals(directive.Team, team, StringComparison.OrdinalIgnoreCase);
            foreach (StepDefinition step in scene.Steps)
            {
                if (step?.AllyDirectives != null && step.AllyDirectives.Any(matchesTeam))
                {
                    return true;
                }
            }

            foreach (StepDefinition step in scene.Steps)
            {
                // LoadLinkedScene may read a file each time it is called, so this second pass runs
                // only after the direct search fails.
                SceneDefinition linked = LoadLinkedScene(scene, step);
                if (linked != null && linked.Steps != null && linked.Steps.Any(linkedStep => linkedStep?.AllyDirectives != null && linkedStep.AllyDirectives.Any(matchesTeam)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries a file named by LinkedScenarioFile under the scene's SourceDirectory first. It
        /// then falls back to the cache keyed by the file name without extension; for example
        /// "sub/Robbery.xml" looks up "Robbery".
        /// </summary>
        private static SceneDefinition LoadLinkedScene(SceneDefinition scene, StepDefinition step)
        {
            if (scene == null || step == null)
            {
                return null;
            }

            string linkedFile = step.LinkedScenarioFile;
            if (string.IsNullOrWhiteSpace(linkedFile))
            {
                return null;
            }

            if (!string.IsNullOrEmpty(scene.SourceDirectory))
            {
                string path = Path.Combine(scene.SourceDirectory, linkedFile);
                if (File.Exists(path))
                {
                    return SceneDefinition.LoadFromXmlMultiFile(path);
                }
            }

            SceneDefinition cached;
            if (!SceneDefinition.TryGetCached(Path.GetFileNameWithoutExtension(linkedFile), out cached))
            {
                return null;
            }

            return cached;
        }

        /// <summary>
        /// The group count includes the leader, so extras are count minus one, never below zero.
        /// Without a menu each side gets 0 extras, and GroupCountA of 4 gives 3 allies.
        /// </summary>
        private static int GetExtraAllyCount(MainMenuSelection mainSelection, bool sideA)
        {
            int count = sideA ? (mainSelection != null ? mainSelection.GroupCountA : 1) : (mainSelection != null ? mainSelection.GroupCountB : 1);
            return Math.Max(0, count - 1);
        }

        private void SpawnAllies(bool sideA, Ped leader, GangId gang, List<Ally> allies, List<Ped> spawned, int count)
        {
            if (leader == null || !leader.Exists() || allies == null || spawned == null)
            {
                return;
            }

            GangProfile profile = null;
            // If the gang has no loadout entry, profile stays null. Loadout and law setup are then
            // skipped, but the ped still spawns.
            config?.GangLoadouts?.TryGetValue(gang, out profile);
            List<int> modelHashes = gang != GangId.None ? PedUtils.GetModelHashesForGang(config, gang) : new List<int>();
            int leaderModel = Function.Call<int>(Hash.GET_ENTITY_MODEL, leader.Handle);
            Vector3 forward = leader.ForwardVector;
            Vector3 side = Vector3.Cross(Vector3.WorldUp, forward);
            for (int i = 0; i < count; i++)
            {
                // Every ally is placed 2.3 units behind the leader and 1.8 to one side. Even
                // indices go to -side and odd to +side, so all even-indexed allies are requested
                // at one point and all odd-indexed at the other.
                float sideSign = i % 2 == 0 ? -1f : 1f;
                Vector3 position = leader.Position - forward * 2.3f + side * (sideSign * 1.8f);
                // Models cycle through the gang's list; for example 2 hashes and 3 allies use h0,
                // h1, h0. With no gang or no hashes, every ally uses the leader's model as read
                // from the game.
                int modelHash = modelHashes.Count > 0 ? modelHashes[i % modelHashes.Count] : leaderModel;
                Ped ped = this.CreatePointLoadoutPed(modelHash, this.GroundPosition(position), leader.Heading);
                if (ped == null || !ped.Exists())
                {
                    continue;
                }

                if (gang != GangId.None)
                {
                    PedQuery.SetPedFactionGroup(ped, gang);
                }

                if (profile != null)
                {
                    PedUtils.ApplyLoadout(ped, profile, false, null);
                    // The law setup applies only when the profile's GroupType matches the
                    // StringTable value, compared case-insensitively.
                    if (string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
                    {
                        PedUtils.SetupLawPed(ped);
                    }
                }

                // The ped goes both into the interaction's Ally list and into the spawned list.
                // The spawned list, alliesA or alliesB, is what CleanupSceneSpawns deletes and
                // HasTrackedScenePed checks.
                Ally ally = new Ally(ped);
                if (sideA && transportVehicle != null && transportVehicle.Exists())
                {
                    ally.Vehicle = transportVehicle;
                    // Only side A allies are tied to the vehicle. The first takes the front
                    // passenger seat, the next two the rear seats, and any later one a free seat.
                    ally.OriginalSeat = i == 0 ? VehicleSeat.RightFront : i == 1 ? VehicleSeat.LeftRear : i == 2 ? VehicleSeat.RightRear : VehicleSeat.Any;
                }

                allies.Add(ally);
                spawned.Add(ped);
            }

            // The spawned list was cleared by SpawnSceneAllies, so its Count is the number
            // actually created on this call.
            DebugUtils.Log(config, "Scene allies side " + (sideA ? StringTable.ip() : StringTable.iQ()) + ":" + string.Format(" requested={0} spawned={1} gang={2}", count, spawned.Count, gang));
        }

        /// <summary>
        /// Normal scenes use the side A profile's first non-blank vehicle name, or a StringTable
        /// default; hijack scenes always use the police model. The vehicle goes 12 units ahead of
        /// the player, beyond the leaders at 6.
        /// </summary>
        private void TrySpawnVehicle(Ped player, Vector3 forward, GangProfile profile, bool isHijackScene)
        {
            Model model;
            if (!isHijackScene)
            {
                string vehicleName = profile?.Vehicles?.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? StringTable.Id();
                model = new Model(vehicleName);
            }
            else
            {
                model = new Model(VehicleHash.PoliceT);
            }

            // If the model does not load within 5000 ms, it is released and transportVehicle is
            // left unchanged.
            if (!model.Request(5000))
            {
                model.MarkAsNoLongerNeeded();
                DebugUtils.Log(config, "Scene vehicle model failed to load for profile " + profile?.RefName);
                return;
            }

            transportVehicle = World.CreateVehicle(model, this.GroundPosition(player.Position + forward * 12f), player.Heading);
            model.MarkAsNoLongerNeeded();
            if (transportVehicle != null && transportVehicle.Exists())
            {
                transportVehicle.IsPersistent = true;
            }
        }

        /// <summary>
        /// Returns false only when there is no executor and isGangSpawned is false. Every other
        /// path, including settling and errors, returns true, because WaitForSceneSettleAndCleanup
        /// and FinishActiveScene always return true.
        /// </summary>
        private bool UpdateActiveScene()
        {
            if (sceneExecutor == null)
            {
                return isGangSpawned && WaitForSceneSettleAndCleanup();
            }

            try
            {
                if (!sceneExecutor.IsRunning)
                {
                    return FinishActiveScene(false);
                }

                // A leader that no longer exists counts as an abort, so the executor is ended
                // explicitly.
                if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
                {
                    return FinishActiveScene(true);
                }

                // IsRunning is checked again after Update, so a scene that ends during this update
                // is finished on the same call.
                sceneExecutor.Update(true);
                if (!sceneExecutor.IsRunning)
                {
                    return FinishActiveScene(false);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception clears the scene at once and skips the settle period.
                DebugUtils.Log(config, string.Format("Scene runtime error: {0}", ex));
                ClearCurrentScene("runtime-error");
                Notification.PostTicker(LocalizationUtils.Pick("Scene ended after an engine error.", "场景引擎出错，场景已结束。", this.config.Language), true, true);
                return true;
            }
        }

        /// <summary>
        /// isGangSpawned acts as the settling flag here: once set, repeat calls return at once. The
        /// executor is ended only on abort, and a normally finished one is just dropped.
        /// </summary>
        private bool FinishActiveScene(bool abortRequested)
        {
            if (isGangSpawned)
            {
                return true;
            }

            if (abortRequested && sceneExecutor != null)
            {
                sceneExecutor.End();
            }

            sceneExecutor = null;
            isGangSpawned = true;
            // Zero means no settle timer. It stays zero when cleanup runs immediately because no
            // tracked ped is fighting.
            gangMemberCount = 0;
            if (!HasTrackedScenePed())
            {
                ClearCurrentScene("missing-peds");
                return true;
            }

            // The current game time starts the settle timer that WaitForSceneSettleAndCleanup
            // measures.
            gangMemberCount = GTA.Game.GameTime;
            DebugUtils.Log(config, "Scene '" + (sceneInteraction?.ScenarioName ?? "unknown") + "' finished; settling around peds for up to 5s.");
            return true;
        }

        /// <summary>
        /// Each call that finds a fighting ped restarts the timer, so cleanup runs 5000 ms after
        /// the last such call. For example, if fighting is last seen at 20000, cleanup runs on the
        /// first call at or after 25000. A timer of zero never expires.
        /// </summary>
        private bool WaitForSceneSettleAndCleanup()
        {
            if (HasTrackedScenePed())
            {
                gangMemberCount = GTA.Game.GameTime;
                return true;
            }

            if (gangMemberCount != 0 && GTA.Game.GameTime - gangMemberCount >= 5000)
            {
                ClearCurrentScene("settle-timeout");
                return true;
            }

            return true;
        }

        /// <summary>
        /// A ped keeps the scene open only while it exists, is alive and is in combat, in melee or
        /// shooting. Leaders are checked first, then both ally lists; bystanderPeds are not
        /// checked.
        /// </summary>
        private bool HasTrackedScenePed()
        {
            if (IsScenePedInCombat(leaderA))
            {
                return true;
            }

            if (IsScenePedInCombat(leaderB))
            {
                return true;
            }

            foreach (Ped extra in alliesA)
            {
                if (IsScenePedInCombat(extra))
                {
                    return true;
                }
            }

            foreach (Ped extra in alliesB)
            {
                if (IsScenePedInCombat(extra))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsScenePedInCombat(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead && (ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting);
        }

        private static bool IsShooterPed(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }
            // True when the ped holds any weapon other than unarmed.
            return ped.Weapons != null && ped.Weapons.Any(weapon => weapon != null && weapon.Hash != WeaponHash.Unarmed);
        }

        /// <summary>
        /// Ends the executor, cleans up weapon drops, props and owner states, deletes spawned
        /// extras, hands off combat hate, and then nulls the shared scene fields.
        /// CleanupSceneSpawns touches only the three extra-ped lists, not leaderA or leaderB.
        /// </summary>
        private void ClearCurrentScene(string reason)
        {
            string sceneName = sceneInteraction?.ScenarioName ?? "unknown";
            if (sceneExecutor != null && sceneExecutor.IsRunning)
            {
                sceneExecutor.End();
            }

            WeaponDropRegistry.CleanupSceneDrops(sceneInteraction);
            VehiclePropAttacher.DestroyAllProps();
            PedStateRegistry.ClearStatesForOwner(sceneContext);

            CleanupSceneSpawns();
            // With the executor nulled below, clearing this flag returns UpdateActiveScene to its
            // idle false result.
            isGangSpawned = false;
            gangMemberCount = 0;
            // Both this call and CleanupSceneDrops need sceneInteraction, so they must stay ahead of the reset
            // of sceneInteraction below. sceneName is read first for the same reason.
            CombatRelationshipUtils.HandoffCombatHateToAutoRevert(sceneInteraction);
            sceneExecutor = null;
            sceneContext = null;
            sceneInteraction = null;
            ClearTasksOfAll();
            DebugUtils.Log(config, "Scene '" + sceneName + "' " + reason + "; temporary scene peds deleted and weather freed.");
        }

        /// <summary>
        /// Deletes every ped in the three lists and then empties them, so a second call does
        /// nothing.
        /// </summary>
        private void CleanupSceneSpawns()
        {
            foreach (Ped extra in alliesA)
            {
                this.DeletePed(extra, true);
            }

            foreach (Ped extra in alliesB)
            {
                this.DeletePed(extra, true);
            }

            foreach (Ped extra in bystanderPeds)
            {
                this.DeletePed(extra, true);
            }

            alliesA.Clear();
            alliesB.Clear();
            bystanderPeds.Clear();
        }

        /// <summary>
        /// Built once and cached in gangProfiles, so later calls return the same list. When config
        /// is null, an empty list is cached. Entries are profiles whose GroupType is "custom_pres",
        /// sorted by RefName ignoring case.
        /// </summary>
        private List<GangProfile> GetCustomScenePresetProfiles()
        {
            if (gangProfiles != null)
            {
                return gangProfiles;
            }

            gangProfiles = new List<GangProfile>();
            if (config == null)
            {
                return gangProfiles;
            }

            foreach (GangProfile profile in config.GangLoadouts.Values)
            {
                if (string.Equals(profile.GroupType, "custom_pres", StringComparison.OrdinalIgnoreCase))
                {
                    gangProfiles.Add(profile);
                }
            }

            gangProfiles.Sort(delegate(GangProfile left, GangProfile right) { return string.Compare(left.RefName, right.RefName, StringComparison.OrdinalIgnoreCase); });
            return gangProfiles;
        }

        /// <summary>
        /// gangRespawnCount works as a 1-based choice: 0 means none and 1 picks the first sorted
        /// preset. For example, with 3 presets a value of 2 returns presets[1], and 4 or more
        /// returns null.
        /// </summary>
        private string GetSelectedCustomScenePresetRef()
        {
            List<GangProfile> presets = GetCustomScenePresetProfiles();
            if (gangRespawnCount == 0 || presets.Count == 0)
            {
                return null;
            }

            int index = gangRespawnCount - 1;
            if (index >= presets.Count)
            {
                return null;
            }

            return presets[index].RefName;
        }

        private void InternalOnKeyDown(object sender, KeyEventArgs e)
        {
            // Without config the menu key is F5. It is checked before the bug report key, so if
            // both keys are the same the menu wins.
            if (e.KeyCode == ((config == null) ? Keys.F5 : config.MenuKey))
            {
                if (combatTracker2 != null)
                    combatTracker2.ToggleMainMenu();
                return;
            }

            // The bug report menu needs config, the tracker and the reporter to be enabled.
            if (combatTracker2 != null && config != null && e.KeyCode == config.BugReportKey && DiscordReporter.IsEnabled)
            {
                combatTracker2.ShowBugReportMenu();
                return;
            }
        }

        /// <summary>
        /// Works only while the state machine's current state is a HostageState. The parsed result
        /// is passed on, and the ticker text is chosen by result: Shove gets one message, Release
        /// another, and every other kind the removed message.
        /// </summary>
        private void HandleSpeechEvent(string ipl)
        {
            HostageState hostage = stateMachine?.CurrentState as HostageState;
            if (hostage == null)
            {
                Notification.PostTicker(LocalizationUtils.Pick("Open the U-menu speech list before toggling events.", "请先打开 U 键演讲列表再切换事件。", config?.Language), true, true);
                return;
            }

            HostageState.ResolutionKind result = HostageState.ParseResolution(ipl);
            hostage.RequestResolution(result);
            if (result == HostageState.ResolutionKind.Shove)
            {
                Notification.PostTicker(LocalizationUtils.Pick("Event added to stack. Pick a victim then press Enter to spawn.", "已加入事件队列。选好受害者后按 Enter 刷出。", config?.Language), true, true);
                return;
            }

            Notification.PostTicker(result == HostageState.ResolutionKind.Release ? LocalizationUtils.Pick("Active event list full at 5 entries.", "活动事件列表已满（最多 5 条）。", config?.Language) : LocalizationUtils.Pick("Event removed from stack.", "事件已移出队列。", config?.Language), true, true);
        }

        /// <summary>
        /// Searches for the nearest living non-player ped within 60 units whose gang is neither
        /// None nor Civil. The registry's success result picks the ticker text.
        /// </summary>
        private void TriggerWeather(string weather, string variant)
        {
            if (gangRegistry == null || config == null || string.IsNullOrWhiteSpace(weather))
            {
                return;
            }

            Ped target = Game.Player.Character;
            if (target == null || !target.Exists())
            {
                return;
            }

            Ped trigger = FindNearestImportantPed(target.Position, 60f);
            if (trigger == null)
            {
                Notification.PostTicker("No nearby gang/police trigger for weather.", false, true);
                return;
            }

            Notification.PostTicker(gangRegistry.SpawnEventForPed(weather, variant, trigger) ? string.Format("Triggered weather '{0}' ({1}) from nearby ped {2}", weather, variant, trigger.Handle) : "Failed to trigger weather '" + weather + "'.", true, true);
        }

        private void TriggerEvent(string eventName, string weatherOverride)
        {
            if (gangRegistry == null || config == null || string.IsNullOrWhiteSpace(eventName))
            {
                return;
            }

            Ped victim = Game.Player.Character;
            if (victim == null || !victim.Exists())
            {
                return;
            }

            // Event names match case-insensitively, and List.Find returns the first match.
            EventDefinition events = config.Events == null ? null : config.Events.Find(delegate(EventDefinition item) { return string.Equals(item.Name, eventName, StringComparison.OrdinalIgnoreCase); });
            // An event whose Operation is "3" uses a 140-unit target search and requires a living
            // target. Other events search 100 units and then fall back to the nearest gang ped
            // within 80.
            bool approachMode = events != null && string.Equals(events.Operation, "3", StringComparison.OrdinalIgnoreCase);
            Ped trigger = gangRegistry.FindEventTarget(eventName, victim.Position, approachMode ? 140f : 100f);
            if (trigger == null && !approachMode)
            {
                trigger = FindNearestImportantPed(victim.Position, 80f);
            }

            if (approachMode && (trigger == null || !trigger.Exists()))
            {
                Notification.PostTicker("No IV gang active - approaching car event needs one already alive.", false, true);
                return;
            }

            // Without a usable target, the event is placed 12 units ahead of the player.
            Vector3 eventPosition = trigger != null && trigger.Exists() ? trigger.Position : victim.Position + victim.ForwardVector * 12f;
            Notification.PostTicker(gangRegistry.StartEventWithOptions(eventName, eventPosition, weatherOverride, trigger, true, null, null) ? "Triggered event '" + eventName + "' with weather '" + weatherOverride + "'." : "Failed to trigger event '" + eventName + "'.", true, true);
        }

        private void RefreshTerritoriesAndRivalries()
        {
            try
            {
                // A null territory skips the reset, but the refreshed ticker still shows.
                // Exceptions are logged only.
                territory?.ResetTerritoryAndRivalries();
                Notification.PostTicker(LocalizationUtils.Pick("Territory and rivalry layer refreshed.", "领土和敌对层已刷新。", config?.Language), true, true);
            }
            catch (Exception ex)
            {
                DebugUtils.Log(config, "Failed to refresh territories/rivalries: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans the peds once and skips null, missing, dead and player peds and peds whose gang is
        /// None or Civil. It keeps the closest by straight-line distance and returns null if none
        /// qualify.
        /// </summary>
        private Ped FindNearestImportantPed(Vector3 position, float radius)
        {
            Ped[] peds = PedQuery.GetNearbyPeds(position, radius);
            if (peds == null)
            {
                return null;
            }

            Ped nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                {
                    continue;
                }

                GangId gang = PedQuery.GetPedGang(config, ped);
                if (gang == GangId.None || gang == GangId.Civil)
                {
                    continue;
                }

                float distance = position.DistanceTo(ped.Position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = ped;
                }
            }

            return nearest;
        }

        private Ped CreatePointLoadoutPed(string modelName, Vector3 position, float heading)
        {
            // The string overload converts the name with PedLookup.ParseHash and then uses the
            // hash overload.
            return this.CreatePointLoadoutPed(PedLookup.ParseHash(modelName), position, heading);
        }

        /// <summary>
        /// Waits up to 5000 ms for the model and returns null on timeout. If creation at the given
        /// spot fails, it retries once at the next street position, where Vector3.Zero means none
        /// found. The heading is applied after creation, and non-temporary events are blocked
        /// through both the property and the native call.
        /// </summary>
        private Ped CreatePointLoadoutPed(int modelHash, Vector3 position, float heading)
        {
            Model model = new Model(modelHash);
            if (!model.Request(5000))
            {
                model.MarkAsNoLongerNeeded();
                return null;
            }

            Ped ped = World.CreatePed(model, position, 0f);
            if (ped == null || !ped.Exists())
            {
                Vector3 street = World.GetNextPositionOnStreet(position, true);
                if (street != Vector3.Zero)
                {
                    ped = World.CreatePed(model, this.GroundPosition(street), 0f);
                }
            }

            model.MarkAsNoLongerNeeded();
            if (ped == null || !ped.Exists())
            {
                return null;
            }

            ped.Heading = heading;
            ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
            return ped;
        }

        /// <summary>Same as CreatePointLoadoutPed(int, Vector3, float).</summary>
        private Ped SpawnPed(int modelHash, Vector3 position, float heading)
        {
            return this.CreatePointLoadoutPed(modelHash, position, heading);
        }

        /// <summary>Same as CreatePointLoadoutPed(int, Vector3, float).</summary>
        private Ped FindOrCreatePed(int modelHash, Vector3 position, float heading)
        {
            return this.CreatePointLoadoutPed(modelHash, position, heading);
        }

        /// <summary>Same as GroundPosition.</summary>
        private Vector3 GroundPos(Vector3 position)
        {
            return this.GroundPosition(position);
        }

        /// <summary>
        /// When ground height is found, returns that height plus 0.1; otherwise raises the given Z
        /// by 0.5. For example, ground at 30.2 gives Z 30.3.
        /// </summary>
        private Vector3 GroundPosition(Vector3 position)
        {
            float groundZ;
            if (World.GetGroundHeight(position, out groundZ, GetGroundHeightMode.Normal))
            {
                return new Vector3(position.X, position.Y, groundZ + 0.1f);
            }

            return new Vector3(position.X, position.Y, position.Z + 0.5f);
        }

        /// <summary>
        /// Wraps any heading into the range from 0 up to but not including 360. For example, -90
        /// becomes 270 and 540 becomes 180.
        /// </summary>
        private float NormalizeHeading(float heading)
        {
            while (heading < 0f)
            {
                heading += 360f;
            }

            while (heading >= 360f)
            {
                heading -= 360f;
            }

            return heading;
        }
    }
}
