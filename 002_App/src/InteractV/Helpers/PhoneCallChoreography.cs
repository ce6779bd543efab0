/*
 * Runs a ped through a phone call as a state machine stepped by Tick: after an optional reaction
 * delay it plays an enter animation or starts a phone scenario, then holds an idle pose while
 * speaking one random line, then exits, each stage lasting its configured milliseconds. Tick must
 * be called repeatedly with the current game time. It returns true once the call is done or when
 * the ped is missing or dead, and in both cases removes the handset anchor. The scenario is picked
 * at construction even when scenario mode is off.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Enums;
using Localization;
using Support;

namespace InteractV.Helpers
{
    /// <summary>
    /// Verbal phone-call choreography:
    /// enter anim -> optional speech -> idle holding -> exit anim.
    /// </summary>
    public sealed class PhoneCallChoreography
    {
        private const string ENTER_DICT = "amb@world_human_stand_mobile@male@standing@call@enter";
        private const string IDLE_DICT = "amb@world_human_stand_mobile@male@standing@call@idle_a";
        private const string EXIT_DICT = "amb@world_human_stand_mobile@male@standing@call@exit";

        private static readonly string[] PhoneScenarios = { StringTable.qG(), StringTable.apa() };
        private static readonly Random Rng = new Random();

        private readonly GTA.Ped _ped;
        private readonly string[] _speeches;
        private readonly int _enterMs;
        private readonly int _idleMs;
        private readonly int _exitMs;
        private readonly bool _useScenario;
        private readonly string _scenario;
        private int _state;            // 0=enter,1=idle,2=exit,3=done
        /// <summary>
        /// Game time in ms when the next stage may run. The constructor sets it from
        /// GTA.Game.GameTime, so the now passed to Tick must come from the same clock.
        /// </summary>
        private int _deadline;
        private bool _spoke;
        private readonly ActionDispatch.PhoneHandset _anchor = new ActionDispatch.PhoneHandset();

        /// <param name="speeches">Speech lines; one is picked at random and spoken once.</param>
        /// <param name="reactDelayMs">Delay in ms before the enter animation starts.</param>
        public PhoneCallChoreography(
            GTA.Ped ped, string[] speeches,
            int reactDelayMs = 0, int enterMs = 1300, int idleMs = 5000, int exitMs = 1200,
            bool useScenario = false)
        {
            _ped = ped;
            _speeches = speeches;
            _enterMs = enterMs;
            _idleMs = idleMs;
            _exitMs = exitMs;
            _useScenario = useScenario;
            _scenario = PhoneScenarios[Rng.Next(PhoneScenarios.Length)];
            _state = 0;
            // Negative delays are clamped to zero, so the enter stage can run on the first Tick.
            _deadline = GTA.Game.GameTime + Math.Max(0, reactDelayMs);
        }

        public bool Faulted => _ped == null || !_ped.Exists() || _ped.IsDead;

        public bool Tick(int now)
        {
            // Checked before the deadline, so a dead or missing ped ends the call at once.
            if (Faulted) { End(); return true; }
            if (now < _deadline) return false;
            switch (_state)
            {
                case 0: // ---- Enter handset position ------------------------------
                    _ped.Task.ClearAll();
                    if (_useScenario)
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                                      _ped.Handle, _scenario, 0, true);
                    else
                    {
                        // If the dictionary isn't loaded yet, the state and deadline stay
                        // unchanged and the next Tick retries the whole enter stage, clearing
                        // tasks again. The handset is anchored only after the animation starts.
                        if (!Start(_ped, StringTable.aPx(), StringTable.aPY(), false)) return false;
                        Anchor();
                    }
                    _state = 1;
                    _deadline = now + _enterMs;
                    break;

                case 1: // ---- Idle holding phone; speak once ----------------------
                    // The result of Start is ignored here, so an unloaded idle dictionary skips
                    // the idle animation but the stage still advances.
                    if (!_useScenario) Start(_ped, StringTable.aPy(), StringTable.aPZ(), true);
                    // _spoke keeps speech to a single line even if this stage is run again.
                    if (!_spoke && _speeches != null && _speeches.Length > 0)
                    {
                        PedSpeech.PlaySpeech(_ped, _speeches[Rng.Next(_speeches.Length)], StringTable.kF());
                        _spoke = true;
                    }
                    _state = 2;
                    _deadline = now + _idleMs;
                    break;

                case 2: // ---- Exit ------------------------------------------------
                    // Scenario mode exits by clearing tasks instead of playing an exit clip.
                    if (_useScenario)
                        _ped.Task.ClearAll();
                    else
                        Start(_ped, StringTable.aPz(), StringTable.apA(), false);
                    _state = 3;
                    _deadline = now + _exitMs;
                    break;

                // Reached once the exit deadline passes after state 3 is set.
                default:
                    End();
                    return true;
            }
            return false;
        }

        private void Anchor() => _anchor.Attach(_ped);

        private void End() => _anchor.Remove();

        /// <summary>
        /// Requests the dictionary and checks it in the same call, so the first call for an
        /// unloaded dictionary usually returns false and the caller must retry. The flags are 1
        /// when holdLast is set and 0 otherwise.
        /// </summary>
        private static bool Start(GTA.Ped ped, string dict, string clip, bool holdLast)
        {
            Function.Call(Hash.REQUEST_ANIM_DICT, dict);
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict)) return false;
            int flags = holdLast ? 1 : 0;
            Function.Call(Hash.TASK_PLAY_ANIM, ped.Handle, dict, clip,
                          4f, -4f, -1, flags, 0f,
                          false, false, false);
            return true;
        }
    }
}
