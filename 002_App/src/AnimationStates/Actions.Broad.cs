/*
 * Runs three ped states, each advanced by repeated Process calls until it sets IsDone: a paired
 * hug, a one-sided insult gesture and an in-place revive. The hug and gesture states also end
 * early when the target is gone or dead, or when the two peds are too far apart in height. The hug
 * walks the initiator to within 1.3 m of the partner. It then plays both clips in one synchronized
 * scene, and switches to two separate animations if neither ped joins the scene within 800 ms. The
 * gesture state approaches, turns to face the target, then plays a timed clip with one line of
 * speech. OnEnter requests the animation dictionaries and OnExit releases them and clears tasks.
 */
using System;
using System.Drawing;

using Animations;

using GTA;
using GTA.Math;
using GTA.Native;

using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;

using Localization;
using Support;

namespace AnimationStates
{
    // ---------------------------------------------------------------------------------------
    // Hug - Paired sync scene (dict mp_ped_interaction).
    [StateAction("HUG")]
    [EditorInfo("Hug", "Social")]
    internal class HugGuyInteraction : StateBase
    {
        private const string HugDict = "mp_ped_interaction";
        private const string InitiatorClip = "hugs_guy_a";
        private const string PartnerClip = "hugs_guy_b";
        /// <summary>
        /// Horizontal distance in metres at which the scene may start; Approach also uses it as the
        /// offset of its walk goal from the partner.
        /// </summary>
        private const float MeetDistance = 1.3f;
        /// <summary>
        /// Minimum gap between walk orders. It is also how often stalling is sampled, so two slow
        /// samples end the approach after just over two intervals.
        /// </summary>
        private const int RepathIntervalMs = 400;
        /// <summary>
        /// Largest vertical gap allowed. For example, a ped at Z 10.0 and a partner at 10.6 differ
        /// by 0.6, so the hug ends.
        /// </summary>
        private const float MaxHeightDelta = 0.5f;
        private readonly Ped partner;
        private readonly InteractV.Configuration.Config configuration;
        /// <summary>
        /// Set by StartScene; from then on Process only calls UpdateScene and never goes back to
        /// approaching.
        /// </summary>
        private bool sceneStarted;
        private bool fallbackPlaying;
        private int sceneId;
        /// <summary>
        /// Start time of the current phase, reset when the fallback begins, so the grace period and
        /// the fallback finish check each count from their own start.
        /// </summary>
        private int phaseStartTime;
        private int lastRepathTime;
        private bool repathIssued;
        /// <summary>
        /// True after one repath check found the ped almost stopped; a second such check in a row
        /// ends the state.
        /// </summary>
        private bool stalled;
        /// <summary>
        /// Positions captured at scene start, used only to log how far each ped has moved.
        /// </summary>
        private Vector3 initiatorStart;
        private Vector3 partnerStart;
        private bool sceneDiagLogged;

        public override string DisplayName => StringTable.adK();

        public override System.Drawing.Color DebugColor => System.Drawing.Color.HotPink;

        public HugGuyInteraction(Ped ped, int playerHandle, Ped target, InteractV.Configuration.Config config)
            : base(ped, playerHandle)
        {
            partner = target;
            configuration = config;
            // Exposes the partner as the base state's current target.
            CurrentTarget = target;
        }

        public override void OnEnter()
        {
            // Only requests the dictionary; Process polls AnimUtils.IsDictReady before starting
            // the scene.
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bqF());
            Status = StringTable.bqS();
        }

        public override void Process()
        {
            if (partner == null || !partner.Exists() || partner.IsDead)
            {
                IsDone = true;
                return;
            }

            if (sceneStarted)
            {
                UpdateScene();
                return;
            }

            // Distance is measured on the ground plane only; height is checked separately on the
            // next line.
            var delta = new Vector2(Ped.Position.X - partner.Position.X, Ped.Position.Y - partner.Position.Y);
            var distance = delta.Length();
            // Checked on every tick before the scene starts, so a height gap that opens during the
            // approach also ends the hug.
            if (Math.Abs(Ped.Position.Z - partner.Position.Z) > MaxHeightDelta)
            {
                Status = StringTable.bqG();
                IsDone = true;
                return;
            }

            if (distance > MeetDistance)
            {
                Approach(distance);
                return;
            }

            // Reached only once the peds are close enough; the state waits here each tick until
            // the dictionary is ready.
            if (!AnimUtils.IsDictReady(StringTable.bqF()))
            {
                Status = StringTable.bqs();
                return;
            }

            StartScene();
        }

        /// <summary>
        /// Re-issues a walk order at most once per interval and gives up when two samples in a row
        /// find the ped almost stopped after an order.
        /// </summary>
        private void Approach(float nearestDistance)
        {
            Status = string.Format(StringTable.bqH(), nearestDistance);

            // For example, with the last order at 1000 ms, calls up to 1400 return here and the
            // call at 1401 proceeds.
            if (repathIssued && Game.GameTime - lastRepathTime <= RepathIntervalMs)
            {
                return;
            }

            if (repathIssued && Ped.Speed < 0.1f)
            {
                if (stalled)
                {
                    DebugUtils.Log(
                        configuration,
                        string.Format(StringTable.bqT(), Ped.Handle, partner.Handle, nearestDistance));
                    Status = StringTable.bqI();
                    IsDone = true;
                    return;
                }

                stalled = true;
            }
            else
            {
                // Any movement resets the flag, so only back-to-back slow samples end the
                // approach.
                stalled = false;
            }

            var toTarget = partner.Position - Ped.Position;
            toTarget.Z = 0f;
            // When the peds nearly overlap horizontally (squared length under 1e-4, i.e. within 1
            // cm), the partner's forward vector stands in, so a zero vector is never normalized.
            if (toTarget.LengthSquared() < 1e-4f)
            {
                toTarget = partner.ForwardVector;
            }

            toTarget.Normalize();
            var meet = partner.Position + (toTarget * MeetDistance);
            // The arrival heading comes from the same flattened direction vector, which points
            // from the ped toward the partner.
            var heading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toTarget.X, toTarget.Y);
            Function.Call(
                Hash.TASK_GO_TO_COORD_ANY_MEANS,
                Ped.Handle,
                meet.X,
                meet.Y,
                meet.Z,
                1f,
                -1,
                0.3f,
                true,
                heading);
            // The walk order is re-sent on each interval, so the goal follows a partner who moves.
            repathIssued = true;
            lastRepathTime = Game.GameTime;
        }

        private void StartScene()
        {
            sceneStarted = true;
            // Starts the 800 ms grace period that UpdateScene uses before it falls back.
            phaseStartTime = Game.GameTime;
            Status = StringTable.bqt();

            // Face the partner with a tunable offset instead of a fixed pose yaw.
            var yaw = SyncSceneUtils.FacingYaw(Ped.Position, partner.Position)
                + StateTuning.Get(StringTable.azk());

            // The returned Meet point is where the scene is created; PositionGapM is only written
            // to the log.
            var origin = SyncSceneUtils.ResolvePairedOrigin(
                Ped,
                StringTable.bqF(),
                StringTable.bqU(),
                partner,
                StringTable.bqF(),
                StringTable.bqu(),
                yaw);

            // A non-zero tuning value pushes the scene origin along the facing yaw. With yaw 90
            // the direction is (-1, 0), so a value of 0.2 moves the origin 0.2 m along -X.
            var apart = StateTuning.Get(StringTable.azJ());
            if (apart != 0f)
            {
                var toward = new Vector3(-(float)Math.Sin(yaw * Math.PI / 180.0), (float)Math.Cos(yaw * Math.PI / 180.0), 0f);
                origin.Meet += toward * apart;
            }

            // Captured before the peds are added to the scene, so the later log shows how far the
            // scene moved each ped.
            initiatorStart = Ped.Position;
            partnerStart = partner.Position;
            // Both peds join this one scene id with their own clips, and UpdateScene reads the
            // phase of this id.
            sceneId = SyncSceneUtils.Create(origin.Meet, yaw);
            SyncSceneUtils.AddPed(sceneId, Ped, StringTable.bqF(), StringTable.bqU());
            SyncSceneUtils.AddPed(sceneId, partner, StringTable.bqF(), StringTable.bqu());
            DebugUtils.Log(configuration, string.Format(StringTable.bqV(), Ped.Handle, sceneId, origin.PositionGapM, partner.Handle));
        }

        /// <summary>
        /// Ends the state either when the fallback clip finishes or when the scene phase reaches
        /// 0.99; otherwise it updates the status with the phase.
        /// </summary>
        private void UpdateScene()
        {
            if (fallbackPlaying)
            {
                // Only the initiator's clip decides the end, with elapsed time measured from the
                // fallback start and a 0.95 threshold.
                if (AnimUtils.IsAnimFinished(Ped, StringTable.bqF(), StringTable.bqU(), Game.GameTime - phaseStartTime, 0.95f))
                {
                    Status = StringTable.bqv();
                    IsDone = true;
                }
                return;
            }

            var initInScene = SyncSceneUtils.IsPedInScene(Ped);
            var targetInScene = SyncSceneUtils.IsPedInScene(partner);

            // Neither ped is in the scene after a grace period: fall back to plain animations.
            if (!initInScene && !targetInScene)
            {
                // For example, a scene started at 5000 keeps waiting at 5700 and falls back at
                // 5801 if neither ped has joined.
                if ((Game.GameTime - phaseStartTime) < 800)
                {
                    return;
                }

                DebugUtils.Log(configuration, string.Format(StringTable.bqW(), Ped.Handle, sceneId));
                PlayFallback();
                return;
            }

            var phase = SyncSceneUtils.GetPhase(sceneId);
            if (phase >= 0.99f)
            {
                Status = StringTable.bqv();
                IsDone = true;
                return;
            }

            // Logs the drift once, at the first check after 800 ms where at least one ped is in
            // the scene.
            if (!sceneDiagLogged && (Game.GameTime - phaseStartTime) >= 800)
            {
                var initialInScene = SyncSceneUtils.IsPedInScene(Ped);
                var targetInSceneDiag = SyncSceneUtils.IsPedInScene(partner);
                if (initialInScene || targetInSceneDiag)
                {
                    sceneDiagLogged = true;
                    DebugUtils.Log(
                        configuration,
                        string.Format(
                            StringTable.bqw(),
                            Ped.Handle,
                            Ped.Position.DistanceTo(initiatorStart),
                            partner.Handle,
                            partner.Position.DistanceTo(partnerStart)));
                }
            }

            Status = string.Format(StringTable.bqX(), phase);
        }

        private void PlayFallback()
        {
            // Set first, so the next tick takes the fallback branch of UpdateScene and never
            // checks the scene again.
            fallbackPlaying = true;
            phaseStartTime = Game.GameTime;
            // Clears both peds' current tasks (scene or walk) before each one is given its own
            // clip.
            Ped.Task.ClearAll();
            partner.Task.ClearAll();
            Function.Call(
                Hash.TASK_PLAY_ANIM,
                Ped.Handle,
                StringTable.bqF(),
                StringTable.bqU(),
                8f,
                -8f,
                -1,
                2,
                0f,
                false,
                false,
                false);
            Function.Call(
                Hash.TASK_PLAY_ANIM,
                partner.Handle,
                StringTable.bqF(),
                StringTable.bqu(),
                8f,
                -8f,
                -1,
                2,
                0f,
                false,
                false,
                false);
        }

        public override void OnExit()
        {
            // Releases the dictionary, then clears each ped's tasks only if that ped still exists.
            Function.Call(Hash.REMOVE_ANIM_DICT, StringTable.bqF());
            if (Ped != null && Ped.Exists())
            {
                Ped.Task.ClearAll();
            }

            if (partner != null && partner.Exists())
            {
                partner.Task.ClearAll();
            }
        }
    }

    // ---------------------------------------------------------------------------------------
    // Insult Gesture - mp_player_int_upperfinger + middle_finger.
    [StateAction("INSULT_GESTURE")]
    [EditorInfo("Insult Gesture", "Social")]
    internal class InsultGestureState : StateBase
    {
        private const string GestureDict = "mp_player_int_upperfinger";
        private const string GestureClip = "mp_player_int_finger_01";
        /// <summary>
        /// Both the hard time limit for the gesture phase and the duration passed when playing the
        /// clip.
        /// </summary>
        private const int GestureDurationMs = 2600;
        private const float ApproachDistance = 1.6f;
        private const int RepathIntervalMs = 400;
        private const float MaxHeightDelta = 1.2f;
        /// <summary>
        /// Counted from OnEnter and applied only until the gesture starts. For example, entering at
        /// 0 and still turning at 10001 ends the state.
        /// </summary>
        private const int TimeoutMs = 10000;
        private const float FacingToleranceDeg = 35f;
        private readonly Ped insultTarget;
        private readonly InteractV.Configuration.Config configuration;
        private bool approachIssued;
        /// <summary>
        /// Once set, distance is no longer compared with ApproachDistance, so the ped turns in
        /// place even if the target walks away.
        /// </summary>
        private bool turning;
        private bool gesturing;
        private int startTime;
        private int turnStartTime;
        private int gestureStartTime;
        /// <summary>
        /// Makes the speech line play once per state.
        /// </summary>
        private bool spoke;
        private int lastApproachTime;

        public override string DisplayName => StringTable.bqx();

        public override System.Drawing.Color DebugColor => System.Drawing.Color.Red;

        public InsultGestureState(Ped ped, int playerHandle, Ped target, InteractV.Configuration.Config config)
            : base(ped, playerHandle)
        {
            insultTarget = target;
            configuration = config;
            CurrentTarget = target;
        }

        public override void OnEnter()
        {
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bqY());
            startTime = Game.GameTime;
            Status = StringTable.bqy();
        }

        public override void Process()
        {
            if (insultTarget == null || !insultTarget.Exists() || insultTarget.IsDead)
            {
                IsDone = true;
                return;
            }

            if (!gesturing && (Game.GameTime - startTime) > TimeoutMs)
            {
                Status = StringTable.bqZ();
                IsDone = true;
                return;
            }

            // Ends on whichever comes first: 2600 ms since the clip started, or the clip reported
            // 95% done.
            if (gesturing)
            {
                Status = string.Format(StringTable.bqz(), AnimUtils.GetAnimProgress(Ped, StringTable.bqY(), StringTable.bRA()));
                if ((Game.GameTime - gestureStartTime) >= GestureDurationMs
                    || AnimUtils.IsAnimFinished(Ped, StringTable.bqY(), StringTable.bRA(), Game.GameTime - gestureStartTime, 0.95f))
                {
                    Status = StringTable.bRa();
                    IsDone = true;
                }

                return;
            }

            var delta = new Vector2(Ped.Position.X - insultTarget.Position.X, Ped.Position.Y - insultTarget.Position.Y);
            var distance = delta.Length();
            if (Math.Abs(Ped.Position.Z - insultTarget.Position.Z) > MaxHeightDelta)
            {
                Status = StringTable.bqG();
                IsDone = true;
                return;
            }

            if (!turning && distance > ApproachDistance)
            {
                Status = string.Format(StringTable.bqH(), distance);
                // Re-issue the approach task only after the repath interval.
                if (!approachIssued || (Game.GameTime - lastApproachTime) > RepathIntervalMs)
                {
                    // The walk goal is the target's own position; the distance check stops the
                    // approach at 1.6 m.
                    Function.Call(
                        Hash.TASK_GO_TO_COORD_ANY_MEANS,
                        Ped.Handle,
                        insultTarget.Position.X,
                        insultTarget.Position.Y,
                        insultTarget.Position.Z,
                        1f,
                        -1,
                        0.3f,
                        true,
                        insultTarget.Heading);
                    approachIssued = true;
                    lastApproachTime = Game.GameTime;
                }

                return;
            }

            // On the first close tick, the walk task is cleared and an 800 ms turn toward the
            // target is issued.
            if (!turning)
            {
                Status = StringTable.bRB();
                turning = true;
                turnStartTime = Game.GameTime;
                Ped.Task.ClearAll();
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, insultTarget.Handle, 800);
                return;
            }

            var bearing = GetFacingError();
            // Starts the gesture once the facing error is under 35 or once 1500 ms have passed
            // since the turn began. For example, an error of 50 at 1600 ms still proceeds.
            if ((Game.GameTime - turnStartTime) > 1500 || bearing < FacingToleranceDeg)
            {
                gesturing = true;
                gestureStartTime = Game.GameTime;
                PlayGesture();
                return;
            }

            Status = string.Format(StringTable.bRb(), bearing, distance);
            // While not yet facing the target, a short turn order is issued again on each tick.
            Function.Call(
                Hash.TASK_TURN_PED_TO_FACE_ENTITY,
                Ped.Handle,
                insultTarget.Handle,
                RepathIntervalMs);
        }

        /// <summary>
        /// Measures the gap between the ped's heading and the direction to the target; the result
        /// is compared with FacingToleranceDeg.
        /// </summary>
        private float GetFacingError() => VectorMath.HeadingDifference(Ped.Position, Ped.Heading, insultTarget.Position);

        /// <summary>
        /// Clears tasks, keeps the ped looking at the target, speaks once, then plays the clip
        /// limited to GestureDurationMs.
        /// </summary>
        private void PlayGesture()
        {
            Status = StringTable.bRC();
            Ped.Task.ClearAll();
            Ped.Task.LookAt(insultTarget);
            if (!spoke)
            {
                spoke = true;
                PedSpeech.SpeakBank(Ped, configuration, StringTable.bRc());
            }
            Function.Call(
                Hash.TASK_PLAY_ANIM,
                Ped.Handle,
                StringTable.bqY(),
                StringTable.bRA(),
                8f,
                -8f,
                GestureDurationMs,
                0,
                0f,
                false,
                false,
                false);
        }

        public override void OnExit()
        {
            // Clears only the initiator's tasks; the target's tasks are not touched.
            Function.Call(Hash.REMOVE_ANIM_DICT, StringTable.bqY());
            if (Ped != null && Ped.Exists())
            {
                Ped.Task.ClearAll();
            }
        }
    }

    // ---------------------------------------------------------------------------------------
    // Revives the target in place and restores its health.
    [StateAction("REVIVE_TARGET")]
    [EditorInfo("Revive Target", "Utility")]
    internal class ReviveTargetState : StateBase
    {
        private readonly Ped patient;
        private readonly int restoredHealth;
        private bool revived;

        public override string DisplayName => StringTable.bRD();

        public override System.Drawing.Color DebugColor => System.Drawing.Color.LightGreen;

        public ReviveTargetState(Ped ped, int playerHandle, Ped target, int health)
            : base(ped, playerHandle)
        {
            patient = target;
            restoredHealth = health;
        }

        /// <summary>
        /// Finishes in a single call; the revived flag makes any later call just set IsDone.
        /// </summary>
        public override void Process()
        {
            if (revived || patient == null || !patient.Exists())
            {
                IsDone = true;
                return;
            }

            // Position and heading are read before resurrection, so the ped is put back where it
            // lay.
            var position = patient.Position;
            var heading = patient.Heading;
            if (patient.IsDead)
            {
                Function.Call(Hash.RESURRECT_PED, patient.Handle);
                Function.Call(Hash.REQUEST_COLLISION_AT_COORD, position.X, position.Y, position.Z);
                // The ped is lifted 1 m above the found ground, e.g. ground 30.0 gives Z 31.0;
                // without ground data it is lifted 1 m from where it was.
                if (World.GetGroundHeight(position, out var ground))
                {
                    position.Z = ground + 1f;
                }
                else
                {
                    position.Z += 1f;
                }

                patient.Position = position;
                patient.Heading = heading;
                Function.Call(Hash.RESURRECT_PED, patient.Handle);
            }

            // Health is applied whether or not the ped was dead, and tasks are dropped at once.
            patient.Health = restoredHealth;
            patient.Task.ClearAllImmediately();
            revived = true;
            IsDone = true;
        }
    }
}
