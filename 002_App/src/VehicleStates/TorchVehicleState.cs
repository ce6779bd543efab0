/*
 * Has a small group of on-foot peds torch a nearby vehicle with molotovs. OnEnter gathers the
 * group, picks a target and sends everyone running to a spot around it. Process then moves through
 * the Approach, Throwing and Finishing stages on game-time timers, and the on-foot member nearest
 * the target makes each throw. Cleanup is guarded by _cleaningUp so it acts once; it sends every
 * live group member fleeing from the target while speaking a random line, and OnExit calls it
 * before handing the peds back to the game.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VehicleStates
{
    [StateAction("TORCH_VEHICLE")]
    [EditorInfo("Torch parked car (molotov)", "Vehicles")]
    class TorchVehicleState : StateBase
    {
        private readonly Config _config;

        /// <summary>
        /// These settings are checked in the constructor, where non-positive radii and ranges fall
        /// back to defaults.
        /// </summary>
        private readonly float _searchRadius;
        private readonly float _throwRange;
        private readonly int _molotovsMin;
        private readonly int _molotovsMax;
        private readonly string _colorHex;
        private readonly float _gangmateRadius;
        private readonly float _maxDistBackupFromTarget;

        // Cached at OnEnter
        private Vehicle _target;
        /// <summary>
        /// _molotovsToThrow is picked once on entry and _molotovsThrown counts throws made.
        /// Throwing ends once the count reaches the pick and the last settle window has passed, or
        /// when the stage times out.
        /// </summary>
        private int _molotovsToThrow;
        private int _molotovsThrown;
        private int _throwSettleUntil;
        /// <summary>
        /// Despite its name, this holds the start time of the current stage. It is set on entry and
        /// reset at each stage change, so each timeout is measured from that change.
        /// </summary>
        private int _ambientTalkStartTime;
        private int _nextThrowTime;
        /// <summary>
        /// This is set once Cleanup has run, or when no target is found, so the flee orders go out
        /// at most once.
        /// </summary>
        private bool _cleaningUp;
        private static readonly Random _rng = new Random();
        private static readonly string[] _ambientPhrases = new string[]
        {
            "I'm just enjoying my night, old man...",
            "Mind your own business."
        };

        /// <summary>
        /// BuildTorcherList fills this with the state's own ped first. Entries may later die or
        /// vanish, so iteration goes through GetTorchers.
        /// </summary>
        private readonly List<Ped> _torchers = new List<Ped>();

        // State machine
        private enum TorchStage { Approach, Throwing, Finishing }
        private TorchStage _phase;

        // Timers
        private const int ThrowSettleMs = 2200;
        /// <summary>
        /// This is the fallback for Approach: after 16 s the group starts throwing even if the
        /// leader never got in range.
        /// </summary>
        private const int StandGateTimeoutMs = 16000;
        private const int GangmateCooldownMs = 1800;
        private const int TorchTimeoutMs = 8000;
        /// <summary>
        /// This slack is added to _throwRange for the leader's arrival test. With the default 7 m
        /// range, the leader counts as arrived within 8.5 m, so it need not reach its 6.5 m
        /// standing spot exactly.
        /// </summary>
        private const float StandGateRange = 1.5f;

        public override string DisplayName => Config_en.TorchVehicleStateName;
        public override System.Drawing.Color DebugColor => System.Drawing.Color.Firebrick;

        public TorchVehicleState(
            Ped ped,
            int reactionDelay,
            Config config,
            float searchRadius,
            float throwRange,
            int molotovsMin,
            int molotovsMax,
            string colorHex,
            float gangmateRadius,
            float maxDistBackupFromTarget)
            : base(ped, reactionDelay)
        {
            _config = config;
            // Non-positive inputs fall back to 25 m search, 7 m throw range and 14 m group radius.
            // The molotov counts are clamped so that 1 <= min <= max; min 0 with max 0 becomes 1
            // and 1.
            _searchRadius = searchRadius > 0f ? searchRadius : 25f;
            _throwRange = throwRange > 0f ? throwRange : 7f;
            _molotovsMin = Math.Max(1, molotovsMin);
            _molotovsMax = Math.Max(_molotovsMin, molotovsMax);
            _colorHex = string.IsNullOrWhiteSpace(colorHex) ? Config_en.TorchVehicleDefaultColorHex : colorHex.Trim();
            _gangmateRadius = gangmateRadius > 0f ? gangmateRadius : 14f;
            _maxDistBackupFromTarget = Math.Max(0f, maxDistBackupFromTarget);
        }

        public override void OnEnter()
        {
            // A missing or dead ped ends the state before any group or target work is done.
            if (Ped == null || !Ped.Exists() || Ped.IsDead) { IsDone = true; return; }

            BuildTorcherList();

            // The live group's handles are passed to the target search along with the ped's
            // position and the search radius.
            HashSet<int> gangmateHandles = new HashSet<int>(GetTorchers().Select(p => p.Handle));
            _target = VehicleArsonUtils.FindArsonTarget(Ped.Position, _searchRadius, _config, _maxDistBackupFromTarget, gangmateHandles);
            if (_target == null)
            {
                DebugUtils.Log(_config, Config_en.TorchVehicleNoTargetLog + _searchRadius + Config_en.TorchVehicleNoTargetLogSuffix);
                // Marking cleanup as done here makes the later Cleanup call from OnExit do
                // nothing, since no ped has been tasked yet.
                _cleaningUp = true;
                IsDone = true;
                return;
            }

            // The upper bound of Random.Next is exclusive, and the +1 makes the max reachable: min
            // 2 and max 4 give 2, 3 or 4.
            _molotovsToThrow = _rng.Next(_molotovsMin, _molotovsMax + 1);
            _phase = TorchStage.Approach;
            _ambientTalkStartTime = Game.GameTime;

            foreach (Ped torcher in GetTorchers())
            {
                // Keep-task is switched on for every member here and switched off again in Cleanup
                // and OnExit.
                Function.Call(Hash.SET_PED_KEEP_TASK, torcher.Handle, true);
                torcher.Task.RunTo(ComputeStandingTile(torcher));
            }

            Status = Config_en.TorchVehicleStatus_Approaching;
            DebugUtils.Log(_config, Config_en.TorchVehicleTargetSelectedLog + _torchers.Count + Config_en.TorchVehicleTargetSuffix + _target.Handle + Config_en.TorchVehicleMolotovTarget + _molotovsToThrow);
        }

        public override void Process()
        {
            int now = Game.GameTime;

            // A vanished or destroyed target ends the state from any stage, after the group has
            // been sent off.
            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                Cleanup();
                IsDone = true;
                return;
            }

            switch (_phase)
            {
                case TorchStage.Approach:
                    Ped leader = GetLeader();
                    // Only the nearest on-foot member is tested, so others may still be running
                    // when the stage switches.
                    bool leaderArrived = leader != null
                        && leader.Position.DistanceTo(_target.Position) <= _throwRange + StandGateRange;
                    if (leaderArrived || (now - _ambientTalkStartTime) > StandGateTimeoutMs)
                    {
                        _phase = TorchStage.Throwing;
                        _ambientTalkStartTime = now;
                        // Setting the next throw time to now makes the first throw happen on the
                        // first Throwing tick.
                        _nextThrowTime = now;

                        foreach (Ped torcher in GetTorchers())
                        {
                            Function.Call(
                                Hash.TASK_TURN_PED_TO_FACE_ENTITY,
                                torcher.Handle,
                                _target.Handle,
                                2000);
                        }
                        Status = Config_en.TorchVehicleStatus_Standing;
                    }
                    break;

                case TorchStage.Throwing:
                    if (now >= _nextThrowTime)
                    {
                        // The leader is re-picked for every throw, so another member throws if the
                        // first one dies or someone else is now nearer. If nobody is left on foot,
                        // the state ends.
                        Ped torcher2 = GetLeader();
                        if (torcher2 == null)
                        {
                            Cleanup();
                            IsDone = true;
                            return;
                        }

                        VehicleArsonUtils.ThrowMolotovAt(torcher2, _target, _colorHex);
                        _molotovsThrown++;
                        _nextThrowTime = now + GangmateCooldownMs;
                        // Each throw pushes the settle deadline 2.2 s out, which holds the stage
                        // open after the final throw.
                        _throwSettleUntil = now + ThrowSettleMs;
                        DebugUtils.Log(_config, Config_en.TorchVehicleMolotovThrownLog + _molotovsThrown + Config_en.TorchVehicleMolotovThrownSuffix + _molotovsToThrow + Config_en.TorchVehicleMolotoowSuffix + torcher2.Handle);
                    }

                    bool settling = now < _throwSettleUntil;
                    // This is measured from the switch to Throwing, so the stage lasts about 8 s
                    // at most, whatever count was picked.
                    bool timedOut = (now - _ambientTalkStartTime) > TorchTimeoutMs;
                    if ((_molotovsThrown >= _molotovsToThrow && !settling) || timedOut)
                    {
                        _phase = TorchStage.Finishing;
                        // Resetting the stage timer makes Finishing wait 1.5 s after cleanup
                        // before reporting done.
                        _ambientTalkStartTime = now;
                        Cleanup();
                    }
                    break;

                case TorchStage.Finishing:
                    if (!_cleaningUp)
                    {
                        Cleanup();
                    }
                    if ((now - _ambientTalkStartTime) > 1500)
                    {
                        IsDone = true;
                    }
                    break;
            }

            // This overall limit uses the base class's StartTime and Duration. It is checked after
            // each tick's stage logic and ends the state in any stage.
            if ((now - StartTime) > Duration)
            {
                Cleanup();
                IsDone = true;
            }
        }

        private void BuildTorcherList()
        {
            // The state's own ped is always included and comes first. Nearby peds join only if
            // they are alive, not the player, on foot and of gang id Bum.
            _torchers.Clear();
            _torchers.Add(Ped);
            Ped[] candidates = PedQuery.GetNearbyPeds(Ped.Position, _gangmateRadius);
            // If the query returns nothing, the group is just the state's ped.
            if (candidates == null)
            {
                return;
            }
            foreach (Ped candidate in candidates)
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer || candidate.Handle == Ped.Handle)
                {
                    continue;
                }
                if (candidate.IsInVehicle())
                {
                    continue;
                }
                if (PedQuery.GetGangId(_config, candidate) != InteractV.Enums.GangId.Bum)
                {
                    continue;
                }
                _torchers.Add(candidate);
            }
        }

        private IEnumerable<Ped> GetTorchers()
        {
            // This filter is lazy and runs again on each enumeration, so every caller sees current
            // liveness while the stored list is never pruned.
            return _torchers.Where(p =>
                p != null
                && p.Exists()
                && !p.IsDead
                && !p.IsPlayer);
        }

        private Ped GetLeader()
        {
            // Returns the on-foot member nearest the target, or null if there is none. Callers
            // need _target to be non-null.
            Ped leader = null;
            float minDist = float.MaxValue;
            foreach (Ped torcher in GetTorchers())
            {
                if (torcher.IsInVehicle()) continue;
                float dist = torcher.Position.DistanceTo(_target.Position);
                if (dist < minDist)
                {
                    minDist = dist;
                    leader = torcher;
                }
            }
            return leader;
        }

        private Vector3 ComputeStandingTile(Ped torcher)
        {
            // Places the ped on the horizontal line from the target toward its current position,
            // 0.5 m inside throw range. With a 7 m range, a ped 20 m east of the target runs to
            // 6.5 m east.
            Vector3 toTorcher = torcher.Position - _target.Position;
            toTorcher.Z = 0f;
            // When the ped is within about 0.32 m of the target horizontally, the offset is too
            // short to give a direction, so the ped's facing is used instead.
            if (toTorcher.LengthSquared() < 0.1f)
            {
                toTorcher = torcher.ForwardVector;
            }
            toTorcher = toTorcher.Normalized;
            return _target.Position + (toTorcher * (_throwRange - 0.5f));
        }

        private void Cleanup()
        {
            if (_cleaningUp)
            {
                return;
            }
            _cleaningUp = true;

            // Peds flee from the target's position, or from the state ped's position if the target
            // no longer exists.
            Vector3 releaseTarget = _target != null && _target.Exists()
                ? _target.Position
                : Ped.Position;

            foreach (Ped torcher in GetTorchers())
            {
                torcher.BlockPermanentEvents = false;
                Function.Call(Hash.SET_PED_KEEP_TASK, torcher.Handle, false);
                // Clearing drops the current run or turn task before the flee order is given.
                torcher.Task.ClearAll();
                Function.Call(
                    Hash.TASK_SMART_FLEE_COORD,
                    torcher.Handle,
                    releaseTarget.X,
                    releaseTarget.Y,
                    releaseTarget.Z,
                    200f,
                    40000,
                    false,
                    false);
                Function.Call(Hash.SET_PED_DESIRED_MOVE_BLEND_RATIO, torcher.Handle, 3f);
                PedSpeech.PlaySpeech(torcher, _ambientPhrases[_rng.Next(_ambientPhrases.Length)], Config_en.TorchVehicleSpeechParam);
            }
        }

        public override void OnExit()
        {
            // Cleanup does nothing here if it already ran. Each member's keep-task is then
            // switched off and the ped is handed back to the game.
            Cleanup();
            foreach (Ped torcher in GetTorchers())
            {
                Function.Call(Hash.SET_PED_KEEP_TASK, torcher.Handle, false);
                torcher.MarkAsNoLongerNeeded();
            }
        }
    }
}
