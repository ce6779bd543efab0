/*
 * Walks a ped through releasing another ped's handcuffs in three phases, advanced once per Process
 * call. First the target is turned to the heading of the vector from the actor to the target, so
 * it faces away from the actor. Next a PedAligner moves the actor into place. Last, both peds join
 * a synchronized scene, and the release happens when that scene ends. The phase field picks which
 * update runs, and nothing runs once Abort or Finish has set IsDone. GetRestraintDone reports
 * whether the run ended with the target uncuffed.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    internal sealed class ArrestState4 : StateBase
    {
        /// <summary>
        /// Largest heading gap in degrees; it decides when the target has turned enough and is also
        /// passed to the aligner.
        /// </summary>
        private const float MaxHeadingDifference = 25f;
        private const float AlignOffset = -0.65f;
        private const float AlignTolerance = 0.45f;
        private readonly Ped target;
        private readonly Config config;
        private ArrestPhase phase;
        private PedAligner aligner;
        private int sceneStartTime;
        private bool sceneStarted;
        /// <summary>
        /// Set only on the Finish paths, so an aborted run leaves it false.
        /// </summary>
        private bool restraintDone;
        /// <summary>
        /// Stays -1 until StartScene creates a scene; UpdateSync only runs after that.
        /// </summary>
        private int sceneId = -1;

        public bool GetRestraintDone()
        {
            return restraintDone;
        }

        private void SetRestraintDone(bool value)
        {
            restraintDone = value;
        }

        public override string DisplayName => StringTable.GetString12235();
        public override Color DebugColor => Color.MediumSeaGreen;

        public ArrestState4(Ped ped, Ped restrainedPed, Config settings) : base(ped, 0)
        {
            target = restrainedPed;
            config = settings;
            CurrentTarget = restrainedPed;
        }

        public override void OnEnter()
        {
            // A missing, dead or vehicle-bound ped on either side ends the state before any flags
            // or tasks are set.
            if (!IsValid())
            {
                Abort(StringTable.GetString12236());
                return;
            }

            // The request starts here so the dictionary can load during approach and alignment;
            // UpdateAlign re-requests and waits if it is still not loaded.
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.ArrestAnimDictionary());
            BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            target.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, target.Handle, true);
            // The actor is switched to bare hands before the scene.
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)WeaponHash.Unarmed, true);
            phase = ArrestPhase.Approach;
            Status = StringTable.GetString12237();
            DebugUtils.Log(config, string.Format(StringTable.GetString12238(), Ped.Handle, target.Handle));
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            if (!IsValid())
            {
                Abort(StringTable.GetString12239());
                return;
            }

            // Checked before the phase switch: if the target is no longer cuffed at any point, for
            // whatever reason, the state finishes as a success without playing the scene.
            if (!Function.Call<bool>(Hash.IS_PED_CUFFED, target.Handle))
            {
                SetRestraintDone(true);
                Finish(StringTable.GetString12240());
                return;
            }

            switch (phase)
            {
                case ArrestPhase.Approach:
                    UpdateApproach();
                    break;
                case ArrestPhase.Align:
                    UpdateAlign();
                    break;
                case ArrestPhase.Sync:
                    UpdateSync();
                    break;
            }
        }

        private void UpdateApproach()
        {
            Vector3 toTarget = target.Position - Ped.Position;
            // Heading of the vector from the actor to the target; a target turned to it faces
            // straight away from the actor.
            float heading = NormalizeHeading(Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toTarget.X, toTarget.Y));
            Function.Call(Hash.SET_PED_DESIRED_HEADING, target.Handle, heading);
            Function.Call(Hash.TASK_LOOK_AT_ENTITY, target.Handle, Ped.Handle, -1, 2048, 3);
            // Stays in Approach until the target's actual heading is within 25 degrees; a heading
            // of 350 against a wanted 10 gives 20, so alignment starts.
            if (HeadingDifference(target.Heading, heading) > MaxHeadingDifference)
            {
                return;
            }

            // The actor does not move during Approach; moving it into place is left to this
            // aligner.
            aligner = new PedAligner(Ped, target, AlignOffset, false, 0f, AlignTolerance, true, MaxHeadingDifference, 0f, 0f, false, false);
            phase = ArrestPhase.Align;
            Status = StringTable.GetString12241();
            DebugUtils.Log(config, string.Format(StringTable.GetString12242(), target.Handle, Ped.Handle));
        }

        private void UpdateAlign()
        {
            // Moving shows the remaining distance, Failed aborts with the aligner's reason, and
            // any other status means the actor is in place.
            switch (aligner.Update())
            {
                case PedAligner.Status.Moving:
                    Status = string.Format(StringTable.GetString12243(), aligner.DistanceToSpot);
                    return;
                case PedAligner.Status.Failed:
                    Abort(StringTable.GetString12244() + aligner.FailureReason);
                    return;
                default:
                    // The scene cannot start without the dictionary, so this re-requests it and
                    // retries on the next call.
                    if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.ArrestAnimDictionary()))
                    {
                        Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.ArrestAnimDictionary());
                        Status = StringTable.GetString12245();
                        return;
                    }
                    StartScene();
                    return;
            }
        }

        private void StartScene()
        {
            // The scene is anchored at the target's position and normalized heading, so both
            // animations play relative to where the target stands.
            float heading = NormalizeHeading(target.Heading);
            sceneId = SyncSceneUtils.Create(target.Position, heading, false);
            SyncSceneUtils.AddPed(sceneId, Ped, StringTable.ArrestAnimDictionary(), StringTable.UncuffActorAnimation(), 0, true);
            SyncSceneUtils.AddPed(sceneId, target, StringTable.ArrestAnimDictionary(), StringTable.UncuffTargetAnimation(), 0, true);
            // Start time for the 800 ms start timeout checked in UpdateSync.
            sceneStartTime = Game.GameTime;
            phase = ArrestPhase.Sync;
            Status = StringTable.GetString12246();
            DebugUtils.Log(config, string.Format(StringTable.GetString12247(), sceneId, Ped.Handle, target.Handle));
        }

        private void UpdateSync()
        {
            // Any one of these signs is enough; once seen, sceneStarted stays true and later calls
            // only look at the phase.
            if (SyncSceneUtils.IsPedInScene(Ped) || SyncSceneUtils.IsPedInScene(target) || Function.Call<bool>(Hash.IS_SYNCHRONIZED_SCENE_RUNNING, sceneId))
            {
                sceneStarted = true;
            }

            if (!sceneStarted)
            {
                // If nothing shows the scene running within 800 ms of StartScene, the state aborts
                // instead of waiting.
                if (Game.GameTime - sceneStartTime >= 800)
                {
                    Abort(string.Format(StringTable.SceneStartTimeoutText(), sceneId));
                }
                return;
            }

            float scenePhase = SyncSceneUtils.GetPhase(sceneId);
            // The release waits until the scene phase reaches 0.99; below that the status shows
            // the progress.
            if (scenePhase < 0.99f)
            {
                Status = string.Format(StringTable.GetString12248(), scenePhase);
                return;
            }

            // The native handcuff flag is cleared before HandcuffService.Release, then
            // restraintDone records the success.
            Function.Call(Hash.SET_ENABLE_HANDCUFFS, target.Handle, false);
            HandcuffService.Release(target);
            SetRestraintDone(true);
            Finish(string.Format(StringTable.GetString12249(), sceneId));
        }

        private bool IsValid()
        {
            // A target inside a vehicle counts as invalid, as do missing or dead peds.
            return Ped != null && Ped.Exists() && !Ped.IsDead && target != null && target.Exists() && !target.IsDead && !target.IsInVehicle();
        }

        private void Abort(string reason)
        {
            // The reason stays as the visible status; the log reads handles null-safely because
            // Abort can follow a failed IsValid on a null ped.
            Status = reason;
            IsDone = true;
            DebugUtils.Log(config, StringTable.GetString12250() + (Ped?.Handle.ToString() ?? StringTable.TextSlot104()) + StringTable.GetString12251() + (target?.Handle.ToString() ?? StringTable.TextSlot104()) + StringTable.GetString12252() + reason + StringTable.LogLineEnd());
        }

        private void Finish(string reason)
        {
            // Unlike Abort, a fixed status is shown and the reason only goes to the log; it
            // follows a passed IsValid, so handles are read directly.
            Status = StringTable.GetString12253();
            IsDone = true;
            DebugUtils.Log(config, string.Format(StringTable.GetString12254(), Ped.Handle, target.Handle, reason));
        }

        public override void OnExit()
        {
            // Skipped when the target is gone; otherwise clears both event-blocking flags that
            // OnEnter set on the target.
            if (target == null || !target.Exists())
            {
                return;
            }

            target.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, target.Handle, false);
        }

        /// <summary>
        /// Wraps any heading into [0, 360): -30 becomes 330 and 725 becomes 5.
        /// </summary>
        private static float NormalizeHeading(float heading)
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

        /// <summary>
        /// Smallest angle between two headings, from 0 to 180: 350 and 10 give 340, which folds to
        /// 20.
        /// </summary>
        private static float HeadingDifference(float first, float second)
        {
            float difference = Math.Abs(first - second) % 360f;
            return difference > 180f ? 360f - difference : difference;
        }

        private enum ArrestPhase
        {
            Approach,
            Align,
            Sync
        }
    }
}
