/*
 * Turns single control taps by the player into interactions run by an InteractionController. Each
 * Tick first advances the controller and then, only when it is idle and the player is alive, on
 * foot and not suppressed, looks for a trigger. A duck tap while sprinting fast enough starts a
 * solo interaction; failing that, a jump tap picks a nearby human ped in the chosen direction for
 * a proximity interaction. The control that fired is disabled for that frame, and Dispose stops
 * any running interaction.
 */
using System;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;
using Support;

namespace ActionDispatch
{
    /// <summary>
    /// Player-only one-shot triggers. A fresh tap of duck while sprinting starts a solo
    /// interaction; a fresh tap of jump near another ped starts an interaction with that ped.
    /// The triggering control is disabled on that frame so GTA won't also act on it.
    /// </summary>
    internal sealed class PedDiveAssist : IDisposable
    {
        /// <summary>
        /// Compared with the player's horizontal speed, the square root of X² + Y² of the velocity,
        /// which must reach this value for the duck tap to count.
        /// </summary>
        private const float WheelDiveMinSpeed = 3.8f;
        private const float ExitPedSearchRadius = 3.5f;
        /// <summary>
        /// Cosine floor for a candidate's bearing: 0.5 keeps only peds within 60 degrees either
        /// side of the chosen direction.
        /// </summary>
        private const float ExitPedAngleBiasBonusCos = 0.5f;

        private readonly Config config;
        private readonly InteractionController controller;
        /// <summary>
        /// Optional gate: when it returns true, Tick starts nothing.
        /// </summary>
        private readonly Func<bool> suppressCheck;
        private readonly Action<string> log;

        public PedDiveAssist(Config config, InteractionController controller = null, Func<bool> suppressCheck = null, Action<string> log = null)
        {
            this.config = config;
            // The logger is set before the controller is built so that a default controller writes
            // through the same logger; the default goes to DebugUtils with this config.
            this.log = log ?? new Action<string>(this.Log);
            this.controller = controller ?? new InteractionController(config, this.log);
            this.suppressCheck = suppressCheck;
        }

        public bool IsBusy() => this.controller != null && this.controller.IsBusy;

        public void Tick()
        {
            if (this.config == null || !this.config.PlayerDiveEnabled)
            {
                return;
            }

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                return;
            }

            // The controller is ticked before the on-foot and suppression checks, so a running
            // interaction keeps advancing while the player is ragdolled, climbing or falling.
            // While it is busy, no new trigger is read.
            this.controller.Tick();
            if (this.controller.IsBusy)
            {
                return;
            }

            if (!player.IsOnFoot || player.IsInVehicle() || player.IsRagdoll || player.IsClimbing || player.IsFalling)
            {
                return;
            }

            if (this.suppressCheck != null && this.suppressCheck())
            {
                return;
            }

            // PRIORITY 1: Duck while sprinting -> solo interaction
            if (Game.IsControlPressed(Control.Sprint))
            {
                Vector3 velocity = player.Velocity;
                velocity.Z = 0f;
                float speed = (float)Math.Sqrt((velocity.X * velocity.X) + (velocity.Y * velocity.Y));
                // The duck tap is only tested while sprint is held. On success the method returns,
                // so a jump tap on the same frame is ignored.
                if (speed >= WheelDiveMinSpeed && Game.IsControlJustPressed(Control.Duck))
                {
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.Duck, true);
                    this.controller.StartSoloInteraction(player);
                    this.log(string.Format(StringTable.PlayerSoloInteractionLog(), speed));
                    return;
                }
            }

            // PRIORITY 2: Jump near another ped -> interaction with that ped
            if (Game.IsControlJustPressed(Control.Jump))
            {
                // The direction only biases target choice. If no ped qualifies, the jump is not
                // disabled and the game acts on it as usual.
                Vector3 direction = ResolveExitDirection(player);
                Ped target = FindExitTargetPed(player, direction);
                if (target != null)
                {
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.Jump, true);
                    this.controller.StartProximityInteraction(player, target);
                    this.log(string.Format(StringTable.PlayerProximityInteractionLog(), target.Handle, player.Position.DistanceTo(target.Position)));
                }
            }
        }

        /// <summary>
        /// Returns a flat unit direction, taken from the two input axes read below when either is
        /// beyond 0.15 in magnitude, and otherwise from the player's own facing.
        /// </summary>
        private static Vector3 ResolveExitDirection(Ped player)
        {
            // Use the movement input relative to the camera while it is held
            float lookX = Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 30);
            float lookY = Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 31);
            if (Math.Abs(lookX) > 0.15f || Math.Abs(lookY) > 0.15f)
            {
                Vector3 right = GameplayCamera.ForwardVector;
                right.Z = 0f;
                if (right.Length() > 0.01f) { right.Normalize(); }
                // The camera forward f is flattened and normalized, and (f.Y, -f.X) is f turned a
                // quarter turn. With f = (0,1), lookX = 1 and lookY = 0 give (1,0), while lookX =
                // 0 and lookY = -1 give (0,1), straight along the camera.
                Vector3 cameraDir = new Vector3(right.Y, -right.X, 0f) * lookX - right * lookY;
                cameraDir.Z = 0f;
                if (cameraDir.Length() > 0.01f)
                {
                    cameraDir.Normalize();
                    return cameraDir;
                }
            }

            Vector3 dir = player.ForwardVector;
            dir.Z = 0f;
            // If the flat facing is shorter than 0.01, the near-zero vector is returned
            // unnormalized. Every cosine in FindExitTargetPed then stays below 0.5, so no target
            // is found.
            if (dir.Length() > 0.01f)
            {
                dir.Normalize();
            }
            return dir;
        }

        /// <summary>
        /// Takes the best-scoring living human within ExitPedSearchRadius on the flat plane,
        /// excluding the player, whose bearing lies within the cosine bound. It returns null when
        /// none qualifies.
        /// </summary>
        private static Ped FindExitTargetPed(Ped player, Vector3 awayDirection)
        {
            Ped[] nearby = PedQuery.GetPedsInRadius(player.Position, ExitPedSearchRadius);
            if (nearby == null || nearby.Length == 0)
            {
                return null;
            }

            Ped best = null;
            float bestScore = -1f;
            for (int i = 0; i < nearby.Length; i++)
            {
                Ped p = nearby[i];
                if (p == null || !p.Exists() || p.IsDead || p.Handle == player.Handle || !p.IsHuman)
                {
                    continue;
                }

                Vector3 toP = p.Position - player.Position;
                toP.Z = 0f;
                float d = toP.Length();
                // The 0.3 floor drops peds almost on top of the player and keeps the Normalize
                // below away from a near-zero vector.
                if (d < 0.3f || d > ExitPedSearchRadius)
                {
                    continue;
                }

                toP.Normalize();
                float angleCos = (awayDirection.X * toP.X) + (awayDirection.Y * toP.Y);
                if (angleCos < ExitPedAngleBiasBonusCos)
                {
                    continue;
                }

                // Facing counts double against closeness. A ped straight ahead at 1 m scores 2×1 +
                // 2.5 = 4.5, while one at 60 degrees and 0.5 m scores 2×0.5 + 3 = 4.0. Any ped
                // passing the filters scores at least 1, so the -1 start is always beaten.
                float score = (angleCos * 2f) + (ExitPedSearchRadius - d);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = p;
                }
            }
            return best;
        }

        public void Dispose()
        {
            // Ends any interaction the controller is running. A controller passed in by the caller
            // is stopped too.
            this.controller?.StopInteraction();
        }

        private void Log(string message)
        {
            DebugUtils.Log(this.config, message);
        }
    }
}
