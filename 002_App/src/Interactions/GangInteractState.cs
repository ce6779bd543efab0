/*
 * Drives one gang ped through a timed interaction: it walks up to a target ped, optionally shoves
 * it, aims, shoots a set of attached props, then turns paid hits into cash stacks that it walks
 * over, picks up and credits to its gang. Process runs once per tick, lets combat override
 * everything, and otherwise dispatches on an ActionPhase value that each Update method advances by
 * assigning the next phase. Progress lives in per-instance flags and counters, chiefly shots per
 * slot, the set of paid slots and the list of spawned cash props. A SpawnState passed in can be
 * shared with other instances: a finished shove sets its target flag and start time, and aiming
 * peds wait on that flag and fire at staggered times from that start. OnEnter runs before Process,
 * and OnExit restores the weapon and deletes any cash not yet collected.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using Localization;
using Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Interactions
{
    internal sealed class GangInteractState : StateBase
    {
        public override string DisplayName => StringTable.GetString12274();

        public override System.Drawing.Color DebugColor => System.Drawing.Color.OrangeRed;

        private const string StickyBombAnimDict = "weapons@projectile@sticky_bomb";
        private const string PlantClip = "plant_floor";
        private const string CashPropModelName = "bkr_prop_money_sorted_01";
        private const string SingleShotFiringPattern = "FIRING_PATTERN_SINGLE_SHOT";
        private const float FarApproachDistance = 2f;
        private const float NearApproachDistance = 0.6f;
        private const float PickupStandOff = 0.4f;
        private const float RunSpeed = 5f;
        private const float WalkSpeed = 1f;
        private const int CashStackCount = 3;
        /// <summary>
        /// Shot targets as supplied; the list itself is never changed, so slot quotas are tracked
        /// separately in _shotsBySlot.
        /// </summary>
        private readonly IReadOnlyList<PropAttachment> _targets;
        /// <summary>
        /// Total shots the state will try to land, fixed at construction and compared against
        /// _shotsFired to leave the shooting phase.
        /// </summary>
        private readonly int _totalShots;
        private readonly GangId _gang;
        private readonly Config _config;
        private readonly Ped _target;
        /// <summary>
        /// When true the ped aims at the target ped during the aim phase; otherwise it aims at the
        /// first target's prop.
        /// </summary>
        private readonly bool _aimAtTarget;
        private readonly bool _shoveFirst;
        /// <summary>
        /// May be shared between instances; its target flag gates firing in UpdateAim and its last
        /// index holds the game time that staggered fire times count from.
        /// </summary>
        private readonly SpawnState _spawnState;
        private readonly int _firingPattern;
        private readonly int _cashModel;
        /// <summary>
        /// Cash stacks spawned in the world and not yet collected; CleanupCash deletes whatever is
        /// still here.
        /// </summary>
        private readonly List<PropEntry> _cashProps = new List<PropEntry>();
        /// <summary>
        /// Slots that have already produced a cash drop, so a slot with several retries pays out
        /// once; BuildWorkItems also zeroes the payout of these slots.
        /// </summary>
        private readonly HashSet<int> _paidSlots = new HashSet<int>();
        /// <summary>
        /// Hit targets waiting for the collect phase to turn them into cash stacks.
        /// </summary>
        private readonly List<PropAttachment> _pendingDrops = new List<PropAttachment>();
        /// <summary>
        /// Shots counted per slot index; a slot is finished once its count reaches max(1, retry
        /// count).
        /// </summary>
        private readonly Dictionary<int, int> _shotsBySlot = new Dictionary<int, int>();
        /// <summary>
        /// Replaced by a random entry of ShoveClips when the shove animation starts; the anim
        /// queries that follow use this same clip name.
        /// </summary>
        private string _shoveClip = StringTable.DefaultShoveClip();
        /// <summary>
        /// Seeded from a fresh Guid hash, giving each instance its own seed rather than a
        /// time-based one shared by instances created together.
        /// </summary>
        private readonly Random _random = new Random(Guid.NewGuid().GetHashCode());
        private ActionPhase _phase;
        private int _shotsFired;
        private PropAttachment _currentTarget;
        private bool _shotIssued;
        /// <summary>
        /// Ammo read just before a shoot task is issued; a lower reading afterwards counts as a
        /// shot.
        /// </summary>
        private int _ammoBefore;
        private uint _weaponHash;
        private bool _moveOrdered;
        /// <summary>
        /// Game time of the last movement order, used to reissue go-to orders every 400 or 500 ms
        /// while the target moves.
        /// </summary>
        private int _lastMoveOrderTime;
        private bool _aimIssued;
        /// <summary>
        /// Set one tick after line of sight is clear, so firing waits at least one extra tick after
        /// the aim is established.
        /// </summary>
        private bool _aimSettled;
        private PropEntry _currentCash;
        private bool _pickupStarted;
        private bool _pickupAnimSeen;
        private bool _cashCollected;
        /// <summary>
        /// Pickup stand point, cached together with the cash position it was computed for in
        /// _standPointFor.
        /// </summary>
        private Vector3 _standPoint;
        private Vector3 _standPointFor;
        private bool _hasStandPoint;
        private bool _shoveStarted;
        /// <summary>
        /// Weapon held before the shove switched it; 0 means nothing was saved and nothing is
        /// restored.
        /// </summary>
        private uint _previousWeapon;
        private const string ShoveAnimDictName = "reaction@shove";
        private ShovePhase _shovePhase;
        private bool _shoveDictLoaded;
        private bool _shoveAnimStarted;
        private bool _shoveAnimSeen;
        private bool _reactionPlayed;
        private int _nextShoutTime;
        /// <summary>
        /// Position of this ped in a firing queue; each step adds one tuning delay to its fire
        /// time.
        /// </summary>
        private readonly int _queueIndex;
        private bool _delayComputed;
        /// <summary>
        /// Game time at which this ped may leave the aim phase and start shooting, computed once.
        /// </summary>
        private int _fireTime;
        private bool _inCombat;
        private int _attackerHandle;
        private int _nextCombatCheck;
        /// <summary>
        /// Last phase written to the log; null until the first Process call, so the first phase is
        /// always logged.
        /// </summary>
        private ActionPhase? _loggedPhase;
        private bool _losBlockedLogged;
        /// <summary>
        /// Throttles the waiting-for-shot log to once every 2000 ms.
        /// </summary>
        private int _nextShotLogTime;

        /// <summary>
        /// Null targets become an empty list, and a negative queue index becomes 0. Hash values for
        /// the firing pattern and cash model are computed once here from the string table.
        /// </summary>
        public GangInteractState(Ped ped, IReadOnlyList<PropAttachment> targets, GangId gang, Config config, Ped target, bool aimAtTarget, bool shoveFirst, SpawnState spawnState, int queueIndex = 0) : base(ped, 0)
        {
            _targets = targets ?? Array.Empty<PropAttachment>();
            // Every target, null ones included, counts for at least one shot: retry counts 0, 2
            // and 3 give 1 + 2 + 3 = 6 total shots.
            _totalShots = _targets.Sum(item => Math.Max(1, item?.GetRetryCount() ?? 0));
            _gang = gang;
            _config = config;
            _target = target;
            _aimAtTarget = aimAtTarget;
            _shoveFirst = shoveFirst;
            _spawnState = spawnState;
            _queueIndex = Math.Max(0, queueIndex);
            _firingPattern = (int)(uint)AtHashValue.FromString(StringTable.GetString12275());
            _cashModel = (int)(uint)AtHashValue.FromString(StringTable.CashPropModel());
        }

        /// <summary>
        /// Returns fresh copies of the targets whose props still exist and still have shots left,
        /// with the retry count cut to the shots remaining. Example: a slot allowing 3 shots with 1
        /// already counted yields an item with retry count 2. Slots already paid get a timeout of
        /// 0, so SpawnCash makes no second drop for them. Unlike PickNextTarget, it does not touch
        /// _currentTarget or any state.
        /// </summary>
        public List<PropAttachment> BuildWorkItems()
        {
            List<PropAttachment> items = new List<PropAttachment>();
            foreach (PropAttachment source in _targets)
            {
                if (source?.GetAttachedProp() == null || !source.GetAttachedProp().Exists())
                {
                    continue;
                }
                // A slot never shot gives used = 0, since TryGetValue leaves the default on a
                // miss.
                _shotsBySlot.TryGetValue(source.GetSlotIndex(), out int used);
                int allowed = Math.Max(1, source.GetRetryCount());
                if (used < allowed)
                {
                    PropAttachment item = new PropAttachment();
                    item.SetAttachedProp(source.GetAttachedProp());
                    item.SetSlotIndex(source.GetSlotIndex());
                    item.SetOffset(source.GetOffset());
                    item.SetTimeoutMs(_paidSlots.Contains(source.GetSlotIndex()) ? 0 : source.GetTimeoutMs());
                    item.SetRetryCount(allowed - used);
                    items.Add(item);
                }
            }

            return items;
        }

        /// <summary>
        /// Ends the state at once when the ped is dead or there is nothing to shoot. Otherwise it
        /// requests both animation dictionaries and the cash model up front, so later phases
        /// usually find them loaded, and records the current weapon for logging.
        /// </summary>
        public override void OnEnter()
        {
            if (!this.IsAlive() || _targets.Count == 0)
            {
                IsDone = true;
                return;
            }
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.GetString12276());
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.ShoveAnimDict());
            Function.Call(Hash.REQUEST_MODEL, _cashModel);
            _weaponHash = Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, Ped.Handle);
            Status = StringTable.GetString12277();
            DebugUtils.Log(_config, string.Format(StringTable.GetString12278(), Ped.Handle, _targets.Count) + string.Format(StringTable.GetString12279(), _totalShots, _shoveFirst, _aimAtTarget) + string.Format(StringTable.GetString12280(), _target?.Handle.ToString() ?? StringTable.TextSlot104(), _weaponHash));
        }

        /// <summary>
        /// A dead or missing ped deletes spawned cash and ends the state. Combat is checked before
        /// any phase work; while HandleCombat returns true the current phase is frozen, not
        /// skipped. Deposit runs the shooting step, Collect spawns cash, Carry walks to cash and
        /// Drop plays the pickup.
        /// </summary>
        public override void Process()
        {
            if (IsDone)
            {
                return;
            }
            if (!this.IsAlive())
            {
                this.CleanupCash();
                IsDone = true;
                return;
            }
            if (this.HandleCombat())
            {
                return;
            }
            this.LogPhaseChange();
            switch (_phase)
            {
                case ActionPhase.Approach:
                    this.UpdateApproach();
                    break;
                case ActionPhase.Shove:
                    this.UpdateShove();
                    break;
                case ActionPhase.Aim:
                    this.UpdateAim();
                    break;
                case ActionPhase.Deposit:
                    this.UpdateShooting();
                    break;
                case ActionPhase.Collect:
                    this.UpdateDropCash();
                    break;
                case ActionPhase.Carry:
                    this.UpdateCarry();
                    break;
                case ActionPhase.Drop:
                    this.UpdatePickup();
                    break;
            }
        }

        /// <summary>
        /// Writes one log entry per phase change, with distance to the target (-1 when the target
        /// is gone), the current slot, the spawn-state flag, weapon, ammo and shot progress.
        /// </summary>
        private void LogPhaseChange()
        {
            if (_loggedPhase.HasValue && _loggedPhase.Value == _phase)
            {
                return;
            }
            _loggedPhase = _phase;
            float distance = _target != null && _target.Exists() ? Ped.Position.DistanceTo(_target.Position) : -1f;
            uint weapon = Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, Ped.Handle);
            int ammo = Function.Call<int>(Hash.GET_AMMO_IN_PED_WEAPON, Ped.Handle, weapon);
            DebugUtils.Log(_config, string.Format(StringTable.GetString12281(), Ped.Handle, _phase) + StringTable.GetString12282() + (_target?.Handle.ToString() ?? StringTable.TextSlot104()) + StringTable.TextSlot51() + string.Format(StringTable.GetString12283(), distance, _currentTarget?.GetSlotIndex().ToString() ?? StringTable.TextSlot104()) + StringTable.GetString12284() + (_spawnState == null ? StringTable.TextSlot104() : _spawnState.GetHasTarget() ? StringTable.YesLabel() : StringTable.GetString12285()) + StringTable.TextSlot51() + string.Format(StringTable.CachedText12286(), weapon, ammo, _shotsFired, _totalShots));
        }

        /// <summary>
        /// Ends the state, removing any cash, when the target ped is gone or dead. The reach is 1.8
        /// m for a shove and 6 m otherwise. The go-to order stops reach - 0.6 short (1.2 m or 5.4
        /// m), and it is reissued every 500 ms because the target may move. Once inside reach,
        /// tasks and aim flags are reset so the next phase starts from a clean state.
        /// </summary>
        private void UpdateApproach()
        {
            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                this.CleanupCash();
                IsDone = true;
                return;
            }
            float distance = Ped.Position.DistanceTo(_target.Position);
            float reach = _shoveFirst ? 1.8f : 6f;
            if (distance > reach)
            {
                if (!_moveOrdered || Game.GameTime - this._lastMoveOrderTime > 500)
                {
                    _moveOrdered = true;
                    this._lastMoveOrderTime = Game.GameTime;
                    Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, _target.Handle, -1, Math.Max(0f, reach - 0.6f), 2.5f, 0, 0);
                }
                this.ShoutWhileApproaching();
                Status = string.Format(StringTable.CachedText12287(), distance);
                return;
            }
            Ped.Task.ClearAll();
            _moveOrdered = false;
            this._lastMoveOrderTime = 0;
            _aimIssued = false;
            _aimSettled = false;
            _phase = _shoveFirst ? ActionPhase.Shove : ActionPhase.Aim;
            Status = _shoveFirst ? StringTable.CachedText12290() : _aimAtTarget ? StringTable.CachedText12289() : StringTable.CachedText12288();
        }

        /// <summary>
        /// Plays the shout line at random gaps of 1500 to 3199 ms, since Random.Next excludes its
        /// upper bound.
        /// </summary>
        private void ShoutWhileApproaching()
        {
            if (Game.GameTime < _nextShoutTime)
            {
                return;
            }
            _nextShoutTime = Game.GameTime + _random.Next(1500, 3200);
            PedSpeech.PlaySpeech(Ped, StringTable.ShoutSpeechName(), StringTable.ShoutSpeechParam());
        }

        /// <summary>
        /// Returns true whenever this tick belongs to combat, which stops Process from running a
        /// phase. Checks run at most every 500 ms. While not fighting, a found attacker gets a
        /// combat task. While fighting, combat ends when the attacker is gone, dead, no longer
        /// fighting this ped or more than 60 m away. The phase then resumes with fresh orders
        /// through ResetAfterCombat.
        /// </summary>
        private bool HandleCombat()
        {
            if (_inCombat)
            {
                if (Game.GameTime >= _nextCombatCheck)
                {
                    _nextCombatCheck = Game.GameTime + 500;
                    if (!(Entity.FromHandle(_attackerHandle) is Ped attacker) || !attacker.Exists() || attacker.IsDead || !IsFighting(Ped, attacker) || Ped.Position.DistanceTo(attacker.Position) > 60f)
                    {
                        _inCombat = false;
                        _attackerHandle = 0;
                        this.ResetAfterCombat(StringTable.CachedText12291());
                        DebugUtils.Log(_config, string.Format(StringTable.CachedText12292(), Ped.Handle));
                    }
                }

                return true;
            }
            if (Game.GameTime >= _nextCombatCheck)
            {
                _nextCombatCheck = Game.GameTime + 500;
                Ped attacker = this.FindAttacker();
                if (attacker != null)
                {
                    _inCombat = true;
                    _attackerHandle = attacker.Handle;
                    Function.Call(Hash.TASK_COMBAT_PED, Ped.Handle, attacker.Handle, 0, 16);
                    DebugUtils.Log(_config, string.Format(StringTable.CachedText12293(), Ped.Handle, attacker.Handle));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks only when the ped itself is in combat, then picks the nearest ped within 45 m that
        /// is fighting it. Players, excluded peds and the interaction target never qualify. The 100
        /// m starting bound is above the search radius, so any qualifying ped can win, and a tie
        /// keeps the earlier ped.
        /// </summary>
        private Ped FindAttacker()
        {
            if (!Ped.IsInCombat && !Ped.IsInMeleeCombat)
            {
                return null;
            }
            Ped closest = null;
            float closestDistance = 100f;
            foreach (Ped other in PedQuery.GetNearbyPeds(Ped.Position, 45f))
            {
                if (other == null || !other.Exists() || other.IsDead || other.Handle == Ped.Handle || other.IsPlayer || PedQuery.IsExcluded(other) || _target != null && _target.Exists() && other.Handle == _target.Handle || !IsFighting(Ped, other))
                {
                    continue;
                }
                float distance = Ped.Position.DistanceTo(other.Position);
                if (!(distance >= closestDistance))
                {
                    closestDistance = distance;
                    closest = other;
                }
            }

            return closest;
        }

        /// <summary>
        /// True only when the other ped exists, is alive and is in combat against self.
        /// </summary>
        private static bool IsFighting(Ped self, Ped other)
        {
            return other != null && other.Exists() && !other.IsDead && Function.Call<bool>(Hash.IS_PED_IN_COMBAT, other.Handle, self.Handle);
        }

        /// <summary>
        /// Clears tasks and the per-phase progress flags without changing _phase, so the
        /// interrupted step reissues its orders. _shotIssued false means a pending shot is reissued
        /// with a new ammo baseline, and _pickupStarted false sends the Drop phase back to Carry.
        /// Shot counts and paid slots are kept.
        /// </summary>
        private void ResetAfterCombat(string reason)
        {
            Ped.Task.ClearAll();
            _moveOrdered = false;
            this._lastMoveOrderTime = 0;
            _aimIssued = false;
            _aimSettled = false;
            _shotIssued = false;
            this._shoveStarted = false;
            _pickupStarted = false;
            _cashCollected = false;
            this._hasStandPoint = false;
        }

        /// <summary>
        /// Gives up on the shove when the target is gone, dead or more than 12 m away; FinishShove
        /// still moves on to aiming in those cases. On the first tick it saves the current weapon
        /// only if none is saved yet, switches to a fixed weapon hash, shouts and requests the
        /// shove dictionary. It then runs the shove sub-phases.
        /// </summary>
        private void UpdateShove()
        {
            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                this.FinishShove(StringTable.CachedText12294());
                return;
            }
            float distance = Ped.Position.DistanceTo(_target.Position);
            if (distance > 12f)
            {
                this.FinishShove(string.Format(StringTable.CachedText12295(), distance));
                return;
            }
            if (!this._shoveStarted)
            {
                if (_previousWeapon == 0)
                {
                    _previousWeapon = Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, Ped.Handle);
                }
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, 2725352035u, true);
                PedSpeech.PlaySpeech(Ped, StringTable.ShoutSpeechName(), StringTable.ShoutSpeechParam());
                Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.ShoveAnimDict());
                this._shoveStarted = true;
                DebugUtils.Log(_config, string.Format(StringTable.CachedText12296(), Ped.Handle, _target.Handle));
            }
            switch (_shovePhase)
            {
                case ShovePhase.Approach:
                    this.UpdateShoveApproach(distance);
                    break;
                case ShovePhase.Shove:
                    this.UpdateShoveAnim();
                    break;
                case ShovePhase.Done:
                    this.FinishShove(StringTable.CachedText12297());
                    break;
            }
        }

        /// <summary>
        /// Closes in to 1.6 m, reissuing a go-to order (0.9 m stop, 1.4 speed) every 400 ms and
        /// turning to face the target each tick. Inside 1.6 m it stops and moves on to the
        /// animation.
        /// </summary>
        private void UpdateShoveApproach(float distance)
        {
            if (distance > 1.6f)
            {
                if (!_moveOrdered || Game.GameTime - this._lastMoveOrderTime > 400)
                {
                    _moveOrdered = true;
                    this._lastMoveOrderTime = Game.GameTime;
                    Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, _target.Handle, -1, 0.9f, 1.4f, 0, 0);
                }
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, _target.Handle, 300);
                Status = string.Format(StringTable.CachedText12298(), distance);
                return;
            }
            Ped.Task.ClearAll();
            _moveOrdered = false;
            this._lastMoveOrderTime = 0;
            _shovePhase = ShovePhase.Shove;
            Status = StringTable.CachedText12299();
        }

        /// <summary>
        /// Waits for the dictionary, then starts a random shove clip once. The target's reaction
        /// fires when the clip reaches 12% of its length. The shove counts as done only after the
        /// clip has been seen playing and then stops, so a clip that has not started yet on the
        /// first tick does not end it early.
        /// </summary>
        private void UpdateShoveAnim()
        {
            if (!this._shoveDictLoaded)
            {
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.ShoveAnimDict()))
                {
                    Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.ShoveAnimDict());
                    return;
                }
                this._shoveDictLoaded = true;
            }
            if (!_shoveAnimStarted)
            {
                _shoveAnimStarted = true;
                _shoveClip = ShoveClips[_random.Next(ShoveClips.Length)];
                Ped.Task.ClearAll();
                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.ShoveAnimDict(), _shoveClip, 8f, -8f, -1, 0, 0f, false, false, false);
                Status = StringTable.CachedText12300();
                return;
            }
            if (!_reactionPlayed && Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, StringTable.ShoveAnimDict(), _shoveClip) >= 0.12f)
            {
                _reactionPlayed = true;
                this.PlayShoveReaction();
            }
            if (Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, StringTable.ShoveAnimDict(), _shoveClip, 3))
            {
                _shoveAnimSeen = true;
            }
            if (_shoveAnimSeen)
            {
                if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, StringTable.ShoveAnimDict(), _shoveClip, 3))
                {
                    _shovePhase = ShovePhase.Done;
                    Status = StringTable.CachedText12301();
                }
            }
        }

        /// <summary>
        /// Chooses one of four reaction clips from where the shover stands relative to the target's
        /// facing. Adding 720 keeps the modulo positive. Example: target heading 90 and a shover
        /// direction of 180 give relative 90, which falls in (45, 135], so clip index 1 plays. A
        /// relative angle above 315 or at most 45 gives index 0, (135, 225] gives 2, and the rest
        /// gives 3.
        /// </summary>
        private void PlayShoveReaction()
        {
            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                return;
            }
            Vector3 fromTarget = Ped.Position - _target.Position;
            fromTarget.Z = 0f;
            float relative = (Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, fromTarget.X, fromTarget.Y) - _target.Heading + 720f) % 360f;
            int side = relative > 315f || relative <= 45f ? 0 : relative > 45f && relative <= 135f ? 1 : relative > 135f && relative <= 225f ? 2 : 3;
            Function.Call(Hash.TASK_PLAY_ANIM, _target.Handle, StringTable.ShoveAnimDict(), ShoveReactionClips[side], 8f, -8f, -1, 0, 0f, false, false, false);
        }

        /// <summary>
        /// Restores the saved weapon and refreshes _weaponHash from what is now selected. It flags
        /// the shared spawn state as having a target and stamps the current game time as its start
        /// if none is set. This releases peds waiting in UpdateAim and fixes the time their
        /// staggered fire times count from. It then always goes to the aim phase.
        /// </summary>
        private void FinishShove(string reason)
        {
            Ped.Task.ClearAll();
            if (_previousWeapon != 0)
            {
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, _previousWeapon, true);
            }
            _weaponHash = Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, Ped.Handle);
            _aimIssued = false;
            _aimSettled = false;
            if (_spawnState != null)
            {
                _spawnState.SetHasTarget(true);
                if (_spawnState.GetLastIndex() < 0)
                {
                    _spawnState.SetLastIndex(Game.GameTime);
                }
            }
            _phase = ActionPhase.Aim;
            Status = StringTable.CachedText12302();
            DebugUtils.Log(_config, string.Format(StringTable.CachedText12303(), Ped.Handle, reason));
        }

        /// <summary>
        /// Without a live target it goes straight to shooting, without aiming. It issues the aim
        /// once, then requires clear line of sight and one extra settled tick. It then waits for
        /// the spawn-state flag and for its fire time. Example: start 10000, tuning step 300 and
        /// queue index 2 give a fire time of 10600. The fire time is computed only once, so a later
        /// change to the shared start time has no effect on it.
        /// </summary>
        private void UpdateAim()
        {
            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                _phase = ActionPhase.Deposit;
                _currentTarget = null;
                _shotIssued = false;
                Status = StringTable.CachedText12304();
                return;
            }
            // The aim falls back to the first target's prop; if that is null or gone, aiming is
            // skipped.
            Entity aimEntity = _aimAtTarget ? (Entity)_target : (_targets.Count > 0 ? _targets[0]?.GetAttachedProp() : null);
            if (aimEntity == null || !aimEntity.Exists())
            {
                _phase = ActionPhase.Deposit;
                return;
            }
            if (!_aimIssued)
            {
                Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, Ped.Handle, aimEntity.Handle, -1, false);
                _aimIssued = true;
                Status = _aimAtTarget ? StringTable.CachedText12289() : StringTable.CachedText12305();
                return;
            }
            // Line of sight uses trace flags 17. A lost line clears _aimSettled, so the settle
            // tick repeats after the view clears again.
            if (!Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, Ped.Handle, aimEntity.Handle, 17))
            {
                _aimSettled = false;
                Status = string.Format(StringTable.CachedText12306(), aimEntity.Handle);
                if (!_losBlockedLogged)
                {
                    _losBlockedLogged = true;
                    DebugUtils.Log(_config, string.Format(StringTable.CachedText12307(), Ped.Handle) + string.Format(StringTable.CachedText12308(), aimEntity.Handle, Ped.Position.DistanceTo(aimEntity.Position)) + StringTable.GetString12284() + (_spawnState == null ? StringTable.TextSlot104() : _spawnState.GetHasTarget() ? StringTable.YesLabel() : StringTable.GetString12285()));
                }
                return;
            }
            if (_losBlockedLogged)
            {
                _losBlockedLogged = false;
                DebugUtils.Log(_config, string.Format(StringTable.CachedText12309(), Ped.Handle, aimEntity.Handle));
            }
            if (!_aimSettled)
            {
                _aimSettled = true;
                return;
            }
            if (_spawnState != null && !_spawnState.GetHasTarget())
            {
                Status = StringTable.CachedText12310();
                return;
            }
            if (!_delayComputed)
            {
                _delayComputed = true;
                // Without a shared start time, the first tick that reaches this point becomes the
                // start.
                int start = _spawnState != null && _spawnState.GetLastIndex() >= 0 ? _spawnState.GetLastIndex() : Game.GameTime;
                int step = Math.Max(0, StateTuning.GetInt(StringTable.ShotDelayTuningKey()));
                _fireTime = start + Math.Max(0, _queueIndex) * step;
            }
            if (Game.GameTime < _fireTime)
            {
                Status = _queueIndex == 0 ? StringTable.CachedText12312() : string.Format(StringTable.CachedText12311(), _queueIndex);
                return;
            }
            Ped.Task.ClearAll();
            _currentTarget = null;
            _shotIssued = false;
            _phase = ActionPhase.Deposit;
            Status = string.Format(StringTable.CachedText12313(), _totalShots);
        }

        /// <summary>
        /// Each call either picks a target, issues one shoot task, or checks whether the last task
        /// produced a shot. A shot is inferred from an ammo drop or the ped reporting that it is
        /// shooting. The first counted hit on a slot with a timeout queues one cash drop. The phase
        /// ends when _totalShots is reached or no slot has shots left.
        /// </summary>
        private void UpdateShooting()
        {
            if (_shotsFired >= _totalShots)
            {
                Ped.Task.ClearAll();
                DebugUtils.Log(_config, string.Format(StringTable.CachedText12314(), Ped.Handle, _shotsFired, _targets.Count));
                _phase = ActionPhase.Collect;
                Status = StringTable.CachedText12315();
                return;
            }
            // A new target is needed when there is none, its prop is gone, or its slot has used
            // its quota.
            if (_currentTarget == null || _currentTarget.GetAttachedProp() == null || !_currentTarget.GetAttachedProp().Exists() || _shotsBySlot.TryGetValue(_currentTarget.GetSlotIndex(), out int shots) && shots >= Math.Max(1, _currentTarget.GetRetryCount()))
            {
                _currentTarget = this.PickNextTarget();
                _shotIssued = false;
                if (_currentTarget == null)
                {
                    DebugUtils.Log(_config, string.Format(StringTable.CachedText12316(), Ped.Handle, _shotsFired));
                    _phase = ActionPhase.Collect;
                    return;
                }
            }
            if (!_shotIssued)
            {
                _weaponHash = Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, Ped.Handle);
                _ammoBefore = Function.Call<int>(Hash.GET_AMMO_IN_PED_WEAPON, Ped.Handle, _weaponHash);
                // The ammo baseline is taken just before the task, so the comparison below sees
                // only this task's shots.
                Function.Call(Hash.TASK_SHOOT_AT_ENTITY, Ped.Handle, _currentTarget.GetAttachedProp().Handle, -1, _firingPattern);
                _shotIssued = true;
                _nextShotLogTime = Game.GameTime + 2000;
                Status = string.Format(StringTable.CachedText12317(), _shotsFired, _totalShots);
                return;
            }
            int ammo = Function.Call<int>(Hash.GET_AMMO_IN_PED_WEAPON, Ped.Handle, _weaponHash);
            if (ammo < _ammoBefore || Function.Call<bool>(Hash.IS_PED_SHOOTING, Ped.Handle))
            {
                PropAttachment hit = _currentTarget;
                _shotsFired++;
                _shotsBySlot.TryGetValue(hit.GetSlotIndex(), out int count);
                _shotsBySlot[hit.GetSlotIndex()] = count + 1;
                if (hit.HasTimeout() && _paidSlots.Add(hit.GetSlotIndex()))
                {
                    _pendingDrops.Add(hit);
                }
                // Clearing the flag makes the next tick reissue the shoot task, for the same slot
                // or a new one.
                _shotIssued = false;
                Status = string.Format(StringTable.CachedText12324(), _shotsFired, _totalShots);
                return;
            }
            bool targetExists = _currentTarget?.GetAttachedProp() != null && _currentTarget.GetAttachedProp().Exists();
            bool clearLine = targetExists && Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, Ped.Handle, _currentTarget.GetAttachedProp().Handle, 17);
            Status = StringTable.CachedText12318() + (_currentTarget?.GetSlotIndex().ToString() ?? StringTable.TextSlot104()) + StringTable.TextSlot51() + string.Format(StringTable.CachedText12319(), clearLine, ammo);
            if (Game.GameTime >= _nextShotLogTime)
            {
                _nextShotLogTime = Game.GameTime + 2000;
                DebugUtils.Log(_config, string.Format(StringTable.CachedText12320(), Ped.Handle) + string.Format(StringTable.CachedText12321(), _currentTarget?.GetSlotIndex().ToString() ?? StringTable.TextSlot104(), targetExists) + string.Format(StringTable.CachedText12322(), clearLine, _weaponHash, _ammoBefore) + string.Format(StringTable.CachedText12323(), ammo, Ped.IsShooting));
            }
        }

        /// <summary>
        /// The first pass skips the current target's slot so consecutive shots move to another slot
        /// where possible. With no current target, that pass skips slot 0. The second pass accepts
        /// any slot with shots left, the current one included. Null means every prop is gone or
        /// exhausted.
        /// </summary>
        private PropAttachment PickNextTarget()
        {
            for (int index = 0; index < _targets.Count; index++)
            {
                PropAttachment candidate = _targets[index];
                if (candidate?.GetAttachedProp() != null && candidate.GetAttachedProp().Exists() && candidate.GetSlotIndex() != (_currentTarget?.GetSlotIndex() ?? 0))
                {
                    _shotsBySlot.TryGetValue(candidate.GetSlotIndex(), out int shots);
                    if (shots < Math.Max(1, candidate.GetRetryCount()))
                    {
                        return candidate;
                    }
                }
            }
            foreach (PropAttachment candidate in _targets)
            {
                if (candidate?.GetAttachedProp() != null && candidate.GetAttachedProp().Exists())
                {
                    _shotsBySlot.TryGetValue(candidate.GetSlotIndex(), out int shots);
                    if (shots < Math.Max(1, candidate.GetRetryCount()))
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The model is awaited only when cash must be spawned. Each pending hit becomes stacks,
        /// the model is released, and the first stack to fetch is chosen. With no stacks,
        /// SelectNearestCash ends the state.
        /// </summary>
        private void UpdateDropCash()
        {
            if (_pendingDrops.Count > 0 && !Function.Call<bool>(Hash.HAS_MODEL_LOADED, _cashModel))
            {
                Function.Call(Hash.REQUEST_MODEL, _cashModel);
                Status = StringTable.CachedText12325();
                return;
            }
            foreach (PropAttachment drop in _pendingDrops)
            {
                this.SpawnCash(drop);
            }
            _pendingDrops.Clear();
            Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, _cashModel);
            _phase = ActionPhase.Carry;
            this.SelectNearestCash();
        }

        /// <summary>
        /// The drop's timeout is the total credit, split over three stacks with the remainder on
        /// the last. Example: 1000 gives 333, 333 and 334. Stacks sit 1.1 m from the drop offset
        /// toward the ped, at -0.24, 0 and +0.24 m along the perpendicular, and are dropped to
        /// ground height + 0.05 when the ground is found. Zero or negative amounts spawn nothing.
        /// </summary>
        private void SpawnCash(PropAttachment drop)
        {
            if (drop == null || drop.GetTimeoutMs() <= 0)
            {
                return;
            }
            // The offset is treated as a world position here; the vector is flattened so the
            // stacks spread on the horizontal plane.
            Vector3 toPed = Ped.Position - drop.GetOffset();
            toPed.Z = 0f;
            // When the ped stands on the drop point the direction is undefined, so its forward
            // vector is used.
            if (toPed.Length() < 0.1f)
            {
                toPed = Ped.ForwardVector;
            }
            toPed.Normalize();
            Vector3 side = new Vector3(0f - toPed.Y, toPed.X, 0f);
            Vector3 basePosition = drop.GetOffset() + toPed * 1.1f;
            if (World.GetGroundHeight(basePosition + new Vector3(0f, 0f, 2f), out float groundZ))
            {
                basePosition.Z = groundZ + 0.05f;
            }
            int share = drop.GetTimeoutMs() / 3;
            int remainder = drop.GetTimeoutMs() % 3;
            Model model = new Model(_cashModel);
            for (int index = 0; index < 3; index++)
            {
                float spread = (index - 1) * 0.24f;
                Prop prop = World.CreateProp(model, basePosition + side * spread, dynamic: true, placeOnGround: true);
                if (prop != null && prop.Exists())
                {
                    _cashProps.Add(new PropEntry
                    {
                        Prop = prop,
                        CreditAmount = share + (index == 2 ? remainder : 0)
                    });
                }
            }
            DebugUtils.Log(_config, string.Format(StringTable.CachedText12326(), drop.GetSlotIndex(), Ped.Handle, drop.GetTimeoutMs(), 3));
        }

        /// <summary>
        /// Picks the stack nearest on the ground plane, skipping deleted props; ties keep the
        /// earlier one. It resets all pickup and movement flags for the new stack. No stack left
        /// ends the state.
        /// </summary>
        private void SelectNearestCash()
        {
            _currentCash = null;
            float closestDistance = float.MaxValue;
            foreach (PropEntry entry in _cashProps)
            {
                if (entry?.Prop == null || !entry.Prop.Exists())
                {
                    continue;
                }
                float distance = FlatDistance(Ped.Position, entry.Prop.Position);
                if (!(distance >= closestDistance))
                {
                    closestDistance = distance;
                    _currentCash = entry;
                }
            }
            _pickupStarted = false;
            _cashCollected = false;
            this._hasStandPoint = false;
            _moveOrdered = false;
            if (_currentCash == null)
            {
                IsDone = true;
                Status = StringTable.CachedText12327();
            }
        }

        /// <summary>
        /// Beyond 2 m the ped runs (speed 5) to the cash until within 2 m. Inside 2 m it walks
        /// (speed 1) to a stand point and arrives within 0.6 m. The stand point is recomputed, with
        /// a new move order, when the cash has moved more than 0.3 m. On arrival it faces the cash,
        /// plays the pickup clip (at the tuned speed when that is positive and not about 1) and
        /// enters the Drop phase.
        /// </summary>
        private void UpdateCarry()
        {
            if (_currentCash?.Prop == null || !_currentCash.Prop.Exists())
            {
                this.SelectNearestCash();
                return;
            }
            Vector3 cashPosition = _currentCash.Prop.Position;
            float distance = FlatDistance(Ped.Position, cashPosition);
            Vector3 destination;
            float arriveDistance;
            float speed;
            if (distance > 2f)
            {
                this._hasStandPoint = false;
                destination = cashPosition;
                arriveDistance = 2f;
                speed = 5f;
            }
            else
            {
                if (!this._hasStandPoint || FlatDistance(_standPointFor, cashPosition) > 0.3f)
                {
                    _standPointFor = cashPosition;
                    _standPoint = this.GetPickupStandPoint(cashPosition);
                    this._hasStandPoint = true;
                    _moveOrdered = false;
                }
                destination = _standPoint;
                arriveDistance = 0.6f;
                speed = 1f;
            }
            // The move order is sent once per destination; _moveOrdered is cleared whenever a new
            // stand point is chosen.
            if (FlatDistance(Ped.Position, destination) > arriveDistance)
            {
                if (!_moveOrdered)
                {
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, destination.X, destination.Y, destination.Z, speed, -1, 0.2f, true, 0f);
                    _moveOrdered = true;
                }
                Status = distance > 2f ? string.Format(StringTable.CachedText12329(), distance) : StringTable.CachedText12328();
                return;
            }
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.GetString12276()))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.GetString12276());
                Status = StringTable.CachedText12330();
                return;
            }
            Ped.Task.ClearAll();
            Function.Call(Hash.TASK_TURN_PED_TO_FACE_COORD, Ped.Handle, cashPosition.X, cashPosition.Y, cashPosition.Z, -1);
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.GetString12276(), StringTable.CachedText12331(), 8f, -8f, -1, 0, 0f, false, false, false);
            float animSpeed = StateTuning.Get(StringTable.PickupAnimSpeedTuningKey());
            if (animSpeed > 0f && Math.Abs(animSpeed - 1f) > 0.01f)
            {
                Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, StringTable.GetString12276(), StringTable.CachedText12331(), animSpeed);
            }
            _pickupAnimSeen = false;
            _pickupStarted = true;
            _phase = ActionPhase.Drop;
            Status = StringTable.CachedText12332();
        }

        /// <summary>
        /// Collects the cash once the clip reaches the tuned grab point, or at 95% if that point is
        /// never reached. Then the stack is dropped from the list and the next one is chosen. If
        /// the clip stops before completion without a grab, the pickup is retried from Carry. If it
        /// stops after a grab, the ped moves on. Example: a grab point of 0.4 credits at 40% of the
        /// clip.
        /// </summary>
        private void UpdatePickup()
        {
            if (!_pickupStarted)
            {
                _phase = ActionPhase.Carry;
                return;
            }
            float animTime = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, StringTable.GetString12276(), StringTable.CachedText12331());
            bool playing = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, StringTable.GetString12276(), StringTable.CachedText12331(), 3);
            _pickupAnimSeen |= playing;
            // An anim time of 0 or less after the clip was seen playing means it ended or was cut
            // off, not that it is still starting.
            if (_pickupAnimSeen && !playing && animTime <= 0f)
            {
                if (_cashCollected)
                {
                    _cashProps.Remove(_currentCash);
                    _currentCash = null;
                    _phase = ActionPhase.Carry;
                    this.SelectNearestCash();
                    return;
                }
                _pickupStarted = false;
                _phase = ActionPhase.Carry;
                return;
            }
            if (!_cashCollected && animTime >= StateTuning.Get(StringTable.CashGrabPointTuningKey()))
            {
                this.CollectCash();
                _cashCollected = true;
            }
            if (animTime < 0.95f)
            {
                return;
            }
            if (!_cashCollected)
            {
                this.CollectCash();
            }
            _cashProps.Remove(_currentCash);
            _currentCash = null;
            _phase = ActionPhase.Carry;
            this.SelectNearestCash();
        }

        /// <summary>
        /// Deletes the stack if it still exists and credits its amount to the gang through the
        /// active economy service. No credit is given when no service is active.
        /// </summary>
        private void CollectCash()
        {
            if (_currentCash == null)
            {
                return;
            }
            if (_currentCash.Prop != null && _currentCash.Prop.Exists())
            {
                _currentCash.Prop.Delete();
            }
            FactionEconomyService.Active?.Credit(_gang.Ref, _currentCash.CreditAmount);
            DebugUtils.Log(_config, string.Format(StringTable.CachedText12333(), Ped.Handle, _currentCash.CreditAmount, _gang.Ref));
        }

        /// <summary>
        /// Returns a point 0.4 m short of the cash on the ped's side. Example: ped at (0, 0) and
        /// cash at (1.5, 0) give (1.1, 0). When the ped is already within 0.4 m it returns the cash
        /// position itself.
        /// </summary>
        private Vector3 GetPickupStandPoint(Vector3 cashPosition)
        {
            Vector3 direction = cashPosition - Ped.Position;
            direction.Z = 0f;
            float length = direction.Length();
            if (length <= 0.4f || length < 0.1f)
            {
                return cashPosition;
            }
            direction /= length;
            return cashPosition - direction * 0.4f;
        }

        /// <summary>
        /// Horizontal distance only, so height differences between the ped and ground props do not
        /// block arrival checks.
        /// </summary>
        private static float FlatDistance(Vector3 first, Vector3 second)
        {
            float dx = first.X - second.X;
            float dy = first.Y - second.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private bool IsAlive()
        {
            return Ped != null && Ped.Exists() && !Ped.IsDead;
        }

        /// <summary>
        /// Deletes every uncollected stack without crediting it and drops any queued drops.
        /// </summary>
        private void CleanupCash()
        {
            foreach (PropEntry entry in _cashProps)
            {
                if (entry?.Prop != null && entry.Prop.Exists())
                {
                    entry.Prop.Delete();
                }
            }
            _cashProps.Clear();
            _pendingDrops.Clear();
        }

        /// <summary>
        /// If this ped was meant to shove but never set the shared flag, it sets the flag and start
        /// time now, so peds waiting in UpdateAim are not held indefinitely. It also restores the
        /// saved weapon for a live ped, deletes leftover cash and releases the shove dictionary and
        /// cash model.
        /// </summary>
        public override void OnExit()
        {
            if (_shoveFirst && _spawnState != null && !_spawnState.GetHasTarget())
            {
                _spawnState.SetHasTarget(true);
                if (_spawnState.GetLastIndex() < 0)
                {
                    _spawnState.SetLastIndex(Game.GameTime);
                }
                DebugUtils.Log(_config, StringTable.CachedText12334() + (Ped?.Handle.ToString() ?? StringTable.TextSlot104()) + StringTable.CachedText12335());
            }
            if (this.IsAlive() && _previousWeapon != 0)
            {
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, _previousWeapon, true);
            }
            this.CleanupCash();
            Function.Call(Hash.REMOVE_ANIM_DICT, StringTable.ShoveAnimDict());
            Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, _cashModel);
        }

        /// <summary>
        /// Three shove clips; one is chosen at random per shove.
        /// </summary>
        private static readonly string[] ShoveClips = new string[]
        {
            StringTable.ShoveClip1(),
            StringTable.ShoveClip2(),
            StringTable.ShoveClip3()
        };
        /// <summary>
        /// Reaction clips indexed 0 to 3 by the side computed in PlayShoveReaction.
        /// </summary>
        private static readonly string[] ShoveReactionClips = new string[]
        {
            StringTable.ShoveReactClip1(),
            StringTable.ShoveReactClip2(),
            StringTable.ShoveReactClip3(),
            StringTable.ShoveReactClip4()
        };

        /// <summary>
        /// Top-level phases in the order Process normally steps through them; Approach is the
        /// default starting value.
        /// </summary>
        private enum ActionPhase
        {
            Approach,
            Shove,
            Aim,
            Deposit,
            Collect,
            Carry,
            Drop
        }

        /// <summary>
        /// One spawned cash stack and the amount credited to the gang when it is picked up.
        /// </summary>
        private sealed class PropEntry
        {
            public Prop Prop;

            public int CreditAmount;
        }

        /// <summary>
        /// Sub-phases of the shove: close in, play the clip, then hand over to FinishShove.
        /// </summary>
        private enum ShovePhase
        {
            Approach,
            Shove,
            Done
        }
    }
}
