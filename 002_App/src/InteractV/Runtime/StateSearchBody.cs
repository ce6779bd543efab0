/*
 * Drives one ped through one of two jobs, chosen by Mode. In the first, the ped lines up with a
 * corpse through PedAligner, plays the search clip and then copies the corpse's weapons. In the
 * second, the ped runs toward a weapon pickup prop and, inside a short range, may switch to a
 * nearer unclaimed prop of the same model. It then walks to a point just short of the prop, plays
 * the pickup clip and receives the weapon while the WeaponDropRegistry claim is settled. Process
 * runs every tick after OnEnter. _pickupClipped switches a tick from approaching to waiting on the
 * clip, _collectFinished stops Collect from running twice, and _searchSucceeded decides whether
 * OnExit completes or releases the claim.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;
using Support;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace InteractV.Runtime
{
    /// <summary>
    /// A ped either searches a corpse and takes its weapons, or walks to a dropped weapon
    /// pickup, plays the pickup clip and collects the weapon.
    /// </summary>
    public class StateSearchBody : StateBase
    {
        /// <summary>
        /// The dictionary and clip names come from the string table. Corpse mode uses the Search
        /// pair and ground mode the Pickup pair, and OnEnter and OnExit pick the pair in the same
        /// way.
        /// </summary>
        private static readonly string SearchDict = StringTable.BLe();
        private static readonly string SearchClip = StringTable.BLF();
        private static readonly string PickupDict = StringTable.GetString12276();
        private static readonly string PickupClip = StringTable.CachedText12331();
        /// <summary>
        /// Passed to PedAligner together with the corpse when OnEnter builds the aligner.
        /// </summary>
        private const float SearchFacingDegrees = -0.6f;
        /// <summary>
        /// Play times feed WaitForPickupClip, which adds GroundPickupWaitCompleteMs to them: a
        /// corpse search gives up after 4500 + 3000 = 7500 ms, and a pickup after 2000 + 3000 =
        /// 5000 ms, even if the clip never reaches the end threshold.
        /// </summary>
        private const int SearchPlayMs = 4500;
        private const int PickupPlayMs = 2000;
        /// <summary>
        /// Arrival tolerance around the approach point, which sits PickupApproachOffset (0.4 m)
        /// short of the prop.
        /// </summary>
        private const float PickupGroundRetryArriveDistance = 0.6f;
        private const float PickupApproachOffset = 0.4f;
        /// <summary>
        /// Beyond this horizontal distance the ped runs straight at the target. Inside it, the ped
        /// walks to a cached approach point that is rebuilt once the target drifts more than 0.3 m
        /// from where it was computed.
        /// </summary>
        private const float PickupGroundApproachRevealDistance = 2.0f;
        private const float PickupGroundApproachCacheDriftMax = 0.3f;
        /// <summary>
        /// Used only as the move ratio of the final walk to the approach point, not as a clip time.
        /// </summary>
        private const float PickupCollectProgress = 1.0f;
        private const float RunSpeed = 5.0f;
        /// <summary>
        /// Shared spacing for both the target refresh and reissuing the nav mesh task, so neither
        /// runs more than once per 500 ms.
        /// </summary>
        private const int GroundRetryNavIntervalMs = 500;
        private const int GroundPickupWaitCompleteMs = 3000;
        /// <summary>
        /// How long the pickup dictionary may stay unloaded after arrival before the weapon is
        /// collected without a clip.
        /// </summary>
        private const int PickupSearchTimeoutMs = 1500;
        /// <summary>
        /// Radius scanned around the original drop position when the tracked prop has vanished.
        /// </summary>
        internal const float PickupSearchRadius = 3.0f;
        /// <summary>
        /// Radius around the ped for finding a nearer unclaimed prop once inside the reveal
        /// distance.
        /// </summary>
        private const float NearbyGroundPickupScanRadius = 2.4f;
        /// <summary>
        /// Smallest radius, around the ped, used when the prop is missing just before the clip or
        /// during Collect.
        /// </summary>
        private const float TransientPickVectorDistance = 1.2f;
        /// <summary>
        /// Set only on the success path of Collect, and only when the weapon is not Unarmed.
        /// </summary>
        public bool WeaponPickupSucceeded { get; private set; }

        public enum Mode
        {
            CorpseSearch,
            GroundPickup,
        }

        private readonly Mode _mode;
        private readonly Ped _corpse;
        /// <summary>
        /// Not readonly, because OnEnter overwrites both fields through the registry claim for
        /// registered pickups.
        /// </summary>
        private Vector3 _position;
        private WeaponHash _weaponHash;
        private readonly Config _config;
        private readonly float _runSpeed;
        private readonly bool _removeGroundProp;
        /// <summary>
        /// Makes the state blocking and exempts it from the Duration timeout in Process.
        /// </summary>
        private readonly bool _committedPickup;
        /// <summary>
        /// Set only by ForRegisteredGroundPickup. OnEnter then claims the nearest registry drop
        /// instead of using the given position and weapon.
        /// </summary>
        private readonly bool _reserveCollectPlaythrough;
        private readonly bool _equipOnPickup;
        private PedAligner _aligner;
        /// <summary>
        /// Set by PlayPickupClip. From then on, both process paths only wait on the clip.
        /// </summary>
        private bool _pickupClipped;
        private int _pickupStartTime;
        /// <summary>
        /// Holds the earliest game time at which the nav task may be reissued, not the time it was
        /// last issued. It starts at 0, so the first issue is immediate.
        /// </summary>
        private int _lastGroundNavIssueTime;
        /// <summary>
        /// Fallback destination when no live prop is tracked.
        /// </summary>
        private Vector3 _collectNavigationTarget;
        private int _nextTargetRefreshTime;
        /// <summary>
        /// Approach point cached with the target position it was built from, so small target drift
        /// does not restart the ped's path each tick.
        /// </summary>
        private Vector3 _groundApproachPoint;
        private Vector3 _lastGroundApproachReveal;
        private bool _hasGroundApproachReveal;
        private Prop _groundPickupProp;
        /// <summary>
        /// Guards Collect and the arrival failure path so the weapon is given, and OnComplete
        /// invoked by them, at most once.
        /// </summary>
        private bool _collectFinished;
        /// <summary>
        /// True once a clip wait or the unloaded dictionary fallback ends the state. OnExit then
        /// completes rather than releases the claim.
        /// </summary>
        private bool _searchSucceeded;
        private Action _onComplete;
        public Action OnComplete { get => _onComplete; set => _onComplete = value; }
        public override string DisplayName => _mode == Mode.CorpseSearch
            ? StringTable.CachedText12521()
            : StringTable.CachedText12520();
        public override Color DebugColor => Color.DarkKhaki;
        /// <summary>
        /// A corpse search always blocks, while a ground pickup blocks only when committed.
        /// </summary>
        public override bool IsBlocking => _mode == Mode.CorpseSearch || _committedPickup;

        // -1 until the first tick on which the pickup animation dictionary is found not loaded.
        private int _nonPlayingStartMs = -1;

        /// <summary>True while the ped is playing the pickup clip of a ground pickup.</summary>
        internal bool IsGroundSearchActive =>
            _mode == Mode.GroundPickup && _pickupClipped && !IsDone;

        /// <summary>
        /// Private, so instances come only from the three factory methods below, which fix the mode
        /// and the flag combination.
        /// </summary>
        private StateSearchBody(
            Ped guy,
            int duration,
            Mode mode,
            Ped corpse,
            Vector3 position,
            WeaponHash weaponHash,
            Config config,
            bool removeGroundProp,
            bool committedPickup,
            Prop pickupProp,
            float runSpeed,
            bool reserveCollectPlaythrough = false,
            bool equipOnPickup = false) : base(guy, duration)
        {
            _mode = mode;
            _corpse = corpse;
            _position = position;
            _weaponHash = weaponHash;
            _config = config;
            _removeGroundProp = removeGroundProp;
            _committedPickup = committedPickup;
            _groundPickupProp = pickupProp;
            _runSpeed = runSpeed;
            _reserveCollectPlaythrough = reserveCollectPlaythrough;
            _equipOnPickup = equipOnPickup;
        }

        /// <summary>A ped searches a corpse and takes its weapons.</summary>
        public static StateSearchBody ForCorpse(Ped p, int duration, Ped corpse, Config config)
            => new StateSearchBody(
                p,
                duration,
                Mode.CorpseSearch,
                corpse,
                Vector3.Zero,
                WeaponHash.Unarmed,
                config,
                false,
                false,
                null,
                RunSpeed);

        /// <summary>A ped goes to a dropped weapon pickup and collects it.</summary>
        public static StateSearchBody ForGroundPickup(
            Ped p,
            int duration,
            Vector3 position,
            WeaponHash weapon,
            Config config,
            bool removeGroundProp = false,
            bool committed = false,
            Prop pickup = null,
            float runSpeed = RunSpeed,
            bool equipOnPickup = false)
            => new StateSearchBody(
                p,
                duration,
                Mode.GroundPickup,
                null,
                position,
                weapon,
                config,
                removeGroundProp,
                committed,
                pickup,
                runSpeed,
                false,
                equipOnPickup);

        /// <summary>
        /// Walk to a registry-claimed ground weapon, play the visible pickup clip, then collect.
        /// </summary>
        public static StateSearchBody ForRegisteredGroundPickup(
            Ped p,
            int duration,
            Config config,
            float runSpeed = RunSpeed)
            => new StateSearchBody(
                p,
                duration,
                Mode.GroundPickup,
                null,
                Vector3.Zero,
                WeaponHash.Unarmed,
                config,
                true,
                true,
                null,
                runSpeed,
                reserveCollectPlaythrough: true);

        /// <summary>
        /// The dictionary is requested up front so it can load during the approach. The corpse
        /// branch must build the aligner here, because ProcessCorpse calls it without a null check.
        /// </summary>
        public override void OnEnter()
        {
            Function.Call(Hash.REQUEST_ANIM_DICT, _mode == Mode.CorpseSearch ? SearchDict : PickupDict);

            if (_mode == Mode.CorpseSearch)
            {
                _aligner = new PedAligner(Ped, _corpse, SearchFacingDegrees);
                Status = StringTable.CachedText12522();
                return;
            }

            // On a failed claim the state ends immediately and asks to be ended. The out
            // parameters still overwrite _position, _weaponHash and the prop.
            if (_reserveCollectPlaythrough
                && !WeaponDropRegistry.TryClaimNearest(Ped, out _position, out _weaponHash, out _groundPickupProp))
            {
                DebugUtils.Log(_config, string.Format(StringTable.CachedText12523(), Ped?.Handle ?? 0));
                RequestEnd = true;
                IsDone = true;
                return;
            }

            // Starts navigation at the live prop when there is one, else at the given or claimed
            // position.
            _collectNavigationTarget = _groundPickupProp != null && _groundPickupProp.Exists()
                ? _groundPickupProp.Position
                : _position;
            _nonPlayingStartMs = -1;
            Status = StringTable.CachedText12524();
            DebugUtils.Log(_config, string.Format(StringTable.CachedText12525(), Ped.Handle, _weaponHash)
                + string.Format(StringTable.CachedText12526(), _position.X, _position.Y)
                + (_groundPickupProp != null
                    ? string.Format(StringTable.CachedText12527(), _groundPickupProp.Handle)
                    : StringTable.IQ()));
        }

        /// <summary>
        /// Mode work runs first so that a state finishing this tick is not also treated as timed
        /// out. For example, with StartTime 10000 and Duration 8000, a non-committed state still
        /// running at 18001 is ended here.
        /// </summary>
        public override void Process()
        {
            if (_mode == Mode.CorpseSearch)
                ProcessCorpse();
            else
                ProcessGroundPickup();

            // Committed pickups skip this check and end only through collection, the clip wait or
            // a failure path.
            if (!IsDone && !_committedPickup
                && Game.GameTime - StartTime > Duration)
            {
                if (_mode == Mode.GroundPickup && !_searchSucceeded)
                    DebugUtils.Log(_config, string.Format(StringTable.CachedText12528(), Ped.Handle, _weaponHash));
                IsDone = true;
            }
        }

        // -------------------------------------------------------------------
        // Corpse search: stand, face, play the search clip, then take the weapons.
        // -------------------------------------------------------------------

        private void ProcessCorpse()
        {
            // A vanished corpse ends the search with no loot, and _searchSucceeded stays false.
            if (_corpse == null || !_corpse.Exists())
            {
                IsDone = true;
                return;
            }

            if (_pickupClipped)
            {
                WaitForPickupClip(SearchDict, SearchClip, SearchPlayMs, GiveCorpseLoot);
                return;
            }

            // Moving shows the remaining distance each tick, Aligned falls through to start the
            // clip, and Failed ends the state.
            PedAligner.Status alignStatus = _aligner.Update();
            switch (alignStatus)
            {
                case PedAligner.Status.Moving:
                    Status = string.Format(StringTable.CachedText12529(), _aligner.DistanceToSpot);
                    return;
                case PedAligner.Status.Aligned:
                    break;
                case PedAligner.Status.Failed:
                    IsDone = true;
                    return;
            }

            // The request is repeated every tick. Only the Duration check in Process bounds this
            // wait, since corpse searches are never committed.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, SearchDict))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, SearchDict);
                Status = StringTable.CachedText12530();
                return;
            }

            // Clears the aligner's movement task so the clip is not blended with walking.
            Ped.Task.ClearAll();
            PlayPickupClip(SearchDict, SearchClip);
            Status = StringTable.CachedText12531();
        }

        // -------------------------------------------------------------------
        // Ground pickup: walk to the drop, play the pickup clip, collect.
        // -------------------------------------------------------------------

        private void ProcessGroundPickup()
        {
            // Stops work once the state has ended, for example after a failed claim in OnEnter.
            if (IsDone)
                return;

            if (_pickupClipped)
            {
                // Collect fires as soon as the clip time reaches the tuned threshold. When
                // WaitForPickupClip later ends the state, it calls Collect again, which returns at
                // once because _collectFinished is set. Passing true means a timeout still
                // collects.
                if (!_collectFinished
                    && Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, PickupDict, PickupClip)
                        >= StateTuning.Get(StringTable.BAF()))
                    Collect();
                WaitForPickupClip(PickupDict, PickupClip, PickupPlayMs, Collect, true);
                return;
            }

            // _nextTargetRefreshTime starts at 0, so the first tick refreshes and later ones
            // repeat every 500 ms.
            if (Game.GameTime >= _nextTargetRefreshTime)
            {
                _nextTargetRefreshTime = Game.GameTime + GroundRetryNavIntervalMs;
                RefreshPickupTargetFromTracked();
            }

            Vector3 navigationTarget = _groundPickupProp != null && _groundPickupProp.Exists()
                ? _groundPickupProp.Position
                : _collectNavigationTarget;

            float groundDistance = HorizontalDistanceTo(Ped.Position, navigationTarget);
            Vector3 destination;
            float arriveDistance;
            float moveRatio;
            // Far branch: run at _runSpeed and stop 2.0 m out. Dropping the cache forces a fresh
            // approach point when the ped enters the near zone.
            if (groundDistance > PickupGroundApproachRevealDistance)
            {
                _hasGroundApproachReveal = false;
                destination = navigationTarget;
                arriveDistance = PickupGroundApproachRevealDistance;
                moveRatio = _runSpeed;
            }
            else
            {
                // Near branch: rebuild the approach point only without a cache or after the target
                // moved more than 0.3 m.
                if (!_hasGroundApproachReveal
                    || HorizontalDistanceTo(_lastGroundApproachReveal, navigationTarget)
                        > PickupGroundApproachCacheDriftMax)
                {
                    // Switches to the nearest unclaimed prop of the weapon's model within 2.4 m of
                    // the ped, when that differs from the tracked one.
                    Prop nearbyPickup = NearbyPickupOrNull(Ped.Position, NearbyGroundPickupScanRadius,
                        WeaponPickupObjectHash(), Ped);
                    if (nearbyPickup != null
                        && nearbyPickup.Exists()
                        && (_groundPickupProp == null || nearbyPickup.Handle != _groundPickupProp.Handle))
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.CachedText12532(), Ped.Handle,
                            _groundPickupProp != null
                                ? string.Format(StringTable.CachedText12534(), _groundPickupProp.Handle,
                                    _groundPickupProp.Position.X, _groundPickupProp.Position.Y)
                                : StringTable.CachedText12533())
                            + string.Format(StringTable.CachedText12535(), nearbyPickup.Handle,
                                nearbyPickup.Position.X, nearbyPickup.Position.Y, groundDistance));
                        _groundPickupProp = nearbyPickup;
                        navigationTarget = nearbyPickup.Position;
                    }

                    // Caches the target that was possibly just switched, then derives a point 0.4
                    // m short of it along the ped's line of approach.
                    _lastGroundApproachReveal = navigationTarget;
                    _groundApproachPoint = ClampToGroundWaypointApproach(navigationTarget);
                    _hasGroundApproachReveal = true;
                }

                destination = _groundApproachPoint;
                arriveDistance = PickupGroundRetryArriveDistance;
                moveRatio = PickupCollectProgress;
            }

            // The nav task is reissued at most every 500 ms while the ped is outside the arrival
            // tolerance.
            if (HorizontalDistanceTo(Ped.Position, destination) > arriveDistance)
            {
                if (Game.GameTime >= _lastGroundNavIssueTime)
                {
                    Function.Call(
                        Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                        Ped.Handle,
                        destination.X,
                        destination.Y,
                        destination.Z,
                        moveRatio,
                        -1,
                        0.2f,
                        true,
                        0f);
                    _lastGroundNavIssueTime = Game.GameTime + GroundRetryNavIntervalMs;
                }

                // The status tests the distance to the target, not to the approach point.
                Status = groundDistance > PickupGroundApproachRevealDistance
                    ? string.Format(StringTable.CachedText12537(), groundDistance)
                    : StringTable.CachedText12536();
                return;
            }

            // Example: the dictionary is first seen unloaded at 20000 ms. The state keeps waiting
            // through 21499 and collects without a clip at 21500.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, PickupDict))
            {
                if (_nonPlayingStartMs < 0) _nonPlayingStartMs = Game.GameTime;
                Function.Call(Hash.REQUEST_ANIM_DICT, PickupDict);

                if (Game.GameTime - _nonPlayingStartMs < PickupSearchTimeoutMs)
                {
                    Status = StringTable.CachedText12538();
                    return;
                }

                DebugUtils.Log(_config, string.Format(StringTable.CachedText12539(), Ped.Handle, PickupSearchTimeoutMs));

                // The pickup clip never loaded: collect without playing it.
                Collect();
                // Marks success so OnExit completes the claim instead of releasing it.
                _searchSucceeded = true;
                IsDone = true;
                return;
            }

            // Resets the window so a later unload starts a fresh 1500 ms count.
            _nonPlayingStartMs = -1;

            // The prop is gone on arrival: look within 1.2 m of the ped. If nothing is found,
            // finish without a clip, complete the claim and notify.
            if (_groundPickupProp == null || !_groundPickupProp.Exists())
            {
                Prop nearbyPickup = NearbyPickupOrNull(Ped.Position, TransientPickVectorDistance,
                    WeaponPickupObjectHash(), Ped);
                if (nearbyPickup != null && nearbyPickup.Exists())
                {
                    _groundPickupProp = nearbyPickup;
                    _collectNavigationTarget = nearbyPickup.Position;
                    DebugUtils.Log(_config, string.Format(StringTable.CachedText12540(), Ped.Handle, nearbyPickup.Handle));
                }
                else
                {
                    DebugUtils.Log(_config, string.Format(StringTable.CachedText12541(), Ped.Handle)
                        + string.Format(StringTable.CachedText12542(), Ped.Position.X, Ped.Position.Y));
                    _collectFinished = true;
                    IsDone = true;
                    WeaponDropRegistry.CompleteClaim(Ped);
                    OnComplete?.Invoke();
                    return;
                }
            }

            // Clears the nav task, turns the ped toward the target (not the approach point), then
            // starts the clip.
            Ped.Task.ClearAll();
            Function.Call(Hash.TASK_TURN_PED_TO_FACE_COORD, Ped.Handle, navigationTarget.X, navigationTarget.Y,
                navigationTarget.Z, 500);
            PlayPickupClip(PickupDict, PickupClip);
            Status = StringTable.CachedText12543();
            DebugUtils.Log(_config, string.Format(StringTable.CachedText12544(), Ped.Handle, _weaponHash));
            // Used only for the log line below.
            Prop pickup = _groundPickupProp != null && _groundPickupProp.Exists() ? _groundPickupProp : null;
            if (pickup != null)
            {
                DebugUtils.Log(_config, string.Format(StringTable.CachedText12545(), Ped.Handle, Ped.Position.X,
                        Ped.Position.Y, pickup.Handle)
                    + string.Format(StringTable.CachedText12546(), pickup.Position.X, pickup.Position.Y)
                    + string.Format(StringTable.CachedText12547(), HorizontalDistanceTo(Ped.Position, pickup.Position)));
            }
        }

        /// <summary>
        /// Keeps the target's height and backs off horizontally along the ped-to-target direction.
        /// Example: ped at (0,0), target at (2,0): length 2, unit (1,0), result (1.6,0). At 0.4 m
        /// or less the target is returned unchanged.
        /// </summary>
        private Vector3 ClampToGroundWaypointApproach(Vector3 target)
        {
            Vector3 delta = target - Ped.Position;
            delta.Z = 0f;
            float length = delta.Length();
            if (length <= PickupApproachOffset || length < 0.1f)
                return target;

            delta /= length;
            return target - (delta * PickupApproachOffset);
        }

        /// <summary>
        /// Ignores Z, so height differences such as slopes or stairs do not delay arrival. Example:
        /// (0,0,5) to (3,4,0) gives 5.
        /// </summary>
        private static float HorizontalDistanceTo(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt((dx * dx) + (dy * dy));
        }

        /// <summary>
        /// Keeps following a live prop. Otherwise it resets to the original position and picks the
        /// nearest matching pickup within 3.0 m of that position rather than of the ped. Unlike
        /// NearbyPickupOrNull, this scan does not skip props claimed by other peds.
        /// </summary>
        private void RefreshPickupTargetFromTracked()
        {
            if (_groundPickupProp != null && _groundPickupProp.Exists())
            {
                _collectNavigationTarget = _groundPickupProp.Position;
                return;
            }

            _collectNavigationTarget = _position;
            Prop best = null;
            float bestDistance = float.MaxValue;
            uint modelHash = WeaponPickupObjectHash();

            foreach (Prop p in World.GetNearbyPickupObjects(_position, PickupSearchRadius))
            {
                if (p == null || !p.Exists())
                    continue;
                // A hash of 0 (Unarmed) accepts any model. The unchecked cast compares the
                // unsigned weapon model hash with the signed model hash.
                if (modelHash != 0 && p.Model.Hash != unchecked((int)modelHash))
                    continue;
                // Strict less-than keeps the first of equally distant props.
                float d = p.Position.DistanceTo(_position);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = p;
                }
            }

            if (best != null)
            {
                _collectNavigationTarget = best.Position;
                _groundPickupProp = best;
                DebugUtils.Log(_config, string.Format(StringTable.CachedText12548(), Ped.Handle, best.Handle, bestDistance));
            }
        }

        /// <summary>
        /// Returns 0 for Unarmed, which every caller treats as "no model filter".
        /// </summary>
        private uint WeaponPickupObjectHash()
        {
            if (_weaponHash == WeaponHash.Unarmed)
                return 0;
            return unchecked((uint)Function.Call<int>(Hash.GET_WEAPONTYPE_MODEL, (uint)_weaponHash));
        }

        /// <summary>
        /// Setting the flag and start time first moves Process into its waiting branch from the
        /// next tick.
        /// </summary>
        private void PlayPickupClip(string animDict, string animName)
        {
            _pickupClipped = true;
            _pickupStartTime = Game.GameTime;
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, animDict, animName, 8f, -8f, -1, 0, 0f, false, false, false);
            if (_mode == Mode.GroundPickup)
            {
                // The speed multiplier from StateTuning applies to ground pickups only, and only
                // when it is positive and differs from 1 by more than 0.01.
                float mult = StateTuning.Get(StringTable.BAd());
                if (mult > 0f && Math.Abs(mult - 1f) > 0.01f)
                    Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, animDict, animName, mult);
                DebugUtils.Log(_config, string.Format(StringTable.CachedText12549(), Ped.Handle, animDict, animName, StringTable.BAd())
                    + string.Format(StringTable.CachedText12550(), StateTuning.Enabled ? StateTuning.Get(StringTable.BAd()) : -1f));
            }
        }

        /// <summary>
        /// Ends when the clip time reaches 0.95 or after timeout + 3000 ms. The callback runs on a
        /// normal finish, and on timeout only when invokeOnTimeout is true. Example: a corpse clip
        /// started at 10000 times out at 17501 without loot, yet still counts as succeeded.
        /// </summary>
        private void WaitForPickupClip(string animDict, string animName, int timeoutMs, Action onPlayEnd,
            bool invokeOnTimeout = false)
        {
            float clipProgress = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, animDict,
                animName);
            bool timedOut = Game.GameTime - _pickupStartTime > timeoutMs + GroundPickupWaitCompleteMs;

            if (clipProgress < 0.95f && !timedOut)
                return;

            if (!timedOut || invokeOnTimeout)
                onPlayEnd?.Invoke();

            _searchSucceeded = true;
            IsDone = true;
        }

        /// <summary>
        /// Gives nothing when IsWeaponProtected already reports the corpse. Otherwise the corpse is
        /// marked through ProtectWeapons before its inventory is read and copied to the ped.
        /// </summary>
        private void GiveCorpseLoot()
        {
            if (PedWeaponUtils.IsWeaponProtected(_corpse))
            {
                DebugUtils.Log(_config, string.Format(StringTable.CachedText12551(), Ped.Handle, _corpse.Handle));
                return;
            }

            PedWeaponUtils.ProtectWeapons(_corpse);
            List<(WeaponHash, int)> loot = PedWeaponUtils.GetWeaponInventory(_corpse);
            PedWeaponUtils.GiveWeapons(Ped, loot);
            DebugUtils.Log(_config, string.Format(StringTable.CachedText12552(), Ped.Handle, loot.Count, _corpse.Handle));
        }

        /// <summary>
        /// Gives the weapon of the ground pickup under the ped, removes the pickup if asked to,
        /// and settles the registry claim.
        /// </summary>
        private void Collect()
        {
            // Makes the early call from the clip threshold and the later one from
            // WaitForPickupClip a single collection.
            if (_collectFinished)
                return;

            uint modelHash = WeaponPickupObjectHash();
            Prop groundProp = null;
            // The tracked prop is used only if it still exists and matches the weapon's model.
            // Otherwise the nearest unclaimed match within 1.2 m is taken.
            if (_groundPickupProp != null && _groundPickupProp.Exists()
                && (modelHash == 0 || _groundPickupProp.Model.Hash == unchecked((int)modelHash)))
            {
                groundProp = _groundPickupProp;
            }
            else
            {
                Prop nearbyPickup = NearbyPickupOrNull(Ped.Position, TransientPickVectorDistance, modelHash, Ped);
                if (nearbyPickup != null && nearbyPickup.Exists())
                {
                    groundProp = nearbyPickup;
                    _groundPickupProp = nearbyPickup;
                    DebugUtils.Log(_config, string.Format(StringTable.CachedText12553(), Ped.Handle, _weaponHash,
                        nearbyPickup.Handle));
                }
            }

            // No prop: the weapon is not given, the claim is completed and OnComplete still runs.
            if (groundProp == null)
            {
                DebugUtils.Log(_config, string.Format(StringTable.CachedText12554(), Ped.Handle, _weaponHash,
                    Ped.Position.X, Ped.Position.Y));
                _collectFinished = true;
                IsDone = true;
                WeaponDropRegistry.CompleteClaim(Ped);
                OnComplete?.Invoke();
                return;
            }

            int pickupHandle = groundProp.Handle;

            PedWeaponUtils.GiveWeapon(Ped, _weaponHash, 60);
            if (_equipOnPickup)
                Ped.Weapons.Select(_weaponHash);

            // Unarmed counts as held. Selection is checked only when _equipOnPickup asked for it.
            bool nativeHasWeapon = _weaponHash == WeaponHash.Unarmed
                || Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, Ped.Handle, (uint)_weaponHash, false);
            bool selected = !_equipOnPickup
                || _weaponHash == WeaponHash.Unarmed
                || Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, Ped.Handle) == (uint)_weaponHash;

            // A failed give or select releases the claim instead of completing it and leaves the
            // prop in place.
            if (!nativeHasWeapon || !selected)
            {
                _collectFinished = true;
                IsDone = true;

                DebugUtils.Log(_config, string.Format(StringTable.CachedText12555(), Ped.Handle, _weaponHash, pickupHandle)
                    + string.Format(StringTable.CachedText12556(), nativeHasWeapon, selected));

                WeaponDropRegistry.ReleaseClaim(Ped);
                OnComplete?.Invoke();
                return;
            }

            _collectFinished = true;
            WeaponPickupSucceeded = _weaponHash != WeaponHash.Unarmed;

            if (_removeGroundProp)
                groundProp.Delete();

            // Counts as deleted when removal was not requested.
            bool deleted = !_removeGroundProp || !groundProp.Exists();

            WeaponDropRegistry.CompleteClaim(Ped);
            DebugUtils.Log(_config, string.Format(StringTable.CachedText12555(), Ped.Handle, _weaponHash, pickupHandle)
                + string.Format(StringTable.CachedText12557(), nativeHasWeapon, selected, deleted)
                + StringTable.CachedText12558()
                + (deleted ? StringTable.CachedText12560() : StringTable.CachedText12559()));
            OnComplete?.Invoke();
        }

        /// <summary>
        /// Nearest pickup prop to a position (any model) within the given radius.
        /// </summary>
        internal static Prop FindNearestPickup(Vector3 position, float radius)
        {
            Prop best = null;
            float bestDistance = radius;

            foreach (Prop p in World.GetNearbyPickupObjects(position, radius))
            {
                if (p == null || !p.Exists())
                    continue;
                float d = p.Position.DistanceTo(position);
                if (d <= bestDistance)
                {
                    bestDistance = d;
                    best = p;
                }
            }

            return best;
        }

        /// <summary>Optional model filter (0 = any). Only considers pickups not claimed by another ped.</summary>
        private static Prop NearbyPickupOrNull(
            Vector3 from, float radius, uint filterModelHash, Ped claimGuy = null)
        {
            Prop best = null;
            float bestDist = radius;

            foreach (Prop p in World.GetNearbyPickupObjects(from, radius))
            {
                if (p == null || !p.Exists())
                    continue;
                if (filterModelHash != 0)
                {
                    if (p.Model.Hash != unchecked((int)filterModelHash))
                        continue;
                }
                if (WeaponDropRegistry.IsPickupClaimedByOtherPed(p, claimGuy))
                    continue;
                float dist = p.Position.DistanceTo(from);
                if (dist <= bestDist)
                {
                    bestDist = dist;
                    best = p;
                }
            }
            return best;
        }

        // -------------------------------------------------------------------
        // Lifecycle
        // -------------------------------------------------------------------

        public override void OnExit()
        {
            if (_mode == Mode.GroundPickup)
            {
                if (_searchSucceeded)
                    WeaponDropRegistry.CompleteClaim(Ped);
                else
                    WeaponDropRegistry.ReleaseClaim(Ped);
            }

            // Stops whichever clip this mode plays, with a blend-out, on a ped that still exists.
            if (Ped != null && Ped.Exists())
            {
                string animDict = _mode == Mode.CorpseSearch ? SearchDict : PickupDict;
                string animName = _mode == Mode.CorpseSearch ? SearchClip : PickupClip;
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, animDict, animName, -4f);
            }
        }
    }
}
