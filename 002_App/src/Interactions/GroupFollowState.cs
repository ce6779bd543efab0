/*
 * Makes a ped follow a target entity until the target stays still. For a ped target, it creates a
 * diamond-formation group led by the target and adds this ped. For any other entity it issues a
 * go-to-entity task and, every second, re-issues it if task 178 is not active. In both modes the
 * state ends once the target has moved slower than 0.2 for more than 2 s and the follower is
 * within followDistance + 2 m. OnExit deletes any group it created.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;

namespace Interactions
{
    internal class GroupFollowState : StateBase
    {
        private readonly Entity _target;
        private readonly float _followDistance;

        private PedGroup _formationGroup; // Uniquement utilisé si _target est un Ped
        /// <summary>
        /// Starts at 0, so the first re-check in go-to mode runs at once.
        /// </summary>
        private int _lastCheckTime = 0;
        /// <summary>
        /// Zero means not timing. Otherwise it holds the time when the target first went still.
        /// </summary>
        private int _stuckCheckTimer = 0;
        
        private const int StuckTimeThreshold = 2000; // 2 s
        private const int ResetTaskInterval = 1000; // 1 s


        public override string DisplayName => StringTable.CachedText12354();
        public override Color DebugColor => Color.Yellow;

        public GroupFollowState(Ped ped, int duration, Entity target, float followDistance = 3f) 
            : base(ped, duration)
        {
            _target = target;
            _followDistance = followDistance;
        }

        public override void OnEnter()
        {
            // A missing target ends the state before any group or task is set up.
            if (_target == null || !_target.Exists())
            {
                IsDone = true;
                return;
            }

            Status = StringTable.CachedText12355();
            
            // Si le target est un Ped, on forme un groupe
            // dans le cas contraire, on fera une "TaskGotoEntity" persistant
            Ped targetPed = _target as Ped;
            if (targetPed != null)
            {
                // The target ped becomes the group leader, with this ped's follow distance as the
                // formation spacing.
                _formationGroup = GroupFormationUtils.CreateGroup(targetPed, Formation.Diamond, _followDistance, 30f);
                // The result of TryAddMember is not checked here.
                GroupFormationUtils.TryAddMember(_formationGroup, Ped, true);
                // Clears this ped's current tasks after it joins the group.
                Ped.Task.ClearAll();
            }
            else
            {
                // Pas de PedGroup si c'est un véhicule ou un autre type d'entité
                ApplyGotoEntity();
            }
            
            // Config additionnelle
            Ped.SetConfigFlag(218, true);
            Ped.SetConfigFlag(184, true);
        }

        public override void Process()
        {
            // Also returns when IsDone was set in OnEnter, so a missing target at entry stops here
            // too.
            if (_target == null || !_target.Exists() || IsDone)
            {
                IsDone = true;
                return;
            }

            /* --- stop si la cible ne bouge plus --- */
            CheckTargetStill();          
            // CheckTargetStill can set IsDone; returning keeps the goto re-issue from running
            // after that.
            if (IsDone) return;

            // Only go-to mode needs its task re-issued here; in group mode nothing more runs.
            if (_formationGroup == null)
            {
                if (Game.GameTime - _lastCheckTime > ResetTaskInterval)
                {
                    _lastCheckTime = Game.GameTime;
                    if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, 178))
                    {
                        ApplyGotoEntity();
                    }
                }
            }
        }

        private void ApplyGotoEntity()
        {
            Status = StringTable.CachedText12356();
            Function.Call(
                Hash.TASK_GO_TO_ENTITY,
                Ped.Handle,
                _target.Handle,
                -1,
                _followDistance,
                1.0f,  
                1073741824f,  // Besoin d'un "wait forever" pour persister
                0
            );
        }

        /// <summary>
        /// A ped target uses its velocity length and a vehicle uses its Speed. Any other entity
        /// type keeps speed 0, so it always counts as still.
        /// </summary>
        private void CheckTargetStill()
        {
            // Récupérer la vitesse de la cible (Ped ou Vehicle)
            float speed = 0f;
            if (_target is Ped p) speed = p.Velocity.Length();
            else if (_target is Vehicle v) speed = v.Speed;

            if (speed < 0.2f)
            {
                if (_stuckCheckTimer == 0) _stuckCheckTimer = Game.GameTime;

                // With followDistance 3: once the target has been still for more than 2 s, a
                // follower 4 m away finishes, since 4 ≤ 5. A follower 6 m away shows the distance
                // and keeps waiting. The timer is not reset, so it finishes as soon as it comes
                // within 5 m.
                if (Game.GameTime - _stuckCheckTimer > (StuckTimeThreshold))
                {
                    float dist = Ped.Position.DistanceTo(_target.Position);

                    if (!(dist > _followDistance + 2f))
                    {
                        Status = StringTable.CachedText12357();
                        Ped.Task.ClearAll();
                        IsDone = true;
                    }
                    else
                    {
                        Status = string.Format(StringTable.CachedText12358(), dist);
                    }
                }
            }
            else
            {
                // Any movement restarts the still-timing from zero.
                _stuckCheckTimer = 0;
            }
        }

        public override void OnExit()
        {
            // Deletes the group when one was made; in go-to mode _formationGroup is still null.
            GroupFormationUtils.SafeDelete(_formationGroup);
            _formationGroup = null;
        }
    }
}
