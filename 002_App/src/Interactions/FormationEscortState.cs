/*
 * Forms a group led by the state's ped together with the given followers, then walks the leader
 * along a list of waypoints by navmesh. The other members move through the group formation. The
 * constructor filters followers and waypoints. OnEnter builds the group and issues the first goto.
 * Every 200 ms, Process runs a native check on each living member and ends the escort if any
 * passes. On arrival at a waypoint it advances, looping back to the first after the last. When the
 * leader has moved less than 0.75 m over 3 s, it re-issues the goto. The escort also ends when the
 * leader is gone or dead, or when Finished is set. OnExit deletes the group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;                      // pour Where / Select
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;                // GroupFormationUtils
using InteractV.Runtime;
using InteractV.Speech;
using Localization;

namespace Interactions
{
    /// <summary>
    /// Déplace un ou plusieurs PNJ en formation rapprochée jusqu’à chaque way-point,
    /// avec relance automatique.
    /// </summary>
    internal sealed class FormationEscortState : StateBase
    {
        /* ---------- constantes ---------- */
        private const float arrivalTolerance     = 3.0f;    // mètre
        private const int   nudgeInterval        = 3000;    // ms
        private const float nudgeMinDistance     = 0.75f;   // m
        private const int   senderCheckINT       = 200;     // ms
        /* -------------------------------- */

        private int _lastNudge;
        /// <summary>
        /// Starts at 0, so the first Process tick runs the member check.
        /// </summary>
        private int _lastSendCheck;

        /// <summary>
        /// Never empty after the constructor has run.
        /// </summary>
        private readonly Vector3[] _waypoints;
        private readonly float     _speed;
        private readonly Formation _formation;
        private readonly float     _followDist;

        private PedGroup _group;
        /// <summary>
        /// Kept below _waypoints.Length by the modulo in AdvanceToNextWaypoint.
        /// </summary>
        private int      _index;
        private bool     _needNewLeader;

        public override string  DisplayName => StringTable.CachedText12359();
        public override Color   DebugColor  => Color.DarkRed;

        /* petit flag */
        public bool Finished
        {
            // Reads and writes _needNewLeader. Setting it to true from outside ends the state on
            // the next Process tick.
            get { return _needNewLeader; }
            set { _needNewLeader = value; }
        }

        /// <summary>
        /// Leader position at the last 3 s sample, compared against to detect a stalled leader.
        /// </summary>
        private Vector3  _prevPos = Vector3.Zero;
        /// <summary>
        /// Index 0 is always the leader; the followers follow.
        /// </summary>
        private readonly List<Ped> _members = new List<Ped>();

        /* ---------- constructeur ---------- */
        public FormationEscortState(
            Ped                       leader,
            IEnumerable<Ped>          followers,              // peut être null
            IEnumerable<Vector3>      waypoints,
            float                     moveSpeed = 1.0f,
            Formation                 formation = Formation.Diamond,
            float                     followDist = 1.2f)
            : base(leader, 0)   // durée 0 ⇒ pas de timeout global
        {
            // on garde le PNJ principal + tous les autres éventuels
            var all = new List<Ped>{ leader };
            // Skips null followers, followers that no longer exist, the leader's own handle and
            // followers already in the list.
            if (followers != null)
                foreach (var f in followers)
                    if (f != null && f.Exists() && f.Handle != leader.Handle && !all.Contains(f))
                        all.Add(f);

            _members.AddRange(all);

            // Vector3.Zero counts as no waypoint. If none remain, the leader's current position
            // becomes the only waypoint, so the group holds its place.
            _waypoints  = (waypoints ?? Array.Empty<Vector3>())
                          .Where(v => v != Vector3.Zero)
                          .ToArray();
            if (_waypoints.Length == 0)
                _waypoints = new[] { leader.Position };

            // Speed has a floor of 0.6 and follow distance a floor of 0.5. For example, moveSpeed
            // 0.3 becomes 0.6.
            _speed      = Math.Max(0.6f, moveSpeed);
            _formation  = formation;
            _followDist = Math.Max(0.5f, followDist);
        }

        /* ---------- cycle de vie ---------- */
        public override void OnEnter()
        {
            // A missing or dead leader ends the state before any group is made.
            if (!IsLeaderAlive()) { IsDone = true; return; }

            Ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);

            /* --- constitue le groupe --- */
            _group = GroupFormationUtils.CreateGroup(
                        _members[0],
                        _formation,
                        _followDist,
                        30f);

            /* --- ajoute les suivants un par un --- */
            for (int i = 1; i < _members.Count; i++)
            {
                // Stops adding once the group is full. Members left out stay in _members, so they
                // still count in OwnedCrewHandles and in the member check.
                if (!GroupFormationUtils.HasRoom(_group)) break;
                var p = _members[i];
                if (p == null || !p.Exists()) continue;

                p.Task.ClearAll();
                p.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, p.Handle, true);
                p.SetConfigFlag(218,true);
                p.SetConfigFlag(184,true);

                // Only members that actually joined are marked as never leaving the group.
                if (GroupFormationUtils.TryAddMember(_group, p,true))
                    GroupFormationUtils.SetNeverLeavesGroup(p, true);
            }


            // Sets the baseline for the stall check to the leader's starting position and the
            // current time.
            _prevPos   = Ped.Position;
            _lastNudge = Game.GameTime;
            IssueGotoToCurrentWaypoint();            // première consigne
        }

        public override void Process()
        {
            /* --- si le leader disparaît --- */
            if (Finished || !IsLeaderAlive())
            {
                IsDone = true;
                return;
            }

            if (Game.GameTime - _lastSendCheck >= senderCheckINT)
            {
                _lastSendCheck = Game.GameTime;

                // Any living member for which the native returns true ends the escort; the member
                // count and leader handle are logged.
                if (AnyMemberMatches())
                {
                    DebugUtils.Log(null, StringTable.CachedText12360() +
                                string.Format(StringTable.CachedText12361(), _members.Count, Ped.Handle));
                    Finished = true;
                    IsDone = true;
                    return;
                }
            }
            
            var wp   = CurrentWaypoint();
            float dist = Ped.Position.DistanceTo(wp);
            
            /* ---- arrivée ---- */
            if (dist <= arrivalTolerance)
            {
                // With a single waypoint there is no advance, so the leader stays put. In that
                // case each tick returns here without updating Status.
                if (AdvanceToNextWaypoint())
                {
                    _prevPos   = Ped.Position;
                    _lastNudge = Game.GameTime;
                    IssueGotoToCurrentWaypoint();
                }
                /* sinon : reste sur le même point */
                return;
            }

            /* ---- relance si statue > intervalle ---- */
            bool justNudged = false;

            // Every 3 s, if the leader covered less than 0.75 m since the last sample, the goto is
            // re-issued. For example, moving 0.5 m in 3 s triggers a re-issue. The sample is
            // refreshed either way.
            if (Game.GameTime - _lastNudge >= nudgeInterval)
            {
                _lastNudge = Game.GameTime;

                if (Ped.Position.DistanceTo(_prevPos) < nudgeMinDistance)
                {
                    IssueGotoToCurrentWaypoint();
                    justNudged = true;       // ← on retient qu’on vient de relancer
                }
                _prevPos = Ped.Position;
            }

            /* le statut reflète donc : relance → nudge / progression → hop */
            Status = justNudged
                        ? string.Format(StringTable.CachedText12363(), _index + 1, _waypoints.Length, dist)
                        : string.Format(StringTable.CachedText12362(), _index + 1, _waypoints.Length, dist);
           
        }

        
        /// <summary>
        /// Lists living followers other than the leader, with duplicate handles removed. This
        /// includes members that did not fit in the group.
        /// </summary>
        public override IReadOnlyCollection<int> OwnedCrewHandles
            => _members
                .Where(IsFollower)          // exclut le leader
                .Select(p => p.Handle)
                .Distinct()
                .ToList();

        public override void OnExit()
        {
            GroupFormationUtils.SafeDelete(_group);
            _group = null;
        }

        /* ---------- utilitaires ---------- */
        private bool IsLeaderAlive()
        {
            // The leader is _members[0], the same ped passed to the base constructor.
            Ped leader = _members.Count > 0 ? _members[0] : null;
            return leader != null && leader.Exists() && !leader.IsDead;
        }
        
        private bool AnyMemberMatches()
        {
            foreach (var m in _members)
            {
                if (m == null || !m.Exists() || m.IsDead) continue;
                if (Function.Call<bool>((Hash)0x605F5A140F202491, m.Handle)) return true;

            }
            return false;
        }

        private Vector3 CurrentWaypoint()
        {
            // Clamps the index so it cannot run past the last waypoint.
            return _waypoints[Math.Min(_index, _waypoints.Length - 1)];
        }

        private bool AdvanceToNextWaypoint()
        {
            // A route of one waypoint never advances.
            if (_waypoints.Length <= 1) return false;
            // Wraps around. With 3 waypoints, index 2 goes back to 0, so the route loops until the
            // state ends some other way.
            _index = (_index + 1) % _waypoints.Length;
            return true;
        }

        private void IssueGotoToCurrentWaypoint()
        {
            if (!IsLeaderAlive()) return;
            var target = CurrentWaypoint();
            Function.Call(
                Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                Ped.Handle, target.X, target.Y, target.Z, _speed,  -1, 3f, false, 0f);
        }

        /// <summary>
        /// Compares handles, so the leader is excluded even when it appears through a different Ped
        /// instance.
        /// </summary>
        private bool IsFollower(Ped p)
        {
            return p != null && p.Exists() && p.Handle != Ped.Handle;
        }
}
}
