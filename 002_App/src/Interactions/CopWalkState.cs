/*
 * Moves one ped to within arrest range of a target ped, whether it starts out driving or walking.
 * Process runs each tick after OnEnter: in a vehicle it chases with the siren, stops and gets out;
 * on foot it walks to the target, re-tasking when it stalls, and finishes within ArrestRangeM or
 * once either ped is gone. sirenTimer is the single retask timer for both modes, and wasInVehicle
 * tells the foot path that a ride just ended. About one in three instances also plays a looping
 * animation while walking, tracked by _cupStage and stopped on retask, failure or OnExit.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Support;
using L = Localization.StringTable;

namespace Interactions
{
    // ============================================================
    // COP STATE
    // ============================================================
    class CopWalkState : StateBase
    {
        // ----------------------------------------------------
        // CONSTANTS
        // ----------------------------------------------------
        const int ArrestTaskIndex   = 162;
        const int LethalTaskIndex   = 178;
        const int SirenCooldownMs   = 2000;
        const int ChaseRetaskMs     = 3000;
        const float ArrestRangeM    = 2.5f;
        const float MoveProgressM   = 0.25f; // must close at least this much every 3 s
        const float ProgressEpsM    = 0.1f;  // "not moving"
        const string CupDict        = "mp_character_creation@customise@cop_walk";
        const string CupClip        = "cop_walk_d";
        const int CupFlag           = 49;
        const int CupRetryMs        = 1000;
        const int AnimCheckMs       = 1000;

        // ----------------------------------------------------
        // PER-INSTANCE STATE
        // ----------------------------------------------------
        readonly Ped      targetPed;
        readonly Config   config;
        readonly bool     _teaseFakeArrest;
        override public string DisplayName => L.Chl();
        override public Color DebugColor => Color.Yellow;

        /// <summary>
        /// Earliest game time for the next retask; both the vehicle and the foot paths push it
        /// forward.
        /// </summary>
        int    sirenTimer;

        // Vehicle follow state
        bool   wasInVehicle;

        // Surrender cuff animation
        int    _cupStage;           // 0=none, 1=waiting for dict, 2=playing, 3=stopped by arrest
        /// <summary>
        /// Time the dict was requested, later the time playback started; each stage allows
        /// AnimCheckMs after it.
        /// </summary>
        int    _cupRequestTimer;
        /// <summary>
        /// One-shot flags, so each of these log messages appears at most once per instance.
        /// </summary>
        bool   _cupEndLogged;
        bool   _cupDoneLogged;

        public CopWalkState(Ped copPed, int duration, Ped targetPed, Config config)
            : base(copPed, duration)
        {
            // The field targetPed holds the target ped, while the base class's Ped is
            // the ped passed first; all distance and task calls below follow that.
            this.targetPed = targetPed;
            this.config = config;
            // Seeded by the handle alone, so the same handle always gives the same result, with a
            // one in three chance of true.
            _teaseFakeArrest  = (copPed != null) && copPed.Exists() && (new Random(copPed.Handle).Next(3) == 0);
        }

        public override void OnEnter()
        {
            Status           = L.ChM();
            sirenTimer       = Game.GameTime;
            // Starts the stall clock now so a stall can't be reported on the first tick.
            lastProgressTime = Game.GameTime;

            if ((Ped != null) && Ped.Exists())
            {
                wasInVehicle = Ped.IsInVehicle();
                // In a vehicle with the arrest task already running, the existing task is kept; in
                // every other case tasks are cleared first.
                if (!wasInVehicle || !Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, ArrestTaskIndex))
                    Ped.Task.ClearAll();
                Function.Call(Hash.SET_PED_PATH_CAN_USE_CLIMBOVERS, Ped.Handle, true);
                Function.Call(Hash.SET_PED_PATH_CAN_USE_LADDERS, Ped.Handle, true);
                Function.Call(Hash.SET_PED_PATH_CAN_DROP_FROM_HEIGHT, Ped.Handle, true);
                Function.Call(Hash.SET_PED_COMBAT_ABILITY, Ped.Handle, 0);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Ped.Handle, 46, true);   // always fight
                Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, Ped.Handle, 0, false);
                base.BlockPermanentEventsForState();
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
                // On foot the walk starts at once; a ped in a vehicle is tasked when HandleOnFoot
                // sees it has left.
                if (!wasInVehicle && ShouldContinueChase())
                {
                    BeginSurrenderCuffAnimation();
                    TaskCupForArrest(Ped.Position.DistanceTo(targetPed.Position), L.aPY());
                }
            }

            BackupCops();
        }

        public override void OnExit()
        {
            TornCupForArrest();
        }

        public override void Process()
        {
            // Ends when the walker is gone or dead, or when the target no longer exists or is
            // dead.
            if (Ped == null || !Ped.Exists() || Ped.IsDead || !ShouldContinueChase())
            {
                IsDone = true;
                return;
            }

            float dist = Ped.Position.DistanceTo(targetPed.Position);

            if (Ped.IsInVehicle()) HandleInVehicle(dist);
            else                   HandleOnFoot(dist);
        }

        void HandleInVehicle(float dist)
        {
            // Marks the ride so the first on-foot tick resets progress tracking and re-tasks the
            // walk.
            wasInVehicle = true;
            Vehicle pedCar = Ped.CurrentVehicle;
            if (pedCar == null || !pedCar.Exists()) return;

            Status = string.Format(L.Chm(), dist);

            // While this task runs, the rest of the vehicle logic stays out of its way.
            bool taskActive = Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, ArrestTaskIndex);

            if (taskActive)
            {
                Status = L.ChN();
                return;
            }

            // Beyond 15 m the siren goes on and the driver is sent toward the target's current
            // position, re-sent every 3000 ms through sirenTimer.
            if (dist > 15f)
            {
                pedCar.IsSirenActive = true;
                if (pedCar.Driver == Ped && Game.GameTime >= sirenTimer)
                {
                    int driving = 262180;
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                        Ped.Handle, pedCar.Handle,
                        targetPed.Position.X, targetPed.Position.Y, targetPed.Position.Z,
                        10.0f, 0, pedCar.Model.Hash, driving, 5.0f, true);
                    sirenTimer = Game.GameTime + 3000;
                }
                return;
            }

            // Within 15 m but still moving above 1 m/s, only the driver gets the 2000 ms temp
            // action; a passenger just waits.
            if (pedCar.Speed > 1f)
            {
                if (pedCar.Driver == Ped)
                {
                    Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION,
                        Ped.Handle, pedCar.Handle, 27, 2000);
                }
                Status = L.Chn();
                return;
            }

            // Stopped and close, the ped leaves the vehicle, and the next attempt waits 5000 ms.
            if (Game.GameTime >= sirenTimer)
            {
                PedSpeech.PlayRandomIdle(Ped);
                PedUtils.TaskLeaveVehicle(config, Ped, pedCar, 0, L.ChO());
                sirenTimer = Game.GameTime + 5000;
                Status = L.ChN();
            }
        }

        private float lastProgressDist = float.MaxValue;
        private int lastProgressTime;
        void HandleOnFoot(float dist)
        {
            // First tick after leaving a vehicle: progress tracking restarts so distances from the
            // ride don't count toward a stall.
            if (wasInVehicle)
            {
                wasInVehicle        = false;
                lastProgressDist    = float.MaxValue;
                lastProgressTime    = Game.GameTime;
                BeginSurrenderCuffAnimation();
                TaskCupForArrest(dist, L.Cho());
            }

            // Arrival clears tasks and ends the state; the animation is stopped later by OnExit.
            if (dist <= ArrestRangeM)
            {
                Ped.Task.ClearAll();
                Status  = L.ChP();
                IsDone  = true;
                DebugUtils.Log(config, string.Format(L.Chp(), Ped.Handle, targetPed.Handle, dist));
                return;
            }

            UpdateCupAnimation();
            TrackProgress(dist);

            // While this task index is active, the retask below runs only if the walker has
            // stalled.
            bool badWeapon = Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, LethalTaskIndex);

            // Example: no gain of 0.25 m for 3000 ms and a speed under 0.1 m/s counts as stalled.
            bool stalled   = Game.GameTime - lastProgressTime >= ChaseRetaskMs
                            && Ped.Velocity.Length() < ProgressEpsM;

            Status = stalled
                ? string.Format(L.Chq(), dist)
                : string.Format(L.ChQ(), dist);

            // Since TaskCupForArrest pushes sirenTimer 2000 ms ahead, retasks happen at most once
            // per SirenCooldownMs.
            if (Game.GameTime >= sirenTimer
                && (!badWeapon || stalled))
            {
                // Stage 1 or 2 means the animation is loading or playing; 0 means it never started
                // and 3 that it is already stopped.
                if (_cupStage != 0 && _cupStage != 3)
                    TornCupForArrest(L.ChR());
                string why = badWeapon ? L.ChR() : L.Chr();
                if (!_cupEndLogged)
                {
                    _cupEndLogged = true;
                    DebugUtils.Log(config, string.Format(L.ChS(), Ped.Handle, why)
                        + string.Format(L.Chs(), targetPed.Handle, dist, Ped.Velocity.Length()));
                }

                TaskCupForArrest(dist, why);
            }
        }

        bool ShouldContinueChase()  =>  targetPed != null && targetPed.Exists() && !targetPed.IsDead;

        void TrackProgress(float dist)
        {
            // The first call always records; after that only a gain greater than MoveProgressM
            // counts, so from 10.0 m a reading of 9.8 m is not progress but 9.7 m is.
            if (lastProgressDist == float.MaxValue || dist < lastProgressDist - MoveProgressM)
            {
                lastProgressDist = dist;
                lastProgressTime = Game.GameTime;
            }
        }

        void TaskCupForArrest(float dist, string reason)
        {
            // Example: 12 m away gives speed 1.5, 8 m gives 1.0.
            float speed = dist > 10f ? 1.5f : 1.0f;

            Function.Call(Hash.TASK_GO_TO_ENTITY,
                Ped.Handle, targetPed.Handle,
                -1,
                2.0f, speed, 1.0f, 0);

            sirenTimer = Game.GameTime + SirenCooldownMs;
            // Only the two entry reasons are logged here; retasks are logged by HandleOnFoot.
            if (reason == L.aPY() || reason == L.Cho())
                DebugUtils.Log(config, string.Format(L.ChT(), Ped.Handle, reason)
                    + string.Format(L.Cht(), targetPed.Handle, dist, speed));
        }

        void BackupCops()
        {
            // Applies only while the target sits in a vehicle.
            if (!ShouldContinueChase()) return;
            if (!targetPed.IsInVehicle()) return;
            Vehicle cruiser = targetPed.CurrentVehicle;
            if ((cruiser == null) || !cruiser.Exists()) return;
            foreach (Ped occupant in cruiser.Occupants)
            {
                if ((occupant == null) || !occupant.Exists() || !occupant.IsAlive) continue;
                // The player is skipped, so only AI occupants are changed and disarmed.
                if (occupant.IsPlayer) continue;
                Function.Call(Hash.SET_PED_COMBAT_ABILITY, occupant.Handle, 0);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, occupant.Handle, 46, true);   // always fight
                Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, occupant.Handle, 0, false);
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, occupant.Handle, true);
                occupant.Weapons.RemoveAll();
                Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, occupant.Handle, false);
                // The ped named targetPed in this class is excluded from the temp action; other
                // occupants get it with duration -1.
                if (occupant != targetPed)
                    Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, occupant.Handle, cruiser.Handle, 1, -1);
            }
        }

        // ====================================================
        // SURRENDER CUFF ANIMATION HELPERS
        // ====================================================
        void BeginSurrenderCuffAnimation()
        {
            // Runs at most once per instance: only when _teaseFakeArrest is set, and never after
            // _cupStage leaves 0, since nothing sets it back.
            if (!_teaseFakeArrest) return;
            if (_cupStage != 0) return;
            if ((Ped == null) || !Ped.Exists()) return;
            _cupStage        = 1;                    // waiting for dict to load
            _cupRequestTimer = Game.GameTime;
            Function.Call(Hash.REQUEST_ANIM_DICT, L.aEu());
        }

        void UpdateCupAnimation()
        {
            if ((Ped == null) || !Ped.Exists() || _cupStage == 0) return;
            switch (_cupStage)
            {
                case 1:
                    // Loading gets AnimCheckMs; a dict still not ready 1000 ms after the request
                    // abandons the animation.
                    if (AnimUtils.IsDictReady(L.aEu()))
                    {
                        Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, L.aEu(), L.aEY(), 8.0f, -8.0f, -1, CupFlag, 0.0f, false, false, false);
                        _cupRequestTimer = Game.GameTime;
                        _cupStage = 2;
                        DebugUtils.Log(config, string.Format(L.ChU(), Ped.Handle));
                    }
                    else if (Game.GameTime - _cupRequestTimer > AnimCheckMs)
                    {
                        TornCupForArrest(L.Chu());
                    }
                    break;

                case 2:
                    // Playback is checked only once AnimCheckMs has passed since it started; from
                    // then on, each tick it is found not playing abandons it.
                    if (Game.GameTime - _cupRequestTimer <= AnimCheckMs) break;
                    if (!AnimUtils.IsAnimPlaying(Ped, L.aEu(), L.aEY()))
                        TornCupForArrest(L.ChV());
                    break;
            }
        }

        void TornCupForArrest()
        {
            // Called from OnExit; does nothing if the animation never started.
            if (_cupStage == 0) return;
            TornCupForArrest(L.apA());
        }

        void TornCupForArrest(string reason)
        {
            if ((Ped != null) && Ped.Exists())
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, L.aEu(), L.aEY(), -4.0f);
            // Stage 3 is final: BeginSurrenderCuffAnimation and UpdateCupAnimation both ignore it.
            _cupStage = 3;
            if (!_cupDoneLogged)
            {
                _cupDoneLogged = true;
                DebugUtils.Log(config, string.Format(L.Chv(), Ped.Handle, reason));
            }
        }
    }
}
