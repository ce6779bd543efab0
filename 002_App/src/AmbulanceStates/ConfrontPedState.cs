/*
 * Walks a ped up to a target ped, turns it toward the target and then plays a short exchange of
 * speech lines, advancing one step per Process call. The ped speaks an opening line, then the
 * target speaks one of two lines; only when the target was chosen to respond does the ped add a
 * closing line. Progress lives in the step field and the per-line fields, which SetStep clears on
 * each advance. A dead or missing ped, a target more than 30 units away, or a line that is never
 * heard after two tries ends the state through Fail. Fail records a suppression flag and a reason
 * that callers read through GetSuppressed and GetFailureReason.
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

namespace AmbulanceStates
{
    internal sealed class ConfrontPedState : StateBase
    {
        /// <summary>
        /// Steps run in declared order, but Settle can end the state without reaching Finish.
        /// </summary>
        private enum ConfrontStep
        {
            Approach,
            Face,
            Speak,
            Settle,
            Finish
        }

        /// <summary>
        /// MoveToTarget reads it as the offset of the stand point in front of the
        /// target; the arrival radius adds the move task's 0.4 stop radius to it.
        /// </summary>
        private const float ApproachDistance = 1.6f;

        /// <summary>
        /// If the peds are farther apart than this during Approach, the state fails instead of
        /// following the target.
        /// </summary>
        private const float MaxDistance = 30f;

        /// <summary>
        /// The move task is reissued at most this often, so it is not restarted on every tick.
        /// </summary>
        private const int MoveRetryMs = 700;

        /// <summary>
        /// While the heading is still outside HeadingTolerance, the turn request is reissued at
        /// most this often.
        /// </summary>
        private const int TurnRetryMs = 1100;

        /// <summary>
        /// Degrees of heading error allowed before the ped counts as facing the target.
        /// </summary>
        private const float HeadingTolerance = 12f;

        private const string ChatStateBank = "CHAT_STATE";

        private const string ChatResponseBank = "CHAT_RESP";

        private const string ThreatenCopBank = "SHOUT_THREATEN_COP";

        private const string SettleDownBank = "SETTLE_DOWN";

        private readonly Ped _target;

        private readonly Config _config;

        /// <summary>
        /// Compared with NextDouble in FaceTarget, so 0 never picks the responding branch and 1
        /// always does; the default 0.35 picks it about a third of the time.
        /// </summary>
        private readonly float _responseChance;

        private ConfrontStep _step;

        /// <summary>
        /// Starts at 0, so the first move is issued once game time passes 700 ms.
        /// </summary>
        private int _lastMoveTime;

        private int _lastTurnTime;

        /// <summary>
        /// Seeding from a new GUID's hash gives each instance its own sequence, even when several
        /// are created at the same moment.
        /// </summary>
        private readonly Random _random = new Random(Guid.NewGuid().GetHashCode());

        /// <summary>
        /// Rolled once in FaceTarget; Settle reads it to choose the target's line and whether
        /// Finish follows.
        /// </summary>
        private bool _targetResponds;

        private bool _suppressed;

        private string _failureReason;

        /// <summary>
        /// Per-line progress for RunLine. The speaker and line are captured on the first call, and
        /// later calls use these stored values.
        /// </summary>
        private Ped _speaker;

        private string _currentLine;

        private bool _lineStarted;

        /// <summary>
        /// Becomes true only once the speaker is seen speaking; a line that stops without this
        /// counts as not played.
        /// </summary>
        private bool _lineHeard;

        private int _lineAttempts;

        public override string DisplayName => StringTable.bvm();

        public override Color DebugColor => Color.LightSkyBlue;

        public override bool IsBlocking => true;

        public ConfrontPedState(Ped ped, int priority, Ped target, Config config, float responseChance = 0.35f)
            : base(ped, priority)
        {
            _target = target;
            _config = config;
            _responseChance = responseChance;
        }

        /// <summary>
        /// Validity is checked before the native calls, so a missing or dead ped or target ends the
        /// state without touching the ped.
        /// </summary>
        public override void OnEnter()
        {
            if (!IsValid())
            {
                Fail(StringTable.bvN());
                return;
            }
            BlockPermanentEventsForState();
            Function.Call(unchecked((Hash)(-6950556924876694540L)), new InputArgument[2]
            {
                Ped.Handle,
                true
            });
            Function.Call(unchecked((Hash)(-5911376166256149492L)), new InputArgument[3]
            {
                Ped.Handle,
                2725352035u,
                true
            });
            Status = StringTable.bvn();
        }

        /// <summary>
        /// Validity is rechecked on every tick because either ped can die or despawn mid-step; each
        /// call does the work of at most one step.
        /// </summary>
        public override void Process()
        {
            if (!IsValid())
            {
                Fail(StringTable.BmL());
                return;
            }
            switch (_step)
            {
                case ConfrontStep.Approach:
                    MoveToTarget();
                    break;
                case ConfrontStep.Face:
                    FaceTarget();
                    break;
                case ConfrontStep.Speak:
                    // The ped's opening line; once it is heard, the state moves on to Settle.
                    RunLine(Ped, StringTable.aLN(), ConfrontStep.Settle);
                    break;
                case ConfrontStep.Settle:
                    // A null next step makes RunLine end the state after the target's line, so a
                    // target that does not respond closes the exchange here.
                    RunLine(_target, _targetResponds ? StringTable.kD() : StringTable.aSv(), _targetResponds ? ConfrontStep.Finish : (ConfrontStep?)null);
                    break;
                case ConfrontStep.Finish:
                    // The ped's closing line; the null next step ends the state once it is heard.
                    RunLine(Ped, StringTable.btr(), null);
                    break;
            }
        }

        /// <summary>
        /// The stand point lies ApproachDistance along the target's forward vector, which puts the
        /// ped in front of the target. Example: 1.6 + 0.4 gives an arrival threshold of 2.0, so at
        /// 1.9 units the ped switches to Face.
        /// </summary>
        private void MoveToTarget()
        {
            float distance = Ped.Position.DistanceTo(_target.Position);
            if (distance > MaxDistance)
            {
                Fail(string.Format(StringTable.bvO(), distance));
                return;
            }
            if (distance > ApproachDistance + 0.4f)
            {
                if (Game.GameTime - _lastMoveTime > MoveRetryMs)
                {
                    _lastMoveTime = Game.GameTime;
                    Vector3 position = _target.Position + _target.ForwardVector * ApproachDistance;
                    // The last argument is the target's heading plus 180 degrees, which is the
                    // direction that looks back at the target from its front.
                    Function.Call((Hash)1572784988947265811L, new InputArgument[9]
                    {
                        Ped.Handle,
                        position.X,
                        position.Y,
                        position.Z,
                        1f,
                        -1,
                        0.4f,
                        true,
                        _target.Heading + 180f
                    });
                }
                Status = string.Format(StringTable.bvo(), distance);
            }
            else
            {
                // The step is set directly because the line fields are still cleared; RunLine has
                // not run yet.
                _step = ConfrontStep.Face;
                Status = StringTable.bvP();
            }
        }

        /// <summary>
        /// Takes the heading toward the target from the XY offset and folds its difference from the
        /// ped's heading into 0..180. Example: headings of 350 and 10 differ by 340, which folds to
        /// 20; that is above 12, so the ped keeps turning.
        /// </summary>
        private void FaceTarget()
        {
            Vector3 toTarget = _target.Position - Ped.Position;
            float targetHeading = Function.Call<float>((Hash)3457474934040373542L, new InputArgument[2] { toTarget.X, toTarget.Y });
            float headingDelta = Math.Abs(Ped.Heading - targetHeading);
            if (headingDelta > 180f)
            {
                headingDelta = 360f - headingDelta;
            }
            if (headingDelta > HeadingTolerance)
            {
                if (Game.GameTime - _lastTurnTime > TurnRetryMs)
                {
                    _lastTurnTime = Game.GameTime;
                    Function.Call((Hash)6544360553900626860L, new InputArgument[3] { Ped.Handle, _target.Handle, 1000 });
                }
                return;
            }
            // The target is turned toward the ped only when it is not restrained and the native
            // check on it returns false.
            if (!HandcuffService.IsRestrained(_target) && !Function.Call<bool>((Hash)8423237306564019845L, new InputArgument[1] { _target.Handle }))
            {
                Function.Call((Hash)6544360553900626860L, new InputArgument[3] { _target.Handle, Ped.Handle, 1000 });
            }
            // Rolled once per confrontation, after facing succeeds.
            _targetResponds = _random.NextDouble() < (double)_responseChance;
            SetStep(ConfrontStep.Speak);
            DebugUtils.Log(_config, string.Format(StringTable.bvp(), Ped.Handle, _target.Handle));
        }

        /// <summary>
        /// A line takes several ticks. The first call starts the speech and returns, and later
        /// calls wait while the speaker is speaking. When the speech stops, a heard line advances
        /// to nextStep, or ends the state when nextStep is null. An unheard line is replayed once,
        /// and a second silent try fails the state.
        /// </summary>
        private void RunLine(Ped speaker, string line, ConfrontStep? nextStep)
        {
            if (!_lineStarted)
            {
                _speaker = speaker;
                _currentLine = line;
                _lineStarted = true;
                _lineAttempts++;
                PedSpeech.PlaySpeech(speaker, line, StringTable.kF());
                Status = StringTable.bvQ() + line;
                return;
            }
            // This check runs on the tick after PlaySpeech; if the speech has not begun by then,
            // the line counts as unheard.
            if (IsSpeaking(_speaker))
            {
                _lineHeard = true;
                return;
            }
            if (!_lineHeard)
            {
                // After the first play _lineAttempts is 1, so one replay is allowed, and it starts
                // on the next tick.
                if (_lineAttempts < 2)
                {
                    _lineStarted = false;
                    return;
                }
                Fail(StringTable.bvq() + _currentLine);
                return;
            }
            DebugUtils.Log(_config, string.Format(StringTable.bvR(), Ped.Handle, _target.Handle, _currentLine));
            if (!nextStep.HasValue)
            {
                IsDone = true;
                Status = StringTable.bvr();
            }
            else
            {
                SetStep(nextStep.Value);
            }
        }

        /// <summary>
        /// Clears every per-line field, so the next RunLine starts a new line with a fresh budget
        /// of two tries.
        /// </summary>
        private void SetStep(ConfrontStep step)
        {
            _step = step;
            _speaker = null;
            _currentLine = null;
            _lineStarted = false;
            _lineHeard = false;
            _lineAttempts = 0;
        }

        /// <summary>
        /// True only when both peds exist and are alive.
        /// </summary>
        private bool IsValid()
        {
            if (Ped != null && Ped.Exists() && !Ped.IsDead && _target != null && _target.Exists())
            {
                return !_target.IsDead;
            }
            return false;
        }

        /// <summary>
        /// Sets the suppressed flag and the done flag together. The log substitutes 0 for a null
        /// ped's handle.
        /// </summary>
        private void Fail(string reason)
        {
            SetSuppressed(true);
            SetFailureReason(reason);
            IsDone = true;
            Status = StringTable.bvS() + reason;
            DebugUtils.Log(_config, string.Format(StringTable.bvs(), Ped?.Handle ?? 0, _target?.Handle ?? 0, reason));
        }

        /// <summary>
        /// Returns false for a null or despawned ped, so a vanished speaker reads as having stopped
        /// speaking.
        /// </summary>
        private static bool IsSpeaking(Ped ped)
        {
            if (ped != null && ped.Exists())
            {
                return Function.Call<bool>(unchecked((Hash)(-8038141706915823699L)), new InputArgument[1] { ped.Handle });
            }
            return false;
        }

        /// <summary>
        /// True only after Fail has run; a normal finish leaves it false.
        /// </summary>
        public bool GetSuppressed()
        {
            return _suppressed;
        }

        private void SetSuppressed(bool value)
        {
            _suppressed = value;
        }

        /// <summary>
        /// Null unless Fail has run.
        /// </summary>
        public string GetFailureReason()
        {
            return _failureReason;
        }

        private void SetFailureReason(string value)
        {
            _failureReason = value;
        }
    }
}
