/*
 * Spawns, selects and swaps peds for player-driven interactions. It can summon a cop into a
 * scripted fight against a target, and it detects a held character-wheel button combined with a
 * forward stick push. It sorts nearby peds into faction and hostile target lists, points a script
 * camera at a chosen ped, and moves player control to another ped while passing the old body to a
 * scene or back to ambient life. After a swap the old body is tracked for up to 4000 ms with
 * ragdoll off, and UpdateTrackedPed must keep being called to log once and end that tracking. The
 * camera handle and the tracking fields are shared by their start and stop methods, so each start
 * clears any previous state first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActionDispatch;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractAI;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.UI;
using Localization;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Returns true only when a scene started and its XML executor could be forced into step
        /// "AttackPenalMan". Nearby cops are searched only when gangRegistry is set; otherwise a
        /// cop is always spawned.
        /// </summary>
        private bool TryAssignCopInteraction(Ped target)
        {
            // A missing, removed or dead target is rejected before any search or spawn happens, so
            // no cop is created for nothing.
            if (target == null || !target.Exists() || target.IsDead)
            {
                return false;
            }

            // The 80-unit ambient ped query feeds the nearest-cop search below.
            Ped[] nearbyPeds = PedQuery.GetAmbientPedsInRange(target.Position, 80f);
            Ped copPed = gangRegistry != null
                ? FindNearestCop(target, nearbyPeds, 80f, false)
                : null;

            // copSpawned records whether this method created the ped, so that on failure only a
            // ped it spawned is released and an existing cop is left alone.
            bool copSpawned = false;
            if (copPed == null)
            {
                copPed = SpawnCopNearPlayer(target);
                copSpawned = copPed != null;
            }

            if (copPed == null)
            {
                DebugUtils.Log(config, "[AssistCop] Could not create or find scene for actor " + target.Handle);
                return false;
            }

            // A target without a gang is treated as Civil, so the scene always receives a concrete
            // side B.
            GangId targetGangId = PedQuery.GetActorGangId(config, target);
            if (targetGangId == GangId.None)
            {
                targetGangId = GangId.Civil;
            }

            // The definition is built for each call rather than read from config. Its large
            // EarlyCancelDistance and zero cooldown mean distance and cooldown will not stop the
            // scene, and CountsTowardCap=false keeps it out of any interaction cap.
            InteractionDefinition copDef = new InteractionDefinition
            {
                Name = "PlayerCopFightFight",
                ScenarioFile = "PlayerCopFight.fsc",
                Max = 1,
                Cooldown = 0,
                EarlyCancelDistance = 999f,
                CountsTowardCap = false
            };

            // The cop is always passed as side A with GangId.Cop, and the target is side B.
            Interaction copScene = TryStartInteraction(copPed, target, GangId.Cop, targetGangId, copDef);
            if (copScene == null)
            {
                // A spawned cop is released on failure so the engine can clean it up. A cop that
                // was found nearby is left as it is.
                if (copSpawned && copPed.Exists())
                {
                    copPed.MarkAsNoLongerNeeded();
                }
                DebugUtils.Log(config, "[AssistCop] Failed to add assist cop " + copPed.Handle + " to actor " + target.Handle + " addedActor=" + copSpawned);
                return false;
            }

            // Short-circuit order matters here: TryForceStep is only reached when the scene uses
            // XML and its executor exists and is running.
            bool forced = copScene.UseXmlScenario
                && copScene.SceneExecutor != null
                && copScene.SceneExecutor.IsRunning
                && copScene.SceneExecutor.TryForceStep("AttackPenalMan");

            // If the step cannot be forced, an abort is requested on any executor and the method
            // reports failure, even though a scene was started.
            if (!forced)
            {
                copScene.SceneExecutor?.RequestAbort("assist scene rebuild");
                DebugUtils.Log(config, "[AssistCop] Assist scene was not running, so it was rebuilt raw around actor " + target.Handle);
                return false;
            }

            DebugUtils.Log(config, "[AssistCop] Forced nearby XML scene into assist behavior for actor " + target.Handle + " with cop " + copPed.Handle);
            return true;
        }

        /// <summary>
        /// Spawns a random cop model on a hidden street point near the target, faces it toward the
        /// target and applies law and gang setup. Returns null if any stage fails (no player, no
        /// street point, no cop models, model not loaded within 1500 ms, or creation failed).
        /// </summary>
        private Ped SpawnCopNearPlayer(Ped target)
        {
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return null;
            }

            // Vector3.Zero is the "nothing found" result from FindStreetPositionNear.
            Vector3 spawnPos = FindStreetPositionNear(player.Position, target.Position);
            if (spawnPos == Vector3.Zero)
            {
                return null;
            }

            List<int> copHashes = PedUtils.GetModelHashesForGang(config, GangId.Cop);
            if (copHashes.Count == 0)
            {
                return null;
            }

            // The model is released whether loading succeeds or fails, since CreatePed no longer
            // needs the request once the ped exists.
            Model pedModel = new Model(copHashes[random.Next(copHashes.Count)]);
            if (!pedModel.IsValid || !pedModel.IsHumanPed || !pedModel.Request(1500))
            {
                pedModel.MarkAsNoLongerNeeded();
                return null;
            }

            Ped ped = World.CreatePed(pedModel, spawnPos, 0f);
            pedModel.MarkAsNoLongerNeeded();
            if (ped == null || !ped.Exists())
            {
                return null;
            }

            // GET_HEADING_FROM_VECTOR_2D uses only X and Y, so the height difference does not
            // affect the heading.
            Vector3 toTarget = target.Position - spawnPos;
            ped.Heading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toTarget.X, toTarget.Y);
            PedUtils.SetupLawPed(ped);

            // Relationships and loadout are applied only when a gang profile resolves for the new
            // ped. Otherwise it keeps only the SetupLawPed setup.
            GangProfile profile = PedQuery.GetActorProfile(config, ped);
            if (profile != null)
            {
                PedUtils.ApplyGangRelationship(ped, profile);
                PedUtils.ApplyLoadout(ped, profile, false, null);
            }

            return ped;
        }

        /// <summary>
        /// Walks rings of radius 40, 55 and 70 around the target, 12 probes per ring at 30° steps,
        /// which is 36 probes in all. Each probe snaps to the nearest street point, and the first
        /// one that is at least 30 units from the player and not visible wins. Example: the first
        /// probe is 40 units along +X from the target. Returns Vector3.Zero if all 36 are rejected.
        /// </summary>
        private static Vector3 FindStreetPositionNear(Vector3 playerPos, Vector3 targetPos)
        {
            float[] distances = { 40f, 55f, 70f };
            for (int distanceIndex = 0; distanceIndex < distances.Length; distanceIndex++)
            {
                for (int angleIndex = 0; angleIndex < 12; angleIndex++)
                {
                    // angleIndex × π/6 gives 0°, 30°, … 330°, so each ring is fully covered.
                    double angle = angleIndex * (Math.PI / 6.0);
                    Vector3 probe = targetPos + new Vector3((float)Math.Cos(angle) * distances[distanceIndex], (float)Math.Sin(angle) * distances[distanceIndex], 0f);
                    Vector3 street = World.GetNextPositionOnStreet(probe, true);
                    // A street point is rejected if the snap failed (Zero), if it lies under 30
                    // units from the player, or if a 2-unit sphere 1 unit above it is visible on
                    // screen.
                    if (street == Vector3.Zero || street.DistanceTo(playerPos) < 30f || Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, street.X, street.Y, street.Z + 1f, 2f))
                    {
                        continue;
                    }
                    return street;
                }
            }
            return Vector3.Zero;
        }

        /// <summary>
        /// This is a two-phase latch. It arms when the character-wheel button is held and either
        /// stick is pushed forward. While armed it suppresses the wheel each frame, and when the
        /// button is released it opens the anim test if starting is still allowed.
        /// </summary>
        private void HandleControlHold()
        {
            // The wheel and multiplayer character select stay disabled every frame while armed, so
            // the game does not also open its own wheel.
            if (isControlHeld)
            {
                Game.DisableControlThisFrame(GTA.Control.CharacterWheel);
                Game.DisableControlThisFrame(GTA.Control.SelectCharacterMultiplayer);
                // Disabled state is included here because this method itself disables the control,
                // and the plain pressed check would then stop reporting the held button.
                if (IsControlPressed(0, GTA.Control.CharacterWheel, true))
                {
                    return;
                }
                // The latch is cleared on release whether or not the anim test opens.
                isControlHeld = false;
                if (CanStartInteraction())
                {
                    combatTracker2?.OpenAnimTest();
                }
                return;
            }

            if (!CanStartInteraction())
            {
                return;
            }

            // Arming reads only the enabled-control state, since the control is not yet disabled
            // by this method at that point.
            if (!Function.Call<bool>(Hash.IS_CONTROL_PRESSED, 0, (int)GTA.Control.CharacterWheel))
            {
                return;
            }

            // Either the script right-axis pair on pad 2 or the look axes on pad 0 can supply the
            // forward gesture.
            bool scriptStickGesture = IsStickForward(GetControlValue(2, GTA.Control.ScriptRightAxisX), GetControlValue(2, GTA.Control.ScriptRightAxisY));
            bool lookStickGesture = IsStickForward(GetControlValue(0, GTA.Control.LookLeftRight), GetControlValue(0, GTA.Control.LookUpDown));
            if (!scriptStickGesture && !lookStickGesture)
            {
                return;
            }

            // The controls are disabled on the arming frame too, so the game never sees the press
            // start.
            isControlHeld = true;
            Game.DisableControlThisFrame(GTA.Control.CharacterWheel);
            Game.DisableControlThisFrame(GTA.Control.SelectCharacterMultiplayer);
        }

        /// <summary>
        /// Interaction start is blocked while any menu, scene, director session, pending leadership
        /// choice, down state or hospital spawn is active. It also needs a live player ped.
        /// </summary>
        private bool CanStartInteraction()
        {
            if (combatTracker2 == null || combatTracker2.AreMenusVisible())
            {
                return false;
            }
            // Null-conditional checks with ?? false make each absent subsystem count as not
            // blocking.
            if ((ambientScene?.IsActive() ?? false) || (combatDirector?.IsActive() ?? false))
            {
                return false;
            }
            if (leadershipMenu?.IsPending ?? false)
            {
                return false;
            }
            if ((ambientDirector2?.IsSessionActive() ?? false) || (ambientDirector2?.IsMenuOpen ?? false))
            {
                return false;
            }
            if (isDownActive || hospitalSpawn != null)
            {
                return false;
            }
            Ped player = Game.Player?.Character;
            return player != null && player.Exists() && !player.IsDead;
        }

        /// <summary>
        /// Returns true if the control is pressed normally, or also pressed while disabled when
        /// includeDisabled is set.
        /// </summary>
        private static bool IsControlPressed(int player, GTA.Control control, bool includeDisabled)
        {
            if (Function.Call<bool>(Hash.IS_CONTROL_PRESSED, player, (int)control))
            {
                return true;
            }
            return includeDisabled && Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, player, (int)control);
        }

        /// <summary>
        /// Reads both the enabled and disabled normals and keeps whichever has the larger
        /// magnitude, so the value is still picked up when one of the two reports zero. Example:
        /// normal 0, disabled -0.8 returns -0.8.
        /// </summary>
        private static float GetControlValue(int player, GTA.Control control)
        {
            float normal = Function.Call<float>(Hash.GET_CONTROL_NORMAL, player, (int)control);
            float disabled = Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, player, (int)control);
            return Math.Abs(disabled) > Math.Abs(normal) ? disabled : normal;
        }

        /// <summary>
        /// Forward must be at least 0.65 and sideways at most 0.55 in magnitude. Example: (0.3,
        /// 0.8) passes, and (0.6, 0.9) fails because of the sideways value.
        /// </summary>
        private static bool IsStickForward(float sideways, float forward)
        {
            return forward >= 0.65f && Math.Abs(sideways) <= 0.55f;
        }

        /// <summary>
        /// Returns valid non-player human peds within radius of the player. Faction targets come
        /// first, and each group is sorted by distance. The list is empty if there is no player
        /// ped.
        /// </summary>
        private List<Ped> GetNearbyPeds(float radius = 50f)
        {
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return new List<Ped>();
            }
            // Sorting descending on a bool puts true first, so faction peds lead and nearer peds
            // come first within each group.
            return (from p in PedQuery.GetAmbientPedsInRange(player.Position, radius)
                    where p != player
                    where IsValidTarget(p)
                    orderby IsFactionTarget(p) descending, p.Position.DistanceTo(player.Position)
                    select p).ToList();
        }

        /// <summary>
        /// Builds the target list for the chosen filter. Each case besides Killer runs its own
        /// 50-unit query through GetNearbyPeds.
        /// </summary>
        private List<Ped> GetPlayerDownTargets(PlayerDownTargetFilter filter)
        {
            switch (filter)
            {
                case PlayerDownTargetFilter.Killer:
                    {
                        // The Killer case returns only hospitalDoctorPed, and only if it passes
                        // the hostile checks. Otherwise it returns an empty list.
                        Ped killerPed = hospitalDoctorPed;
                        if (!(killerPed != null) || !IsHostileTarget(killerPed))
                        {
                            return new List<Ped>();
                        }
                        return new List<Ped> { killerPed };
                    }
                case PlayerDownTargetFilter.Faction:
                    return (from p in GetNearbyPeds(50f)
                            where IsFactionTarget(p)
                            select p).ToList();
                case PlayerDownTargetFilter.Hostiles:
                    {
                        // Hostiles must also belong to a gang with positive rivalry against the
                        // player's effective gang.
                        GangId ownGangId = PedQuery.GetEffectivePlayerGangId(config);
                        return (from p in GetNearbyPeds(50f)
                                where IsHostileTarget(p)
                                where IsRivalGang(ownGangId, p)
                                select p).ToList();
                    }
                default:
                    {
                        // The default case combines faction peds first and then hostiles. Handles
                        // already in the faction list are excluded, so a ped that qualifies as
                        // both appears once.
                        List<Ped> list = (from p in GetNearbyPeds(50f)
                                          where IsFactionTarget(p)
                                          select p).ToList();
                        HashSet<int> excludeHandles = new HashSet<int>(list.Select((Ped p) => p.Handle));
                        List<Ped> list2 = (from p in GetNearbyPeds(50f)
                                           where IsHostileTarget(p)
                                           where !excludeHandles.Contains(p.Handle)
                                           select p).ToList();
                        list.AddRange(list2);
                        return list;
                    }
            }
        }

        /// <summary>
        /// A rival must be in a real gang that is not Civil and differs from the player's gang,
        /// must not be law enforcement, and must have rivalry above zero. A player with no gang or
        /// a Cop player never has rivals.
        /// </summary>
        private bool IsRivalGang(GangId ownGangId, Ped candidate)
        {
            if (ownGangId == GangId.None || ownGangId == GangId.Cop)
            {
                return false;
            }
            GangId gangId = PedQuery.GetPedGangId(config, candidate);
            if (gangId == GangId.None || gangId == GangId.Civil || gangId == ownGangId)
            {
                return false;
            }
            if (WitnessDetector.IsLawEnforcementPed(candidate))
            {
                return false;
            }
            // Without a territory instance, nothing counts as rival.
            return territory != null && territory.GetRivalry(ownGangId, gangId) > 0;
        }

        /// <summary>
        /// Returns whether the live actor is in either ally list of the interaction, unless its
        /// handle has been recorded as exited.
        /// </summary>
        private static bool IsAlliedWithInteraction(Interaction interaction, Ped actor)
        {
            if (interaction == null || actor == null || !actor.Exists())
            {
                return false;
            }
            if (interaction.ExitedActors != null && interaction.ExitedActors.Contains(actor.Handle))
            {
                return false;
            }
            return ContainsAlly(interaction.AlliesA, actor) || ContainsAlly(interaction.AlliesB, actor);
        }

        /// <summary>
        /// Matches by handle and skips null entries and entries whose ped no longer exists.
        /// </summary>
        private static bool ContainsAlly(List<Ally> list, Ped candidate)
        {
            if (list == null)
            {
                return false;
            }
            foreach (Ally item in list)
            {
                if (item != null && item.Ped != null && item.Ped.Exists() && item.Ped.Handle == candidate.Handle)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Valid targets are existing, living, non-player human peds.
        /// </summary>
        private static bool IsValidTarget(Ped candidate)
        {
            if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer)
            {
                return false;
            }
            Ped playerChar = Game.Player?.Character;
            // This extra handle check also excludes the current player character in case IsPlayer
            // does not report it.
            if (playerChar != null && playerChar.Exists() && candidate.Handle == playerChar.Handle)
            {
                return false;
            }
            return Function.Call<bool>(Hash.IS_PED_HUMAN, candidate.Handle);
        }

        /// <summary>
        /// A faction target is a valid, non-law ped whose profile does not match a gang group and
        /// whose gang equals the player's effective gang. It must also be above its down-health
        /// threshold.
        /// </summary>
        private bool IsFactionTarget(Ped candidate)
        {
            if (!IsValidTarget(candidate))
            {
                return false;
            }
            GangProfile profile = PedQuery.GetActorProfile(config, candidate);
            if (WitnessDetector.IsLawEnforcementPed(candidate) || WitnessDetector.MatchesGangGroup(profile))
            {
                return false;
            }
            GangId ownGangId = PedQuery.GetEffectivePlayerGangId(config);
            // A player with no gang or a Cop player has no faction targets.
            if (ownGangId == GangId.None || ownGangId == GangId.Cop)
            {
                return false;
            }
            if (PedQuery.GetPedGangId(config, candidate) != ownGangId)
            {
                return false;
            }
            return HasEnoughThreat(candidate);
        }

        /// <summary>
        /// A hostile target is any valid, non-law ped without a matching gang group that still has
        /// enough health. Gang identity is not checked here.
        /// </summary>
        private bool IsHostileTarget(Ped candidate)
        {
            if (!IsValidTarget(candidate))
            {
                return false;
            }
            GangProfile profile = PedQuery.GetActorProfile(config, candidate);
            if (WitnessDetector.IsLawEnforcementPed(candidate) || WitnessDetector.MatchesGangGroup(profile))
            {
                return false;
            }
            return HasEnoughThreat(candidate);
        }

        /// <summary>
        /// Health must be strictly above the ped's down threshold. A ped sitting exactly at the
        /// threshold is excluded.
        /// </summary>
        private static bool HasEnoughThreat(Ped candidate)
        {
            return Function.Call<int>(Hash.GET_ENTITY_HEALTH, candidate.Handle) > ComputeDownHealth(candidate);
        }

        /// <summary>
        /// Creates a script camera placed 3.5 units behind and 1.2 units above the ped, looking at
        /// it, and renders script cameras. The camera handle is kept in lastInteractionId.
        /// </summary>
        private void ApplyCombatTask(Ped ped)
        {
            // Any previous camera is destroyed first, so only one camera handle is ever held.
            StopCombatTask();
            if (!IsValidTarget(ped))
            {
                return;
            }
            // The camera name comes from StringTable, with field of view 50.
            lastInteractionId = Function.Call<int>(Hash.CREATE_CAM_WITH_PARAMS, StringTable.TextSlot1633(), ped.Position.X, ped.Position.Y, ped.Position.Z, 0f, 0f, 0f, 50f, true, 2);
            Function.Call(Hash.ATTACH_CAM_TO_ENTITY, lastInteractionId, ped.Handle, 0f, -3.5f, 1.2f, true);
            Function.Call(Hash.POINT_CAM_AT_ENTITY, lastInteractionId, ped.Handle, 0f, 0f, 0f, true);
            Function.Call(Hash.SET_CAM_ACTIVE, lastInteractionId, true);
            // The rendering switch is global, so StopCombatTask must turn it off again.
            Function.Call(Hash.RENDER_SCRIPT_CAMS, true, false, 0, true, false, 0);
        }

        /// <summary>
        /// lastInteractionId uses -1 as "no camera". The method turns script camera rendering off,
        /// destroys the camera if it still exists, and resets the sentinel.
        /// </summary>
        private void StopCombatTask()
        {
            if (lastInteractionId == -1)
            {
                return;
            }
            Function.Call(Hash.RENDER_SCRIPT_CAMS, false, false, 0, true, false, 0);
            if (Function.Call<bool>(Hash.DOES_CAM_EXIST, lastInteractionId))
            {
                Function.Call(Hash.DESTROY_CAM, lastInteractionId, false);
            }
            lastInteractionId = -1;
        }

        /// <summary>
        /// Moves player control onto targetPed. The old body goes back into a matching scene if
        /// possible, otherwise to ambient life, and player affiliation is rewritten from the
        /// target's gang. With playerFightFight set, scene matching and follower handling are
        /// skipped. Returns false only if the target is invalid, there is no player, or the swap
        /// did not take effect.
        /// </summary>
        private bool TryTakeOverPed(Ped targetPed, bool playerFightFight)
        {
            if (!IsValidTarget(targetPed))
            {
                DebugUtils.Log(config, "[PatDown] Pat down rejected selected ped " + ((targetPed != null) ? targetPed.Handle.ToString() : "null") + ".");
                return false;
            }
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return false;
            }
            // Scene matching and follower capture happen before the swap, because
            // Game.Player.Character changes afterwards and player still refers to the old body.
            Interaction matchedScene = null;
            string actorRole = null;
            GangId playerGangId = PedQuery.GetEffectivePlayerGangId(config);
            // Followers other than the target are saved so they can be moved to the new character
            // after the swap.
            bool wasFollower = ambientDirector2?.IsFollower(targetPed) ?? false;
            List<Ped> followers = wasFollower
                ? ambientDirector2.GetFollowers().Where((Ped other) => other != targetPed).ToList()
                : new List<Ped>();
            // Scenes are searched in priority order: first one where the player is a leader (and
            // the role is recorded), then one where the player is an ally, and then one that
            // contains the target.
            if (!playerFightFight)
            {
                matchedScene = PedQuery.ActiveInteractions.FirstOrDefault((Interaction i) => i != null && ((i.LeaderA != null && i.LeaderA.Handle == player.Handle) || (i.LeaderB != null && i.LeaderB.Handle == player.Handle)));
                if (matchedScene != null)
                {
                    actorRole = ((matchedScene.LeaderA != null && matchedScene.LeaderA.Handle == player.Handle) ? "LeaderA" : "LeaderB");
                }
                if (matchedScene == null)
                {
                    matchedScene = PedQuery.ActiveInteractions.FirstOrDefault((Interaction i) => IsAlliedWithInteraction(i, player));
                }
                if (matchedScene == null)
                {
                    matchedScene = PedQuery.ActiveInteractions.FirstOrDefault((Interaction i) => i != null && IsInInteraction(i, targetPed));
                }
            }
            GangId targetGangId = PedQuery.GetPedGangId(config, targetPed);
            // The target is dismissed from the director and the camera is cleared before the swap.
            ambientDirector2?.DismissPed(targetPed);
            StopCombatTask();
            // After this call, Game.Player.Character should be the target. The check below
            // confirms the handle actually changed.
            Function.Call(Hash.CHANGE_PLAYER_PED, Game.Player.Handle, targetPed.Handle, true, true);
            Ped newPlayer = Game.Player?.Character;
            if (newPlayer == null || !newPlayer.Exists() || newPlayer.Handle != targetPed.Handle)
            {
                DebugUtils.Log(config, "[PatDown] Player character was no longer usable after clearing ped " + targetPed.Handle + ".");
                return false;
            }
            PedQuery.EnsurePlayerRelationshipToWantedPeds(newPlayer);
            // The old body keeps the gang the player had before the swap.
            PedQuery.AssignToGang(player, playerGangId);
            // The target is removed from all interactions so that it leaves any scene as soon as
            // it becomes the player.
            RemovePedFromInteractions(targetPed);
            if (playerFightFight && newPlayer.Exists())
            {
                newPlayer.BlockPermanentEvents = false;
                Function.Call(Hash.CLEAR_PED_TASKS, newPlayer.Handle);
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1637(), newPlayer.Handle) + StringTable.TextSlot1638());
            }
            bool handedOff = false;
            // Everything in this block works on the old body, which is no longer the player. Its
            // invincibility is always cleared. Only one hand-off branch runs, in the order: fight,
            // follower, leader role, ally, other scene.
            if (player.Exists())
            {
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, player.Handle, false, false);
                if (playerFightFight)
                {
                    RemovePedFromInteractions(player);
                    Function.Call((Hash)0x6B76DC1F3AE6E6A3, player.Handle, 0, 0, 0);
                }
                else if (wasFollower)
                {
                    RemovePedFromInteractions(player);
                    PedQuery.ReleaseToAmbient(player, player.Position, false, false, config, null, VehicleSeat.None, false, false, false, false, false, false, null, false);
                }
                else if (matchedScene != null && !string.IsNullOrEmpty(actorRole) && PedQuery.ActiveInteractions.Contains(matchedScene))
                {
                    // Leadership is checked again because the scene may have changed since the
                    // role was recorded before the swap.
                    bool stillLeader = actorRole == "LeaderA"
                        ? matchedScene.LeaderA != null && matchedScene.LeaderA.Handle == player.Handle
                        : matchedScene.LeaderB != null && matchedScene.LeaderB.Handle == player.Handle;
                    if (stillLeader)
                    {
                        PedQuery.ReleasePedControl(player, StringTable.TextSlot1639());
                        // handedOff is true only when the executor accepted the old body in the
                        // recorded leader role.
                        handedOff = matchedScene.SceneExecutor?.TryReplaceActor(actorRole, player) ?? false;
                        DebugUtils.Log(config, string.Format(StringTable.TextSlot1640(), player.Handle) + string.Format(StringTable.TextSlot1641(), actorRole, handedOff));
                    }
                }
                else if (matchedScene != null && PedQuery.ActiveInteractions.Contains(matchedScene) && IsAlliedWithInteraction(matchedScene, player))
                {
                    PedQuery.ReleasePedControl(player, StringTable.TextSlot1639());
                    // For an ally, the executor is asked to retarget the old body after calming
                    // it.
                    handedOff = matchedScene.SceneExecutor?.TryRetargetAfterCalm(player) ?? false;
                    DebugUtils.Log(config, string.Format(StringTable.TextSlot1642(), player.Handle) + string.Format(StringTable.TextSlot1643(), handedOff));
                }
                else if (matchedScene != null && PedQuery.ActiveInteractions.Contains(matchedScene) && matchedScene.SceneExecutor != null)
                {
                    // For a scene found only through the target, the old body is enrolled as an
                    // ally under the previous player gang.
                    handedOff = matchedScene.SceneExecutor.EnrollFormerPlayerAsAlly(player, playerGangId);
                    DebugUtils.Log(config, string.Format(StringTable.TextSlot1644(), player.Handle) + string.Format(StringTable.TextSlot1643(), handedOff));
                }
                // If no scene took the old body (and this is not a fight), it is released to
                // ambient life, which gives it a fallback.
                if (!playerFightFight && !handedOff)
                {
                    RemovePedFromInteractions(player);
                    PedQuery.ReleaseToAmbient(player, player.Position, false, false, config, null, VehicleSeat.None, false, false, false, false, false, false, null, false);
                }
                // The tracking key reflects the outcome: fight, handed off, or released.
                BeginTrackingPed(player, playerFightFight ? StringTable.TextSlot1647() : handedOff ? StringTable.TextSlot1646() : StringTable.TextSlot1645());
            }
            // Affiliation comes from the target's gang. A profile whose GroupType matches one
            // table value sets that group type, any other real gang sets a second one, and None or
            // Civil sets a third one with no affiliations.
            bool isOwnGroupType = targetGangId != GangId.None
                && targetGangId != GangId.Civil
                && config.GangLoadouts != null
                && config.GangLoadouts.TryGetValue(targetGangId, out GangProfile targetProfile)
                && targetProfile != null
                && string.Equals(targetProfile.GroupType, StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase);
            if (isOwnGroupType)
            {
                config.PlayerGroupType = StringTable.TextSlot851();
                config.PlayerGangAffiliations = new List<GangId> { targetGangId };
            }
            else if (targetGangId != GangId.None && targetGangId != GangId.Civil)
            {
                config.PlayerGroupType = StringTable.TextSlot711();
                config.PlayerGangAffiliations = new List<GangId> { targetGangId };
            }
            else
            {
                config.PlayerGroupType = StringTable.TextSlot745();
                config.PlayerGangAffiliations = new List<GangId>();
            }
            // Both flags mark the affiliation as set explicitly in game. The dependent systems are
            // then rebuilt from it.
            config.PlayerAffiliationExplicit = true;
            config.PlayerAffiliationChosenInGame = true;
            lastProtagonistModelHash = newPlayer.Model.Hash;
            EnsureAffiliationSet();
            RebuildPhoneReinforcement();
            // Followers are moved from the old body to the new character only when the target was
            // a follower and this is not a fight.
            if (wasFollower && !playerFightFight)
            {
                ambientDirector2?.ReassignFollowers(followers, player, newPlayer);
            }
            combatTracker2?.RefreshFactionUi();
            FlagNotification();
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1648(), player.Handle, newPlayer.Handle)
                + string.Format(StringTable.TextSlot1649(), targetGangId, playerGangId, config.PlayerGroupType)
                + string.Format(StringTable.TextSlot1650(), isOwnGroupType, playerFightFight)
                + string.Format(StringTable.TextSlot1651(), (wasFollower && !playerFightFight) ? followers.Count + 1 : 0));
            return true;
        }

        /// <summary>
        /// Starts a 4000 ms watch on a ped with ragdoll off and replaces any earlier tracked ped.
        /// hasCheckedTrack is reset so that UpdateTrackedPed logs once for the new ped.
        /// </summary>
        private void BeginTrackingPed(Ped ped, string key)
        {
            StopTrackingPed();
            streetControlPed = ped;
            lastStreetControlKey = key;
            streetControlStage = Game.GameTime;
            hasCheckedTrack = false;
            // Ragdoll stays off until StopTrackingPed turns it back on.
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, ped.Handle, false);
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1652(), ped.Handle, key)
                + string.Format(StringTable.TextSlot1653(), ped.Velocity.Length(), ped.IsRagdoll)
                + string.Format(StringTable.TextSlot1654(), Function.Call<int>(Hash.GET_ENTITY_HEALTH, ped.Handle))
                + string.Format(StringTable.TextSlot1655(), 4000));
        }

        /// <summary>
        /// Turns ragdoll back on only if the ped still exists, then clears the reference either
        /// way.
        /// </summary>
        private void StopTrackingPed()
        {
            if (streetControlPed == null)
            {
                return;
            }
            if (streetControlPed.Exists())
            {
                Function.Call(Hash.SET_PED_CAN_RAGDOLL, streetControlPed.Handle, true);
            }
            streetControlPed = null;
        }

        /// <summary>
        /// Called regularly. It ends tracking when the ped is gone or 4000 ms have passed, and logs
        /// a single snapshot once at least 250 ms have elapsed.
        /// </summary>
        private void UpdateTrackedPed()
        {
            if (streetControlPed == null)
            {
                return;
            }
            int elapsed = Game.GameTime - streetControlStage;
            // Example: started at GameTime 10000, a call at 14000 gives elapsed 4000, which ends
            // tracking and restores ragdoll.
            if (!streetControlPed.Exists() || elapsed >= 4000)
            {
                StopTrackingPed();
                return;
            }
            // The snapshot is taken once per tracked ped: the flag blocks repeats, and early calls
            // under 250 ms wait.
            if (hasCheckedTrack || elapsed < 250)
            {
                return;
            }
            hasCheckedTrack = true;
            Ped player = Game.Player?.Character;
            // Distance is -1 when there is no player ped. The value is only logged.
            float distance = (player != null && player.Exists()) ? player.Position.DistanceTo(streetControlPed.Position) : -1f;
            bool nativeState = Function.Call<bool>((Hash)0x8BAD02F0368D9E14, streetControlPed.Handle);
            DebugUtils.Log(config, string.Format(StringTable.TextSlot1656(), streetControlPed.Handle, elapsed)
                + string.Format(StringTable.TextSlot1657(), lastStreetControlKey, streetControlPed.IsRagdoll)
                + string.Format(StringTable.TextSlot1658(), streetControlPed.Velocity.Length(), distance)
                + string.Format(StringTable.TextSlot1659(), nativeState, streetControlPed.IsInCombat)
                + string.Format(StringTable.TextSlot1660(), Function.Call<int>(Hash.GET_ENTITY_HEALTH, streetControlPed.Handle)));
        }
    }
}
