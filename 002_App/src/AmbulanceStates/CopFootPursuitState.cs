/*
 * Runs a police ped's foot chase of a suspect ped and decides when an arrest counts as triggered.
 * OnEnter gives the cop a pistol, can set the suspect fleeing, and starts the first task. Process
 * then runs each tick: it reloads tuning when its revision changes, reapplies the move-rate
 * overrides, and switches between two phases. Following keeps sending the cop toward a predicted
 * suspect position; Arresting starts once the suspect has stayed slow long enough and adds an
 * animation and shouted lines. TriggerArrest sets ArrestTriggered and IsDone together to end the
 * state, and OnExit stops the animation and puts move rates back to 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Animations;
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
    [StateAction("COP_PURSUIT"), EditorInfo("Cop Foot Pursuit", "Police")]
    internal class CopFootPursuitState : StateBase
    {
        private readonly Ped suspect;
        private readonly Config config;
        /// <summary>
        /// When true, the suspect is never told to flee, and its move rate is never overridden or
        /// reset by this state.
        /// </summary>
        private readonly bool leaveSuspectAlone;
        /// <summary>
        /// Game.GameTime of the last movement task. RefreshFollowTask throttles against it at 200
        /// ms and RetaskIfStalled at 1500 ms.
        /// </summary>
        private int lastTaskTime;
        /// <summary>
        /// The speech timers start at 0, so the first chase or arrest line can play on the first
        /// eligible tick.
        /// </summary>
        private int nextChaseLineTime;
        private int nextArrestLineTime;
        /// <summary>
        /// Throttles dictionary load requests in PlayArrestAnim to at most one per 500 ms.
        /// </summary>
        private int lastDictRequestTime;
        /// <summary>
        /// Cleared on entry and on every phase change. While Arresting, Process keeps calling
        /// PlayArrestAnim until the dictionary is ready and this is set.
        /// </summary>
        private bool arrestAnimStarted;
        /// <summary>
        /// Reloaded with the tuning from SpawnTable.GetSpawnableEntries. In Following, a distance
        /// inside any entry's range triggers the arrest, and each entry's ThirdPart is preloaded as
        /// an animation dictionary.
        /// </summary>
        private List<DiveProfile> profiles;

        /// <summary>
        /// Only TriggerArrest sets this, and always together with IsDone. The paths for a missing
        /// ped set IsDone alone, so this flag tells the two endings apart.
        /// </summary>
        public bool ArrestTriggered { get; private set; }

        public override string DisplayName
        {
            get
            {
                return StringTable.bvz();
            }
        }

        public override Color DebugColor
        {
            get
            {
                return Color.CornflowerBlue;
            }
        }
        private const string ArrestAnimDict = "mp_arrest_paired";
        private const string ArrestAnimName = "cop_p1_rf_fwd_0";
        private const int ArrestAnimFlags = 50;
        private const int RetaskIntervalMs = 1500;
        /// <summary>
        /// A cop whose horizontal speed is at or below this counts as stalled in RetaskIfStalled.
        /// </summary>
        private const float StalledSpeed = 0.5f;
        /// <summary>
        /// Stop distance and speed passed to the go-to task while Following.
        /// </summary>
        private const float FollowTaskRange = 0.7f;
        private const float FollowTaskSpeed = 3.35f;
        /// <summary>
        /// Upper cap on the cop's move-rate override. With the default copMoveRate of 1.25, the cop
        /// is actually set to 1.18.
        /// </summary>
        internal const float MaxTaskSpeed = 1.18f;
        /// <summary>
        /// Following re-issues the go-to task this often so the target point keeps up with a moving
        /// suspect.
        /// </summary>
        private const int FollowRetaskIntervalMs = 200;
        /// <summary>
        /// Chase speech is picked at random from these. The first entry is also one of the two
        /// lines ShoutArrestLine uses.
        /// </summary>
        private static readonly string[] ChaseLines = new string[]
        {
            StringTable.alO(),
            StringTable.bWg(),
            StringTable.aDj(),
            StringTable.kd(),
            StringTable.kE()
        };
        private readonly Random random = new Random();
        /// <summary>
        /// Ordinal set of dictionary names already requested, so a tuning reload doesn't request
        /// the same dictionary again.
        /// </summary>
        private readonly HashSet<string> loadedDicts = new HashSet<string>(StringComparer.Ordinal);
        private PursuitPhase phase = PursuitPhase.Following;
        /// <summary>
        /// -1 means the suspect is not currently below the still threshold; otherwise it holds the
        /// GameTime when it first dropped below.
        /// </summary>
        private int stillSince = -1;
        /// <summary>
        /// Starts at -1 so the first RefreshTuning always loads. The values below are used only
        /// until that load overwrites them from StateTuning.
        /// </summary>
        private int tuningRevision = -1;
        private float stillSpeedThreshold = 0.25f;
        private int stillDurationMs = 450;
        private float arrestDistance = 3.25f;
        private float copMoveRate = 1.25f;
        private float suspectMoveRate = 1f;
        /// <summary>
        /// Seconds of suspect velocity added to the target point. At a velocity of (4,0,0) and 0.18
        /// s, the cop aims 0.72 m ahead of the suspect.
        /// </summary>
        private float leadTime = 0.18f;

        public CopFootPursuitState(Ped ped, int duration, Ped suspect, Config config, bool leaveSuspectAlone = false) : base(ped, duration)
        {
            this.suspect = suspect;
            this.config = config;
            this.leaveSuspectAlone = leaveSuspectAlone;
        }

        public override void OnEnter()
        {
            // If either ped is missing, IsDone is set without ArrestTriggered, so the chase ends
            // as an abort.
            if (base.Ped == null || !base.Ped.Exists() || this.suspect == null || !this.suspect.Exists())
            {
                this.IsDone = true;
                base.Status = StringTable.bVK();
                return;
            }
            // Forced so tuning values and profiles load on entry whatever revision is stored.
            this.RefreshTuning(true);
            this.ApplyMoveRates();
            this.stillSince = -1;
            this.arrestAnimStarted = false;
            // The pistol with 60 rounds is given only when the cop lacks one, so an existing
            // pistol is left as it is.
            if (!base.Ped.Weapons.HasWeapon(WeaponHash.Pistol))
            {
                base.Ped.Weapons.Give(WeaponHash.Pistol, 60, false, true);
            }
            if (!this.leaveSuspectAlone)
            {
                this.MakeSuspectFlee();
            }
            // Setting the phase and stamping lastTaskTime first makes the 200 ms follow throttle
            // count from this initial task.
            this.phase = PursuitPhase.Following;
            this.lastTaskTime = Game.GameTime;
            this.StartPhaseTask();
            DebugUtils.Log(this.config, string.Format(StringTable.bWA(), base.Ped.Handle, this.suspect.Handle));
        }

        public override void Process()
        {
            // Once an arrest or abort has ended the state, later ticks do nothing.
            if (this.IsDone)
            {
                return;
            }
            if (base.Ped == null || !base.Ped.Exists() || this.suspect == null || !this.suspect.Exists())
            {
                this.IsDone = true;
                base.Status = StringTable.bVK();
                return;
            }
            // Costs little when the revision is unchanged. The move-rate overrides are reapplied
            // on every tick.
            this.RefreshTuning(false);
            this.ApplyMoveRates();
            // Distances and speeds ignore Z, so a height difference between cop and suspect does
            // not change the distance checks.
            float distanceToSuspect = HorizontalDistance(base.Ped.Position, this.suspect.Position);
            float copSpeed = HorizontalSpeed(base.Ped);
            float suspectSpeed = HorizontalSpeed(this.suspect);
            // IsSuspectStill updates stillSince as a side effect, so it is called exactly once per
            // tick and its result is reused.
            bool suspectStill = this.IsSuspectStill(suspectSpeed);
            switch (this.phase)
            {
                case PursuitPhase.Following:
                    // A still suspect takes precedence over the range check, so a suspect who
                    // stops inside a profile range moves the chase to Arresting rather than
                    // straight to an arrest.
                    if (suspectStill)
                    {
                        this.SetPhase(PursuitPhase.Arresting);
                    }
                    else if (SpawnTable.IsInAnyRange(distanceToSuspect, this.profiles))
                    {
                        // Ends the chase from Following when the horizontal distance lies inside
                        // any profile's range.
                        this.TriggerArrest(distanceToSuspect);
                    }
                    else
                    {
                        this.RefreshFollowTask();
                    }
                    break;
                case PursuitPhase.Arresting:
                    // Retried on every tick of the phase until the dictionary has loaded and the
                    // animation plays.
                    if (!this.arrestAnimStarted)
                    {
                        this.PlayArrestAnim();
                    }
                    // A suspect who moves again sends the cop back to Following, which also stops
                    // the arrest animation.
                    if (!suspectStill)
                    {
                        this.SetPhase(PursuitPhase.Following);
                    }
                    else if (distanceToSuspect <= this.arrestDistance)
                    {
                        this.TriggerArrest(distanceToSuspect);
                    }
                    else
                    {
                        // Otherwise the cop keeps approaching, gets a new task only if stalled,
                        // and shouts when the arrest-line timer allows.
                        this.RetaskIfStalled(distanceToSuspect);
                        if (Game.GameTime >= this.nextArrestLineTime)
                        {
                            this.ShoutArrestLine();
                        }
                    }
                    break;
            }
            // The phase is checked after the switch, so a tick that has just returned to Following
            // can shout too. ShoutChaseLine applies its own 3.2 to 6.1 s throttle.
            if (this.phase == PursuitPhase.Following)
            {
                this.ShoutChaseLine();
            }
            // Rebuilt on every tick from the phase, distance, speeds and move rates, with a suffix
            // chosen by ArrestTriggered.
            base.Status = string.Format(StringTable.bWa(), new object[]
            {
                this.phase,
                distanceToSuspect,
                copSpeed,
                this.copMoveRate,
                suspectSpeed,
                this.suspectMoveRate
            }) + (this.ArrestTriggered ? StringTable.bWB() : StringTable.IQ());
        }

        public override void OnExit()
        {
            // With the cop gone, the method returns early, so the suspect's move rate is not reset
            // either.
            if (base.Ped == null || !base.Ped.Exists())
            {
                return;
            }
            Function.Call(Hash.STOP_ANIM_TASK, new InputArgument[]
            {
                base.Ped.Handle,
                StringTable.aEr(),
                StringTable.bsO(),
                2f
            });
            // The suspect's rate is reset only when this state was the one overriding it.
            if (!this.leaveSuspectAlone && this.suspect != null && this.suspect.Exists() && !this.suspect.IsDead)
            {
                Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, new InputArgument[]
                {
                    this.suspect.Handle,
                    1f
                });
            }
            Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, new InputArgument[]
            {
                base.Ped.Handle,
                1f
            });
        }

        /// <summary>
        /// Reloads only when forced or when StateTuning.Revision differs from the last revision
        /// seen. The profile list and its dictionaries are refreshed together with the values.
        /// </summary>
        private void RefreshTuning(bool forceReload = false)
        {
            int revision = StateTuning.Revision;
            if (!forceReload && revision == this.tuningRevision)
            {
                return;
            }
            this.tuningRevision = revision;
            this.stillSpeedThreshold = StateTuning.Get(StringTable.Bbx());
            this.stillDurationMs = StateTuning.GetInt(StringTable.BbZ());
            this.arrestDistance = StateTuning.Get(StringTable.BCa());
            this.copMoveRate = StateTuning.Get(StringTable.uh());
            this.suspectMoveRate = StateTuning.Get(StringTable.uP());
            this.leadTime = StateTuning.Get(StringTable.uw());
            this.profiles = SpawnTable.GetSpawnableEntries();
            this.PreloadProfileDicts();
            DebugUtils.Log(this.config, string.Format(StringTable.bWb(), revision, this.copMoveRate, this.suspectMoveRate));
        }

        /// <summary>
        /// HashSet.Add returns false for names already present, so blank names and repeats are
        /// skipped, including across reloads.
        /// </summary>
        private void PreloadProfileDicts()
        {
            if (this.profiles == null)
            {
                return;
            }
            for (int i = 0; i < this.profiles.Count; i++)
            {
                string b = this.profiles[i].ThirdPart;
                if (!string.IsNullOrWhiteSpace(b) && this.loadedDicts.Add(b))
                {
                    AnimUtils.LoadAnimDict(b);
                    DebugUtils.Log(this.config, string.Format(StringTable.bWC(), this.Ped?.Handle ?? 0, b));
                }
            }
        }

        /// <summary>
        /// The cop's rate is min(copMoveRate, 1.18): a tuning of 1.5 gives 1.18, and 1.0 stays 1.0.
        /// </summary>
        private void ApplyMoveRates()
        {
            if (!this.leaveSuspectAlone && this.suspect != null && this.suspect.Exists() && !this.suspect.IsDead)
            {
                Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, new InputArgument[]
                {
                    this.suspect.Handle,
                    this.suspectMoveRate
                });
            }
            if (base.Ped != null && base.Ped.Exists())
            {
                Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, new InputArgument[]
                {
                    base.Ped.Handle,
                    Math.Min(this.copMoveRate, MaxTaskSpeed)
                });
            }
        }

        /// <summary>
        /// Returns at once for the same phase, so timers and the current task aren't reset every
        /// tick. Leaving Arresting stops the animation; then the task timer and animation flag are
        /// reset before the new phase's task starts.
        /// </summary>
        private void SetPhase(PursuitPhase newPhase)
        {
            if (this.phase == newPhase)
            {
                return;
            }
            if (this.phase == PursuitPhase.Arresting)
            {
                Function.Call(Hash.STOP_ANIM_TASK, new InputArgument[]
                {
                    base.Ped.Handle,
                    StringTable.aEr(),
                    StringTable.bsO(),
                    2f
                });
            }
            this.phase = newPhase;
            this.lastTaskTime = Game.GameTime;
            this.arrestAnimStarted = false;
            this.StartPhaseTask();
            DebugUtils.Log(this.config, string.Format(StringTable.bWc(), base.Ped.Handle, this.phase));
        }

        /// <summary>
        /// Both phases select the same weapon before moving. Following runs at 3.35 and stops at
        /// 0.7 m; Arresting moves at 1, stops at arrestDistance, starts the animation, and shouts
        /// if the arrest-line timer allows.
        /// </summary>
        private void StartPhaseTask()
        {
            switch (this.phase)
            {
                case PursuitPhase.Following:
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, new InputArgument[]
                    {
                        base.Ped.Handle,
                        2725352035U,
                        true
                    });
                    this.GoToSuspect(FollowTaskRange, FollowTaskSpeed);
                    return;
                case PursuitPhase.Arresting:
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, new InputArgument[]
                    {
                        base.Ped.Handle,
                        2725352035U,
                        true
                    });
                    this.GoToSuspect(this.arrestDistance, 1f);
                    this.PlayArrestAnim();
                    if (Game.GameTime >= this.nextArrestLineTime)
                    {
                        this.ShoutArrestLine();
                    }
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Re-issues the go-to at most every 200 ms so the lead-predicted target follows a moving
        /// suspect.
        /// </summary>
        private void RefreshFollowTask()
        {
            if (Game.GameTime - this.lastTaskTime < FollowRetaskIntervalMs)
            {
                return;
            }
            this.lastTaskTime = Game.GameTime;
            this.GoToSuspect(FollowTaskRange, FollowTaskSpeed);
        }

        /// <summary>
        /// Runs at most every 1500 ms, and not at all in Arresting within arrestDistance + 0.5
        /// (3.75 m by default). A cop moving faster than 0.5 only restarts the timer; a slower one
        /// gets its phase task again, which in Arresting also replays the animation.
        /// </summary>
        private void RetaskIfStalled(float distanceToSuspect)
        {
            if (Game.GameTime - this.lastTaskTime < RetaskIntervalMs)
            {
                return;
            }
            if (this.phase == PursuitPhase.Arresting && distanceToSuspect <= this.arrestDistance + 0.5f)
            {
                return;
            }
            if (HorizontalSpeed(base.Ped) > StalledSpeed)
            {
                this.lastTaskTime = Game.GameTime;
                return;
            }
            this.lastTaskTime = Game.GameTime;
            DebugUtils.Log(this.config, string.Format(StringTable.bWD(), base.Ped.Handle, this.phase, distanceToSuspect));
            this.StartPhaseTask();
        }

        /// <summary>
        /// The guard makes this one-shot. The arrest line is throttled separately, so it stays
        /// silent if a line played recently.
        /// </summary>
        private void TriggerArrest(float distanceToSuspect)
        {
            if (this.ArrestTriggered)
            {
                return;
            }
            this.ArrestTriggered = true;
            this.IsDone = true;
            base.Status = string.Format(StringTable.bWd(), distanceToSuspect);
            this.ShoutArrestLine();
            DebugUtils.Log(this.config, string.Format(StringTable.bWE(), base.Ped.Handle, distanceToSuspect, this.phase));
        }

        /// <summary>
        /// Aims at the suspect's position plus velocity times leadTime, so a running suspect is
        /// headed off rather than trailed.
        /// </summary>
        private void GoToSuspect(float stopDistance, float moveSpeed)
        {
            Vector3 position = this.suspect.Position + this.suspect.Velocity * this.leadTime;
            Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, new InputArgument[]
            {
                base.Ped.Handle,
                position.X,
                position.Y,
                position.Z,
                moveSpeed,
                -1,
                stopDistance,
                true,
                0f
            });
        }

        /// <summary>
        /// Returns without playing anything until the dictionary reports ready, asking for it again
        /// at most every 500 ms.
        /// </summary>
        private void PlayArrestAnim()
        {
            if (!AnimUtils.IsDictReady(StringTable.aEr()))
            {
                if (Game.GameTime - this.lastDictRequestTime > 500)
                {
                    this.lastDictRequestTime = Game.GameTime;
                    AnimUtils.LoadAnimDict(StringTable.aEr());
                }
                return;
            }
            Function.Call(Hash.TASK_PLAY_ANIM, new InputArgument[]
            {
                base.Ped.Handle,
                StringTable.aEr(),
                StringTable.bsO(),
                5f,
                -2f,
                -1,
                ArrestAnimFlags,
                1f,
                false,
                false,
                false
            });
            this.arrestAnimStarted = true;
        }

        /// <summary>
        /// Tasks the suspect to flee from the cop with a distance argument of 150 and a duration of
        /// -1. It is skipped for a dead or missing suspect.
        /// </summary>
        private void MakeSuspectFlee()
        {
            if (this.suspect == null || !this.suspect.Exists() || this.suspect.IsDead)
            {
                return;
            }
            Function.Call(Hash.TASK_SMART_FLEE_PED, new InputArgument[]
            {
                this.suspect.Handle,
                base.Ped.Handle,
                150f,
                -1,
                false,
                false
            });
        }

        /// <summary>
        /// With threshold 0.25 and duration 450: a suspect at 0.2 from t=1000 sets stillSince to
        /// 1000, and this returns false until a tick at t≥1450. Any faster tick resets stillSince
        /// to -1.
        /// </summary>
        private bool IsSuspectStill(float suspectSpeed)
        {
            if (suspectSpeed <= this.stillSpeedThreshold)
            {
                if (this.stillSince < 0)
                {
                    this.stillSince = Game.GameTime;
                }
                return Game.GameTime - this.stillSince >= this.stillDurationMs;
            }
            this.stillSince = -1;
            return false;
        }

        /// <summary>
        /// The next line is due 3200 to 6099 ms later, since Random.Next's upper bound is
        /// exclusive. Next(0,6)==5 gives a 1-in-6 chance of a direction line instead of a random
        /// chase line.
        /// </summary>
        private void ShoutChaseLine()
        {
            if (Game.GameTime < this.nextChaseLineTime)
            {
                return;
            }
            this.nextChaseLineTime = Game.GameTime + this.random.Next(3200, 6100);
            string reply = (this.random.Next(0, 6) == 5) ? this.GetDirectionLine() : CopFootPursuitState.ChaseLines[this.random.Next(CopFootPursuitState.ChaseLines.Length)];
            PedSpeech.PlaySpeech(base.Ped, reply, StringTable.kF());
        }

        /// <summary>
        /// The next arrest line is due 4200 to 6499 ms later, and each call picks one of two lines
        /// with equal odds.
        /// </summary>
        private void ShoutArrestLine()
        {
            if (Game.GameTime < this.nextArrestLineTime)
            {
                return;
            }
            this.nextArrestLineTime = Game.GameTime + this.random.Next(4200, 6500);
            string reply = (this.random.Next(0, 2) == 0) ? StringTable.alO() : StringTable.aSU();
            PedSpeech.PlaySpeech(base.Ped, reply, StringTable.kF());
        }

        /// <summary>
        /// Uses horizontal velocity, falling back to the facing direction below 0.35. If the
        /// fallback is near zero too, a fixed chase line is returned. The heading then falls into
        /// the sectors [315,45), [45,135), [135,225) and [225,315); for example, 100 selects the
        /// second.
        /// </summary>
        private string GetDirectionLine()
        {
            Vector3 v = this.suspect.Velocity;
            v.Z = 0f;
            if (v.Length() < 0.35f)
            {
                v = this.suspect.ForwardVector;
                v.Z = 0f;
            }
            if (v.Length() < 0.01f)
            {
                return StringTable.aDj();
            }
            float heading = v.ToHeading();
            if (heading >= 315f || heading < 45f)
            {
                return StringTable.bWe();
            }
            if (heading < 135f)
            {
                return StringTable.bWF();
            }
            if (heading < 225f)
            {
                return StringTable.bWf();
            }
            return StringTable.bWG();
        }

        /// <summary>
        /// Ignores vertical velocity, so falling or climbing does not count toward the stillness or
        /// stall thresholds.
        /// </summary>
        private static float HorizontalSpeed(Ped ped)
        {
            Vector3 v = ped.Velocity;
            return (float)Math.Sqrt((double)(v.X * v.X + v.Y * v.Y));
        }

        private static float HorizontalDistance(Vector3 first, Vector3 second)
        {
            float dx = first.X - second.X;
            float dy = first.Y - second.Y;
            return (float)Math.Sqrt((double)(dx * dx + dy * dy));
        }

        private enum PursuitPhase
        {
            Following,
            Arresting
        }
    }
}
