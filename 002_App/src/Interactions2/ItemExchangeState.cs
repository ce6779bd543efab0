/*
 * Plays paired give and take animations on a giver and a receiver and fires an optional callback
 * once. The callback fires at a set point in the giver's animation, at the end of both animations,
 * or earlier if either ped dies or disappears. OnEnter first checks that the peds are close enough
 * and that the giver roughly faces the receiver; otherwise it shows a notification and ends at
 * once. The base state's duration is a 5 s timeout.
 */
using System;
using System.Drawing;
using Animations;
using Support;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Configuration;
using InteractV.Runtime;
using Localization;

namespace Interactions2
{
    internal sealed class ItemExchangeState : StateBase
    {
        private const float MaxExchangeDistance = 2.2f;     // max XY distance for safe give/take
        private const float MinFacingDot = 0.35f;    // min dot product of approach (cos ~70°)
        private const int BCASTING_TIMEOUT_MS = 5000;
        private readonly GTA.Ped receiver;

        private readonly InteractV.Configuration.Config config;
        private readonly string displayName;

        private readonly string animDict;
        private readonly string giverAnim;
        private readonly string receiverAnim;
        /// <summary>
        /// A negative value turns off the mid-animation trigger, so the callback waits for both
        /// animations to finish.
        /// </summary>
        private readonly float transferProgress;
        private readonly Action onTransfer;

        private bool animsStarted = false;
        /// <summary>
        /// transferDone guarantees that onTransfer runs at most once, whichever path reaches it
        /// first.
        /// </summary>
        private bool transferDone = false;
        private int animStartTime = 0;

        public override string DisplayName => displayName;
        public override Color DebugColor => System.Drawing.Color.MediumSpringGreen;

        public ItemExchangeState(GTA.Ped ped, GTA.Ped receiver, string animDict, string giverAnim, string receiverAnim, InteractV.Configuration.Config config, float transferProgress = -1f, Action onIndividualComplete = null, string displayName = "GIVE_TAKE")
            : base(ped, BCASTING_TIMEOUT_MS)
        {
            this.receiver = receiver;
            this.config = config;
            this.displayName = displayName;
            this.animDict = animDict;
            this.giverAnim = giverAnim;
            this.receiverAnim = receiverAnim;
            this.transferProgress = transferProgress;
            this.onTransfer = onIndividualComplete;
        }

        public override void OnEnter()
        {
            // Ending here bypasses CompleteTransfer, so the callback never fires when the peds are
            // invalid at entry.
            if (!BothPedsValid())
            {
                IsDone = true;
                return;
            }
            if (!IsInExchangePosition())
            {
                DebugUtils.Log(config, string.Format(StringTable.CachedText12569(), displayName, receiver.Handle));
                NotificationHelper.ShowLocalizedMessage(config, StringTable.CachedText12570(), StringTable.CachedText12571(), 5000);
                IsDone = true;
                return;
            }
            // The giver is turned to face the receiver before both peds' tasks are cleared and the
            // animations start.
            FaceReceiver();
            Ped.Task.ClearAll();
            receiver.Task.ClearAll();

            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle,
                animDict, this.giverAnim,
                8.0f, -8.0f, -1, 0, 0, false, false, false);

            Function.Call(Hash.TASK_PLAY_ANIM, receiver.Handle,
                animDict, this.receiverAnim,
                8.0f, -8.0f, -1, 0, 0, false, false, false);

            animsStarted = true;
            // animStartTime supplies the elapsed time that IsAnimFinished uses alongside animation
            // progress.
            animStartTime = Game.GameTime;
            DebugUtils.Log(config, string.Format(StringTable.CachedText12572(), displayName, Ped.Handle, this.giverAnim, receiver.Handle, this.receiverAnim));
        }

        public override void Process()
        {
            // If a ped dies or disappears mid-exchange, the callback is still fired once before
            // ending.
            if (!BothPedsValid())
            {
                CompleteTransfer();
                IsDone = true;
                return;
            }
            if (!animsStarted) return;

            CheckTransferProgress();

            // Each animation counts as finished at 95% progress.
            bool giverAnimDone = AnimUtils.IsAnimFinished(Ped, animDict, this.giverAnim, Game.GameTime - animStartTime, 0.95f);
            bool receiverAnimDone = AnimUtils.IsAnimFinished(receiver, animDict, this.receiverAnim, Game.GameTime - animStartTime, 0.95f);

            if (giverAnimDone && receiverAnimDone)
            {
                CompleteTransfer();
                Status = StringTable.GetString12166();
                IsDone = true;
            }
        }

        private void CheckTransferProgress()
        {
            if (transferDone || transferProgress < 0f) return;
            float progress = AnimUtils.GetAnimProgress(Ped, animDict, this.giverAnim);
            if (progress >= transferProgress)
                CompleteTransfer();
        }

        private void CompleteTransfer()
        {
            if (transferDone) return;
            transferDone = true;
            onTransfer?.Invoke();
        }

        private bool BothPedsValid()
        {
            return Ped != null && Ped.Exists() && !Ped.IsDead
                && receiver != null && receiver.Exists() && !receiver.IsDead;
        }

        /// <summary>
        /// Horizontal distance must be 2.2 m or less, and the giver's flat forward vector must
        /// score a dot product of at least 0.35 against the direction to the receiver. Example:
        /// receiver 1.5 m ahead and 1 m aside gives a distance of 1.80 and a dot of 0.83, so it
        /// passes.
        /// </summary>
        private bool IsInExchangePosition()
        {
            var toTarget = (receiver.Position - Ped.Position);
            toTarget.Z = 0f;
            float dist = toTarget.Length();

            if (dist > 2.2f)
                return false;

            var facing = Ped.ForwardVector;
            facing.Z = 0f;
            var dir = facing.Normalized;
            // Near-coincident peds use a zero direction instead of normalizing a zero vector, and
            // the 0.1 m rule accepts them anyway.
            var toTargetN = (dist > 0.0001f) ? toTarget.Normalized : new Vector3(0f, 0f, 0f);

            float dot = Vector3.Dot(dir, toTargetN);
            return (dist <= 0.1f) || (dot >= 0.35f);
        }

        private void FaceReceiver()
        {
            if (!Ped.Exists() || !receiver.Exists())
                return;

            var dir = (receiver.Position - Ped.Position);
            dir.Z = 0f;
            // The heading is left unchanged when the peds stand on the same spot, since no
            // direction can be derived.
            if (dir.LengthSquared() < 0.0001f)
                return;

            float heading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, dir.X, dir.Y);
            Ped.Heading = heading;
        }
    }
}
