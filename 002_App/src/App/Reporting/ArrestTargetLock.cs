using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;

namespace App.Reporting
{
    /// <summary>
    /// Picks the officer of the pool who walks up to arrest the player and watches that walk.
    /// While armed the officer is sent to the player again every few seconds; the lock is ready
    /// once the officer stands close, and fails when the officer is lost, falls far behind or
    /// takes too long.
    /// </summary>
    internal sealed class ArrestTargetLock
    {
        private const float ArmRadius = 40f;
        private const float ReadyDistance = 3f;
        private const float LostDistance = 80f;
        private const int TimeoutMs = 30000;
        private const int RetaskIntervalMs = 2000;

        private readonly Config config;
        private readonly PedPool pool;
        private Ped target;
        private Ped player;
        private int armedAt;
        private int nextRetaskTime;
        private string failureReason;

        /// <summary>How the walk of the locked officer stands.</summary>
        public enum LockStatus
        {
            /// <summary>The officer is still on the way.</summary>
            Pending,
            /// <summary>The officer stands close enough to start the arrest.</summary>
            Ready,
            /// <summary>The walk failed; <see cref="FailureReason"/> tells why.</summary>
            Failed
        }

        public ArrestTargetLock(Config config, PedPool pool)
        {
            this.config = config;
            this.pool = pool;
        }

        /// <summary>True while an officer is locked and walking to the player.</summary>
        public bool IsArmed { get; private set; }

        /// <summary>The locked officer; it stays known after disarming unless forgotten.</summary>
        public Ped Target => target;

        /// <summary>The handle of the locked officer, 0 for none.</summary>
        public int TargetHandle => target != null && target.Exists() ? target.Handle : 0;

        /// <summary>Why the last walk failed; null when it did not.</summary>
        public string FailureReason => failureReason;

        /// <summary>True when the handle is the locked officer's.</summary>
        public bool IsTarget(int handle)
        {
            return handle != 0 && handle == TargetHandle;
        }

        /// <summary>
        /// Locks the pool member nearest the player within 40 m and sends it to the player.
        /// False when already armed or when no member qualifies.
        /// </summary>
        public bool TryArm(Ped player)
        {
            if (IsArmed || player == null || !player.Exists())
            {
                return false;
            }

            Ped officer = pool.FindNearest(player);
            if (officer == null || officer.IsInVehicle() || officer.Position.DistanceTo(player.Position) > ArmRadius)
            {
                return false;
            }

            target = officer;
            this.player = player;
            armedAt = Game.GameTime;
            failureReason = null;
            IsArmed = true;
            SendToPlayer();
            DebugUtils.Log(config, string.Format("[ArrestLock] officer {0} walks to the player", officer.Handle));
            return true;
        }

        /// <summary>Where the walk stands this tick; Pending when not armed.</summary>
        public LockStatus GetStatus()
        {
            if (!IsArmed)
            {
                return LockStatus.Pending;
            }

            if (!PedPool.IsUsable(target))
            {
                return Fail("officer lost");
            }

            if (player == null || !player.Exists())
            {
                return Fail("player lost");
            }

            float distance = target.Position.DistanceTo(player.Position);
            if (distance <= ReadyDistance && !target.IsInVehicle())
            {
                return LockStatus.Ready;
            }

            if (distance > LostDistance)
            {
                return Fail("officer too far");
            }

            if (Game.GameTime - armedAt > TimeoutMs)
            {
                return Fail("officer too slow");
            }

            return LockStatus.Pending;
        }

        /// <summary>Sends the officer to the player again when the last order is a few seconds old.</summary>
        public void Update()
        {
            if (IsArmed && Game.GameTime >= nextRetaskTime)
            {
                SendToPlayer();
            }
        }

        /// <summary>Stops the walk; with forget set the officer and failure reason are dropped too.</summary>
        public void Disarm(bool forget)
        {
            IsArmed = false;
            if (forget)
            {
                target = null;
                player = null;
                failureReason = null;
            }
        }

        private LockStatus Fail(string reason)
        {
            failureReason = reason;
            return LockStatus.Failed;
        }

        private void SendToPlayer()
        {
            nextRetaskTime = Game.GameTime + RetaskIntervalMs;
            if (!PedPool.IsUsable(target) || player == null || !player.Exists() || target.IsInVehicle())
            {
                return;
            }

            // -1 gives no time limit, 1.5 is a brisk walk and the ped stops 2 m from the player.
            Function.Call(Hash.TASK_GO_TO_ENTITY, target.Handle, player.Handle, -1, 2f, 1.5f, 0f, 0);
        }
    }
}
