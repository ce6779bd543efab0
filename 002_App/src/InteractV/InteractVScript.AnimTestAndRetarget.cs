/*
 * Sets up the radial menu look, runs a two-ped animation test scene, and handles confrontation and
 * retargeting for active interactions. StartTest spawns the pair and calls ComputeAnchor to place
 * both peds around a cached anchor pose. It then hands them to a PedStateMachine running
 * AnimTestState, and RealignPeds reuses ComputeAnchor with a forced refresh. The anchor cache
 * fields (AnchorPosition, AnchorHeading, the cached handles and the cached mode) are shared
 * between these calls. Retargeting keeps per-interaction entries in ConfrontPedHandles and
 * ConfrontExpiry: RetargetPed records an out-of-range case, UpdateRetarget polls it, and
 * ForgetInteraction clears both. TryStartConfrontation creates one PedStateMachine per confronting
 * ped, and UpdateConfrontMachines advances and retires those machines.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.DevTools;
using AnimationStates;
using Interactions2;
using Localization;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Builds the radial menu theme from fixed tints and layout scales, then a table of menu
        /// keys to icon names, then a list of icons to warm up first; the caller supplies only the
        /// icon width.
        /// </summary>
        private static RadialMenuUI.RadialMenuTheme CreateRadialTheme(float iconWidthW)
        {
            RadialMenuUI.RadialMenuTheme theme = new RadialMenuUI.RadialMenuTheme(StringTable.TextSlot646())
            {
                BaseDirectory = StringTable.TextSlot647(),
                AssetRoot = StringTable.TextSlot648(),
                IconRoot = StringTable.TextSlot649(),
                WheelTint = Color.FromArgb(255, 225, 230, 232),
                HoverTint = Color.White,
                IconNormalTint = Color.FromArgb(255, 205, 210, 212),
                IconHoverTint = Color.White,
                IconDisabledTint = Color.FromArgb(255, 90, 95, 98),
                CenterTextTint = Color.White,
                CenterDisabledTextTint = Color.FromArgb(190, 190, 195, 198),
                IconWidthW = iconWidthW,
                HubBackgroundAlpha = 0.32f,
                RuntimeIconOverlayX = 0.235f,
                RuntimeIconOverlayY = 0.120f,
                RuntimeIconOverlayWidthW = 0.055f,
                CenterLabelScale = 0.36f,
                CenterVariantScale = 0.31f
            };
            // Each call maps a menu key to an icon name; the keys from TextSlot213 and TextSlot432
            // both map to the same icon, TextSlot653.
            theme.RegisterIcon(StringTable.TextSlot233(), StringTable.TextSlot650());
            theme.RegisterIcon(StringTable.TextSlot280(), StringTable.TextSlot99());
            theme.RegisterIcon(StringTable.TextSlot253(), StringTable.TextSlot111());
            theme.RegisterIcon(StringTable.TextSlot337(), StringTable.TextSlot651());
            theme.RegisterIcon(StringTable.TextSlot307(), StringTable.TextSlot652());
            theme.RegisterIcon(StringTable.TextSlot289(), StringTable.TextSlot106());
            theme.RegisterIcon(StringTable.TextSlot213(), StringTable.TextSlot653());
            theme.RegisterIcon(StringTable.TextSlot432(), StringTable.TextSlot653());
            theme.RegisterIcon(StringTable.TextSlot218(), StringTable.TextSlot654());
            theme.RegisterIcon(StringTable.TextSlot221(), StringTable.TextSlot655());
            theme.RegisterIcon(StringTable.TextSlot224(), StringTable.TextSlot109());
            theme.RegisterIcon(StringTable.TextSlot227(), StringTable.TextSlot656());
            theme.RegisterIcon(StringTable.TextSlot195(), StringTable.TextSlot657());
            theme.RegisterIcon(StringTable.TextSlot180(), StringTable.TextSlot658());
            theme.RegisterIcon(StringTable.TextSlot183(), StringTable.TextSlot659());
            theme.RegisterIcon(StringTable.TextSlot186(), StringTable.TextSlot660());
            theme.RegisterIcon(StringTable.TextSlot158(), StringTable.TextSlot661());
            theme.RegisterIcon(StringTable.TextSlot276(), StringTable.TextSlot662());
            theme.RegisterIcon(StringTable.TextSlot157(), StringTable.TextSlot663());
            theme.RegisterIcon(StringTable.TextSlot174(), StringTable.TextSlot664());
            theme.RegisterIcon(StringTable.TextSlot177(), StringTable.TextSlot665());
            theme.RegisterIcon(StringTable.TextSlot192(), StringTable.TextSlot666());
            theme.RegisterIcon(StringTable.TextSlot199(), StringTable.TextSlot667());
            theme.RegisterIcon(StringTable.TextSlot205(), StringTable.TextSlot668());
            theme.RegisterIcon(StringTable.TextSlot171(), StringTable.TextSlot669());
            theme.RegisterIcon(StringTable.TextSlot202(), StringTable.TextSlot670());
            theme.RegisterIcon(StringTable.TextSlot210(), StringTable.TextSlot671());
            theme.RegisterIcon(StringTable.TextSlot295(), StringTable.TextSlot97());
            theme.RegisterIcon(StringTable.TextSlot237(), StringTable.TextSlot95());
            theme.RegisterIcon(StringTable.TextSlot326(), StringTable.TextSlot672());
            theme.RegisterIcon(StringTable.TextSlot347(), StringTable.TextSlot101());
            theme.RegisterIcon(StringTable.TextSlot327(), StringTable.TextSlot673());
            theme.RegisterIcon(StringTable.TextSlot331(), StringTable.TextSlot674());
            theme.RegisterIcon(StringTable.TextSlot382(), StringTable.TextSlot103());
            theme.RegisterIcon(StringTable.TextSlot383(), StringTable.TextSlot675());
            theme.RegisterIcon(StringTable.TextSlot393(), StringTable.TextSlot676());
            theme.RegisterIcon(StringTable.TextSlot390(), StringTable.TextSlot677());
            theme.RegisterIcon(StringTable.TextSlot384(), StringTable.TextSlot678());
            theme.RegisterIcon(StringTable.TextSlot387(), StringTable.TextSlot679());
            theme.RegisterIcon(StringTable.TextSlot360(), StringTable.TextSlot680());
            theme.RegisterIcon(StringTable.TextSlot168(), StringTable.TextSlot681());
            theme.PrioritizeWarmupIcons(new string[]
            {
                StringTable.TextSlot213(),
                StringTable.TextSlot432(),
                StringTable.TextSlot280(),
                StringTable.TextSlot337(),
                StringTable.TextSlot289(),
                StringTable.TextSlot233(),
                StringTable.TextSlot682(),
                StringTable.TextSlot253()
            });
            return theme;
        }

        // ---------------------------------------------------------------
        // Anim test scene
        // ---------------------------------------------------------------
        private void StartTest()
        {
            // Without a config nothing can be logged or tested, so the call returns silently.
            if (config == null) { return; }
            try
            {
                // A pending reset runs as the full ResetScene(true), and the flag is cleared only
                // after it returns; if it throws, the catch below runs and the flag stays set for
                // the next start.
                if (ResetPending)
                {
                    ResetScene(true);
                    ResetPending = false;
                }

                // SpawnPair returning false aborts before any scene state is built.
                if (!SpawnPair())
                    return;

                ResetScene(false);

                // Guards against the spawn reporting success while either leader is missing; the
                // user gets a ticker and no state machine is created.
                if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
                {
                    GTA.UI.Notification.PostTicker(StringTable.TextSlot683(), true, true);
                    return;
                }

                Vector3 devSceneOrigin;
                float devSceneYaw;
                // ComputeAnchor moves both peds to their start poses and ends with
                // ClearTasksOfAll, so it runs before the state machine is made; the origin and yaw
                // it returns are passed into AnimTestState.
                ComputeAnchor(out devSceneOrigin, out devSceneYaw, false);

                // A fresh PedStateMachine replaces whatever was stored in stateMachine, built on
                // leaderA and this script.
                stateMachine = new PedStateMachine(leaderA, this, StringTable.TextSlot684());
                stateMachine.SetState(new AnimTestState(leaderA, leaderB, config, TestSpec, devSceneOrigin, devSceneYaw));

                DebugUtils.Log(config,
                    string.Format(StringTable.TextSlot685(), TestSpec.ActorA.Dict, TestSpec.ActorA.Anim, TestSpec.ActorA.Flags) +
                    string.Format(StringTable.TextSlot686(), TestSpec.ActorA.Speed, TestSpec.ActorA.DelayMs) +
                    string.Format(StringTable.TextSlot687(), TestSpec.ActorB.Dict, TestSpec.ActorB.Anim, TestSpec.ActorB.Flags) +
                    string.Format(StringTable.TextSlot688(), TestSpec.ActorB.Speed, TestSpec.ActorB.DelayMs, TestSpec.Mode));

                GTA.UI.Notification.PostTicker(
                    StringTable.TextSlot689() + TestSpec.ActorA.Dict + StringTable.TextSlot690() + TestSpec.ActorA.Anim + StringTable.TextSlot51() +
                    string.Format(StringTable.TextSlot691(), TestSpec.ActorB.Dict, TestSpec.ActorB.Anim, TestSpec.Mode),
                    true, true);
            }
            catch (Exception ex)
            {
                // Any exception is logged with its full text, the scene is reset so no half-built
                // test remains, and only the message reaches the ticker.
                DebugUtils.Log(config, string.Format(StringTable.TextSlot692(), ex));
                ResetScene(false);
                GTA.UI.Notification.PostTicker(StringTable.TextSlot693() + ex.Message, true, true);
            }
        }

        /// <summary>
        /// Stops the test with the plain ResetScene(false) and confirms it in the ticker.
        /// </summary>
        private void StopTest()
        {
            ResetScene(false);
            GTA.UI.Notification.PostTicker(StringTable.TextSlot694(), true, true);
        }

        /// <summary>
        /// Re-places both peds from the anchor without starting a new state machine; force bypasses
        /// the anchor cache, and the returned origin and yaw are discarded because moving the peds
        /// is the purpose of the call.
        /// </summary>
        private void RealignPeds()
        {
            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists()) { return; }
            ResetScene(false);

            Vector3 origin;
            float sceneYaw;
            ComputeAnchor(out origin, out sceneYaw, true);
            GTA.UI.Notification.PostTicker(StringTable.TextSlot695(), true, true);
        }

        // ---------------------------------------------------------------
        // Scene anchor calculation
        // ---------------------------------------------------------------
        private void ComputeAnchor(out Vector3 origin, out float sceneYaw, bool force = false)
        {
            // Defaults: if peds aren't ready, return zero anchor and 0 yaw.
            origin = Vector3.Zero;
            sceneYaw = 0.0f;

            if (leaderA == null || !leaderA.Exists() || leaderB == null || !leaderB.Exists())
                return;

            Ped pedA = leaderA;
            Ped pedB = leaderB;
            AnimTestSpec spec = TestSpec;

            // Cache key: peds + anchor mode. The player anchor is always recomputed.
            bool pedsChanged = CachedPedAHandle != pedA.Handle ||
                                CachedPedBHandle != pedB.Handle;
            bool anchorChanged = CachedAnchor != spec.Anchor;

            // Because the cache refreshes only on these conditions, a PedA, PedB or Midpoint
            // anchor stays where it was first taken even after PlaceActor below moves the peds;
            // without this, each call would build the scene around the peds' new positions and
            // drift. Passing force=true retakes it.
            if (force || !AnchorCached || pedsChanged || anchorChanged || spec.Anchor == AnimTestAnchor.Player)
            {
                GetAnchorPose(pedA, pedB, spec.Anchor,
                    out AnchorPosition, out AnchorHeading);
                AnchorCached = true;
                CachedPedAHandle = pedA.Handle;
                CachedPedBHandle = pedB.Handle;
                CachedAnchor = spec.Anchor;
            }

            // Scene yaw is the anchor heading plus the spec's yaw offset, e.g. anchor 80 and
            // SceneYawDeg 30 give 110 before NormalizeHeading.
            sceneYaw = NormalizeHeading(AnchorHeading + spec.SceneYawDeg);

            // Worked example: at sceneYaw 0, forward is (0,1,0) and right is (1,0,0). At 90,
            // forward is (-1,0,0) and right is (0,1,0). Right is always forward turned 90 degrees
            // clockwise in the XY plane.
            float yawRad = sceneYaw * 3.1415927f / 180.0f;
            Vector3 forward = new Vector3(-(float)Math.Sin(yawRad), (float)Math.Cos(yawRad), 0.0f);
            Vector3 right = new Vector3(forward.Y, -forward.X, 0.0f);

            // Offsets are taken in the scene frame: with AnchorPosition (10,20,5), sceneYaw 90,
            // forward offset 2, right offset 1 and up offset 0.5, origin is (10-2, 20+1, 5+0.5) =
            // (8,21,5.5).
            origin = AnchorPosition +
                     forward * spec.AnchorOffsetForward +
                     right * spec.AnchorOffsetRight +
                     new Vector3(0.0f, 0.0f, spec.AnchorOffsetUp);

            // Both actors use the same origin and frame, so their layout relative to each other
            // depends only on their own start offsets and heading offsets.
            PlaceActor(pedA, spec.ActorA, origin, sceneYaw, right, forward);
            PlaceActor(pedB, spec.ActorB, origin, sceneYaw, right, forward);

            DebugUtils.Log(config,
                string.Format(StringTable.TextSlot696(), new object[] { spec.Anchor, origin.X, origin.Y, origin.Z, sceneYaw }) +
                string.Format(StringTable.TextSlot697(), spec.ActorA.StartOffsetX, spec.ActorA.StartOffsetY, spec.ActorA.StartHeadingOffsetDeg) +
                string.Format(StringTable.TextSlot698(), spec.ActorB.StartOffsetX, spec.ActorB.StartOffsetY, spec.ActorB.StartHeadingOffsetDeg));

            // ClearTasksOfAll comes last, after both peds have been moved.
            ClearTasksOfAll();
        }

        /// <summary>
        /// Returns the position and heading the scene is built around, read from the live peds or
        /// player at the time of the call.
        /// </summary>
        private static void GetAnchorPose(Ped pedA, Ped pedB, AnimTestAnchor anchorMode, out Vector3 anchorPos, out float anchorYaw)
        {
            switch (anchorMode)
            {
                case AnimTestAnchor.PedA:
                    anchorPos = pedA.Position;
                    anchorYaw = pedA.Heading;
                    break;
                case AnimTestAnchor.PedB:
                    anchorPos = pedB.Position;
                    anchorYaw = pedB.Heading;
                    break;
                case AnimTestAnchor.Midpoint:
                    // Midpoint takes the average position and a heading from A toward B via
                    // FacingYaw; when the peds are within 0.05 units that direction is not
                    // meaningful, so A's heading is used instead.
                    anchorPos = (pedA.Position + pedB.Position) * 0.5f;
                    anchorYaw = (pedB.Position - pedA.Position).Length() > 0.05f
                        ? SyncSceneUtils.FacingYaw(pedA.Position, pedB.Position)
                        : pedA.Heading;
                    break;
                // Covers Player and any other mode value; when no player character exists, it
                // falls back to pedA's pose.
                default:
                {
                    Ped player = Game.Player?.Character;
                    if (player != null && player.Exists())
                    {
                        anchorPos = player.Position;
                        anchorYaw = player.Heading;
                    }
                    else
                    {
                        anchorPos = pedA.Position;
                        anchorYaw = pedA.Heading;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Puts a ped at its start offset in the scene frame, e.g. at sceneYaw 0, StartOffsetX 1
        /// and StartOffsetY -0.5 give origin + (1,-0.5,0), then snaps that point to the ground and
        /// turns the ped to sceneYaw plus StartHeadingOffsetDeg.
        /// </summary>
        private void PlaceActor(Ped ped, AnimTestActor actor, Vector3 origin, float sceneYaw, Vector3 right, Vector3 forward)
        {
            Vector3 startWorld = origin + right * actor.StartOffsetX + forward * actor.StartOffsetY;
            ped.Position = SnapToGround(startWorld);
            ped.Heading = NormalizeHeading(sceneYaw + actor.StartHeadingOffsetDeg);
        }

        /// <summary>
        /// Keeps X and Y and replaces Z with the ground height when the probe finds ground;
        /// otherwise the point comes back unchanged, so the ped stays at the computed height.
        /// </summary>
        private static Vector3 SnapToGround(Vector3 position)
        {
            float groundZ;
            if (World.GetGroundHeight(position, out groundZ, GetGroundHeightMode.Normal))
            {
                return new Vector3(position.X, position.Y, groundZ);
            }
            return position;
        }

        // ---------------------------------------------------------------
        // Cleanup helpers
        // ---------------------------------------------------------------
        private void ClearFeed()
        {
            try
            {
                // Looks the method up by a name from the string table, so a missing method only
                // yields null and the loop is skipped.
                MethodInfo showOnPtr = typeof(GTA.UI.Notification).GetMethod(
                    StringTable.TextSlot699(),
                    BindingFlags.Public | BindingFlags.Static);

                if (showOnPtr != null)
                {
                    // Invoke passes no arguments, so this only succeeds on a parameterless method;
                    // any exception, including a parameter mismatch, is swallowed and the native
                    // call below still runs.
                    for (int i = 0; i < 8; i++)
                        showOnPtr.Invoke(null, null);
                }
            }
            catch { }

            // This call has its own try, so it runs whether or not the reflection path worked, and
            // its failures are ignored too.
            try { Function.Call((Hash)0x6178F68A87A4D3A0); } catch { }
        }

        /// <summary>
        /// Deletes blips that match both one of the listed colours and one of two sprites. A blip
        /// on an existing ped is deleted only if that ped is not the player; a blip with no entity,
        /// a vanished entity or a non-ped entity is deleted outright.
        /// </summary>
        private void RemoveStrayBlips()
        {
            int cleaned = 0;
            foreach (Blip blip in World.GetAllBlips())
            {
                if (!blip.Exists()) continue;
                if ((blip.Color == BlipColor.Red || blip.Color == BlipColor.Blue ||
                     blip.Color == BlipColor.Yellow || blip.Color == (BlipColor)51 ||
                     blip.Color == BlipColor.Green || blip.Color == BlipColor.White) &&
                    (blip.Sprite == BlipSprite.Standard || (int)blip.Sprite == 270))
                {
                    if (blip.Entity != null && blip.Entity.Exists() && blip.Entity is Ped p)
                    {
                        if (!p.IsPlayer) { blip.Delete(); cleaned++; }
                    }
                    else
                    {
                        blip.Delete(); cleaned++;
                    }
                }
            }
            // Logs only when something was deleted, so a call that finds nothing leaves no log
            // line.
            if (cleaned > 0)
                DebugUtils.Log(config, string.Format(StringTable.TextSlot700(), cleaned));
        }

        /// <summary>
        /// Returns true as soon as any active interaction uses the vehicle: as its transport
        /// vehicle, as either leader's current vehicle, or as the current vehicle of any ally on
        /// either side. Handles of zero or below are rejected up front.
        /// </summary>
        private bool IsVehicleInvolved(int vehHandle)
        {
            if (vehHandle <= 0)
                return false;

            foreach (Interaction interaction in PedQuery.ActiveInteractions)
            {
                if (interaction == null)
                    continue;

                if (interaction.TransportVehicle != null && interaction.TransportVehicle.Exists() && interaction.TransportVehicle.Handle == vehHandle)
                    return true;

                if (interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.IsInVehicle() &&
                    interaction.LeaderA.CurrentVehicle != null && interaction.LeaderA.CurrentVehicle.Exists() && interaction.LeaderA.CurrentVehicle.Handle == vehHandle)
                    return true;

                if (interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.IsInVehicle() &&
                    interaction.LeaderB.CurrentVehicle != null && interaction.LeaderB.CurrentVehicle.Exists() && interaction.LeaderB.CurrentVehicle.Handle == vehHandle)
                    return true;

                // Ally lists may be null, and allies that are null or have no ped are skipped by
                // the null-conditional check.
                if (interaction.AlliesA != null)
                {
                    foreach (Ally ally in interaction.AlliesA)
                    {
                        if (ally?.Ped != null && ally.Ped.Exists() && ally.Ped.IsInVehicle())
                        {
                            Vehicle veh = ally.Ped.CurrentVehicle;
                            if (veh != null && veh.Exists() && veh.Handle == vehHandle)
                                return true;
                        }
                    }
                }

                if (interaction.AlliesB != null)
                {
                    foreach (Ally ally in interaction.AlliesB)
                    {
                        if (ally?.Ped != null && ally.Ped.Exists() && ally.Ped.IsInVehicle())
                        {
                            Vehicle veh = ally.Ped.CurrentVehicle;
                            if (veh != null && veh.Exists() && veh.Handle == vehHandle)
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        // ---------------------------------------------------------------
        // Confront retargeting
        // ---------------------------------------------------------------
        private void RecordConfrontPed(Interaction interaction, Ped ped)
        {
            // A key of 0 counts as no key, so nothing is stored. Otherwise the handle is stored
            // and UpdateRetarget's first look is held off for 600 ms of game time, e.g. recorded
            // at 10000 it is first examined at or after 10600.
            int interactionKey = GetInteractionKey(interaction);
            if (interactionKey == 0 || ped == null || !ped.Exists())
                return;

            ConfrontPedHandles[interactionKey] = ped.Handle;
            ConfrontExpiry[interactionKey] = Game.GameTime + 600;
        }

        /// <summary>
        /// Removes the handle and the timer for an interaction together, so no timer is left behind
        /// without its handle.
        /// </summary>
        private void ForgetInteraction(Interaction interaction)
        {
            int interactionKey = GetInteractionKey(interaction);
            if (interactionKey == 0)
                return;

            ConfrontPedHandles.Remove(interactionKey);
            ConfrontExpiry.Remove(interactionKey);
        }

        /// <summary>
        /// Checks whether LeaderA can act on the ped. Both must be alive and within 11 units of
        /// each other, and a LeaderA in a vehicle must be in the driver seat of an existing vehicle
        /// moving at 1.5 or less.
        /// </summary>
        private bool IsLeaderInRange(Interaction interaction, Ped ped)
        {
            if (interaction == null || ped == null || !ped.Exists() || ped.IsDead)
                return false;

            if (interaction.LeaderA == null || !interaction.LeaderA.Exists() || interaction.LeaderA.IsDead)
                return false;

            Ped guard = interaction.LeaderA;
            float playerDist = guard.Position.DistanceTo(ped.Position);
            if (playerDist > 11.0f)
                return false;

            if (guard.IsInVehicle())
            {
                Vehicle veh = guard.CurrentVehicle;
                if (veh == null || !veh.Exists())
                    return false;

                if (guard.SeatIndex != VehicleSeat.Driver)
                    return false;

                if (veh.Speed > 1.5f)
                    return false;
            }

            // Line of sight only matters beyond 7 units: e.g. at 9 units without clear sight the
            // check fails, while at 6 units it passes anyway.
            if (!Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, guard.Handle, ped.Handle, 17) &&
                playerDist > 7.0f)
                return false;

            return true;
        }

        /// <summary>
        /// Polls an entry recorded by RetargetPed. The target is always the interaction's LeaderB,
        /// whatever ped was recorded, and the stored handle is updated to match it.
        /// </summary>
        private void UpdateRetarget(Interaction interaction)
        {
            if (interaction == null)
                return;

            int playerKey = GetInteractionKey(interaction);
            if (playerKey == 0)
                return;

            if (!ConfrontPedHandles.TryGetValue(playerKey, out int lastTargetHandle))
                return;

            // Returns until the stored expiry has passed, then pushes the next check 700 ms ahead,
            // so a pending entry is examined at most about every 700 ms.
            int now = Game.GameTime;
            if (ConfrontExpiry.TryGetValue(playerKey, out int untilTick) && now < untilTick)
                return;

            ConfrontExpiry[playerKey] = now + 700;

            Ped lethalPed = interaction.LeaderB != null && interaction.LeaderB.Exists() ? interaction.LeaderB : null;
            if (lethalPed == null || lethalPed.IsDead)
            {
                ForgetInteraction(interaction);
                return;
            }

            if (lethalPed.Handle != lastTargetHandle)
                ConfrontPedHandles[playerKey] = lethalPed.Handle;

            // A target that is not ready drops the entry, while being out of range below keeps it
            // for the next poll.
            if (!IsPedReady(lethalPed))
            {
                ForgetInteraction(interaction);
                return;
            }

            if (!IsLeaderInRange(interaction, lethalPed))
                return;

            // Without a running XML scene there is no step to force, so the entry is dropped.
            if (!interaction.UseXmlScenario || interaction.SceneExecutor == null || !interaction.SceneExecutor.IsRunning)
            {
                ForgetInteraction(interaction);
                return;
            }

            // The second step is tried only if the first fails; on success the entry is cleared,
            // otherwise it stays and is tried again after the 700 ms wait.
            if (interaction.SceneExecutor.TryForceStep(StringTable.TextSlot701()) || interaction.SceneExecutor.TryForceStep(StringTable.TextSlot702()))
            {
                ForgetInteraction(interaction);
                DebugUtils.Log(config, string.Format(StringTable.TextSlot703(), lethalPed.Handle));
            }
        }

        /// <summary>
        /// Ready means alive and either shooting right now, or armed by IS_PED_ARMED and holding a
        /// current weapon other than Unarmed. A null weapon inventory or current weapon counts as
        /// unarmed.
        /// </summary>
        private bool IsPedReady(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
                return false;

            bool armedWithStack = Function.Call<bool>(Hash.IS_PED_ARMED, ped.Handle, 6);

            bool isShooting = Function.Call<bool>(Hash.IS_PED_SHOOTING, ped.Handle);
            // Shooting alone is enough, even when the armed check failed.
            if (isShooting)
                return true;

            if (!armedWithStack)
                return false;

            WeaponHash weaponHash = WeaponHash.Unarmed;
            if (ped.Weapons != null && ped.Weapons.Current != null)
                weaponHash = ped.Weapons.Current.Hash;

            if (weaponHash == WeaponHash.Unarmed)
                return false;

            return true;
        }

        /// <summary>
        /// Forces a scene step when the ped is ready and LeaderA is in range. When the ped is out
        /// of range, the interaction is recorded for UpdateRetarget to retry; when it is in range
        /// but both steps fail, nothing is recorded.
        /// </summary>
        private void RetargetPed(Interaction interaction, Ped ped)
        {
            if (interaction == null || ped == null || !ped.Exists())
                return;

            if (!IsPedReady(ped))
                return;

            if (!interaction.UseXmlScenario || interaction.SceneExecutor == null || !interaction.SceneExecutor.IsRunning)
                return;

            bool forced = false;
            if (IsLeaderInRange(interaction, ped))
            {
                forced = interaction.SceneExecutor.TryForceStep(StringTable.TextSlot701());
                if (!forced)
                    forced = interaction.SceneExecutor.TryForceStep(StringTable.TextSlot702());
            }
            else
            {
                RecordConfrontPed(interaction, ped);
            }

            if (forced)
                DebugUtils.Log(config, string.Format(StringTable.TextSlot704(), ped.Handle));
        }

        /// <summary>
        /// Advances each confrontation machine once per call. The keys are copied first because
        /// entries are removed inside the loop, which a live Dictionary enumeration would not
        /// allow.
        /// </summary>
        private void UpdateConfrontMachines(Interaction interaction)
        {
            if (interaction.ConfrontMachines.Count == 0)
                return;

            var stale = interaction.ConfrontMachines.Keys.ToList();
            foreach (int handle in stale)
            {
                ConfrontMachineEntry entry = interaction.ConfrontMachines[handle];
                // A missing or dead ped has its machine state cleared when a machine is present,
                // and its entry is dropped.
                if (entry.Ped == null || !entry.Ped.Exists() || entry.Ped.IsDead)
                {
                    if (entry.Machine != null)
                        entry.Machine.SetState(null);
                    interaction.ConfrontMachines.Remove(handle);
                    continue;
                }

                entry.Machine.Update(DebugUtils.IsActive);
                // A finished machine is retired when it was not meant to retarget or the player
                // backed down; a finished machine with RetargetOnComplete set and no back-down
                // stays in the dictionary.
                if (entry.Machine.IsStateDone())
                {
                    if (!entry.RetargetOnComplete || interaction.PlayerBackedDown)
                    {
                        entry.Machine.SetState(null);
                        interaction.ConfrontMachines.Remove(handle);

                        // Team 1 checks TeamAResolved, team 2 checks TeamBResolved, and any other
                        // value counts as unresolved.
                        bool teamUnresolved = interaction.PlayerBackDownTeam == 1
                            ? !interaction.TeamAResolved
                            : interaction.PlayerBackDownTeam == 2 ? !interaction.TeamBResolved : true;
                        // Thanks to short-circuiting, TryRetargetAfterCalm is called only when
                        // retargeting was requested, the team is unresolved and the scene is
                        // running; its result is only logged.
                        bool retryStarted = entry.RetargetOnComplete &&
                                            teamUnresolved &&
                                            interaction.SceneExecutor != null &&
                                            interaction.SceneExecutor.IsRunning &&
                                            interaction.SceneExecutor.TryRetargetAfterCalm(entry.Ped);

                        if (entry.RetargetOnComplete)
                        {
                            DebugUtils.Log(config, string.Format(StringTable.TextSlot705(), entry.Ped.Handle, retryStarted));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the leader farther from its start spot as the fleeing ped, e.g. LeaderA 2 units
        /// from PosA and LeaderB 5 from PosB make LeaderB flee; a tie also picks LeaderB. The other
        /// side's leader and allies become the confronters, and fleeDistance is only logged.
        /// </summary>
        private bool TryStartConfrontation(Interaction interaction, float fleeDistance)
        {
            SceneDrivenFilter sceneFilter = new SceneDrivenFilter();
            if (config == null || !config.ConfrontOnFleeEnabled)
                return false;

            if (interaction.LeaderA == null || interaction.LeaderB == null)
                return false;

            float distA = interaction.LeaderA.Position.DistanceTo(interaction.PosA);
            Ped fleeingPed = interaction.LeaderB.Position.DistanceTo(interaction.PosB) >= distA ? interaction.LeaderB : interaction.LeaderA;
            Ped otherLeader = fleeingPed == interaction.LeaderB ? interaction.LeaderA : interaction.LeaderB;
            List<Ally> otherAllies = fleeingPed == interaction.LeaderB ? interaction.AlliesA : interaction.AlliesB;
            if (fleeingPed == null || !fleeingPed.Exists() || fleeingPed.IsDead)
                return false;

            sceneFilter.Scene = interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning ? interaction.SceneExecutor : null;
            // Confronters come from CollectCombatants, filtered by
            // PredicateCache.Instance.PedIsNonPlayerExisting and by the scene filter, which keeps
            // every ped when no scene is running.
            List<Ped> confronters = CollectCombatants(otherLeader, otherAllies)
                .Where(PredicateCache.Instance.PedIsNonPlayerExisting)
                .Where(sceneFilter.IsNotDrivingScene)
                .ToList();
            if (confronters.Count == 0)
                return false;

            bool anyActive = false;
            foreach (Ped ped in confronters)
            {
                // A ped that already has a machine keeps it; only new confronters get a
                // ConfrontState aimed at the fleeing ped.
                if (!interaction.ConfrontMachines.ContainsKey(ped.Handle))
                {
                    PedStateMachine machine = new PedStateMachine(ped, null, StringTable.TextSlot706());
                    machine.SetState(new ConfrontState(ped, 6000, fleeingPed, false));
                    interaction.ConfrontMachines[ped.Handle] = new ConfrontMachineEntry { Ped = ped, Machine = machine };
                    DebugUtils.Log(config, string.Format(StringTable.TextSlot707(),
                        fleeingPed.IsPlayer ? StringTable.TextSlot709() : StringTable.TextSlot708(),
                        fleeDistance, ped.Handle));
                }

                // The result is true when at least one confronter's machine, old or new, is not
                // yet done; otherwise a log line is written and false is returned.
                if (interaction.ConfrontMachines.TryGetValue(ped.Handle, out ConfrontMachineEntry entry) && !entry.Machine.IsStateDone())
                    anyActive = true;
            }

            if (!anyActive)
                DebugUtils.Log(config, StringTable.TextSlot710());

            return anyActive;
        }

        /// <summary>Keeps the peds that the running scene does not drive itself.</summary>
        private sealed class SceneDrivenFilter
        {
            /// <summary>The running scene, or null when there is none.</summary>
            public SceneExecutor Scene;

            /// <summary>
            /// Passed as a method group to Where; with Scene null every ped passes.
            /// </summary>
            internal bool IsNotDrivingScene(Ped ped)
            {
                return Scene == null || !Scene.DrivesPed(ped);
            }
        }
    }
}
