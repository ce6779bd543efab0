/*
 * Drives a medic ped (the state's carrier) through resuscitating a dead patient ped, as a state
 * machine that advances once per tick. OnEnter checks both peds, rolls the outcome, the number of
 * compression cycles and the number of breathing breaks, and requests four animation dictionaries.
 * Process waits for those dictionaries, then walks the carrier to the spot and heading where the
 * scene animation begins. It then plays a chain of synchronized scenes: StartScene creates each
 * one, and AdvancePhase picks the next once the current scene's phase reaches CompletionPhase. On
 * arrival the patient is hidden and resurrected, and is shown again once both peds are seen in a
 * scene. ApplySuccess, ApplyFailure, Abort and OnExit restore the patient's flags, settle its
 * health and set the interaction score.
 */
using System.Collections.Generic;
using System.Drawing;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace AmbulanceStates
{
    /// <summary>
    /// Medic CPR: the carrier walks up to a downed patient and performs CPR on them in a synchronized scene.
    /// The outcome (success or failure) and the number of compression cycles are rolled on entry.
    /// </summary>
    [StateAction("MEDIC_CPR")]
    [EditorInfo("Medic CPR", "Ambulance")]
    sealed class MedicCprState : StateBase
    {
        public override string DisplayName { get { return StringTable.bZK(); } }
        public override Color DebugColor { get { return Color.LightGreen; } }

        /// <summary>
        /// Only the patient is reported as owned crew; LiveHandles is given that single ped.
        /// </summary>
        public override IReadOnlyCollection<int> OwnedCrewHandles
        {
            get { return LiveHandles(new Ped[] { patient }); }
        }

        const string CprDefDictA = "mini@cpr@char_a@cpr_def";
        const string CprDefDictB = "mini@cpr@char_b@cpr_def";
        const string CprStrDictA = "mini@cpr@char_a@cpr_str";
        const string CprStrDictB = "mini@cpr@char_b@cpr_str";
        const string IntroClip = "cpr_intro";
        const string PumpChestClip = "cpr_pumpchest";
        const string CprToKolClip = "cpr_cpr_to_kol";
        const string KolClip = "cpr_kol";
        const string KolToCprClip = "cpr_kol_to_cpr";
        const string SuccessClip = "cpr_success";
        const string FailClip = "cpr_fail";
        /// <summary>
        /// Used as the blend value in every SyncSceneUtils.AddPed call, both in StartScene and in
        /// ResyncScene.
        /// </summary>
        const int SceneBlend = 8;
        const string InjuredMoveSet = "move_m@injured";

        readonly Ped patient;
        readonly InteractV.Models.Interaction interaction;
        readonly InteractV.Configuration.Config config;
        readonly PatrolTuning tuning;

        /// <summary>
        /// The order is Unset, Approaching, Aligned, Compressing, with optional Intro, PumpChest,
        /// ToKol detours that return to Compressing, then Success or Failure, then Finished. Abort
        /// jumps straight to Finished from any phase.
        /// </summary>
        enum ResuscitationPhase { Unset, Approaching, Aligned, Compressing, Intro, PumpChest, ToKol, Success, Failure, Finished }
        ResuscitationPhase phase = ResuscitationPhase.Unset;

        Vector3 sceneOrigin;
        float sceneHeading;
        bool sceneOriginResolved;
        /// <summary>
        /// Stays -1 until the first StartScene call; Process returns early while it is negative.
        /// </summary>
        int sceneId = -1;
        int sceneStartTime;
        bool bothInSceneSeen;      // both peds were seen in the scene at least once
        bool started;              // patient confirmed and CPR started
        bool resultApplied;        // success/failure applied
        bool willSucceed;
        /// <summary>
        /// plannedCycles and kolBreaksLeft are rolled once in OnEnter; cyclesDone grows by one per
        /// finished compression scene.
        /// </summary>
        int plannedCycles;
        int cyclesDone;
        int kolBreaksLeft;
        /// <summary>
        /// Holds the cyclesDone value at which the next breathing break begins; int.MaxValue means
        /// no break is planned.
        /// </summary>
        int nextKolCycle = int.MaxValue;
        /// <summary>
        /// Starts at int.MinValue so the first progress log in Process fires at once.
        /// </summary>
        int nextProgressLogTime = int.MinValue;
        int lastLoggedScene = -1;
        string carrierDict, patientDict, sceneClip;   // scene anims for resync
        /// <summary>
        /// Reset to zero by every StartScene, so each scene gets one re-add before a further
        /// dropout aborts.
        /// </summary>
        int resyncAttempts;
        int lastResyncTime;
        Vector3 approachPoint;
        float approachHeading;
        int nextWalkTime;
        int nextReposition;
        /// <summary>
        /// A single generator shared by all instances; it feeds the outcome, cycle and break rolls.
        /// </summary>
        static readonly System.Random random = new System.Random();
        /// <summary>
        /// Set on the first arrival at the approach point. From then on periodic repositioning and
        /// stall retries stop.
        /// </summary>
        bool patientPrepared;
        /// <summary>
        /// True between the hide in PreparePatient and RestorePatientVisibility; it lets the
        /// restore run only once.
        /// </summary>
        bool patientHidden;

        const int RepositionIntervalMs = 1200;
        /// <summary>
        /// Progress tracking for the approach: the closest horizontal distance reached so far, and
        /// the game time it last improved.
        /// </summary>
        float bestDistance = float.MaxValue;
        int lastProgressTime;
        int autoRetries;
        /// <summary>
        /// The approach point at the last stall, used to decide whether a retry would aim at a new
        /// spot.
        /// </summary>
        Vector3 lastRetryPoint;
        bool hasLastRetryPoint;

        /// <summary>
        /// Arrival needs both conditions: at most 0.28 m horizontally and at most 12 degrees of
        /// heading error.
        /// </summary>
        const float ArrivalDistance = 0.28f;
        const float ArrivalHeading = 12f;
        /// <summary>
        /// Beyond 2 m the carrier navigates; between 0.28 m and 2 m it walks straight and slides
        /// into place.
        /// </summary>
        const float WalkDistance = 2f;
        const float RetryPointTolerance = 0.15f;
        const int WalkIntervalMs = 700;
        const float WalkSpeed = 1f;
        /// <summary>
        /// The distance must fall by more than ProgressEpsilon (0.04 m) within NoProgressMs (4000
        /// ms), or the approach counts as stalled.
        /// </summary>
        const int NoProgressMs = 4000;
        const float ProgressEpsilon = 0.04f;
        const int MaxAutoRetries = 3;
        const float SlideDistance = 0.15f;

        bool interrupted;
        /// <summary>
        /// Chooses, in ApplySuccess, between leaving the revived patient standing with events
        /// blocked and simply restoring its default flags.
        /// </summary>
        readonly bool standUpAfterSuccess;

        /// <summary>
        /// These accessors expose the started and interrupted flags and groupings of the phase to
        /// code outside the state.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool HasStarted() { return started; }

        /// <summary>
        /// Success and Failure count as terminal even while their outcome scene is still playing.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool IsTerminalPhase() { return phase == ResuscitationPhase.Success || phase == ResuscitationPhase.Failure || phase == ResuscitationPhase.Finished; }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsPreApproach() { return phase == ResuscitationPhase.Unset || phase == ResuscitationPhase.Approaching; }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsInterrupted() { return interrupted; }

        [System.Runtime.CompilerServices.SpecialName]
        void SetInterrupted(bool value) { interrupted = value; }

        public MedicCprState(Ped carrier, int id, Ped patient, InteractV.Models.Interaction interaction, InteractV.Configuration.Config config, PatrolTuning tuning = null, bool standUpAfterSuccess = false)
            : base(carrier, id)
        {
            this.patient = patient;
            this.interaction = interaction;
            this.config = config;
            // A null tuning falls back to a default PatrolTuning, so later reads of its fields
            // need no null checks.
            this.tuning = tuning ?? new PatrolTuning();
            this.standUpAfterSuccess = standUpAfterSuccess;
            // The patient is set as the current target before OnEnter runs.
            CurrentTarget = patient;
        }

        /// <summary> Restores the default flags of a ped used as a patient. </summary>
        public static void ReleasePed(Ped ped)
        {
            // Static, so it can run without a state instance. It returns early for a null or
            // despawned ped, and unlike ResetPatientFlags it also clears BlockPermanentEvents.
            if (ped == null || !ped.Exists()) return;
            Function.Call(Hash.SET_ENTITY_INVINCIBLE, ped.Handle, false);
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, ped.Handle, true);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
            ped.BlockPermanentEvents = false;
        }

        public override void OnEnter()
        {
            // True when the interaction name equals StringTable.jA() or starts with
            // StringTable.iP() (case-insensitive). Such interactions accept a living patient and
            // kill it first, so the dead check below passes.
            bool killedFromSuicide = interaction != null &&
                (interaction.InteractionName == StringTable.jA()
                 || interaction.InteractionName.StartsWith(StringTable.iP(), System.StringComparison.OrdinalIgnoreCase));
            if (killedFromSuicide && patient != null && patient.Exists() && !patient.IsDead)
            {
                patient.Kill();
            }

            // Entry ends without setting started when the carrier is dead, the patient is missing,
            // or, for other interactions, the patient is still alive. With started false, Abort
            // and OnExit later leave the patient's health untouched.
            if (!IsCarrierAlive() || patient == null || !patient.Exists() || (!killedFromSuicide && !patient.IsDead))
            {
                DebugUtils.Log(config,
                    string.Format(StringTable.bZk(), Ped?.Handle ?? 0, patient?.Handle ?? 0));
                IsDone = true;
                return;
            }

            started = true;
            // A provisional origin only; ResolveSceneOrigin replaces it before any scene is
            // created.
            sceneOrigin = patient.Position;
            sceneHeading = patient.Heading;

            // The carrier cannot ragdoll for the whole state; OnExit turns ragdoll back on.
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, Ped.Handle, false);
            BlockPermanentEventsForState();

            // Success when the 0–99 roll is below AccuracyPercent. A value of 70, for example,
            // gives a 70 percent chance; a value of 0 never succeeds.
            willSucceed = random.Next(100) < tuning.AccuracyPercent;
            // Random.Next excludes its upper bound, so the +1 makes MaxWeaponTier inclusive. With
            // 3 and 5 the carrier plans 3, 4 or 5 cycles.
            plannedCycles = random.Next(tuning.WantedLevel, tuning.MaxWeaponTier + 1);

            // One roll picks the break count. With ArmourPercent 50 and HealthPercent 30, rolls
            // 0–49 give no break, 50–79 give one break and 80–99 give two.
            int roll = random.Next(100);
            if (roll < tuning.ArmourPercent) kolBreaksLeft = 0;
            else if (roll < tuning.ArmourPercent + tuning.HealthPercent) kolBreaksLeft = 1;
            else kolBreaksLeft = 2;

            // Runs with cyclesDone still 0, so the first break lands somewhere inside the full
            // planned cycle range.
            PlanKolBreak();

            RequestDicts();
            Status = StringTable.bZL();
            DebugUtils.Log(config,
                string.Format(StringTable.bZl(), Ped.Handle, patient.Handle)
                + string.Format(StringTable.bZM(), plannedCycles, kolBreaksLeft, willSucceed));
        }

        public override void Process()
        {
            // A finished state ignores further ticks, including those after Abort.
            if (IsDone) return;
            if (!IsCarrierAlive() || patient == null || !patient.Exists())
            {
                Abort(StringTable.bZm());
                return;
            }

            // Process re-requests the dictionaries every tick in Unset and starts the approach
            // only once all four report loaded.
            if (phase == ResuscitationPhase.Unset)
            {
                RequestDicts();
                if (!DictsLoaded())
                {
                    return;
                }
                BeginApproach();
                return;
            }
            if (phase == ResuscitationPhase.Approaching)
            {
                UpdateApproach();
                return;
            }

            // Any phase after Approaching expects a created scene; the Aligned scene is created
            // when the carrier arrives.
            if (sceneId < 0) return;

            bool carrierInScene = SyncSceneUtils.IsPedInScene(Ped);
            bool patientInScene = SyncSceneUtils.IsPedInScene(patient);
            if (carrierInScene && patientInScene)
            {
                bothInSceneSeen = true;
            }

            // Once both peds are in the scene the hidden patient is shown again.
            if (patientHidden && bothInSceneSeen)
            {
                RestorePatientVisibility();
            }

            // Watchdog: if the carrier and patient were never both in the current scene within
            // RespawnDelayMs of its start, the whole state aborts.
            if (!bothInSceneSeen && Game.GameTime - sceneStartTime >= tuning.RespawnDelayMs)
            {
                Abort(string.Format(StringTable.bZN(), phase));
                return;
            }

            float scenePhase = SyncSceneUtils.GetPhase(sceneId);
            Status = string.Format(StringTable.bZn(), phase, scenePhase, cyclesDone, plannedCycles);

            // Logs once for each new scene, then again every DespawnMs while the same scene runs.
            if (bothInSceneSeen && (lastLoggedScene != sceneId || Game.GameTime >= nextProgressLogTime))
            {
                lastLoggedScene = sceneId;
                nextProgressLogTime = Game.GameTime + tuning.DespawnMs;
                DebugUtils.Log(config,
                    string.Format(StringTable.bZO(), Ped.Handle, patient.Handle, phase)
                    + string.Format(StringTable.bZo(), scenePhase,
                        SyncSceneUtils.IsPedInScene(Ped))
                    + string.Format(StringTable.bZP(),
                        SyncSceneUtils.IsPedInScene(patient), cyclesDone, plannedCycles)
                    + string.Format(StringTable.bZp(), CompletionPhase()));
            }

            // While the scene is below its completion phase, Process only repairs dropouts. Once
            // it is reached, AdvancePhase replaces sceneId with the next scene.
            if (scenePhase < CompletionPhase())
            {
                if (!carrierInScene || !patientInScene)
                {
                    ResyncScene(carrierInScene, patientInScene, scenePhase);
                }
                return;
            }

            AdvancePhase();
        }

        /// <summary> Desync recovery — re-adds a ped that dropped out of the scene once, then aborts after a timeout. </summary>
        void ResyncScene(bool carrierInScene, bool patientInScene, float scenePhase)
        {
            // Names the patient if it dropped out, otherwise the carrier; if both dropped out, the
            // patient is named.
            string which = !patientInScene ? StringTable.bZQ() : StringTable.bag();
            // After the one allowed re-add, a further dropout waits RespawnDelayMs from that
            // re-add and then aborts.
            if (resyncAttempts >= 1)
            {
                if (Game.GameTime - lastResyncTime < tuning.RespawnDelayMs) return;
                Abort(string.Format(StringTable.bZq(), which, phase));
                return;
            }

            resyncAttempts++;
            lastResyncTime = Game.GameTime;

            // Each missing ped is cleared and re-added using the dictionary and clip that
            // StartScene stored for this scene.
            if (!patientInScene && patient.Exists() && !patient.IsDead)
            {
                patient.Task.ClearAllImmediately();
                SyncSceneUtils.AddPed(sceneId, patient, patientDict, sceneClip, SceneBlend, false);
            }

            if (!carrierInScene && Ped.Exists() && !Ped.IsDead)
            {
                Ped.Task.ClearAllImmediately();
                SyncSceneUtils.AddPed(sceneId, Ped, carrierDict, sceneClip, SceneBlend, false);
            }

            DebugUtils.Log(config,
                string.Format(StringTable.bZR(), Ped.Handle, patient.Handle, phase)
                + string.Format(StringTable.bZr(), scenePhase, which, sceneId));
        }

        /// <summary>
        /// Returns the scene phase at which Process counts the current scene as finished. Every
        /// phase except Success and Failure uses 0.99.
        /// </summary>
        float CompletionPhase()
        {
            float earlySeconds;
            string outcomeAnim;
            if (phase == ResuscitationPhase.Success)
            {
                earlySeconds = tuning.StuckSeconds;
                outcomeAnim = StringTable.bZS();
            }
            else if (phase == ResuscitationPhase.Failure)
            {
                earlySeconds = tuning.TurnRate;
                outcomeAnim = StringTable.bZs();
            }
            else
            {
                return 0.99f;
            }
            // A non-positive early time, or a clip whose duration reads as zero or less, falls
            // back to 0.99.
            if (earlySeconds <= 0f) return 0.99f;

            float length = Function.Call<float>(Hash.GET_ANIM_DURATION, StringTable.bZT(), outcomeAnim);
            if (length <= 0f) return 0.99f;

            // Ends the success or failure scene earlySeconds early, expressed as a fraction of
            // the clip length. For example, a 4 s clip with earlySeconds 0.5 gives 0.99 - 0.125 = 0.865.
            // The result never drops below 0.5.
            float t = 0.99f - earlySeconds / length;
            return t < 0.5f ? 0.5f : t;
        }

        void AdvancePhase()
        {
            switch (phase)
            {
                // The Aligned scene leads straight into the first compression scene.
                case ResuscitationPhase.Aligned:
                    StartCompressing();
                    return;
                case ResuscitationPhase.Compressing:
                    cyclesDone++;
                    // The break check runs before the outcome check. PlanKolBreak keeps
                    // nextKolCycle at or below plannedCycles - 1, so a planned break plays before
                    // the final cycle.
                    if (kolBreaksLeft > 0 && cyclesDone >= nextKolCycle)
                    {
                        kolBreaksLeft--;
                        // A break runs as three scenes: Intro, PumpChest and ToKol. None of them
                        // adds to cyclesDone.
                        StartScene(ResuscitationPhase.Intro, StringTable.bZT(), StringTable.bZt(), StringTable.bZU());
                        return;
                    }
                    if (cyclesDone >= plannedCycles)
                    {
                        // Plays the outcome clip chosen by the roll in OnEnter; the result itself
                        // is applied only when that scene completes.
                        StartScene(willSucceed ? ResuscitationPhase.Success : ResuscitationPhase.Failure, StringTable.bZT(), StringTable.bZt(),
                          willSucceed ? StringTable.bZS() : StringTable.bZs());
                        return;
                    }
                    StartCompressing();
                    return;
                case ResuscitationPhase.Intro:
                    StartScene(ResuscitationPhase.PumpChest, StringTable.bZT(), StringTable.bZt(), StringTable.bZu());
                    return;
                case ResuscitationPhase.PumpChest:
                    StartScene(ResuscitationPhase.ToKol, StringTable.bZT(), StringTable.bZt(), StringTable.bZV());
                    return;
                case ResuscitationPhase.ToKol:
                    // The next break is planned from the current cyclesDone and the breaks still
                    // left, before compressions resume.
                    PlanKolBreak();
                    StartCompressing();
                    return;
                case ResuscitationPhase.Success:
                    ApplySuccess();
                    return;
                case ResuscitationPhase.Failure:
                    ApplyFailure();
                    return;
            }
        }

        void StartCompressing()
        {
            StartScene(ResuscitationPhase.Compressing, StringTable.bZT(), StringTable.bZt(), StringTable.bZv());
        }

        /// <summary> Computes where and with which heading the carrier has to stand to start the scene. </summary>
        void ResolveApproachPoint()
        {
            // The origin is worked out from the patient's clip first, because the carrier's start
            // point is an offset from that origin.
            if (!sceneOriginResolved)
            {
                ResolveSceneOrigin(StringTable.bZW(), StringTable.bZw());
            }

            // The carrier's start pose is the initial offset of its clip, placed relative to the
            // scene origin and heading. Only the rotation's Z is used, normalized to [0, 360).
            approachPoint = Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_POSITION, StringTable.bZX(), StringTable.bZw(),
                sceneOrigin.X, sceneOrigin.Y, sceneOrigin.Z, 0f, 0f, sceneHeading, 0f, 2);
            Vector3 r = Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_ROTATION, StringTable.bZX(),
                StringTable.bZw(), sceneOrigin.X, sceneOrigin.Y, sceneOrigin.Z, 0f, 0f, sceneHeading, 0f, 2);
            approachHeading = NormalizeHeading(r.Z);
        }

        void BeginApproach()
        {
            // Each approach begins with a fresh target, walk timer, progress record and retry
            // count.
            ResolveApproachPoint();
            phase = ResuscitationPhase.Approaching;
            nextWalkTime = 0;
            bestDistance = float.MaxValue;
            lastProgressTime = Game.GameTime;
            autoRetries = 0;
            Status = StringTable.bZx();
            DebugUtils.Log(config,
                string.Format(StringTable.bZY(), Ped.Handle, patient.Handle)
                + string.Format(StringTable.bZy(), Ped.Position.DistanceTo(approachPoint), approachHeading));
        }

        /// <summary> Hides and resurrects the patient in place, then recomputes the scene placement. </summary>
        void PreparePatient()
        {
            if (patient == null || !patient.Exists()) return;

            // The pre-resurrect position and heading are captured so the revived ped can be put
            // back where it lay.
            Vector3 origin = patient.Position;
            Vector3 oldOrigin = sceneOrigin;
            float heading = patient.Heading;
            patientHidden = true;

            // The ped stays invisible from here until Process sees both peds in a scene, or a
            // finishing path restores it.
            Function.Call(Hash.SET_ENTITY_VISIBLE, patient.Handle, false, false);
            Function.Call(Hash.RESURRECT_PED, patient.Handle);
            patient.Health = 100;
            Function.Call(Hash.SET_ENTITY_INVINCIBLE, patient.Handle, true);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, patient.Handle, true);
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, patient.Handle, false);
            patient.Task.ClearAllImmediately();
            // Keeps the old X and Y but takes the Z from after the resurrect and task clear.
            Vector3 g = patient.Position;
            Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, patient.Handle, origin.X, origin.Y, g.Z, false, false, false);
            Function.Call(Hash.SET_ENTITY_HEADING, patient.Handle, heading);

            // The scene origin and approach point are recomputed from the revived ped's pose, so
            // the Aligned scene started next matches where it now lies.
            sceneOriginResolved = false;
            ResolveSceneOrigin(StringTable.bZW(), StringTable.bZw());
            approachPoint = Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_POSITION, StringTable.bZX(), StringTable.bZw(), sceneOrigin.X, sceneOrigin.Y, sceneOrigin.Z, 0f, 0f, sceneHeading, 0f, 2);
            Vector3 r = Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_ROTATION, StringTable.bZX(), StringTable.bZw(), sceneOrigin.X, sceneOrigin.Y, sceneOrigin.Z, 0f, 0f, sceneHeading, 0f, 2);
            approachHeading = NormalizeHeading(r.Z);

            DebugUtils.Log(config,
                string.Format(StringTable.bZZ(), patient.Handle)
                + string.Format(StringTable.bZz(),
                    new Vector3(origin.X - patient.Position.X, origin.Y - patient.Position.Y, 0f).Length())
                + string.Format(StringTable.bzA(), System.Math.Abs(origin.Z - patient.Position.Z))
                + string.Format(StringTable.bza(), sceneOrigin.DistanceTo(oldOrigin))
                + string.Format(StringTable.bzB(), Ped.Position.DistanceTo(approachPoint)));
        }

        void UpdateApproach()
        {
            // Before arrival, the origin and approach point are refreshed every 1200 ms, so the
            // target follows the patient if it shifts.
            if (!patientPrepared && Game.GameTime >= nextReposition)
            {
                nextReposition = Game.GameTime + RepositionIntervalMs;
                sceneOriginResolved = false;
                ResolveApproachPoint();
            }

            // Only horizontal distance decides arrival; the height difference is kept for logs.
            Vector3 toApproachPoint = approachPoint - Ped.Position;
            float absZDiff = System.Math.Abs(toApproachPoint.Z);
            toApproachPoint.Z = 0f;
            float distance = toApproachPoint.Length();
            // The difference is normalized into [0, 360) and then folded into [0, 180]. For
            // example, heading 350 against a target of 10 gives 340, which folds to 20.
            float absHdgDiff = System.Math.Abs(NormalizeHeading(Ped.Heading - approachHeading));
            if (absHdgDiff > 180f)
            {
                absHdgDiff = 360f - absHdgDiff;
            }

            if (distance <= ArrivalDistance && absHdgDiff <= ArrivalHeading)
            {
                // The patient is prepared only once, even if arrival is detected again after a
                // later stall.
                if (!patientPrepared)
                {
                    patientPrepared = true;
                    Ped.Task.ClearAll();
                    PreparePatient();
                }
                Ped.Task.ClearAll();
                DebugUtils.Log(config,
                    string.Format(StringTable.bzb(), Ped.Handle, distance, absZDiff)
                    + string.Format(StringTable.bzC(), absHdgDiff));
                // The Aligned scene uses the carrier dictionary StringTable.bZX(), the patient
                // dictionary StringTable.bZW() and the clip StringTable.bZw().
                StartScene(ResuscitationPhase.Aligned, StringTable.bZX(), StringTable.bZW(), StringTable.bZw());
                return;
            }

            // No progress towards the approach point for a while: retry a limited number of times, then give up.
            if (distance < bestDistance - ProgressEpsilon)
            {
                bestDistance = distance;
                lastProgressTime = Game.GameTime;
            }
            else if (Game.GameTime - lastProgressTime > NoProgressMs)
            {
                // A retry is allowed only if the approach point has moved more than 0.15 m since
                // the last stall. lastRetryPoint is updated at every stall, whether or not a retry
                // follows.
                bool trulyNew = !hasLastRetryPoint || lastRetryPoint.DistanceTo(approachPoint) > RetryPointTolerance;
                lastRetryPoint = approachPoint;
                hasLastRetryPoint = true;
                // A retry zeroes the reposition and walk timers, so the next tick recomputes the
                // point and re-issues movement. After three retries, or once the patient is
                // prepared, a stall aborts.
                if (!patientPrepared && trulyNew && autoRetries < MaxAutoRetries)
                {
                    autoRetries++;
                    Ped.Task.ClearAll();
                    nextReposition = 0;
                    nextWalkTime = 0;
                    bestDistance = float.MaxValue;
                    lastProgressTime = Game.GameTime;
                    DebugUtils.Log(config,
                        string.Format(StringTable.bzc(), Ped.Handle, distance)
                        + string.Format(StringTable.bzD(), absZDiff));
                    return;
                }
                SetInterrupted(true);
                DebugUtils.Log(config,
                    string.Format(StringTable.bzd(), Ped.Handle, patient.Handle)
                    + string.Format(StringTable.bzE(), distance, absZDiff, absHdgDiff)
                    + string.Format(StringTable.bze(), autoRetries));
                Ped.Task.ClearAll();
                Abort(string.Format(StringTable.bzF(), distance));
                return;
            }

            // Movement tasks are re-issued at most once every 700 ms, so the carrier is not
            // retasked every tick.
            if (Game.GameTime < nextWalkTime)
            {
                return;
            }
            nextWalkTime = Game.GameTime + WalkIntervalMs;

            float targetX = approachPoint.X;
            float targetY = approachPoint.Y;
            // The target keeps the carrier's own current height rather than the approach point's
            // Z.
            float z = Ped.Position.Z;

            // Tiered commands: at 5 m the carrier uses any-means navigation; at 1 m it goes
            // straight with the final heading and a SlideDistance of 0.15 m; inside 0.28 m with a
            // bad heading it only turns.
            if (distance > WalkDistance)
            {
                Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, Ped.Handle, targetX, targetY, z, WalkSpeed, 0, 0, 786603, 1f);
            }
            else if (distance > ArrivalDistance)
            {
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, Ped.Handle, targetX, targetY, z, WalkSpeed, -1, approachHeading, SlideDistance);
            }
            else if (absHdgDiff > ArrivalHeading)
            {
                Function.Call(Hash.TASK_ACHIEVE_HEADING, Ped.Handle, approachHeading, 1000);
            }

            Status = string.Format(StringTable.bzf(), distance, absHdgDiff);
        }

        void StartScene(ResuscitationPhase next, string carrierAnimDict, string patientAnimDict, string clip)
        {
            // After the approach the origin is already resolved, so every scene in the chain
            // shares one origin and heading.
            if (!sceneOriginResolved)
            {
                ResolveSceneOrigin(patientAnimDict, clip);
            }
            sceneId = SyncSceneUtils.Create(sceneOrigin, sceneHeading, false);
            SyncSceneUtils.AddPed(sceneId, Ped, carrierAnimDict, clip, SceneBlend, true);
            SyncSceneUtils.AddPed(sceneId, patient, patientAnimDict, clip, SceneBlend, true);
            // Each new scene starts from phase 0.
            Function.Call(Hash.SET_SYNCHRONIZED_SCENE_PHASE, sceneId, 0f);

            // Resets the watchdog start time, the both-in-scene flag and the resync count. It also
            // stores the dictionaries and clip that ResyncScene re-adds peds with.
            sceneStartTime = Game.GameTime;
            bothInSceneSeen = false;
            carrierDict = carrierAnimDict;
            patientDict = patientAnimDict;
            sceneClip = clip;
            resyncAttempts = 0;
            phase = next;

            Status = next.ToString();
            DebugUtils.Log(config,
                string.Format(StringTable.bzG(), Ped.Handle, patient.Handle, next, sceneId));
        }

        /// <summary> Computes the scene origin so that the patient's animation starts where the patient lies. </summary>
        void ResolveSceneOrigin(string animDict, string clip)
        {
            Vector3 position = patient.Position;
            float heading = patient.Heading;
            // The clip's start rotation is taken as if the scene were centred on the patient with
            // the patient's heading. The error is then mirrored: if the clip starts 10 degrees
            // past the heading, the scene heading is turned 10 degrees back.
            Vector3 r = Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_ROTATION, animDict, clip, position.X, position.Y, position.Z, 0f, 0f, heading, 0f, 2);
            sceneHeading = NormalizeHeading(heading + (heading - r.Z));
            // Same correction for position. If a scene at the patient's spot would start the clip
            // 0.3 m east of the patient, the origin moves 0.3 m west.
            Vector3 t = Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_POSITION, animDict, clip, position.X, position.Y, position.Z, 0f, 0f, sceneHeading, 0f, 2);
            sceneOrigin = position + (position - t);
            sceneOriginResolved = true;
            // Recomputes the start position from the corrected origin only to log how far it still
            // lands from the patient.
            Vector3 w = Function.Call<Vector3>(Hash.GET_ANIM_INITIAL_OFFSET_POSITION, animDict, clip, sceneOrigin.X, sceneOrigin.Y, sceneOrigin.Z, 0f, 0f, sceneHeading, 0f, 2);
            DebugUtils.Log(config,
                string.Format(StringTable.bzg(), patient.Handle, sceneOrigin.DistanceTo(position))
                + string.Format(StringTable.bzH(), w.DistanceTo(position), sceneHeading));
        }

        static float NormalizeHeading(float h)
        {
            // C# % keeps the sign of the dividend, hence the extra step: -30 becomes 330, and 725
            // becomes 5.
            h %= 360f;
            return h >= 0f ? h : h + 360f;
        }

        /// <summary> Picks the compression cycle at which the next breathing break happens. </summary>
        void PlanKolBreak()
        {
            // No break is planned when none are left or fewer than two cycles remain.
            if (kolBreaksLeft <= 0 || cyclesDone >= plannedCycles - 1)
            {
                nextKolCycle = int.MaxValue;
                return;
            }
            // Example: planned 6, cyclesDone 0, two breaks left gives remaining 6, reserved 1 and
            // window 4, so the break falls at cycle 1 to 4. That leaves room for the second break
            // before the last cycle.
            int remaining = plannedCycles - cyclesDone;
            int reserved = System.Math.Max(0, kolBreaksLeft - 1);
            int window = System.Math.Max(1, remaining - reserved - 1);
            nextKolCycle = cyclesDone + random.Next(1, window + 1);
        }

        void ApplySuccess()
        {
            RestorePatientVisibility();
            patient.Task.ClearAll();

            // A revived patient gets health 140, whereas failure sets it to 0.
            patient.Health = 140;
            // In the standing branch the ped is no longer invincible and can ragdoll, but events
            // stay blocked. The movement clipset is applied only if the set is already loaded on
            // this tick, and TASK_STAND_STILL with -1 has no time limit.
            if (standUpAfterSuccess)
            {
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, patient.Handle, false);
                Function.Call(Hash.SET_PED_CAN_RAGDOLL, patient.Handle, true);
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, patient.Handle, true);
                patient.BlockPermanentEvents = true;
                Function.Call(Hash.REQUEST_ANIM_SET, StringTable.aLb());
                if (Function.Call<bool>(Hash.HAS_ANIM_SET_LOADED, StringTable.aLb()))
                {
                    Function.Call(Hash.SET_PED_MOVEMENT_CLIPSET, patient.Handle, StringTable.aLb(), 1f);
                }
                Function.Call(Hash.TASK_STAND_STILL, patient.Handle, -1);
            }
            else
            {
                // Otherwise the default flags are restored and the anim set is only requested.
                ResetPatientFlags();
                Function.Call(Hash.REQUEST_ANIM_SET, StringTable.aLb());
            }
            // The interaction score under StringTable.bzh() is 100 only here; failure and abort
            // both write 0.
            interaction?.SetScore(StringTable.bzh(), 100f);
            resultApplied = true;
            phase = ResuscitationPhase.Finished;
            IsDone = true;
            // The speech return values are used only in the log line below.
            string carrierInfo = PedSpeech.PlaySpeech(Ped, StringTable.bzI(), StringTable.kF());
            string targetInfo = PedSpeech.PlaySpeech(patient, StringTable.Blh(), StringTable.kF());
            DebugUtils.Log(config,
                string.Format(StringTable.bzi(), Ped.Handle, patient.Handle)
                + string.Format(StringTable.bzJ(), patient.Health, carrierInfo, targetInfo));
        }

        void ApplyFailure()
        {
            // Failure shows the patient again, restores its flags and leaves it dead at health 0.
            RestorePatientVisibility();
            patient.Task.ClearAll();
            ResetPatientFlags();
            patient.Health = 0;
            interaction?.SetScore(StringTable.bzh(), 0f);
            resultApplied = true;
            phase = ResuscitationPhase.Finished;
            IsDone = true;
            DebugUtils.Log(config,
                string.Format(StringTable.bzj(), Ped.Handle, patient.Handle));
        }

        void Abort(string reason)
        {
            // Handles may be missing when the abort is caused by a despawn, hence the null-safe
            // fallback to 0.
            DebugUtils.Log(config,
                string.Format(StringTable.bzK(), Ped?.Handle ?? 0, patient?.Handle ?? 0, reason));
            RestorePatientVisibility();
            if (patient != null && patient.Exists())
            {
                patient.Task.ClearAllImmediately();
                ResetPatientFlags();
                // Health is zeroed only after a successful OnEnter, so a patient that never
                // started CPR keeps its health.
                if (started) patient.Health = 0;
            }
            interaction?.SetScore(StringTable.bzh(), 0f);
            resultApplied = true;
            IsDone = true;
            phase = ResuscitationPhase.Finished;
        }

        void RestorePatientVisibility()
        {
            // Safe to call repeatedly: only the first call after a hide makes the patient visible
            // again.
            if (!patientHidden) return;
            patientHidden = false;
            if (patient != null && patient.Exists())
            {
                Function.Call(Hash.SET_ENTITY_VISIBLE, patient.Handle, true, false);
            }
        }

        /// <summary>
        /// Unlike ReleasePed, this leaves the ped's BlockPermanentEvents property unchanged.
        /// </summary>
        void ResetPatientFlags()
        {
            if (patient == null || !patient.Exists()) return;
            Function.Call(Hash.SET_ENTITY_INVINCIBLE, patient.Handle, false);
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, patient.Handle, true);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, patient.Handle, false);
        }

        bool IsCarrierAlive() { return Ped != null && Ped.Exists() && !Ped.IsDead; }

        static void RequestDicts()
        {
            // The same four dictionaries are checked by DictsLoaded, which needs all of them
            // loaded.
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bZX());
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bZW());
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bZT());
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bZt());
        }

        static bool DictsLoaded()
        {
            return Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.bZX())
                   && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.bZW())
                   && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.bZT())
                   && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.bZt());
        }

        public override void OnExit()
        {
            // Restores visibility first, so a state left mid-scene never leaves a hidden patient
            // behind.
            RestorePatientVisibility();

            // Interrupted before a result was applied: the patient stays dead.
            if (!resultApplied && started && patient != null && patient.Exists())
            {
                ResetPatientFlags();
                patient.Health = 0;
            }

            // Undoes the ragdoll block set in OnEnter and drops any scene or movement task still
            // on the carrier.
            if (Ped != null && Ped.Exists())
            {
                Function.Call(Hash.SET_PED_CAN_RAGDOLL, Ped.Handle, true);
                Ped.Task.ClearAll();
            }
        }
    }
}
