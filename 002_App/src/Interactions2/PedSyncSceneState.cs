/*
 * Walks the actor up to the target, then plays a two-ped synchronized scene using an
 * initiator/receiver animation pair picked at random per instance. OnEnter requests the animation
 * dictionary. Before the scene starts, each Process tick first cancels on look-axis deflection or
 * certain button presses, or on a height gap over 1.8. It then approaches while the horizontal
 * distance exceeds 1.25, waits for the dictionary, and starts the scene once. After that, Process
 * only monitors the scene until it completes or the actor fails to join within 800 ms. OnExit
 * clears the actor's tasks.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;

namespace Interactions2
{
    // Synchronized Handshake interaction
    internal sealed class PedSyncSceneState : StateBase
    {
        private const string InteractionDict = "mp_ped_interaction";
        private readonly Ped target;
        private readonly Config config;
        /// <summary>
        /// Stays -1 until StartScene creates the scene.
        /// </summary>
        private int sceneId = -1;
        private int joinDeadline;
        private bool sceneStarted;
        private bool playing;
        private bool navIssued;
        private int lastNavTime;
        /// <summary>
        /// Set by the first throttled check that finds the actor stopped. A second consecutive
        /// stopped check aborts the state.
        /// </summary>
        private bool stalled;
        /// <summary>
        /// Static, so the StringTable lookups run once when the type is initialized.
        /// </summary>
        private static readonly (string Initiator, string Receiver)[] AnimPairs =
        {
            (StringTable.IntHandshake1Initiator(), StringTable.IntHandshake1Receiver()),
            (StringTable.IntHandshake2Initiator(), StringTable.IntHandshake2Receiver()),
            (StringTable.IntHandshake3Initiator(), StringTable.IntHandshake3Receiver())
        };

        /// <summary>
        /// Approach aims 1.25 - 0.1875 = 1.0625 units from the target. Arrival therefore lands
        /// inside the 1.25 threshold that Process checks.
        /// </summary>
        private const float ApproachDistance = 1.25f;
        private const int RepathIntervalMs = 400;

        private readonly (string Initiator, string Receiver) animPair;
        private const float MaxHeightDelta = 1.8f;

        public override string DisplayName
        {
            get { return StringTable.StateHandshaking(); }
        }

        public PedSyncSceneState(Ped actor, Ped target, Config config)
            : base(actor, 0)
        {
            this.target = target;
            this.config = config;
            // Each instance seeds its own Random from a fresh GUID hash, so instances created
            // close together still pick independently.
            animPair = AnimPairs[new Random(Guid.NewGuid().GetHashCode()).Next(AnimPairs.Length)];
        }

        public override void OnEnter()
        {
            if (!IsAlive(Ped) || !IsAlive(target))
            {
                IsDone = true;
                return;
            }

            // The dictionary is requested on entry so it can load during the approach. Process
            // re-requests it until it is loaded.
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.DictMpPedInteraction());
            Status = StringTable.CachedText12449();
            DebugUtils.Log(config, string.Format(StringTable.CachedText12450(), Ped.Handle, target.Handle, animPair.Initiator, animPair.Receiver));
        }

        public override void Process()
        {
            if (!IsAlive(Ped) || !IsAlive(target))
            {
                IsDone = true;
                return;
            }

            if (playing)
            {
                MonitorScene();
                return;
            }

            float lookX = Math.Abs(Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, 31));
            float lookY = Math.Abs(Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, 30));
            // An absolute axis value above 0.25 on either axis read, or a just-pressed jump,
            // sprint, attack or aim, cancels the interaction. This applies only before the scene
            // starts, because playing returns earlier.
            if (lookX > 0.25f || lookY > 0.25f || Game.IsControlJustPressed(Control.Jump) ||
                Game.IsControlJustPressed(Control.Sprint) || Game.IsControlJustPressed(Control.Attack) ||
                Game.IsControlJustPressed(Control.Aim))
            {
                DebugUtils.Log(config, StringTable.CachedText12451());
                IsDone = true;
                return;
            }

            // Horizontal distance only; height is checked separately just below.
            float distance = new Vector2(Ped.Position.X - target.Position.X, Ped.Position.Y - target.Position.Y).Length();
            if (Math.Abs(Ped.Position.Z - target.Position.Z) > 1.8f)
            {
                DebugUtils.Log(config, StringTable.CachedText12452());
                IsDone = true;
                return;
            }

            if (distance > 1.25f)
            {
                Approach(distance);
                return;
            }

            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.DictMpPedInteraction()))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.DictMpPedInteraction());
                Status = StringTable.CachedText12453();
            }
            else
            {
                StartScene();
            }
        }

        private void Approach(float distance)
        {
            Status = string.Format(StringTable.StateApproaching(), distance);
            // Navigation is re-issued at most every 400 ms; ticks in between only update Status.
            if (navIssued && Game.GameTime - lastNavTime <= 400)
            {
                return;
            }

            // A stopped check (speed under 0.1) after a prior task sets stalled, and a second
            // consecutive one aborts. Any moving check clears it.
            if (navIssued && Ped.Speed < 0.1f)
            {
                if (stalled)
                {
                    DebugUtils.Log(config, string.Format(StringTable.CachedText12454(), Ped.Handle, target.Handle, distance));
                    IsDone = true;
                    return;
                }

                stalled = true;
            }
            else
            {
                stalled = false;
            }

            Vector3 toTarget = target.Position - Ped.Position;
            toTarget.Z = 0f;
            // When both peds share a horizontal spot, the forward vector replaces the zero vector
            // before Normalize.
            if (toTarget.LengthSquared() < 0.0001f)
            {
                toTarget = Ped.ForwardVector;
            }

            toTarget.Normalize();
            // Target at the origin with the actor at (3,0) gives direction (-1,0) and a
            // destination of (1.0625,0), on the actor's side of the target.
            var destination = target.Position - toTarget * (ApproachDistance - 0.1875f);
            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, Ped.Handle, destination.X, destination.Y,
                destination.Z, 1.2f, -1, 0f, 0f);
            lastNavTime = Game.GameTime;
            navIssued = true;
        }

        private void StartScene()
        {
            // Set first so every later tick goes to MonitorScene, and the scene is created only
            // once.
            playing = true;
            Ped.Task.ClearAll();
            Status = StringTable.CachedText12455();
            Vector3 position = Ped.Position;
            // The scene sits at the actor's position with a yaw facing the target.
            float heading = SyncSceneUtils.FacingYaw(Ped.Position, target.Position);
            sceneId = SyncSceneUtils.Create(position, heading, false);
            joinDeadline = Game.GameTime + 800;
            SyncSceneUtils.AddPed(sceneId, Ped, StringTable.DictMpPedInteraction(), animPair.Initiator, 0, true);
            SyncSceneUtils.AddPed(sceneId, target, StringTable.DictMpPedInteraction(), animPair.Receiver, 0, true);
            sceneStarted = true;
            DebugUtils.Log(config, string.Format(StringTable.CachedText12456(), sceneId, Ped.Handle, target.Handle, animPair.Initiator, animPair.Receiver));
        }

        private void MonitorScene()
        {
            if (!sceneStarted)
            {
                return;
            }

            // Being absent from the scene is tolerated until the 800 ms join deadline. Only
            // absence after it aborts.
            if (!SyncSceneUtils.IsPedInScene(Ped) && Game.GameTime > joinDeadline)
            {
                DebugUtils.Log(config, string.Format(StringTable.CachedText12457(), Ped.Handle));
                IsDone = true;
                return;
            }

            if (SyncSceneUtils.IsComplete(sceneId))
            {
                IsDone = true;
            }
        }

        public override void OnExit()
        {
            if (Ped != null && Ped.Exists())
            {
                // Only the actor's tasks are cleared here; the target's are left as they are.
                Function.Call(Hash.CLEAR_PED_TASKS, Ped.Handle);
            }
        }

        private static bool IsAlive(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead;
        }
    }
}
