/*
 * Runs a two-ped animation test as a timed state. OnEnter checks both peds, blocks their event
 * reactions and requests both anim dicts. Each Process tick then routes by the spec's mode. In
 * sync-scene mode the scene is created once both dicts load, each ped joins at creation or after
 * its own delay, the start phase is applied once, and the state ends when the phase reaches
 * EndPhase or the peds fail to show up in the scene. In task mode each ped gets a plain anim task
 * after its delay, and the state ends when both report finished. In either mode a dict still
 * unloaded at the timeout ends the test, and OnExit disposes the scene and releases both peds.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.DevTools;
using InteractV.Helpers;
using InteractV.Configuration;
using InteractV.Runtime;
using Localization;

namespace AnimationStates
{
    /// <summary>
    /// Dev-tool-only test state that drives two peds through one anim pair,
    /// either inside a synchronized GTA scene or as two separately played anims.
    /// </summary>
    internal sealed class AnimTestState : StateBase
    {
        public override string DisplayName { get { return StringTable.AnimTestDisplayName(); } }
        public override Color DebugColor { get { return Color.Cyan; } }

        /// <summary>
        /// Passed to the base state as its budget: 120000 ms, two minutes.
        /// </summary>
        private const int BUDGET_MS = 120000;
        // How long the dict requests get before the test gives up on a dict that
        // never loads.
        private const int DICT_TIMEOUT_MS = 15000;

        private readonly Ped _secondary;
        private readonly Config _config;
        private readonly AnimTestSpec _spec;
        private readonly Vector3 _anchor;
        private readonly float _heading;

        /// <summary>
        /// -1 means no scene yet. ProcessSyncScene creates the scene while it is negative, and
        /// OnExit only disposes a non-negative id.
        /// </summary>
        private int _sceneId = -1;
        /// <summary>
        /// Time of scene creation. Every actor's DelayMs in sync mode is measured from here.
        /// </summary>
        private int _createdAt;
        /// <summary>
        /// Reset whenever a ped is added. ProcessSyncScene waits 800 ms past this before judging
        /// scene membership or the start phase.
        /// </summary>
        private int _lastAddedAt;
        private bool _openerStarted;
        private bool _secondaryStarted;
        private bool _reachedStart;
        private bool _endReached;
        /// <summary>
        /// Ensures the start phase is written exactly once, on the first tick that adds a ped.
        /// </summary>
        private bool _startPhaseApplied;
        private bool _dictsReady;
        /// <summary>
        /// Set in OnEnter. The dict timeout in both modes counts from here, not from later
        /// requests.
        /// </summary>
        private int _spawnedAt;
        private bool _openerPlayed;
        private bool _secondaryPlayed;
        /// <summary>
        /// In task mode these first hold the moment both dicts became ready, which is the delay
        /// baseline. Once an anim is played they hold the play time, so Elapsed gives how long the
        /// anim has run.
        /// </summary>
        private int _openerFiredAt;
        private int _secondaryFiredAt;

        public AnimTestState(Ped p, Ped secondary, Config cfg, AnimTestSpec spec, Vector3 anchor, float heading)
            : base(p, BUDGET_MS)
        {
            _secondary = secondary;
            _config = cfg;
            // Clone so a later dev edit cannot mutate what this running scene uses.
            _spec = spec.Clone();
            _anchor = anchor;
            _heading = heading;
        }

        public override void OnEnter()
        {
            // A missing ped ends the state before any events are blocked or dicts requested, so
            // OnExit has little to undo.
            if (Ped == null || !Ped.Exists() || _secondary == null || !_secondary.Exists())
            {
                IsDone = true;
                return;
            }

            BlockPermanentEventsForState();
            // Both peds stop reacting to world events for the length of the test; OnExit turns
            // this back off for each ped that still exists.
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _secondary.Handle, true);

            // Starts loading early. The same requests repeat every tick until both dicts report
            // ready.
            RequestDict(_spec.ActorA.Dict);
            RequestDict(_spec.ActorB.Dict);
            _spawnedAt = Game.GameTime;

            Status = _spec.Mode == AnimTestMode.SyncScene
                ? StringTable.AnimTestSyncLoadingStatus()
                : StringTable.AnimTestLoadingStatus();
        }

        public override void Process()
        {
            // A ped that dies mid-test also ends it, in either mode.
            if (Ped == null || !Ped.Exists() || _secondary == null || !_secondary.Exists()
                || Ped.IsDead || _secondary.IsDead)
            {
                IsDone = true;
                return;
            }

            if (_spec.Mode == AnimTestMode.SyncScene)
            {
                ProcessSyncScene();
                return;
            }
            ProcessTaskAnims();
        }

        private void ProcessSyncScene()
        {
            // Until a scene exists, each tick only polls the dicts. The scene is created on the
            // tick both load, and the rest of that tick is skipped.
            if (_sceneId < 0)
            {
                if (!TryDictsReady()) return;
                CreateScene();
                return;
            }

            TickStaggeredStart();

            // && binds tighter than ||, so this is true when either ped that has been added is
            // currently in the scene.
            bool inScene = _openerStarted && SyncSceneUtils.IsPedInScene(Ped)
                || _secondaryStarted && SyncSceneUtils.IsPedInScene(_secondary);
            // Fails only after both peds were added and 800 ms have passed since the last add.
            // Example: second ped added at 1000 ms, so the check can first fire at 1800 ms.
            if (!inScene && _openerStarted && _secondaryStarted && Elapsed(_lastAddedAt) >= 800)
            {
                DebugUtils.Log(_config, string.Format(StringTable.AnimTestNotInSceneLog(),
                    _sceneId, Describe()));
                Status = StringTable.AnimTestNotInSceneStatus();
                IsDone = true;
                return;
            }

            float phase = SyncSceneUtils.GetPhase(_sceneId);
            if (!_reachedStart)
            {
                // The 0.001 slack lets float rounding count: a StartPhase of 0.3 is reached at
                // phase 0.2999.
                _reachedStart = phase >= _spec.StartPhase - 0.001f;
                if (!_reachedStart)
                {
                    // While a ped is in the scene but the phase stays below the start, the test
                    // waits 800 ms after the last add and then ends with only a log line, leaving
                    // the previous status.
                    if (inScene && Elapsed(_lastAddedAt) >= 800)
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.AnimTestStartNotReachedLog(),
                            _spec.StartPhase, phase, Describe()));
                        IsDone = true;
                    }
                    return;
                }
            }

            // The end check runs only after the start phase was reached, so a scene that starts
            // below StartPhase cannot end early.
            if (phase >= _spec.EndPhase && !_endReached)
            {
                _endReached = true;
                DebugUtils.Log(_config, string.Format(StringTable.AnimTestEndReachedLog(),
                    phase, _spec.EndPhase, Describe()));
                Status = StringTable.AnimTestEndReachedStatus();
                IsDone = true;
                return;
            }

            Status = string.Format(StringTable.AnimTestSceneStatus(),
                _sceneId, phase, _spec.EndPhase, _spec.ActorA.Anim, _spec.ActorB.Anim);
        }

        private bool TryDictsReady()
        {
            RequestDict(_spec.ActorA.Dict);
            RequestDict(_spec.ActorB.Dict);
            bool onReady = AnimUtils.IsDictReady(_spec.ActorA.Dict);
            bool otherReady = AnimUtils.IsDictReady(_spec.ActorB.Dict);
            if (onReady & otherReady)
            {
                return true;
            }

            // Measured from OnEnter. The log lists only the dicts that are still not ready.
            if (Elapsed(_spawnedAt) >= DICT_TIMEOUT_MS)
            {
                string missing = (onReady ? StringTable.BlankText() : StringTable.TextSlot51() + _spec.ActorA.Dict)
                    + (otherReady ? StringTable.BlankText() : StringTable.TextSlot51() + _spec.ActorB.Dict);
                DebugUtils.Log(_config, StringTable.AnimTestDictTimeoutPrefix() + missing + StringTable.AnimTestDictTimeoutSuffix());
                Status = StringTable.AnimTestDictTimeoutStatus();
                IsDone = true;
            }
            return false;
        }

        private void CreateScene()
        {
            // The scene sits at the anchor and heading given to the constructor; the spec's anchor
            // offsets are only logged below.
            Vector3 sceneOrigin = _anchor;
            float sceneRotation = _heading;
            _sceneId = SyncSceneUtils.Create(
                sceneOrigin,
                sceneRotation,
                true);

            _createdAt = Game.GameTime;
            _lastAddedAt = _createdAt;
            bool startedNow = false;

            // When called from ProcessSyncScene both dicts are already ready, so the delay
            // decides. Actors with a positive delay are left for TickStaggeredStart.
            if (_spec.ActorA.DelayMs <= 0f && AnimUtils.IsDictReady(_spec.ActorA.Dict))
            {
                SyncSceneUtils.AddPed(_sceneId, Ped,
                    _spec.ActorA.Dict, _spec.ActorA.Anim, _spec.ActorA.Flags, true);
                _openerStarted = true;
                startedNow = true;
            }
            if (_spec.ActorB.DelayMs <= 0f && AnimUtils.IsDictReady(_spec.ActorB.Dict))
            {
                SyncSceneUtils.AddPed(_sceneId, _secondary,
                    _spec.ActorB.Dict, _spec.ActorB.Anim, _spec.ActorB.Flags, true);
                _secondaryStarted = true;
                startedNow = true;
            }

            // Clamps the start phase to 0..1, e.g. 1.3 becomes 1 and -0.2 becomes 0.
            float phase = _spec.StartPhase < 0f ? 0f : _spec.StartPhase > 1f ? 1f : _spec.StartPhase;
            // Any rate at or below 0.01, including zero or a negative value, falls back to normal
            // speed 1; 0.5 is kept.
            float rate = _spec.SceneRate <= 0.01f ? 1f : _spec.SceneRate;
            Function.Call(Hash.SET_SYNCHRONIZED_SCENE_RATE, _sceneId, rate);
            // The phase is written only if a ped joined now; otherwise the first late add in
            // TickStaggeredStart writes it.
            if (startedNow)
            {
                Function.Call(Hash.SET_SYNCHRONIZED_SCENE_PHASE, _sceneId, phase);
                _startPhaseApplied = true;
            }
            DebugUtils.Log(_config, string.Format(StringTable.AnimTestSceneOriginLog(),
                _sceneId, _spec.Anchor, sceneOrigin.X, sceneOrigin.Y, sceneOrigin.Z)
                + string.Format(StringTable.AnimTestSceneRotationLog(),
                sceneRotation, _spec.AnchorOffsetForward, _spec.AnchorOffsetRight, _spec.AnchorOffsetUp)
                + string.Format(StringTable.AnimTestScenePhaseLog(),
                phase, _spec.EndPhase, rate, Describe()));

            Status = StringTable.AnimTestSceneStartedStatus();
        }

        private void TickStaggeredStart()
        {
            // Delays count from scene creation. With ActorA at 500 and ActorB at 1500, they join
            // about 500 and 1500 ms after creation, and both are added on the same tick if both
            // are due.
            bool dueOpener = !_openerStarted
                && Elapsed(_createdAt) >= _spec.ActorA.DelayMs
                && AnimUtils.IsDictReady(_spec.ActorA.Dict);
            bool dueSecondary = !_secondaryStarted
                && Elapsed(_createdAt) >= _spec.ActorB.DelayMs
                && AnimUtils.IsDictReady(_spec.ActorB.Dict);

            if (!dueOpener && !dueSecondary) return;

            // Captured before the add so the log shows how far the scene ran without the late ped;
            // -1 when there is no scene id.
            float phaseBefore = _sceneId >= 0 ? SyncSceneUtils.GetPhase(_sceneId) : -1f;
            if (dueOpener)
            {
                SyncSceneUtils.AddPed(_sceneId, Ped,
                    _spec.ActorA.Dict, _spec.ActorA.Anim, _spec.ActorA.Flags, true);
                _openerStarted = true;
            }
            if (dueSecondary)
            {
                SyncSceneUtils.AddPed(_sceneId, _secondary,
                    _spec.ActorB.Dict, _spec.ActorB.Anim, _spec.ActorB.Flags, true);
                _secondaryStarted = true;
            }
            // Restarts the 800 ms grace window that ProcessSyncScene uses before its membership
            // and start-phase checks.
            _lastAddedAt = Game.GameTime;

            if (!_startPhaseApplied)
            {
                float phase = _spec.StartPhase < 0f ? 0f : _spec.StartPhase > 1f ? 1f : _spec.StartPhase;
                Function.Call(Hash.SET_SYNCHRONIZED_SCENE_PHASE, _sceneId, phase);
                _startPhaseApplied = true;
            }

            DebugUtils.Log(_config, string.Format(StringTable.AnimTestLateStartLog(),
                _sceneId, phaseBefore, _spec.ActorA.Anim, _spec.ActorB.Anim));
        }

        /// <summary>
        /// Task mode needs no scene: each ped gets its own anim task, and the pair is only loosely
        /// timed through the shared baseline.
        /// </summary>
        private void ProcessTaskAnims()
        {
            if (!_dictsReady)
            {
                RequestDict(_spec.ActorA.Dict);
                RequestDict(_spec.ActorB.Dict);
                // On the tick both dicts become ready, only the baseline is recorded; the first
                // anim can play on the next tick.
                if (AnimUtils.IsDictReady(_spec.ActorA.Dict) && AnimUtils.IsDictReady(_spec.ActorB.Dict))
                {
                    _dictsReady = true;
                    _openerFiredAt = Game.GameTime;
                    // Both delays count from the same moment, so the gap between the two anims is
                    // the difference between their DelayMs values.
                    _secondaryFiredAt = _openerFiredAt;
                    return;
                }

                if (Elapsed(_spawnedAt) >= DICT_TIMEOUT_MS)
                {
                    string missing = (AnimUtils.IsDictReady(_spec.ActorA.Dict) ? StringTable.BlankText() : StringTable.TextSlot51() + _spec.ActorA.Dict)
                        + (AnimUtils.IsDictReady(_spec.ActorB.Dict) ? StringTable.BlankText() : StringTable.TextSlot51() + _spec.ActorB.Dict);
                    DebugUtils.Log(_config, StringTable.AnimTestDictTimeoutPrefix() + missing + StringTable.AnimTestDictTimeoutSuffix());
                    Status = StringTable.AnimTestDictTimeoutStatus();
                    IsDone = true;
                }
                return;
            }

            if (!_openerPlayed && Elapsed(_openerFiredAt) >= _spec.ActorA.DelayMs)
            {
                PlayAnim(Ped, _spec.ActorA);
                _openerPlayed = true;
                _openerFiredAt = Game.GameTime;
            }
            if (!_secondaryPlayed && Elapsed(_secondaryFiredAt) >= _spec.ActorB.DelayMs)
            {
                PlayAnim(_secondary, _spec.ActorB);
                _secondaryPlayed = true;
                _secondaryFiredAt = Game.GameTime;
            }

            if (!_openerPlayed || !_secondaryPlayed)
            {
                Status = StringTable.AnimTestWaitingDelayStatus();
                return;
            }

            // Each finish check gets the time since that ped's anim was played plus EndPhase; how
            // these combine is left to AnimUtils.
            bool openerDone = AnimUtils.IsAnimFinished(Ped, _spec.ActorA.Dict, _spec.ActorA.Anim, Elapsed(_openerFiredAt), _spec.EndPhase);
            bool secondaryDone = AnimUtils.IsAnimFinished(_secondary, _spec.ActorB.Dict, _spec.ActorB.Anim, Elapsed(_secondaryFiredAt), _spec.EndPhase);
            // The state ends only when both report finished. Until then the status marks each side
            // as done or playing.
            if (openerDone & secondaryDone)
            {
                DebugUtils.Log(_config, StringTable.AnimTestFinishedPrefix() + _spec.ActorA.Anim + StringTable.AnimPairSeparator()
                    + _spec.ActorB.Anim + StringTable.AnimTestFinishedSuffix() + Describe());
                Status = StringTable.AnimTestFinishedStatus();
                IsDone = true;
                return;
            }

            Status = StringTable.AnimTestPlayingPrefix() + _spec.ActorA.Anim + StringTable.TextSlot51()
                + (openerDone ? StringTable.AnimDoneMark() : StringTable.AnimPlayingMark())
                + StringTable.AnimPairSeparator() + _spec.ActorB.Anim + StringTable.TextSlot51()
                + (secondaryDone ? StringTable.AnimDoneMark() : StringTable.AnimPlayingMark());
        }

        private static void PlayAnim(Ped ped, AnimTestActor actor)
        {
            // Blend in 8, blend out -8, duration -1 (play the clip's own length), with the actor's
            // flags and speed as the playback rate.
            Function.Call(Hash.TASK_PLAY_ANIM, ped.Handle, actor.Dict, actor.Anim,
                8f, -8f, -1, actor.Flags, actor.Speed, false, false, false);
        }

        /// <summary>
        /// Null or empty names are skipped, and a request is only sent while the dict is unloaded,
        /// so this can be called every tick.
        /// </summary>
        private static void RequestDict(string dict)
        {
            if (string.IsNullOrEmpty(dict)) return;

            if (!AnimUtils.IsDictReady(dict))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, dict);
            }
        }

        /// <summary>
        /// Game time is in milliseconds, so this is milliseconds since the given stamp.
        /// </summary>
        private static int Elapsed(int since)
        {
            return Game.GameTime - since;
        }

        /// <summary>
        /// Builds the log suffix with both actors' settings. A ped not yet added is reported as not
        /// in scene, whatever the game says.
        /// </summary>
        private string Describe()
        {
            string openerIn = _openerStarted && SyncSceneUtils.IsPedInScene(Ped)
                ? StringTable.InSceneMark() : StringTable.NotInSceneMark();
            string secondaryIn = _secondaryStarted && SyncSceneUtils.IsPedInScene(_secondary)
                ? StringTable.InSceneMark() : StringTable.NotInSceneMark();
            return string.Format(StringTable.AnimTestActorADescription(),
                    _spec.Mode, _sceneId, _spec.ActorA.Dict, _spec.ActorA.Anim, _spec.ActorA.Flags,
                    _spec.ActorA.Speed, _spec.ActorA.DelayMs, openerIn)
                + string.Format(StringTable.AnimTestActorBDescription(),
                    _spec.ActorB.Dict, _spec.ActorB.Anim, _spec.ActorB.Flags,
                    _spec.ActorB.Speed, _spec.ActorB.DelayMs, secondaryIn);
        }

        public override void OnExit()
        {
            // The scene is disposed before tasks are cleared. The id is reset so a second OnExit
            // does not dispose it again.
            if (_sceneId >= 0)
            {
                Function.Call(Hash.DISPOSE_SYNCHRONIZED_SCENE, _sceneId);
                _sceneId = -1;
            }

            if (Ped != null && Ped.Exists())
            {
                Ped.Task.ClearAll();
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, false);
            }
            if (_secondary != null && _secondary.Exists())
            {
                _secondary.Task.ClearAll();
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _secondary.Handle, false);
                // Only the secondary ped has BlockPermanentEvents reset here; the primary ped's
                // flag from BlockPermanentEventsForState is left to the base class.
                _secondary.BlockPermanentEvents = false;
            }
        }
    }
}
