/*
 * Runs an exchange of speech between the actor and a target in one of two modes. When the target
 * is not first, the actor optionally turns, plays an optional speech, and the state ends after
 * Duration (7000 ms). When the target is first, four alternating turns run: target, actor, target,
 * actor. StartTurn plays each speech, and Process waits for it to be heard and to finish. It then
 * pauses 1000 ms before advancing. In both modes the state ends early if either ped is gone or
 * dead or they are more than 7 units apart.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions2
{
    internal sealed class PedTurnTakingState : StateBase
    {
        private readonly Ped target;
        // true = target shows first, false = self shows first
        private readonly bool targetFirst;
        private readonly bool face;
        private readonly string initialSpeech;
        /// <summary>
        /// Turn index: even means the target speaks, odd means the actor speaks. It advances after
        /// each pause whether or not speech was detected.
        /// </summary>
        private int attempt;
        /// <summary>
        /// Set once IS_ANY_SPEECH_PLAYING is seen for the current turn; StartTurn clears it.
        /// </summary>
        private bool speechConfirmed;
        private bool justStarted;
        /// <summary>
        /// True during the 1000 ms pause between turns, timed from waitStart.
        /// </summary>
        private bool waiting;
        private int waitStart;
        public override string DisplayName
        {
            get
            {
                return targetFirst ? StringTable.StateShowingIDWith() : StringTable.StateShowingID();
            }
        }

        private const int FaceDurationMs = 1800;

        public override Color DebugColor
        {
            get { return Color.LightSkyBlue; }
        }
        /// <summary>
        /// Base duration is 12000 ms in target-first mode and 7000 ms otherwise.
        /// </summary>
        public PedTurnTakingState(Ped actor, Ped target, bool displayTargetFirst, string speechName = null, bool face = true)
            : base(actor, displayTargetFirst ? 12000 : 7000)
        {
            this.target = target;
            targetFirst = displayTargetFirst;
            this.face = face;
            initialSpeech = speechName;
        }

        public override void OnEnter()
        {
            if (!BothAlive())
            {
                IsDone = true;
                return;
            }

            if (this.face)
            {
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, target.Handle, 1800);
            }

            // Target-first mode starts turn 0, the target speaking, at once. initialSpeech is used
            // only in the other mode.
            if (targetFirst)
            {
                StartTurn();
                return;
            }
            else
            {
                if (!string.IsNullOrEmpty(initialSpeech))
                {
                    PedSpeech.PlaySpeech(Ped, initialSpeech, StringTable.SpeechParams());
                }
            }

            Status = StringTable.CachedText12458();
        }

        private const int RetryIntervalMs = 1000;
        private const float MaxDistance = 7f;
        private const ulong SpeechCheckHash = 8255223690533510857UL;

        public override void Process()
        {
            // Uses 3D distance and applies in both modes.
            if (!BothAlive() || Ped.Position.DistanceTo(target.Position) > MaxDistance)
            {
                IsDone = true;
                return;
            }

            // In actor-first mode, Process only enforces the liveness, distance and Duration
            // limits.
            if (!targetFirst)
            {
                if (Game.GameTime - StartTime >= Duration)
                {
                    IsDone = true;
                }

                return;
            }

            if (waiting)
            {
                // If the same speaker starts talking during the pause, the pause ends and the turn
                // is watched again without advancing.
                if (IsSpeaking(SpeakerFor(attempt)))
                {
                    speechConfirmed = true;
                    waiting = false;
                    return;
                }

                if (Game.GameTime - waitStart < RetryIntervalMs)
                {
                    return;
                }

                // A pause that runs its full 1000 ms advances to the next speaker.
                waiting = false;
                attempt++;
                StartTurn();
                return;
            }

            Ped current = SpeakerFor(attempt);
            // While the current speaker is talking, nothing else happens this tick.
            if (IsSpeaking(current))
            {
                speechConfirmed = true;
                justStarted = false;
                return;
            }

            // On the first tick after StartTurn, no-speech is not yet counted.
            if (justStarted)
            {
                // One frame grace period for tasks to start & state to register
                justStarted = false;
                return;
            }

            // Logged only when the turn never produced detectable speech.
            if (!speechConfirmed)
            {
                string label = ((attempt & 1) == 0) ? StringTable.StateShowingIDWith() : StringTable.StateShowingIDBack();
                DebugUtils.Log(null,
                    string.Format(StringTable.CachedText12459(), current.Handle) + StringTable.CachedText12460() +
                    ((current == target) ? StringTable.ActorRoleTarget() : StringTable.ActorRoleSelf()) +
                    StringTable.LogIdAttemptStartLabelPrefix() + label + StringTable.TextSlot51() +
                    string.Format(StringTable.CachedText12461(), attempt));
            }

            // Reached after turn 3 ends, so the exchange has four turns (0 to 3).
            if (attempt >= 3)
            {
                Status = StringTable.CachedText12462();
                IsDone = true;
                return;
            }

            waiting = true;
            waitStart = Game.GameTime;
            Status = speechConfirmed ? StringTable.CachedText12464() : StringTable.CachedText12463();
        }

        private void StartTurn()
        {
            if (attempt > 3)
            {
                IsDone = true;
                return;
            }

            Ped ped = SpeakerFor(attempt);
            // The speech name alternates by parity between two StringTable entries: 0 and 2 use
            // one, 1 and 3 the other.
            string speechName = ((attempt & 1) == 0) ? StringTable.StateShowingIDWith() : StringTable.StateShowingIDBack();

            // Only the actor re-faces before its own turns; the target is not turned.
            if (ped == Ped)
            {
                FaceTarget();
            }

            PedSpeech.PlaySpeech(ped, speechName, StringTable.SpeechParams());

            speechConfirmed = false;
            justStarted = true;
            Status = ((ped == target) ? StringTable.StateShowingTargetID() : StringTable.CachedText12465()) +
                     StringTable.TextSlot51() + speechName;
        }

        private Ped SpeakerFor(int turn)
        {
            // Turn 0 maps to the target, 1 to the actor, 2 to the target, and so on.
            return ((turn & 1) == 0) ? target : Ped;
        }

        private bool IsSpeaking(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            return Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, ped.Handle);
        }

        private bool BothAlive()
        {
            return Ped != null && Ped.Exists()
                               && !Ped.IsDead
                               && target != null && target.Exists()
                               && !target.IsDead;
        }

        private void FaceTarget()
        {
            // FaceTarget respects the face option given at construction.
            if (this.face && BothAlive())
            {
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, target.Handle, 1800);
            }
        }
    }
}
