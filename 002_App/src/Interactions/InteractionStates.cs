/*
 * Three per-tick ped behaviour states built on StateBase: each one reacts to repeated Process
 * calls and signals the end by setting IsDone. The hands-up state requests an animation dictionary
 * on entry, waits until it has loaded, then optionally speaks and plays a single clip, ending once
 * the clip nearly completes or stops. The walk state starts a navmesh walk with an overlaid
 * animation and ends on arrival or when progress stalls. The vehicle state keeps sending a
 * far-away ped to a vehicle, falling back to the interaction's transport vehicle, until the ped is
 * close or the time limit passes.
 */
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    internal class HandsUpState2 : StateBase
    {
        /// <summary>
        /// Clip phase, as a fraction from 0 to 1, at which the answer counts as finished. It is
        /// compared with the highest phase seen, not with the latest reading.
        /// </summary>
        private const float AnimCompletionThreshold = 0.95f;
        private readonly string answerAnimDict;
        private readonly string answerAnimName;
        private readonly string introSpeech;
        private readonly InteractV.Configuration.Config config;
        /// <summary>
        /// Set once the play task has been issued. Until then, Process only waits for the
        /// dictionary to load.
        /// </summary>
        private bool answerStarted = false;
        /// <summary>
        /// Latches true on the first tick where the engine reports the clip playing or past phase
        /// 0. This keeps an early tick with no registered clip from ending the state through the
        /// not-playing test.
        /// </summary>
        private bool answerPlayed;
        private float maxAnswerPhase;

        public override string DisplayName => StringTable.GetString12096();
        public override Color DebugColor => Color.Cyan;

        public HandsUpState2(Ped ped, int duration, string introSpeech = null, string answerAnimDict = "busted", string answerAnimName = "hands_up_2_idle", InteractV.Configuration.Config config = null)
            : base(ped, duration)
        {
            this.introSpeech = introSpeech;
            this.answerAnimDict = answerAnimDict;
            this.answerAnimName = answerAnimName;
            this.config = config;
        }

        public override void OnEnter()
        {
            // Stops the ped from reacting to world events while it answers.
            BlockPermanentEventsForState();

            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);

            // This only requests the load. Process polls HAS_ANIM_DICT_LOADED, so the state can
            // spend several ticks doing nothing.
            InteractV.Helpers.AnimUtils.LoadAnimDict(answerAnimDict);
            Status = StringTable.GetString12097();
        }

        public override void Process()
        {
            if (!answerStarted)
            {
                if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, answerAnimDict))
                {
                    // The speech is held back until the dictionary has loaded, so it starts on the
                    // same tick as the clip.
                    if (!string.IsNullOrEmpty(this.introSpeech))
                    {
                        PedSpeech.PlaySpeech(Ped, this.introSpeech, StringTable.SpeechParams());
                    }

                    // A duration of -1 and flag 0 play the clip once at its natural length.
                    Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, answerAnimDict, answerAnimName, 8.0f, -8.0f, -1, 0, 0.0f, false, false, false);
                    answerStarted = true;
                    Status = StringTable.GetString12098();
                    DebugUtils.Log(config, string.Format(StringTable.GetString12099(), Ped.Handle) + StringTable.GetString12063() + answerAnimDict + StringTable.GetString12064() + answerAnimName);
                }
                return;
            }

            bool isPlaying = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, answerAnimDict, answerAnimName, 3);
            float phase = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, answerAnimDict, answerAnimName);

            // Once the animation has started playing, track that it was played
            if (isPlaying || phase > 0.0f)
            {
                answerPlayed = true;
            }

            if (phase > maxAnswerPhase)
            {
                maxAnswerPhase = phase;
            }

            Status = answerPlayed ? string.Format(StringTable.GetString12101(), maxAnswerPhase) : StringTable.GetString12100();

            if (answerPlayed)
            {
                // Either condition ends the state. A peak of 0.96 is over the 0.95 threshold. A
                // clip that stops at phase 0.6 leaves isPlaying false, which also ends it.
                if (maxAnswerPhase >= AnimCompletionThreshold || !isPlaying)
                {
                    IsDone = true;
                    Status = StringTable.StatusDeparting();
                    DebugUtils.Log(config, string.Format(StringTable.GetString12102(), Ped.Handle) + string.Format(StringTable.GetString12071(), maxAnswerPhase, isPlaying));
                }
            }
        }

        public override void OnExit()
        {
        }

        /// <summary>
        /// Only IsDone is checked here, so the base Duration does not end this state by itself.
        /// </summary>
        public override bool CheckCompletion()
        {
            return IsDone;
        }
    }

    internal class WalkToState : StateBase
    {
        private readonly Vector3 targetPos;
        private readonly InteractV.Configuration.Config config;
        private const int WalkAnimFlags = 49;
        private const float ArrivalDistance = 1.2f;
        private const float SetbackProgressThreshold = 0.25f;
        private const int setBackDuration = 4000;
        private const float WalkSpeed = 1f;
        private bool isTaskIssued;
        private int setBackMoveDirStartTime;
        /// <summary>
        /// Starts at float.MaxValue, so the first distance measured always counts as progress and
        /// becomes the baseline.
        /// </summary>
        private float setBackMinDist = float.MaxValue;

        public override string DisplayName => StringTable.GetString12091();
        public override Color DebugColor => Color.Orange;

        public WalkToState(Ped ped, int duration, Vector3 target, InteractV.Configuration.Config config)
            : base(ped, duration)
        {
            this.targetPos = target;
            this.config = config;
        }

        public override void OnEnter()
        {
            // The request is not awaited. The animation is started later, on the first tick the
            // dictionary has loaded.
            Function.Call(Hash.REQUEST_ANIM_DICT, walkAnimDict);
            setBackMoveDirStartTime = Game.GameTime;
            Status = StringTable.GetString12092();
        }

        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            float currentDist = Ped.Position.DistanceTo(targetPos);

            // The arrival test runs before the walk task is issued. A ped already within 1.2 m of
            // the target finishes without moving.
            if (currentDist <= ArrivalDistance)
            {
                IsDone = true;
                Status = StringTable.GetString12093();
                return;
            }

            if (!isTaskIssued)
            {
                // The flag is set before the call, so the navmesh task is sent only once. Later
                // ticks just monitor the ped and the overlay.
                isTaskIssued = true;
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, targetPos.X, targetPos.Y, targetPos.Z, WalkSpeed, -1, 0.6f, true, 0f);
            }

            // The walk overlay is restarted on any loaded tick where it is not playing, so an
            // interrupted overlay is replayed.
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, walkAnimDict, walkAnimName, 3) && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, walkAnimDict))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, walkAnimDict, walkAnimName, 8.0f, -8.0f, -1, WalkAnimFlags, 0.0f, false, false, false);
            }

            // Progress has to beat the best distance by at least 0.25 m. With a best of 10.0, only
            // a distance under 9.75 resets the timer. A ped hovering around 9.8 m for more than
            // 4000 ms ends the state without arriving.
            if (currentDist < setBackMinDist - SetbackProgressThreshold)
            {
                setBackMinDist = currentDist;
                setBackMoveDirStartTime = Game.GameTime; // Reset success timer
                Status = string.Format(StringTable.GetString12094(), currentDist);
            }
            else
            {
                // If we've been static for 4 seconds, declare done.
                if (Game.GameTime - setBackMoveDirStartTime > setBackDuration)
                {
                    DebugUtils.Log(config, string.Format(StringTable.GetString12095(), Ped.Handle, currentDist));
                    IsDone = true;
                }
            }
        }

        public override void OnExit()
        {
            // The ped may have been deleted by the time this runs, so the stop call is guarded.
            if (Ped != null && Ped.Exists())
            {
                // Stop the walking animation
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, walkAnimDict, walkAnimName, -4f);
            }
        }

        private static readonly string walkAnimDict = StringTable.WalkAnimDictionary();
        private static readonly string walkAnimName = StringTable.WalkAnimName();
    }

    internal class FollowVehicleState : StateBase
    {
        /// <summary>
        /// Not readonly, because it is replaced by the interaction's TransportVehicle when the
        /// original vehicle is gone.
        /// </summary>
        private Vehicle patientVehicle;
        private readonly Interaction interaction;
        private int lastForceTime = 0;

        public override string DisplayName => StringTable.GetString12103();
        public override Color DebugColor => Color.Magenta;

        public FollowVehicleState(Ped ped, int duration, Vehicle pVehicle, Interaction interaction = null)
            : base(ped, duration)
        {
            this.patientVehicle = pVehicle;
            this.interaction = interaction;
        }

        public override void Process()
        {
            if (patientVehicle == null || !patientVehicle.Exists())
            {
                // If neither vehicle exists, the check below ends the state on this tick.
                patientVehicle = (interaction?.TransportVehicle != null && interaction.TransportVehicle.Exists()) ? interaction.TransportVehicle : null;
                
                if (patientVehicle == null || !patientVehicle.Exists())
                {
                    IsDone = true; // Vehicle gone
                    return;
                }
            }
            
            // Re-enter if far
            float dist = Ped.Position.DistanceTo(patientVehicle.Position);
            Status = string.Format(StringTable.GetString12104(), dist);

            if (dist > 5f)
            {
                // lastForceTime holds the earliest time a retry is allowed. A task sent at 10000
                // sets it to 11500, so ticks before then skip the call.
                if (Game.GameTime > lastForceTime) 
                {
                    // Task Enter (retried at most every 1.5s)
                    Function.Call(Hash.TASK_ENTER_VEHICLE, Ped.Handle, patientVehicle.Handle, -1, 2.0f, 1.0f, 1 << 30, 0);
                    lastForceTime = Game.GameTime + 1500;
                }
            }
            else
            {
                 // Being within 5 m counts as done even if the ped is not seated.
                 IsDone = true; // InVehicle or close enough
            }
            
            // Monitor Duration (Max Wait)
            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true; // Timeout
            }
        }

        public override bool CheckCompletion()
        {
             // The timeout is also checked here, so completion is reported even if Process has not
             // run since the limit passed.
             return IsDone || (Game.GameTime - StartTime > Duration);
        }
    }

}
