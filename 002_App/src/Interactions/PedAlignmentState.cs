/*
 * Runs a two-ped synchronized animation as a per-tick state. Process first moves Other through an
 * intro clip into a looping hold clip, then drives Ped through one of three modes. While aligning,
 * a PedAligner walks Ped to where its approach clip begins beside Other. Once CompareAnchors
 * reports the pair aligned, Ped plays that clip alone in a solo scene at the offset midpoint
 * anchor, and past EndPhase both peds move into one paired scene that runs until a tuned exit
 * phase. Scene ids use -1 for none, tuning values are re-read each tick so edits apply live, and
 * HandleCommand lets a user pause, nudge, restart or cancel.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;

namespace Interactions
{
    /// <summary>
    /// Synchronized two-ped scene. Other plays its intro clip and settles into a held loop, Ped is aligned
    /// beside it, plays its own solo approach scene, and then both peds are put into one paired scene.
    /// </summary>
    internal class PedAlignmentState : InteractV.Runtime.StateBase
    {
        /// <summary>Arrival threshold handed to the aligner.</summary>
        private const float ArrivalThreshold = 0.05f;
        /// <summary>
        /// Passed unchanged to the PedAligner constructor in StartAligner.
        /// </summary>
        private const float AlignerHeadway = 4.0f;

        /// <summary>Phase at which a clip or the solo scene counts as finished.</summary>
        private const float EndPhase = 0.95f;

        /// <summary>
        /// Flag values for TASK_PLAY_ANIM: the intro clip plays once with 0, while the hold clip is
        /// started with 1 so it loops until Other is put into the paired scene.
        /// </summary>
        private const int AnimFlagNone = 0;
        private const int AnimFlagLoop = 1;

        /// <summary>
        /// The second ped; Ped comes from the base state. Both are checked for existence on every
        /// Process tick.
        /// </summary>
        private readonly GTA.Ped other;
        private readonly InteractV.Configuration.Config config;

        /// <summary>
        /// Other's progress through intro and hold; only UpdateOtherStep advances it, and Cancel
        /// resets it to Hold.
        /// </summary>
        private AlignStep step;
        /// <summary>
        /// Selects which of Ped's phases Process dispatches to; it starts at Aligning, the enum
        /// default.
        /// </summary>
        private SceneMode mode;

        /// <summary>
        /// Null until StartAligner runs, and null again once the aligner reports Aligned or the
        /// pair is found misaligned; alignerStarted keeps it from being started twice.
        /// </summary>
        private InteractV.Helpers.PedAligner aligner;
        private bool aligned;
        /// <summary>
        /// Refreshed by CompareAnchors on each aligning tick and again in StartSoloScene; DrawDebug
        /// reads its anchors, midpoint and IsAligned.
        /// </summary>
        private global::App.PhoneSettings.PursuitGeometry.PairAlignment pairing;

        /// <summary>
        /// Midpoint of the last aligned pairing; ResolveScenePose offsets it by tuning values to
        /// get the scene origin.
        /// </summary>
        private global::App.PhoneSettings.PursuitGeometry.PositionHeading anchor;
        private GTA.Math.Vector3 scenePosition;
        private float sceneHeading;
        /// <summary>
        /// Last origin written to the engine. Each tick it is compared against the freshly resolved
        /// pose, so the origin is reset only when the tuned offset actually changes.
        /// </summary>
        private GTA.Math.Vector3 appliedPosition;
        private float appliedHeading;
        /// <summary>
        /// Game time when the current scene started, used for the 800 ms grace period before a
        /// scene counts as not taking effect.
        /// </summary>
        private int sceneStartTime;
        private bool phaseReached;
        private bool exitTriggered;
        /// <summary>
        /// Scene ids, where -1 means no scene; both Dispose methods reset them to -1 after
        /// detaching.
        /// </summary>
        private int pairedScene = -1;
        private int soloScene = -1;
        private float sceneRate = 1f;
        private string pedClip;
        private bool alignerStarted;
        /// <summary>
        /// Last rate and start phase sent to the engine; a value of -1 forces the next comparison
        /// to differ, so the value is written again.
        /// </summary>
        private float appliedRate = -1f;
        private float appliedStartPhase = -1f;
        /// <summary>
        /// Pose snapshots taken when a scene starts, logged once on entry to show how far each ped
        /// was snapped.
        /// </summary>
        private GTA.Math.Vector3 pedStartPosition;
        private float pedStartHeading;
        private bool pairedEntryLogged;
        private GTA.Math.Vector3 otherStartPosition;
        private float otherStartHeading;
        private GTA.Math.Vector3 soloStartPosition;
        private float soloStartHeading;
        private bool soloEntryLogged;
        private bool paused;
        /// <summary>
        /// Throttle timestamps so the waiting and misalignment logs fire at most about once per
        /// second; the intro, hold and aligning waits share lastWaitLogTime.
        /// </summary>
        private int nextInvalidLogTime;
        /// <summary>
        /// Ensures a failing label draw is logged only once instead of on every frame.
        /// </summary>
        private bool labelErrorLogged;
        private int lastWaitLogTime;
        public override string DisplayName { get { return Localization.StringTable.GetString12105(); } }
        public override System.Drawing.Color DebugColor { get { return System.Drawing.Color.HotPink; } }
        /// <summary>
        /// Stores Other and the config; no engine state is touched until OnEnter.
        /// </summary>
        public PedAlignmentState(GTA.Ped ped, int duration, GTA.Ped otherPed, InteractV.Configuration.Config cfg) : base(ped, duration)
        {
            other = otherPed;
            config = cfg;
        }
        public override void OnEnter()
        {
            // A missing ped ends the state before any events are blocked or tasks cleared.
            if (Ped == null || !Ped.Exists() || other == null || !other.Exists()) { IsDone = true; return; }
            BlockPermanentEventsForState();
            // Both peds get non-temporary event blocking so they do not react while posed;
            // ReleaseOther undoes this for Other only.
            GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, other.Handle, true);
            GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, AnimDictionary);
            // The approach clip is picked here, before tasks are cleared, from the current
            // positions of the two peds, and it stays fixed for the rest of the state.
            pedClip = ChooseApproachClip();
            other.Task.ClearAll();
            Ped.Task.ClearAll();
            step = AlignStep.Begin;
            // Other is made unarmed. Ped is given a pistol if it is unarmed and then equips it
            // visibly, and it is switched back to unarmed once the aligner reports Aligned.
            GTA.Native.Function.Call(GTA.Native.Hash.SET_CURRENT_PED_WEAPON,
                                     other.Handle, (uint)GTA.WeaponHash.Unarmed, true);
            ArmPed();
            GTA.Native.Function.Call(GTA.Native.Hash.SET_CURRENT_PED_WEAPON,
                                     Ped.Handle, (uint)GTA.WeaponHash.Pistol, true);
            GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_CURRENT_WEAPON_VISIBLE, Ped.Handle, true, false, false, false);
            InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12106(), Ped.Handle, other.Handle)
                + Localization.StringTable.bdq() + pedClip + Localization.StringTable.GetString12107() + OtherHoldClip
                + Localization.StringTable.GetString12108());
            Status = Localization.StringTable.GetString12109();
            // Start time for the first wait; UpdateOtherStep starts the intro clip on the next
            // tick, with step at Begin.
            sceneStartTime = GTA.Game.GameTime;
        }

        public override void Process()
        {
            // Death or removal of either ped ends the state on any tick, in any mode.
            if (Ped == null || !Ped.Exists() || other == null || !other.Exists() || Ped.IsDead || other.IsDead) { IsDone = true; return; }
            // Nothing advances until the dictionary is loaded; the request is repeated every tick
            // until then.
            if (!GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, AnimDictionary)) { GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, AnimDictionary); return; }

            // Other's step machine runs every tick, even during the scene modes; once step is
            // Finished it matches no case and does nothing.
            UpdateOtherStep();
            if (IsDone) return;
            switch (mode)
            {
                case SceneMode.Aligning: UpdateAligning(); break;
                case SceneMode.SoloScene: UpdateSoloScene(); break;
                case SceneMode.PairedScene: UpdatePairedScene(); break;
            }

            // The overlay is drawn after the mode update so it shows this tick's pairing and scene
            // phase; it draws nothing unless tuning is enabled.
            DrawDebug();
        }

        /// <summary>Drives Other through its intro clip into the held loop.</summary>
        private void UpdateOtherStep()
        {
            // Steps run Begin, Approach, Hold, Finished, with at most one transition per tick.
            // Approach waits for the intro to be playing and to reach EndPhase; Hold only waits
            // until the engine reports the loop as playing.
            switch (step)
            {
                case AlignStep.Begin:
                    // Blend-in 8 and blend-out -8, with a duration of -1 so the clip runs its own
                    // length.
                    GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM, other.Handle, AnimDictionary, OtherIntroClip,
                                             8f, -8f, -1, AnimFlagNone, 0f, false, false, false);
                    step = AlignStep.Approach;
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12110(), Ped.Handle, other.Handle, OtherIntroClip));
                    Status = Localization.StringTable.GetString12111();
                    return;
                case AlignStep.Approach:
                    // The task may not show as playing at once, so Approach just waits, logging at
                    // most once per second together with the dictionary state.
                    if (!GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_ENTITY_PLAYING_ANIM, other.Handle, AnimDictionary, OtherIntroClip, 3))
                    {
                        if (GTA.Game.GameTime - lastWaitLogTime > 1000)
                        {
                            lastWaitLogTime = GTA.Game.GameTime;
                            bool dictLoaded = GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, AnimDictionary);
                            InteractV.Helpers.DebugUtils.Log(config,
                                string.Format(Localization.StringTable.GetString12112(), Ped.Handle, other.Handle, OtherIntroClip)
                              + string.Format(Localization.StringTable.GetString12113(), dictLoaded, Status));
                        }
                        return;
                    }
                    // Clip time is the 0 to 1 phase. At 0.95 or more the intro counts as done and
                    // the looping hold clip starts, so Other goes straight from intro into hold.
                    if (GTA.Native.Function.Call<float>(GTA.Native.Hash.GET_ENTITY_ANIM_CURRENT_TIME, other.Handle, AnimDictionary, OtherIntroClip) >= EndPhase)
                    {
                        step = AlignStep.Hold;
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM, other.Handle, AnimDictionary, OtherHoldClip,
                                                 8f, -8f, -1, AnimFlagLoop, 0f, false, false, false);
                        InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12114(), Ped.Handle, other.Handle, OtherHoldClip));
                        Status = Localization.StringTable.GetString12115();
                    }
                    return;
                case AlignStep.Hold:
                    // Hold becomes Finished as soon as the loop is seen playing, and the loop
                    // keeps running after that; Ped's alignment waits for Finished.
                    if (!GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_ENTITY_PLAYING_ANIM, other.Handle, AnimDictionary, OtherHoldClip, 3))
                    {
                        if (GTA.Game.GameTime - lastWaitLogTime > 1000)
                        {
                            lastWaitLogTime = GTA.Game.GameTime;
                            InteractV.Helpers.DebugUtils.Log(config,
                                string.Format(Localization.StringTable.GetString12116(), Ped.Handle, other.Handle, OtherHoldClip)
                              + Localization.StringTable.GetString12117() + Status + Localization.StringTable.GetString12118());
                        }
                        return;
                    }
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12119(), other.Handle, OtherHoldClip));
                    step = AlignStep.Finished;
                    return;
            }
        }

        /// <summary>Alignment only. The scene is not created until both peds agree.</summary>
        private void UpdateAligning()
        {
            // Ped does not move until Other is holding.
            if (step != AlignStep.Finished) { Status = string.Format(Localization.StringTable.GetString12120(), step); return; }

            // StartAligner runs once per alignment attempt; StartSoloScene and Cancel clear
            // alignerStarted to force a new one.
            if (!alignerStarted) StartAligner();

            // Recomputed every tick so the debug overlay tracks the live pair geometry while Ped
            // walks.
            pairing = global::App.PhoneSettings.PursuitGeometry.CompareAnchors(Ped, AnimDictionary, pedClip, 0f,
                                             other, AnimDictionary, OtherSceneClip,
                                             InteractV.Runtime.StateTuning.Get(Localization.StringTable.WD()));
            if (aligner != null)
            {
                // Failed ends the whole state and Moving only reports the distance. Aligned drops
                // the aligner, clears Ped's tasks and switches Ped to unarmed. Any other status
                // falls through to the aligned check.
                switch (aligner.Update())
                {
                    case InteractV.Helpers.PedAligner.Status.Failed:
                        InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12121(), Ped.Handle)
                            + Localization.StringTable.BtF() + aligner.FailureReason + Localization.StringTable.GetString12122());
                        Status = Localization.StringTable.Cmd(); IsDone = true; return;
                    case InteractV.Helpers.PedAligner.Status.Moving:
                        Status = string.Format(Localization.StringTable.GetString12124(), aligner.DistanceToSpot);
                        return;
                    case InteractV.Helpers.PedAligner.Status.Aligned:
                        InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12125(), Ped.Handle, aligner.PoseReport()));
                        // With aligner null and aligned true, later ticks go straight on to
                        // StartSoloScene.
                        aligner = null; aligned = true;
                        Ped.Task.ClearAll();
                        GTA.Native.Function.Call(GTA.Native.Hash.SET_CURRENT_PED_WEAPON,
                                                 Ped.Handle, (uint)GTA.WeaponHash.Unarmed, true);
                        break;
                }
            }
            if (!aligned) return;

            if (step != AlignStep.Finished)
            {
                if (GTA.Game.GameTime - lastWaitLogTime > 1000)
                {
                    lastWaitLogTime = GTA.Game.GameTime;
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12126(), Ped.Handle, other.Handle)
                        + string.Format(Localization.StringTable.GetString12127(), (object)step));
                }
                return;
            }

            StartSoloScene();
        }

        /// <summary>Re-checks the pair and, once it is aligned, starts Ped's solo scene at the midpoint anchor.</summary>
        private void StartSoloScene()
        {
            // This same tuning value is passed to CompareAnchors here and in UpdateAligning and to
            // ComputeAnchorPoint, and it is also read as the paired scene's start phase and
            // required phase.
            float sharedDistance = InteractV.Runtime.StateTuning.Get(Localization.StringTable.WD());
            pairing = global::App.PhoneSettings.PursuitGeometry.CompareAnchors(Ped, AnimDictionary, pedClip, 0f,
                                             other, AnimDictionary, OtherSceneClip,
                                             sharedDistance);
            // IsAligned alone decides; the 0.10 and 5.0 below are only written into the log text.
            if (!pairing.IsAligned)
            {
                if (GTA.Game.GameTime >= nextInvalidLogTime)
                {
                    nextInvalidLogTime = GTA.Game.GameTime + 1000;
                    InteractV.Helpers.DebugUtils.Log(config,
                        string.Format(Localization.StringTable.GetString12128(), Ped.Handle, other.Handle)
                      + string.Format(Localization.StringTable.GetString12129(), pairing.Distance, 0.10f)
                      + string.Format(Localization.StringTable.GetString12130(), pairing.HeadingDelta, 5.0f)
                      + Localization.StringTable.GetString12131());
                }
                aligned = false;        // force fresh alignment once the geometry resolves
                alignerStarted = false;
                aligner = null;
                Status = string.Format(Localization.StringTable.GetString12132(), pairing.Distance, pairing.HeadingDelta);
                return;
            }

            // The midpoint becomes the anchor, and the applied pose is seeded from it so
            // ApplySceneOrigin does not set the origin again on the first scene tick.
            anchor = pairing.Midpoint;
            ResolveScenePose(out scenePosition, out sceneHeading);
            appliedPosition = scenePosition;
            appliedHeading = sceneHeading;
            // Ped's pose before the scene, logged once on the first tick it is in the scene.
            soloStartPosition = Ped.Position; soloStartHeading = Ped.Heading;
            soloEntryLogged = false;
            int scenePriority = InteractV.Runtime.StateTuning.GetInt(Localization.StringTable.WG());
            soloScene = InteractV.Helpers.SyncSceneUtils.Create(scenePosition, sceneHeading, true);
            InteractV.Helpers.SyncSceneUtils.AddPed(soloScene, Ped, AnimDictionary, pedClip, scenePriority, true);
            // The solo scene always starts at phase 0; if the user paused earlier, it starts with
            // rate 0 and stays frozen.
            GTA.Native.Function.Call(GTA.Native.Hash.SET_SYNCHRONIZED_SCENE_PHASE, soloScene, 0f);
            sceneRate = GetConfiguredRate();
            appliedRate = paused ? 0f : sceneRate;
            GTA.Native.Function.Call(GTA.Native.Hash.SET_SYNCHRONIZED_SCENE_RATE, soloScene, appliedRate);
            mode = SceneMode.SoloScene;
            // The last logged figure is the distance from Ped to where its clip starts, as given
            // by GET_ANIM_INITIAL_OFFSET_POSITION for this origin and heading.
            InteractV.Helpers.DebugUtils.Log(config,
                string.Format(Localization.StringTable.GetString12133(), Ped.Handle, soloScene, pedClip)
              + string.Format(Localization.StringTable.GetString12134(), pairing.Distance, pairing.HeadingDelta)
              + string.Format(Localization.StringTable.GetString12135(), scenePosition.X, scenePosition.Y)
              + string.Format(Localization.StringTable.GetString12136(), scenePosition.Z, sceneHeading, scenePriority)
              + string.Format(Localization.StringTable.GetString12137(),
                    Ped.Position.DistanceTo(GTA.Native.Function.Call<GTA.Math.Vector3>(
                        GTA.Native.Hash.GET_ANIM_INITIAL_OFFSET_POSITION, AnimDictionary, pedClip,
                        scenePosition.X, scenePosition.Y, scenePosition.Z, 0f, 0f, sceneHeading, 0f, 2))));
            Status = Localization.StringTable.GetString12138() + pedClip + Localization.StringTable.GetString12139();
            // Restarts the 800 ms grace window for UpdateSoloScene.
            sceneStartTime = GTA.Game.GameTime;
        }

        /// <summary>Ped's solo scene; once it reaches its end phase the paired scene takes over.</summary>
        private void UpdateSoloScene()
        {
            // If Ped is still not in the scene 800 ms after creation, the solo scene is detached
            // and the state ends.
            if (!InteractV.Helpers.SyncSceneUtils.IsPedInScene(Ped))
            {
                if (GTA.Game.GameTime - sceneStartTime < 800) return;   // let the scene take effect
                InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12140(), Ped.Handle, soloScene));
                DisposeSoloScene();
                IsDone = true;
                return;
            }
            // Origin and rate are brought in line with the tuning values before the phase is read,
            // so edits take effect while the clip plays.
            ApplySceneOrigin(soloScene);
            ApplySceneRate(soloScene);
            DrawSceneMarker();

            if (!soloEntryLogged)
            {
                soloEntryLogged = true;
                InteractV.Helpers.DebugUtils.Log(config,
                    string.Format(Localization.StringTable.GetString12141(), Ped.Handle)
                  + string.Format(Localization.StringTable.GetString12142(), soloStartPosition.DistanceTo(Ped.Position))
                  + string.Format(Localization.StringTable.GetString12143(), AngleDistance(soloStartHeading, Ped.Heading)));
            }

            // At 0.95 or more the paired scene starts, and StartPairedScene detaches the solo
            // scene itself.
            float phase = InteractV.Helpers.SyncSceneUtils.GetPhase(soloScene);
            if (phase >= EndPhase)
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12144(), Ped.Handle, pedClip, phase)
                    + Localization.StringTable.GetString12145());
                StartPairedScene();
            }
            else
            {
                // Until then the status line shows the current solo phase.
                Status = string.Format(Localization.StringTable.GetString12146(), phase);
            }
        }

        /// <summary>Gives Ped a pistol when it is unarmed.</summary>
        private void ArmPed()
        {
            // Only an unarmed Ped receives the pistol with 60 rounds; a Ped already holding
            // another weapon gets nothing here.
            if (Ped.Weapons.Current.Hash != GTA.WeaponHash.Unarmed) return;
            Ped.Weapons.Give(GTA.WeaponHash.Pistol, 60, false, true);
        }

        /// <summary>Picks Ped's approach clip from the tuning override or from the side of Other that Ped stands on.</summary>
        private string ChooseApproachClip()
        {
            // A positive tuning override forces the positive-side clip, a negative one forces the
            // negative-side clip, and zero falls back to the geometry below.
            int forced = InteractV.Runtime.StateTuning.GetInt(Localization.StringTable.WH());
            if (forced > 0) return PositiveSideClip;
            if (forced < 0) return NegativeSideClip;
            // Heading is in degrees with forward as (-sin, cos), so 0 degrees faces +Y and 90
            // degrees faces -X.
            float radians = other.Heading * 3.1415927f / 180f;
            GTA.Math.Vector3 forward = new GTA.Math.Vector3(-(float)System.Math.Sin(radians), (float)System.Math.Cos(radians), 0f);
            GTA.Math.Vector3 offset = Ped.Position - other.Position;
            forward.Z = 0f;
            offset.Z = 0f;
            // The 2D cross product of Other's forward vector and the offset to Ped picks the side.
            // Example: Other at heading 0 has forward (0,1); Ped at offset (1,0) gives 0*0 - 1*1 =
            // -1, so PositiveSideClip; an offset of (-1,0) gives +1, so NegativeSideClip. A cross
            // of zero, with Ped straight ahead or behind, also yields NegativeSideClip.
            if (!(forward.X * offset.Y - forward.Y * offset.X < 0f)) return NegativeSideClip;
            return PositiveSideClip;
        }

        /// <summary>Starts the aligner that walks Ped to the spot where its clip begins next to Other.</summary>
        private void StartAligner()
        {
            // Finds the anchor where Other stands for its scene clip, then the world point where
            // Ped's approach clip starts at phase 0 from that anchor.
            global::App.PhoneSettings.PursuitGeometry.PositionHeading stand = global::App.PhoneSettings.PursuitGeometry.ComputeAnchorPoint(
                other, AnimDictionary, OtherSceneClip, InteractV.Runtime.StateTuning.Get(Localization.StringTable.WD()));
            GTA.Math.Vector3 expected = global::App.PhoneSettings.PursuitGeometry.ResolvePoint(AnimDictionary, pedClip, stand, 0f);
            // The expected spot comes back in world coordinates from ResolvePoint and is converted
            // into Other's local frame, so the aligner gets X/Y along Other's own axes.
            GTA.Math.Vector3 localSpot = GTA.Native.Function.Call<GTA.Math.Vector3>(GTA.Native.Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS,
                                                  other.Handle, expected.X, expected.Y, expected.Z);
            // The heading Ped's clip starts at, expressed relative to Other's heading. Example: a
            // spot heading of 10 with Other at 350 gives 20.
            float spotHeading = global::App.PhoneSettings.PursuitGeometry.ResolveHeading(AnimDictionary, pedClip, stand, 0f);
            float headingError = SignedAngleDelta(spotHeading, other.Heading);
            // The local Y is passed before the local X, followed by ArrivalThreshold,
            // AlignerHeadway and the heading error.
            aligner = new InteractV.Helpers.PedAligner(
                Ped, other,
                localSpot.Y,
                true,
                localSpot.X, ArrivalThreshold,
                true,
                AlignerHeadway,
                headingError, 0f,
                true, false);
            alignerStarted = true;
            InteractV.Helpers.DebugUtils.Log(config,
                string.Format(Localization.StringTable.GetString12147(), Ped.Handle, pedClip)
              + string.Format(Localization.StringTable.GetString12148(), localSpot.X, localSpot.Y, spotHeading)
              + string.Format(Localization.StringTable.bTf(), Ped.Position.DistanceTo(expected)));
        }

        /// <summary>
        /// Signed difference a - b, folded into [-180, 180]. C# % keeps the sign of the dividend,
        /// so the raw result lies in (-360, 360) and one correction is enough. Example: a=10, b=350
        /// gives -340, plus 360 is 20; a=350, b=10 gives 340, minus 360 is -20.
        /// </summary>
        private static float SignedAngleDelta(float a, float b)
        {
            float delta = (a - b) % 360f;
            if (delta > 180f) delta -= 360f;
            if (delta < -180f) delta += 360f;
            return delta;
        }

        /// <summary>Puts both peds into the paired scene at the current anchor.</summary>
        private void StartPairedScene()
        {
            // Reads the tuning value that UpdatePairedScene later re-applies on change and also
            // treats as the phase the scene must reach.
            float startPhase = InteractV.Runtime.StateTuning.Get(Localization.StringTable.WD());
            // Fresh flags so a restart from ResetToPaired runs the reach and exit checks again.
            phaseReached = false;
            exitTriggered = false;
            // The anchor is the midpoint stored by StartSoloScene; resolving it again picks up any
            // offset edits made during the solo scene.
            ResolveScenePose(out scenePosition, out sceneHeading);
            appliedPosition = scenePosition;
            appliedHeading = sceneHeading;
            pairedScene = InteractV.Helpers.SyncSceneUtils.Create(scenePosition, sceneHeading, true);
            int pedPriority = InteractV.Runtime.StateTuning.GetInt(Localization.StringTable.WG());
            int otherPriority = InteractV.Runtime.StateTuning.GetInt(Localization.StringTable.Wg());
            // Snapshots for the one-time entry log that measures how far each ped moved into the
            // scene.
            pedStartPosition = Ped.Position;
            pedStartHeading = Ped.Heading;
            otherStartPosition = other.Position;
            otherStartHeading = other.Heading;
            pairedEntryLogged = false;
            // Other is added before Ped, each with its own tuned priority.
            InteractV.Helpers.SyncSceneUtils.AddPed(pairedScene, other, AnimDictionary, OtherSceneClip, otherPriority, true);
            InteractV.Helpers.SyncSceneUtils.AddPed(pairedScene, Ped, AnimDictionary, PedSceneClip, pedPriority, true);
            GTA.Native.Function.Call(GTA.Native.Hash.SET_SYNCHRONIZED_SCENE_PHASE, pairedScene, startPhase);
            appliedStartPhase = startPhase;
            // Same fallback as GetConfiguredRate: a rate of 0.01 or less becomes 1.
            float rate = InteractV.Runtime.StateTuning.Get(Localization.StringTable.Wb());
            if (rate <= 0.01f) rate = 1f;
            sceneRate = rate;
            appliedRate = paused ? 0f : rate;
            GTA.Native.Function.Call(GTA.Native.Hash.SET_SYNCHRONIZED_SCENE_RATE, pairedScene, appliedRate);
            // The solo scene is detached only after both peds have been added to the paired scene.
            DisposeSoloScene();
            mode = SceneMode.PairedScene;
            InteractV.Helpers.DebugUtils.Log(config,
                string.Format(Localization.StringTable.GetString12149(), Ped.Handle, PedSceneClip, OtherSceneClip, pairedScene)
              + string.Format(Localization.StringTable.GetString12150(), startPhase, rate, pedPriority, otherPriority)
              + string.Format(Localization.StringTable.GetString12151(), scenePosition.X, scenePosition.Y, scenePosition.Z, sceneHeading)
              + string.Format(Localization.StringTable.GetString12152(), other.Handle));
            Status = string.Format(Localization.StringTable.GetString12153(), startPhase);
            sceneStartTime = GTA.Game.GameTime;
        }

        /// <summary>Runs the paired scene until its configured exit phase.</summary>
        private void UpdatePairedScene()
        {
            // The state ends only when neither ped is in a scene after the 800 ms grace; as long
            // as one ped is still in the scene it keeps running.
            if (!InteractV.Helpers.SyncSceneUtils.IsPedInScene(other) && !InteractV.Helpers.SyncSceneUtils.IsPedInScene(Ped))
            {
                if (GTA.Game.GameTime - sceneStartTime < 800) return;
                InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12154(), Ped.Handle, pairedScene));
                IsDone = true;
                return;
            }
            ApplySceneOrigin(pairedScene);
            ApplySceneRate(pairedScene);
            DrawSceneMarker();

            // Changing the tuned start phase mid-scene jumps the scene to it and re-arms the reach
            // and exit checks; a change of 0.0001 or less is ignored.
            float startPhase = InteractV.Runtime.StateTuning.Get(Localization.StringTable.WD());
            if (System.Math.Abs(startPhase - appliedStartPhase) > 0.0001f)
            {
                GTA.Native.Function.Call(GTA.Native.Hash.SET_SYNCHRONIZED_SCENE_PHASE, pairedScene, startPhase);
                appliedStartPhase = startPhase;
                phaseReached = false;
                exitTriggered = false;
                InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12155(), pairedScene, startPhase));
            }

            // Logged once, and only after both peds are seen in the scene.
            if (!pairedEntryLogged && InteractV.Helpers.SyncSceneUtils.IsPedInScene(Ped) && InteractV.Helpers.SyncSceneUtils.IsPedInScene(other))
            {
                pairedEntryLogged = true;
                InteractV.Helpers.DebugUtils.Log(config,
                    string.Format(Localization.StringTable.GetString12156(), Ped.Handle)
                  + string.Format(Localization.StringTable.GetString12157(), pedStartPosition.DistanceTo(Ped.Position))
                  + string.Format(Localization.StringTable.GetString12158(), AngleDistance(pedStartHeading, Ped.Heading)));
                InteractV.Helpers.DebugUtils.Log(config,
                    string.Format(Localization.StringTable.GetString12159(), other.Handle)
                  + string.Format(Localization.StringTable.GetString12157(), otherStartPosition.DistanceTo(other.Position))
                  + string.Format(Localization.StringTable.GetString12160(), AngleDistance(otherStartHeading, other.Heading)));
            }

            float phase = InteractV.Helpers.SyncSceneUtils.GetPhase(pairedScene);
            // After a start or a jump, the scene must first reach the required phase, with 0.001
            // slack, before an exit can fire. Example: with 0.30 required, a phase of 0.2995
            // counts as reached because 0.2995 >= 0.299. If it is still short 800 ms after the
            // start, the state ends.
            if (!phaseReached)
            {
                float requiredPhase = InteractV.Runtime.StateTuning.Get(Localization.StringTable.WD());
                phaseReached = phase >= requiredPhase - 0.001f;
                if (!phaseReached)
                {
                    if (GTA.Game.GameTime - sceneStartTime >= 800)
                    {
                        InteractV.Helpers.DebugUtils.Log(config,
                            string.Format(Localization.StringTable.GetString12161(), Ped.Handle, requiredPhase)
                          + string.Format(Localization.StringTable.GetString12162(), phase));
                        IsDone = true;
                    }
                    return;
                }
            }

            // The exit phase is re-read every tick; exitTriggered keeps FinishScene from running
            // twice.
            float exitPhase = InteractV.Runtime.StateTuning.Get(Localization.StringTable.We());
            if (phase >= exitPhase && !exitTriggered)
            {
                exitTriggered = true;
                FinishScene();
                return;
            }
            // Until the exit, the status line shows the phase, the exit phase and both tuned
            // priorities.
            Status = string.Format(Localization.StringTable.GetString12163(), phase, exitPhase,
                InteractV.Runtime.StateTuning.GetInt(Localization.StringTable.WG()),
                InteractV.Runtime.StateTuning.GetInt(Localization.StringTable.Wg()));
        }

        /// <summary>
        /// Logs the final phase, detaches the paired scene, clears any ped still in it and ends the
        /// state.
        /// </summary>
        private void FinishScene()
        {
            float exitPhase = InteractV.Runtime.StateTuning.Get(Localization.StringTable.We());
            InteractV.Helpers.DebugUtils.Log(config,
                string.Format(Localization.StringTable.GetString12164(), Ped.Handle, InteractV.Helpers.SyncSceneUtils.GetPhase(pairedScene))
              + string.Format(Localization.StringTable.GetString12165(), exitPhase));
            DisposePairedScene();
            IsDone = true;
            Status = Localization.StringTable.GetString12166();
        }

        /// <summary>Manual scene controls: pause toggle, phase nudges, restart of the paired scene and cancel.</summary>
        internal void HandleCommand(SceneCommand command)
        {
            // soloScene is -1 whenever the mode is Aligning, so in that mode the scene commands
            // only set an error status.
            int scene = mode == SceneMode.PairedScene ? pairedScene : soloScene;
            switch (command)
            {
                // Flips the paused flag: pausing sets the rate to 0, and unpausing restores the
                // configured rate.
                case SceneCommand.ToggleDirection:
                    if (scene < 0)
                    {
                        Status = Localization.StringTable.GetString12167();
                        return;
                    }
                    paused = !paused;
                    sceneRate = GetConfiguredRate();
                    appliedRate = paused ? 0f : sceneRate;
                    GTA.Native.Function.Call(GTA.Native.Hash.SET_SYNCHRONIZED_SCENE_RATE, scene, appliedRate);
                    Status = paused ? Localization.StringTable.GetString12169() : string.Format(Localization.StringTable.GetString12168(), sceneRate);
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12170(),
                        paused ? Localization.StringTable.GetString12172() : Localization.StringTable.GetString12171(),
                        scene, InteractV.Helpers.SyncSceneUtils.GetPhase(scene)));
                    return;
                case SceneCommand.NudgeEarlier:
                    // Each nudge moves the phase by 0.01 and leaves the scene paused.
                    NudgePhase(scene, -0.01f);
                    return;
                case SceneCommand.NudgeLater:
                    NudgePhase(scene, 0.01f);
                    return;
                // Valid only in paired mode; it rebuilds the paired scene from the start phase,
                // unpaused, at a freshly resolved pose.
                case SceneCommand.ResetToPaired:
                    if (mode != SceneMode.PairedScene || pairedScene < 0)
                    {
                        Status = Localization.StringTable.GetString12173();
                        return;
                    }
                    paused = false;
                    appliedRate = -1f;
                    DisposePairedScene();
                    StartPairedScene();
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12174(), pairedScene));
                    return;
                case SceneCommand.Cancel:
                    // Tears down both scenes, puts Other back into its hold loop and returns Ped
                    // to aligning. The next ticks wait for the hold clip, start a new aligner and
                    // replay the solo scene.
                    DisposePairedScene();
                    DisposeSoloScene();
                    GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM, other.Handle, AnimDictionary, OtherHoldClip,
                                             8f, -8f, -1, AnimFlagLoop, 0f, false, false, false);
                    // With step at Hold, UpdateOtherStep moves to Finished once the loop is seen
                    // playing, which lets aligning resume.
                    step = AlignStep.Hold;
                    mode = SceneMode.Aligning;
                    alignerStarted = false;
                    aligned = false;
                    phaseReached = false;
                    exitTriggered = false;
                    paused = false;
                    appliedRate = -1f;
                    Status = Localization.StringTable.GetString12175();
                    InteractV.Helpers.DebugUtils.Log(config, Localization.StringTable.GetString12176());
                    return;
            }
        }

        /// <summary>Moves the scene phase by <paramref name="delta"/> and holds it there.</summary>
        private void NudgePhase(int scene, float delta)
        {
            if (scene < 0)
            {
                Status = Localization.StringTable.GetString12177();
                return;
            }
            // The result is clamped to [0, 0.999]. Example: 0.995 plus 0.01 is 1.005, stored as
            // 0.999; 0.004 minus 0.01 is stored as 0.
            float phase = InteractV.Helpers.SyncSceneUtils.GetPhase(scene) + delta;
            if (phase < 0f) phase = 0f;
            if (phase > 0.999f) phase = 0.999f;
            GTA.Native.Function.Call(GTA.Native.Hash.SET_SYNCHRONIZED_SCENE_PHASE, scene, phase);
            // Rate 0 together with paused true means ApplySceneRate keeps the scene frozen at the
            // nudged phase on later ticks.
            GTA.Native.Function.Call(GTA.Native.Hash.SET_SYNCHRONIZED_SCENE_RATE, scene, 0f);
            paused = true;
            appliedRate = 0f;
            Status = string.Format(Localization.StringTable.GetString12178(), phase);
        }

        /// <summary>
        /// A tuned rate of 0.01 or less, including 0 or a negative value, is replaced by 1.
        /// </summary>
        private float GetConfiguredRate()
        {
            float rate = InteractV.Runtime.StateTuning.Get(Localization.StringTable.Wb());
            if (rate <= 0.01f) rate = 1f;
            return rate;
        }

        /// <summary>Keeps the scene rate in step with the tuning value and the pause flag.</summary>
        private void ApplySceneRate(int scene)
        {
            // The rate is written only when it differs from appliedRate by more than 0.01.
            // Example: an appliedRate of -1 against a configured 1 differs by 2, so the rate is
            // set; a tuned change from 1.0 to 1.005 is not sent.
            float rate = paused ? 0f : GetConfiguredRate();
            if (System.Math.Abs(rate - appliedRate) <= 0.01f) return;
            sceneRate = GetConfiguredRate();
            appliedRate = rate;
            GTA.Native.Function.Call(GTA.Native.Hash.SET_SYNCHRONIZED_SCENE_RATE, scene, rate);
            InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.GetString12179(), scene, rate, paused));
        }

        /// <summary>
        /// Returns at once when there is no paired scene, so the repeated calls from Cancel,
        /// FinishScene and OnExit do nothing more. Tasks are cleared only for peds still reported
        /// in a scene.
        /// </summary>
        private void DisposePairedScene()
        {
            if (pairedScene < 0) return;
            GTA.Native.Function.Call(GTA.Native.Hash.DETACH_SYNCHRONIZED_SCENE, pairedScene);
            if (Ped != null && Ped.Exists() && InteractV.Helpers.SyncSceneUtils.IsPedInScene(Ped))
            {
                Ped.Task.ClearAll();
            }
            if (other != null && other.Exists() && InteractV.Helpers.SyncSceneUtils.IsPedInScene(other))
            {
                other.Task.ClearAll();
            }
            pairedScene = -1;
        }

        /// <summary>
        /// Only detaches the scene; Ped's tasks are left as they are.
        /// </summary>
        private void DisposeSoloScene()
        {
            if (soloScene < 0) return;
            GTA.Native.Function.Call(GTA.Native.Hash.DETACH_SYNCHRONIZED_SCENE, soloScene);
            soloScene = -1;
        }

        /// <summary>
        /// Restores event handling for Other only.
        /// </summary>
        private void ReleaseOther()
        {
            if (other == null || !other.Exists()) return;
            other.BlockPermanentEvents = false;
            GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, other.Handle, false);
        }

        /// <summary>
        /// Both disposals do nothing if their scene id is already -1.
        /// </summary>
        public override void OnExit()
        {
            DisposeSoloScene();
            DisposePairedScene();
            ReleaseOther();
        }

        /// <summary>
        /// Scene pose is the stored anchor offset by three tuning values. It is resolved on scene
        /// start and on every scene tick, so an offset edit moves the origin live.
        /// </summary>
        private void ResolveScenePose(out GTA.Math.Vector3 position, out float heading)
        {
            global::App.PhoneSettings.PursuitGeometry.PositionHeading pose = global::App.PhoneSettings.PursuitGeometry.OffsetAnchor(anchor,
                InteractV.Runtime.StateTuning.Get(Localization.StringTable.vZ()),
                InteractV.Runtime.StateTuning.Get(Localization.StringTable.vz()),
                InteractV.Runtime.StateTuning.Get(Localization.StringTable.WA()));
            position = pose.Position;
            heading = pose.Heading;
        }

        /// <summary>Moves the scene origin when the tuned anchor offset changes.</summary>
        private void ApplySceneOrigin(int scene)
        {
            GTA.Math.Vector3 local;
            float localHeading;
            ResolveScenePose(out local, out localHeading);
            // Tolerances of 0.001 m and 0.05 degrees stop the origin from being reset every tick
            // by float noise. Headings are compared with AngleDistance, so 359.98 and 0.01 differ
            // by 0.03 and count as unchanged.
            if (local.DistanceTo(appliedPosition) <= 0.001f && AngleDistance(localHeading, appliedHeading) <= 0.05f) return;   // no change
            GTA.Native.Function.Call(GTA.Native.Hash.SET_SYNCHRONIZED_SCENE_ORIGIN,
                                     scene, local.X, local.Y, local.Z, 0f, 0f, localHeading, 0);
            InteractV.Helpers.DebugUtils.Log(config,
                string.Format(Localization.StringTable.GetString12180(), scene, local.X, local.Y)
              + string.Format(Localization.StringTable.GetString12181(), local.Z, localHeading, InteractV.Runtime.StateTuning.Get(Localization.StringTable.vZ()))
              + string.Format(Localization.StringTable.GetString12182(), InteractV.Runtime.StateTuning.Get(Localization.StringTable.vz()))
              + string.Format(Localization.StringTable.GetString12183(), InteractV.Runtime.StateTuning.Get(Localization.StringTable.WA())));
            appliedPosition = local;
            appliedHeading = localHeading;
            // scenePosition follows the applied origin so the marker and overlay are drawn where
            // the scene now is.
            scenePosition = local;
            sceneHeading = localHeading;
        }

        // ----------------------------------------------------------------- marker gizmo --

        private void DrawSceneMarker()
        {
            // Drawn only in tuning mode, at the current scene origin.
            if (!InteractV.Runtime.StateTuning.Enabled) return;
            GTA.Math.Vector3 sc = new GTA.Math.Vector3(0.4f, 0.4f, 0.02f);
            GTA.World.DrawMarker(GTA.MarkerType.HorizontalCircleSkinny, scenePosition, GTA.Math.Vector3.Zero, GTA.Math.Vector3.Zero, sc,
                                 System.Drawing.Color.FromArgb(200, 255, 128, 0));
        }

        // ------------------------------------------------------------------ draw / debug --

        /// <summary>
        /// Tuning overlay: the two anchors of the pair, the chosen midpoint, the spots each ped is expected at
        /// and a status line with the scene phase.
        /// </summary>
        private void DrawDebug()
        {
            // The whole overlay is skipped outside tuning mode or when either ped is gone.
            if (!InteractV.Runtime.StateTuning.Enabled || Ped == null || !Ped.Exists() || other == null || !other.Exists()) return;

            GTA.Math.Vector3 ring = new GTA.Math.Vector3(0.28f, 0.28f, 0.025f);
            // The midpoint ring is green when the pair is aligned and red otherwise.
            System.Drawing.Color col = pairing.IsAligned ? System.Drawing.Color.LimeGreen : System.Drawing.Color.Red;

            GTA.World.DrawMarker(GTA.MarkerType.HorizontalCircleSkinny, pairing.First.Position, GTA.Math.Vector3.Zero, GTA.Math.Vector3.Zero, ring,
                                 System.Drawing.Color.FromArgb(220, 0, 200, 255));
            GTA.World.DrawMarker(GTA.MarkerType.HorizontalCircleSkinny, pairing.Second.Position, GTA.Math.Vector3.Zero, GTA.Math.Vector3.Zero, ring,
                                 System.Drawing.Color.FromArgb(220, 80, 255, 80));
            GTA.World.DrawMarker(GTA.MarkerType.HorizontalCircleSkinny, pairing.Midpoint.Position, GTA.Math.Vector3.Zero, GTA.Math.Vector3.Zero,
                                 new GTA.Math.Vector3(0.38f, 0.38f, 0.03f),
                                 System.Drawing.Color.FromArgb(220, col));

            // While aligning, expected spots are drawn from the midpoint; during a scene they are
            // drawn from the live scene origin.
            global::App.PhoneSettings.PursuitGeometry.PositionHeading target = mode != SceneMode.Aligning
                ? new global::App.PhoneSettings.PursuitGeometry.PositionHeading(scenePosition, sceneHeading)
                : pairing.Midpoint;
            // Ped's approach clip is resolved at phase 0 and Other's scene clip at the shared
            // tuning value.
            GTA.Math.Vector3 pedExpected = global::App.PhoneSettings.PursuitGeometry.ResolvePoint(AnimDictionary, pedClip, target, 0f);
            GTA.Math.Vector3 otherExpected = global::App.PhoneSettings.PursuitGeometry.ResolvePoint(AnimDictionary, OtherSceneClip, target,
                InteractV.Runtime.StateTuning.Get(Localization.StringTable.WD()));
            GTA.World.DrawMarker(GTA.MarkerType.HorizontalCircleSkinny, pedExpected, GTA.Math.Vector3.Zero, GTA.Math.Vector3.Zero,
                                 new GTA.Math.Vector3(0.22f, 0.22f, 0.02f), System.Drawing.Color.FromArgb(220, 0, 200, 255));
            GTA.World.DrawMarker(GTA.MarkerType.HorizontalCircleSkinny, otherExpected, GTA.Math.Vector3.Zero, GTA.Math.Vector3.Zero,
                                 new GTA.Math.Vector3(0.22f, 0.22f, 0.02f), System.Drawing.Color.FromArgb(220, 80, 255, 80));

            DrawLabel(Ped.Position + new GTA.Math.Vector3(0f, 0f, 2.35f),
                string.Format(Localization.StringTable.GetString12184(), mode), System.Drawing.Color.Cyan);
            DrawLabel(other.Position + new GTA.Math.Vector3(0f, 0f, 2.35f),
                string.Format(Localization.StringTable.GetString12185(), step), System.Drawing.Color.LimeGreen);
            DrawLabel(pedExpected + new GTA.Math.Vector3(0f, 0f, 0.35f),
                string.Format(Localization.StringTable.GetString12186(), Ped.Position.DistanceTo(pedExpected)), System.Drawing.Color.DeepSkyBlue);
            DrawLabel(otherExpected + new GTA.Math.Vector3(0f, 0f, 0.55f),
                string.Format(Localization.StringTable.GetString12187(), other.Position.DistanceTo(otherExpected)), System.Drawing.Color.LightGreen);
            DrawLabel(pairing.First.Position + new GTA.Math.Vector3(0f, 0f, 0.25f),
                string.Format(Localization.StringTable.GetString12188(), pairing.First.Heading), System.Drawing.Color.Cyan);
            DrawLabel(pairing.Second.Position + new GTA.Math.Vector3(0f, 0f, 0.5f),
                string.Format(Localization.StringTable.GetString12189(), pairing.Second.Heading), System.Drawing.Color.LimeGreen);
            DrawLabel(pairing.Midpoint.Position + new GTA.Math.Vector3(0f, 0f, 0.8f),
                Localization.StringTable.GetString12190()
              + (pairing.IsAligned ? Localization.StringTable.GetString12192() : Localization.StringTable.GetString12191())
              + Localization.StringTable.Ub()
              + string.Format(Localization.StringTable.GetString12193(), pairing.Distance, pairing.HeadingDelta), col);

            // Shows the paired scene's phase in paired mode, otherwise the solo scene's phase, and
            // 0 when there is no scene.
            float phase = mode == SceneMode.PairedScene && pairedScene >= 0
                ? InteractV.Helpers.SyncSceneUtils.GetPhase(pairedScene)
                : (soloScene >= 0 ? InteractV.Helpers.SyncSceneUtils.GetPhase(soloScene) : 0f);
            DrawLabel(other.Position + new GTA.Math.Vector3(0f, 0f, 2.75f),
                string.Format(Localization.StringTable.GetString12194(), phase,
                              InteractV.Runtime.StateTuning.Get(Localization.StringTable.vZ()))
              + string.Format(Localization.StringTable.GetString12195(), InteractV.Runtime.StateTuning.Get(Localization.StringTable.vz()))
              + string.Format(Localization.StringTable.GetString12196(), InteractV.Runtime.StateTuning.Get(Localization.StringTable.WA()))
              + (paused ? Localization.StringTable.GetString12197() : string.Empty),
                System.Drawing.Color.White);
        }

        private void DrawLabel(GTA.Math.Vector3 p, string t, System.Drawing.Color c)
        {
            try
            {
                // A screen point of (0,0) is taken to mean off screen, and the label is skipped.
                System.Drawing.PointF s = GTA.UI.Screen.WorldToScreen(p, false);
                if (s.X == 0f && s.Y == 0f) return;
                new GTA.UI.TextElement(t, s, 0.28f, c, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center) { Outline = true }.Draw();
            }
            catch (System.Exception ex)
            {
                // Once one failure has been logged, later failures are silent.
                if (labelErrorLogged) return;
                labelErrorLogged = true;
                InteractV.Helpers.DebugUtils.Log(config, Localization.StringTable.GetString12198() + ex.Message);
            }
        }

        /// <summary>
        /// Unsigned angle between two headings, in [0, 180]. Example: 350 and 10 give 340, which
        /// folds to 20.
        /// </summary>
        private static float AngleDistance(float a, float b)
        {
            float delta = System.Math.Abs(a - b) % 360f;
            if (!(delta > 180f)) return delta;
            return 360f - delta;
        }

        /// <summary>
        /// Dictionary and clip names are read once from the string table; ChooseApproachClip picks
        /// between the positive and negative side clips.
        /// </summary>
        private static readonly string AnimDictionary = Localization.StringTable.aEr();
        private static readonly string PedSceneClip = Localization.StringTable.bNE();
        private static readonly string OtherSceneClip = Localization.StringTable.bNe();
        private static readonly string OtherIntroClip = Localization.StringTable.bSq();
        private static readonly string OtherHoldClip = Localization.StringTable.bSQ();
        private static readonly string PositiveSideClip = Localization.StringTable.bsO();
        private static readonly string NegativeSideClip = Localization.StringTable.bsn();
        /// <summary>
        /// AlignStep tracks Other's intro and hold; SceneMode tracks Ped's aligning, solo and
        /// paired phases.
        /// </summary>
        private enum AlignStep : int { Begin = 0, Approach = 1, Hold = 2, Finished = 3 }
        private enum SceneMode : int { Aligning = 0, SoloScene = 1, PairedScene = 2 }
        /// <summary>
        /// Commands accepted by HandleCommand; ToggleDirection toggles pause.
        /// </summary>
        internal enum SceneCommand : int { ToggleDirection = 0, NudgeEarlier = 1, NudgeLater = 2, Cancel = 3, ResetToPaired = 4 }
    }
}
