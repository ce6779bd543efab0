/*
 * Builds scripted law-versus-gang scenes in front of the player and reports them through tickers
 * and the debug log. SpawnByCommand turns a mode string into one builder. Each builder picks gang
 * profiles from config.GangLoadouts with predicate methods, resolves ped model hashes with
 * hard-coded fallbacks, and places peds and vehicles at fixed distances along the player's forward
 * vector. The results go into the shared fields leaderA, leaderB, ally and transportVehicle. A
 * builder here returns true with the gang given to leaderA in spawnedGang, or false with
 * GangId.None, and a failure after a ped spawn goes through ResetScene(true); StartInteraction
 * runs later on the ally and leaderB that an animated scene left behind.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using ActionDispatch;
using AmbulanceStates;
using Animations;
using Localization;
using Support;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Sends a command to one spawn builder by comparing mode, ignoring case, with each
        /// CommandNames constant in turn, so the first match wins. The models argument reaches only
        /// the builders that take it: an animation variant, a preset string, or the arrest-scene
        /// input.
        /// </summary>
        private bool SpawnByCommand(string mode, string models, out GangId spawnedGang)
        {
            // Set before any test so that the unknown-mode path, and any builder that fails early,
            // still leaves the out value defined as None.
            spawnedGang = GangId.None;
            if (string.Equals(mode, CommandNames.ModeLawOne, StringComparison.OrdinalIgnoreCase))
            {
                return SpawnAnimatedGangPeds(models, out spawnedGang);
            }
            if (string.Equals(mode, CommandNames.ModeLawNow, StringComparison.OrdinalIgnoreCase))
            {
                return SpawnVehicleWithGangPeds(out spawnedGang);
            }
            if (string.Equals(mode, CommandNames.ModeLawWanted, StringComparison.OrdinalIgnoreCase))
            {
                return SpawnDefaultGangPeds(out spawnedGang);
            }
            if (string.Equals(mode, CommandNames.ModeLawTwoOne, StringComparison.OrdinalIgnoreCase))
            {
                return SpawnGangPeds(out spawnedGang);
            }
            if (string.Equals(mode, CommandNames.ModeLawCarTwoOne, StringComparison.OrdinalIgnoreCase))
            {
                return SpawnGangPresetPeds(models, out spawnedGang);
            }
            if (string.Equals(mode, CommandNames.ModeLawWantedCarLoop, StringComparison.OrdinalIgnoreCase))
            {
                return TrySpawnArrestScene(models, out spawnedGang);
            }
            if (string.Equals(mode, CommandNames.ModeLawWantedCarTwoOne, StringComparison.OrdinalIgnoreCase))
            {
                return TrySpawnGangPair(out spawnedGang);
            }
            // No mode matched. The unknown mode is written to both the debug log and an on-screen
            // ticker, framed by prefix and suffix strings from StringTable, and no entity is
            // created.
            DebugUtils.Log(config, StringTable.UnknownModeLogPrefix() + mode + StringTable.UnknownModeLogSuffix());
            Notification.PostTicker(StringTable.UnknownModeTickerPrefix() + mode + StringTable.UnknownModeTickerSuffix(), true, true);
            return false;
        }

        /// <summary>
        /// Spawns two peds 12 m apart on the line ahead of the player: one from the first
        /// secondary-gang profile with models, one from the first gang profile with models. They
        /// are turned to face each other, and only the first gets the law setup.
        /// </summary>
        private bool SpawnGangPeds(out GangId spawnedGang)
        {
            spawnedGang = GangId.None;
            Ped player = Game.Player.Character;

            // The same guard opens every builder. Without config or a live player character there
            // is nothing to read gang data from and no point to measure positions from.
            if (config == null || player == null || !player.Exists())
            {
                return false;
            }

            // FirstOrDefault returns null when no profile matches. GetPrimaryModelHash then uses
            // the fallback model, and the combat-gang steps below are skipped for that side.
            GangProfile stickyGangLaw = config.GangLoadouts.Values.FirstOrDefault(IsSecondaryGangWithModels);
            GangProfile otherLaw = config.GangLoadouts.Values.FirstOrDefault(IsGangWithModels);

            int stickyGangHash = GetPrimaryModelHash(stickyGangLaw, StringTable.ModelMp01CopyA());
            int otherModelHash = GetPrimaryModelHash(otherLaw, StringTable.ModelMp01CopyAFem());

            Vector3 forward = player.ForwardVector;
            // The distances are taken before GroundPosition adjusts height. The chaser stands at 6
            // m and the fleeing ped at 18 m, so they start about 12 m apart, less any change from
            // snapping to the ground.
            Vector3 chasePosition = GroundPosition(player.Position + forward * 6.0f);
            Vector3 fleePosition = GroundPosition(player.Position + forward * 18.0f);

            // The far ped is spawned facing back toward the player (heading + 180) and the near
            // ped faces away from the player, so both look down the same line toward each other
            // before the exact headings are set below.
            leaderA = SpawnPed(stickyGangHash, fleePosition, NormalizeHeading(player.Heading + 180.0f));
            leaderB = SpawnPed(otherModelHash, chasePosition, NormalizeHeading(player.Heading));

            // Both leaders are fields, so one ped can exist while the other failed. The failure
            // path calls ResetScene(true) instead of returning with only half of the scene in
            // place.
            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
            {
                Notification.PostTicker(StringTable.SpawnLawChaseFailed(), true, true);
                ResetScene(true);
                return false;
            }

            if (stickyGangLaw != null)
            {
                spawnedGang = stickyGangLaw.GangId;
                PedQuery.SetPedCombatGang(leaderA, stickyGangLaw.GangId);
            }

            if (otherLaw != null)
            {
                PedQuery.SetPedCombatGang(leaderB, otherLaw.GangId);
            }

            PedUtils.SetupLawPed(leaderA);

            // The headings are recomputed from the real positions after grounding. ToHeading on
            // the vector from one ped to the other makes each face the other even when
            // GroundPosition moved them off the straight line.
            leaderA.Heading = NormalizeHeading((leaderB.Position - leaderA.Position).ToHeading());
            leaderB.Heading = NormalizeHeading((leaderA.Position - leaderB.Position).ToHeading());
            ClearTasksOfAll();

            // The distance is measured after both peds exist, so the ticker and log show the real
            // spacing and not the nominal 12 m.
            float spawnDistance = leaderA.Position.DistanceTo(leaderB.Position);
            Notification.PostTicker(string.Format(StringTable.SpawnLawChaseSpacing(), spawnDistance), true, true);
            DebugUtils.Log(config, string.Format(StringTable.SpawnLawChaseCreated(), leaderA.Handle, leaderB.Handle) + string.Format(StringTable.SpawnLawChaseMeta(), spawnDistance));
            return true;
        }

        /// <summary>
        /// Builds a one-on-one scene around a persistent vehicle. The vehicle is placed 11 m ahead,
        /// the law ped 4.4 m behind it, and the opponent 14.4 m behind it, using offsets in the
        /// vehicle's own frame. The profile for each side is required here, with no fallback
        /// profile.
        /// </summary>
        private bool SpawnGangVehicle(out GangId spawnedGang)
        {
            spawnedGang = GangId.None;
            Ped player = Game.Player.Character;

            if (config == null || player == null || !player.Exists())
            {
                return false;
            }

            GangProfile lawGang = config.GangLoadouts.Values.FirstOrDefault(IsSignatureGangWithModels);
            GangProfile violenceGang = config.GangLoadouts.Values.FirstOrDefault(IsAltSignatureGangWithModels);

            // Unlike the other builders, a missing profile on either side aborts the spawn before
            // anything is created. The notice is picked by config.Language between two localized
            // strings.
            if (lawGang == null || violenceGang == null)
            {
                DebugUtils.Log(config, StringTable.OneOnOneRequires());

                Notification.PostTicker(
                    LocalizationUtils.Pick(StringTable.SpawnLawNowFallback(), StringTable.SpawnLawNowFallbackAlt(), config.Language),
                    true,
                    true
                );
                return false;
            }

            // The first non-blank vehicle name of the law profile is used. When the list has none,
            // the StringTable default car is used instead.
            string key = lawGang.Vehicles.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? StringTable.CarPolicia3();
            Model model = new Model(key);

            // Request waits up to 5000 ms for the model to load. On timeout the request is
            // released and the spawn stops before any ped exists, so no scene reset is needed.
            if (!model.Request(5000))
            {
                model.MarkAsNoLongerNeeded();
                DebugUtils.Log(config, StringTable.SpawnLawNowVehicleLoad() + key + StringTable.SpawnLawNowFail());
                return false;
            }

            Vector3 forward = player.ForwardVector;
            Vector3 vehiclePosition = GroundPosition(player.Position + forward * 11.0f);
            transportVehicle = World.CreateVehicle(model, vehiclePosition, player.Heading);
            // The model is released right after CreateVehicle; the spawned vehicle does not depend
            // on the model staying requested.
            model.MarkAsNoLongerNeeded();

            if (transportVehicle == null || !transportVehicle.Exists())
            {
                return false;
            }

            // Persistence keeps the vehicle from being removed by the game's normal entity cleanup
            // while the scene uses it.
            transportVehicle.IsPersistent = true;

            // GetOffsetPosition follows the vehicle's heading: Y = -4.4 is 4.4 m behind the
            // vehicle and Y = -14.4 is 14.4 m behind it, so the two peds start 10 m apart behind
            // the car.
            Vector3 driverLocation = GroundPosition(transportVehicle.GetOffsetPosition(new Vector3(0.0f, -4.4f, 0.0f)));
            Vector3 targetPosition = GroundPosition(transportVehicle.GetOffsetPosition(new Vector3(0.0f, -14.4f, 0.0f)));
            leaderA = SpawnPed(GetPrimaryModelHash(lawGang, StringTable.ModelMp01CopyAMale()), driverLocation, NormalizeHeading(player.Heading + 180.0f));
            leaderB = SpawnPed(GetPrimaryModelHash(violenceGang, StringTable.ModelOpponentDefault()), targetPosition, NormalizeHeading(player.Heading));

            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
            {
                ResetScene(true);
                return false;
            }

            spawnedGang = lawGang.GangId;
            PedQuery.SetPedCombatGang(leaderA, lawGang.GangId);
            PedQuery.SetPedCombatGang(leaderB, violenceGang.GangId);

            leaderA.Heading = NormalizeHeading((leaderB.Position - leaderA.Position).ToHeading());
            leaderB.Heading = NormalizeHeading((leaderA.Position - leaderB.Position).ToHeading());
            ClearTasksOfAll();

            DebugUtils.Log(config, string.Format(StringTable.SpawnLawNowCreated(), lawGang.RefName, leaderA.Handle) + string.Format(StringTable.SpawnLawNowTarget(), violenceGang.RefName, leaderB.Handle, key, transportVehicle.Handle));
            Notification.PostTicker(LocalizationUtils.Pick(StringTable.SpawnLaw1v1Start() + lawGang.RefName + StringTable.SpawnLawChaseFleeing() + violenceGang.RefName, StringTable.SpawnLaw1v1StartAlt() + lawGang.RefName + StringTable.SpawnLawChaseFleeing() + violenceGang.RefName, config.Language), true, true);
            return true;
        }

        /// <summary>
        /// Builds a two-vehicle convoy. A target vehicle 18 m ahead is driven by the target gang's
        /// ped, and a PoliceT transport 8 m ahead holds a law driver plus up to two passengers.
        /// Either gang profile may be missing, and fallback models are used for it.
        /// </summary>
        private bool SpawnVehicleWithGangPeds(out GangId spawnedGang)
        {
            spawnedGang = GangId.None;
            Ped player = Game.Player.Character;

            if (config == null || player == null || !player.Exists())
            {
                return false;
            }

            GangProfile lawGang = config.GangLoadouts.Values.FirstOrDefault(IsSecondaryGroupWithModels);
            GangProfile targetGang = config.GangLoadouts.Values.FirstOrDefault(IsGroupWithModels);

            // The null-conditional chain covers a missing target profile and a null vehicle list.
            // Either way the StringTable default car is used.
            string targetVehicleName = targetGang?.Vehicles?.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? StringTable.CarPolicia3();
            Model targetModel = new Model(targetVehicleName);

            if (!targetModel.Request(5000))
            {
                targetModel.MarkAsNoLongerNeeded();
                DebugUtils.Log(config, StringTable.SpawnConvoyVehicleLoad() + targetVehicleName + StringTable.SpawnLawNowFail());
                return false;
            }

            Vector3 forward = player.ForwardVector;
            Vector3 targetVehiclePosition = GroundPosition(player.Position + forward * 18.0f);
            Vehicle targetVehicle = World.CreateVehicle(targetModel, targetVehiclePosition, player.Heading);
            targetModel.MarkAsNoLongerNeeded();

            // If this check or the transport load below fails, the target vehicle is already
            // persistent and is not cleaned up on these paths, because no reset is called before
            // any ped exists.
            if (targetVehicle == null || !targetVehicle.Exists())
            {
                return false;
            }

            targetVehicle.IsPersistent = true;

            Model transportModel = new Model(VehicleHash.PoliceT);

            if (!transportModel.Request(5000))
            {
                transportModel.MarkAsNoLongerNeeded();
                DebugUtils.Log(config, StringTable.SpawnConvoyTransportLoadFailed());
                return false;
            }

            Vector3 transportPosition = GroundPosition(player.Position + forward * 8.0f);
            transportVehicle = World.CreateVehicle(transportModel, transportPosition, player.Heading);
            transportModel.MarkAsNoLongerNeeded();

            if (transportVehicle == null || !transportVehicle.Exists())
            {
                return false;
            }

            transportVehicle.IsPersistent = true;

            int lawModelHash = GetPrimaryModelHash(lawGang, StringTable.ModelMp01CopyA());
            // Each ped is created at its vehicle's position and then warped into a seat, so its
            // spawn point matters only until SET_PED_INTO_VEHICLE runs.
            leaderA = SpawnPed(lawModelHash, GroundPosition(transportPosition), player.Heading);

            if (leaderA == null || !leaderA.Exists())
            {
                ResetScene(true);
                return false;
            }

            // Seat index -1 is the driver's seat, 0 the front passenger seat and 1 the rear left
            // seat, which match the RightFront and LeftRear values stored on the Ally objects
            // below.
            Function.Call(Hash.SET_PED_INTO_VEHICLE, leaderA.Handle, transportVehicle.Handle, -1);

            int targetModelHash = GetPrimaryModelHash(targetGang, StringTable.ModelOpponentDefault());
            leaderB = SpawnPed(targetModelHash, GroundPosition(targetVehiclePosition), player.Heading);

            if (leaderB == null || !leaderB.Exists())
            {
                ResetScene(true);
                return false;
            }

            Function.Call(Hash.SET_PED_INTO_VEHICLE, leaderB.Handle, targetVehicle.Handle, -1);

            // spawnedGang stays None when no law profile was found, and then no combat gang is set
            // on either leader. The target leader gets None if the target profile is also missing.
            spawnedGang = lawGang?.GangId ?? GangId.None;
            if (spawnedGang != GangId.None)
            {
                PedQuery.SetPedCombatGang(leaderA, spawnedGang);
                PedQuery.SetPedCombatGang(leaderB, targetGang?.GangId ?? GangId.None);
            }

            if (lawGang != null)
            {
                PedUtils.SetupLawPed(leaderA);
            }

            // The target leader's combat gang is set again only when that gang resolves to at
            // least one model hash. With no models, the value from the block above stays.
            if (targetGang != null && PedUtils.GetModelHashesForGang(config, targetGang.GangId).Count > 0)
            {
                PedQuery.SetPedCombatGang(leaderB, targetGang.GangId);
            }

            // GetSecondaryModelHash falls back to the driver's hash. When the law gang has fewer
            // than two models, the passengers share the driver's model; with models [A, B], the
            // driver is A and both passengers are B.
            int passengerModelHash = GetSecondaryModelHash(lawGang, lawModelHash);

            // Passengers are optional. A failed passenger spawn is skipped without resetting the
            // scene, so the convoy can have zero, one or two passengers.
            Ped frontPassenger = SpawnPed(passengerModelHash, GroundPosition(transportPosition), player.Heading);
            if (frontPassenger != null && frontPassenger.Exists())
            {
                Function.Call(Hash.SET_PED_INTO_VEHICLE, frontPassenger.Handle, transportVehicle.Handle, 0);
                if (lawGang != null)
                {
                    PedUtils.SetupLawPed(frontPassenger);
                }
                if (spawnedGang != GangId.None)
                {
                    PedQuery.SetPedCombatGang(frontPassenger, spawnedGang);
                }
                // An Ally record is made for each passenger with the transport and the seat it was
                // put into.
                Ally frontAlly = new Ally(frontPassenger);
                frontAlly.Vehicle = transportVehicle;
                frontAlly.OriginalSeat = VehicleSeat.RightFront;
            }

            Ped rearPassenger = SpawnPed(passengerModelHash, GroundPosition(transportPosition), player.Heading);
            if (rearPassenger != null && rearPassenger.Exists())
            {
                Function.Call(Hash.SET_PED_INTO_VEHICLE, rearPassenger.Handle, transportVehicle.Handle, 1);
                if (lawGang != null)
                {
                    PedUtils.SetupLawPed(rearPassenger);
                }
                if (spawnedGang != GangId.None)
                {
                    PedQuery.SetPedCombatGang(rearPassenger, spawnedGang);
                }
                Ally rearAlly = new Ally(rearPassenger);
                rearAlly.Vehicle = transportVehicle;
                rearAlly.OriginalSeat = VehicleSeat.LeftRear;
            }

            // Missing profiles get placeholder names here so the log and the localized ticker
            // still read cleanly.
            string lawName = lawGang?.RefName ?? StringTable.UnknownLawGang();
            string targetName = targetGang?.RefName ?? StringTable.UnknownTargetGang();
            DebugUtils.Log(config, string.Format(StringTable.SpawnConvoyCreated(), leaderA.Handle, leaderB.Handle) + string.Format(StringTable.SpawnConvoyMeta(), transportVehicle.Handle, targetVehicle.Handle));
            Notification.PostTicker(LocalizationUtils.Pick(StringTable.SpawnConvoyStart() + lawName + StringTable.SpawnConvoyVersus() + targetName, StringTable.SpawnConvoyStartAlt() + lawName + StringTable.SpawnConvoyVersusAlt() + targetName, config.Language), true, true);
            return true;
        }

        /// <summary>
        /// Spawns an animated scene. A law leader stands 6 m ahead, a target 1.5 m beyond it facing
        /// back, and a law ally 2.5 m to the side of the leader. A PoliceT transport is added, and
        /// then the target plays one of two animations chosen by animationVariant.
        /// </summary>
        private bool SpawnAnimatedGangPeds(string animationVariant, out GangId spawnedGang)
        {
            spawnedGang = GangId.None;
            Ped player = Game.Player.Character;

            if (config == null || player == null || !player.Exists())
            {
                return false;
            }

            // Both dictionaries are requested before the spawns, because PlayGangAnimation only
            // checks whether the chosen dictionary has loaded and does not wait. The peds and the
            // vehicle Request of up to 5000 ms give it time to load.
            Function.Call(Hash.REQUEST_ANIM_DICT, defaultAnimDict);
            Function.Call(Hash.REQUEST_ANIM_DICT, alternateAnimDict);

            GangProfile lawGang = config.GangLoadouts.Values.FirstOrDefault(IsTertiaryGroupWithModels);
            GangProfile targetGang = config.GangLoadouts.Values.FirstOrDefault(IsTertiaryGangWithModels);

            int leaderModelHash = GetPrimaryModelHash(lawGang, StringTable.ModelMp01CopyA());
            int allyModelHash = GetSecondaryModelHash(lawGang, leaderModelHash);
            int targetModelHash = GetPrimaryModelHash(targetGang, StringTable.ModelMp01CopyAFem());

            Vector3 forward = player.ForwardVector;
            // The cross product of world-up and forward lies flat and at right angles to the
            // player's facing. The ally is offset 2.5 m along it, beside the leader rather than in
            // line with the two leaders.
            Vector3 right = Vector3.Cross(Vector3.WorldUp, forward);
            Vector3 anchor = player.Position + forward * 6.0f;
            float heading = NormalizeHeading(player.Heading);

            leaderA = SpawnPed(leaderModelHash, GroundPosition(anchor), heading);
            leaderB = SpawnPed(targetModelHash, GroundPosition(anchor + forward * 1.5f), NormalizeHeading(heading + 180.0f));
            ally = SpawnPed(allyModelHash, GroundPosition(anchor + right * 2.5f), heading);

            // This check tests only for null. All three peds are fields, so any failure hands the
            // partial scene to ResetScene(true).
            if (leaderA == null || leaderB == null || ally == null)
            {
                Notification.PostTicker(StringTable.SpawnPedsFailed(), true, true);
                ResetScene(true);
                return false;
            }

            if (lawGang != null)
            {
                spawnedGang = lawGang.GangId;
                PedQuery.SetPedCombatGang(leaderA, lawGang.GangId);
                PedQuery.SetPedCombatGang(ally, lawGang.GangId);
            }

            if (targetGang != null)
            {
                PedQuery.SetPedCombatGang(leaderB, targetGang.GangId);
            }

            PedUtils.SetupLawPed(leaderA);
            PedUtils.SetupLawPed(ally);

            // The transport is spawned after the peds. Its failure resets a scene whose peds
            // already exist, so the peds are not left without a vehicle.
            if (!SpawnVehicleNear(player, forward))
            {
                Notification.PostTicker(StringTable.SpawnTransportFailed(), true, true);
                ResetScene(true);
                return false;
            }

            ResetPedTasks(leaderA);
            ResetPedTasks(ally);
            // Only the leader is turned toward the target; the target keeps the heading from its
            // spawn, which faces back toward the leader.
            leaderA.Heading = NormalizeHeading((leaderB.Position - leaderA.Position).ToHeading());

            bool animationStarted = PlayGangAnimation(leaderB, animationVariant);
            // The ticker reports success even when the animation did not start, and it says which
            // case happened. The scene itself is kept either way.
            Notification.PostTicker(string.Format(StringTable.SpawnAnimatedCreated(), leaderA.Handle, leaderB.Handle) + string.Format(StringTable.SpawnAnimatedMeta(), ally.Handle, transportVehicle.Handle) + (animationStarted ? StringTable.AnimationStarted() : StringTable.AnimationFailed()), true, true);
            DebugUtils.Log(config, string.Format(StringTable.SpawnAnimatedLog(), leaderA.Handle, leaderB.Handle) + string.Format(StringTable.SpawnAnimatedLogMeta(), ally.Handle, transportVehicle.Handle, animationStarted));
            return true;
        }

        /// <summary>
        /// Places the PoliceT transport 15 m along the given direction, turned 90 degrees from the
        /// ped's heading so it lies across that line, and stores it in transportVehicle. It returns
        /// false on a load timeout or a failed creation.
        /// </summary>
        private bool SpawnVehicleNear(Ped ped, Vector3 direction)
        {
            Model model = new Model(VehicleHash.PoliceT);

            if (!model.Request(5000))
            {
                model.MarkAsNoLongerNeeded();
                return false;
            }

            Vector3 vehiclePosition = GroundPosition(ped.Position + direction * 15.0f);
            transportVehicle = World.CreateVehicle(model, vehiclePosition, NormalizeHeading(ped.Heading + 90.0f));
            model.MarkAsNoLongerNeeded();

            if (transportVehicle == null || !transportVehicle.Exists())
            {
                return false;
            }

            transportVehicle.IsPersistent = true;
            return true;
        }

        /// <summary>
        /// Plays the chosen animation on a ped. The alternate dictionary, name and flag 1 (loop)
        /// are used when the variant matches the alternate key, ignoring case. Any other value,
        /// including null, gets the default set with flag 2 (hold the last frame).
        /// </summary>
        private bool PlayGangAnimation(Ped ped, string animationVariant)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            bool useAlternate = string.Equals(animationVariant, StringTable.AlternateAnimationKey(), StringComparison.OrdinalIgnoreCase);
            string animDict = useAlternate ? alternateAnimDict : defaultAnimDict;
            string animName = useAlternate ? alternateAnimName : defaultAnimName;
            int animFlags = useAlternate ? 1 : 2;

            // No waiting is done here. If the dictionary is not resident yet, the attempt is
            // logged and false is returned, and the caller only reports that.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDict))
            {
                DebugUtils.Log(config, StringTable.AnimDictMissingPrefix() + animDict + StringTable.AnimDictMissingSuffix());
                return false;
            }

            ped.Task.ClearAll();
            // Blocking events, set through both the property and the native, stops the ped from
            // breaking off the animation to react to the world.
            ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
            // A blend-in of 8 and a blend-out of -8 with a duration of -1 let the animation run by
            // its own length, looping or holding according to the flag chosen above.
            Function.Call(Hash.TASK_PLAY_ANIM, ped.Handle, animDict, animName, 8.0f, -8.0f, -1, animFlags, 0.0f, false, false, false);
            return true;
        }

        /// <summary>
        /// Spawns two peds of one gang, 6 m and 7.5 m ahead and facing each other, then kills the
        /// second. The result is a living ped standing over a body.
        /// </summary>
        private bool SpawnDefaultGangPeds(out GangId spawnedGang)
        {
            spawnedGang = GangId.None;
            Ped player = Game.Player.Character;

            if (config == null || player == null || !player.Exists())
            {
                return false;
            }

            // Uses the first dictionary key that is neither None nor Civil, in the dictionary's
            // enumeration order. Ballas is used only when every key is None or Civil.
            GangId lawType = GangId.Ballas;
            foreach (var kvp in config.GangLoadouts)
            {
                if (kvp.Key != GangId.None && kvp.Key != GangId.Civil)
                {
                    lawType = kvp.Key;
                    break;
                }
            }

            var copHashes = PedUtils.GetModelHashesForGang(config, lawType);

            int copAHash = copHashes.Count > 0 ? copHashes[0] : PedLookup.ParseHash(StringTable.DefaultCopModel());
            // Model choice by count: with two or more hashes the second is used, with one the
            // first is used again, and with none the fallback model is used. So a one-model gang
            // gives two identical peds.
            int copBHash = copHashes.Count > 1 ? copHashes[1] : copHashes.Count == 1 ? copHashes[0] : PedLookup.ParseHash(StringTable.ModelMp01CopyAFem());

            Vector3 forward = player.ForwardVector;
            Vector3 copAPosition = GroundPosition(player.Position + forward * 6.0f);
            float heading = NormalizeHeading(player.Heading);

            leaderA = SpawnPed(copAHash, copAPosition, heading);
            leaderB = SpawnPed(copBHash, GroundPosition(copAPosition + forward * 1.5f), NormalizeHeading(heading + 180.0f));

            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
            {
                Notification.PostTicker(StringTable.SpawnPedsFailed(), true, true);
                ResetScene(true);
                return false;
            }

            spawnedGang = lawType;
            PedQuery.SetPedCombatGang(leaderA, lawType);
            PedQuery.SetPedCombatGang(leaderB, lawType);
            ResetPedTasks(leaderA);
            leaderA.Heading = NormalizeHeading((leaderB.Position - leaderA.Position).ToHeading());

            // The ped is made persistent before Kill, so the game keeps the body in the world
            // instead of cleaning it up as a dead ambient ped.
            leaderB.IsPersistent = true;
            leaderB.Kill();

            Notification.PostTicker(string.Format(StringTable.SpawnLawTwoOneCreated(), leaderA.Handle, leaderB.Handle), true, true);
            DebugUtils.Log(config, string.Format(StringTable.SpawnLawTwoOneMeta(), leaderA.Handle, leaderB.Handle, leaderB.IsDead));
            return true;
        }

        /// <summary>
        /// Starts the ally's scripted behaviour, only for the animated mode and only while the ally
        /// exists. A new state machine replaces any earlier one and begins in
        /// PrepareTransportState, with the target leader, the interaction, the attack choice and a
        /// value of 1.5.
        /// </summary>
        private void StartInteraction(string mode, Interaction interaction, int attackChoice)
        {
            if (mode == null || ally == null || !ally.Exists())
            {
                return;
            }

            if (!string.Equals(mode, CommandNames.ModeLawOne, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            allyStateMachine = new PedStateMachine(ally, this, StringTable.WantedOutVehicle());
            allyStateMachine.SetState(new PrepareTransportState(ally, attackChoice, leaderB, interaction, config, 1.5f));
        }

        /// <summary>
        /// Returns the first model hash of the gang's resolved list. It parses fallbackModel when
        /// the gang is null or resolves to no models.
        /// </summary>
        private int GetPrimaryModelHash(GangProfile gang, string fallbackModel)
        {
            List<int> modelHashes = gang == null ? null : PedUtils.GetModelHashesForGang(config, gang.GangId);
            if (modelHashes == null || modelHashes.Count <= 0)
            {
                return PedLookup.ParseHash(fallbackModel);
            }
            return modelHashes[0];
        }

        /// <summary>
        /// Returns the second model hash, or fallbackHash when the gang is null or has one model or
        /// none. It never parses a name itself.
        /// </summary>
        private int GetSecondaryModelHash(GangProfile gang, int fallbackHash)
        {
            List<int> modelHashes = gang == null ? null : PedUtils.GetModelHashesForGang(config, gang.GangId);
            if (modelHashes == null || modelHashes.Count <= 1)
            {
                return fallbackHash;
            }
            return modelHashes[1];
        }

        /// <summary>
        /// Spawns a law ped and a target ped whose spacing depends on the parsed preset. Without a
        /// suffix it is a 7 m chase in which the target flees. With a suffix it is a close setup,
        /// spaced from a dive profile, in which both peds are reset.
        /// </summary>
        private bool SpawnGangPresetPeds(string preset, out GangId spawnedGang)
        {
            spawnedGang = GangId.None;
            Ped player = Game.Player.Character;

            if (config == null || player == null || !player.Exists())
            {
                return false;
            }

            ActionRouter.ParsedAction action = ActionRouter.Parse(preset);
            GangProfile lawGang = config.GangLoadouts.Values.FirstOrDefault(IsQuaternaryGroupWithModels);
            GangProfile targetGang = config.GangLoadouts.Values.FirstOrDefault(IsQuaternaryGangWithModels);

            Vector3 forward = player.ForwardVector;
            Vector3 targetPosition = GroundPosition(player.Position + forward * 14.0f);
            float spacing;

            if (action.HasSuffix)
            {
                // A version above zero selects a table entry by id. Zero or a negative value uses
                // the current tuning state. A null profile, or one that disallows diving, falls
                // back to 0.95 m.
                DiveProfile profile = action.Version > 0 ? SpawnTable.GetEntryById(action.Version) : GetTuningState();
                spacing = profile != null && profile.AllowDive ? profile.HighTarget : 0.95f;
            }
            else
            {
                spacing = 7.0f;
            }

            // The leader is placed back from the target toward the player. The target is 14 m
            // ahead, so a chase puts the leader at 7 m, and the 0.95 m fallback puts it at 13.05
            // m, before grounding.
            Vector3 leaderPosition = GroundPosition(targetPosition - forward * spacing);
            leaderA = SpawnPed(GetPrimaryModelHash(lawGang, StringTable.ModelMp01CopyA()), leaderPosition, NormalizeHeading(player.Heading + 180.0f));
            leaderB = SpawnPed(GetPrimaryModelHash(targetGang, StringTable.ModelMp01CopyAFem()), targetPosition, NormalizeHeading(player.Heading));

            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
            {
                Notification.PostTicker(StringTable.SpawnPresetFailed(), true, true);
                ResetScene(true);
                return false;
            }

            if (lawGang != null)
            {
                spawnedGang = lawGang.GangId;
                PedQuery.SetPedCombatGang(leaderA, lawGang.GangId);
            }

            if (targetGang != null)
            {
                PedQuery.SetPedCombatGang(leaderB, targetGang.GangId);
            }

            PedUtils.SetupLawPed(leaderA);
            leaderA.Heading = NormalizeHeading((leaderB.Position - leaderA.Position).ToHeading());

            if (action.HasSuffix)
            {
                ResetPedTasks(leaderA);
                ResetPedTasks(leaderB);
            }
            else
            {
                ResetPedTasks(leaderA);
                // Event blocking is turned off so the target can react, its tasks are cleared, and
                // it is told to flee from the leader out to 150 m with no time limit (-1).
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, leaderB.Handle, false);
                leaderB.BlockPermanentEvents = false;
                leaderB.Task.ClearAll();
                Function.Call(Hash.TASK_SMART_FLEE_PED, leaderB.Handle, leaderA.Handle, 150.0f, -1, false, false);
            }

            // The mode label and the measured distance go to the ticker. The log also records the
            // preset version and the raw preset string, which helps when tracing which spacing
            // branch ran.
            float spawnDistance = leaderA.Position.DistanceTo(leaderB.Position);
            string modeLabel = action.HasSuffix ? StringTable.PresetModeDive() : StringTable.PresetModeChase();
            Notification.PostTicker(string.Format(StringTable.SpawnPresetSpacing(), modeLabel, spawnDistance), true, true);
            DebugUtils.Log(config, string.Format(StringTable.SpawnPresetCreated(), leaderA.Handle, leaderB.Handle) + string.Format(StringTable.SpawnPresetMeta(), modeLabel, action.Version, spawnDistance, preset));
            return true;
        }
    }
}
