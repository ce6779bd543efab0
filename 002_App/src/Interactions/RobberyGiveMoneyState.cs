/*
 * Makes a ped play a hand-over animation while holding a money bag, then throw a second bag toward
 * the robber and delete it after a delay. Process steps through Giving, Throwing and Waiting.
 * Giving waits for the animation dictionary, attaches a bag to the right hand, and deletes it once
 * the action time has passed. Throwing spends one call spawning a bag at the hand, one launching
 * it, and one scheduling the wait. A missing ped, robber, model or prop runs Cleanup and ends the
 * state, and OnExit runs the same Cleanup so a bag still present is deleted when the state is left
 * early.
 */
namespace Interactions
{
    using InteractV.Runtime;
    using InteractV.Helpers;
    using Localization;
    using GTA;
    using GTA.Math;
    using GTA.Native;
    using System.Drawing;

    /// <summary>
    /// Plays a robbery animation with a money bag in hand, then throws a
    /// money bag toward the robber and removes it after a while.
    /// </summary>
    [StateAction("ROBBERY_GIVE_MONEY")]
    [EditorInfo("Robbery Give Money", "Gang")]
    internal class RobberyGiveMoneyState : StateBase
    {
        private readonly Ped robber;
        private readonly string animDict;
        private readonly string animName;
        private readonly string bagModel;
        /// <summary>
        /// A value of zero or less means the action time is taken as 80% of Duration instead.
        /// </summary>
        private readonly int actionTimeMs;
        /// <summary>
        /// Horizontal speed given to the thrown bag; cashSettleSpeed is passed as its vertical
        /// velocity.
        /// </summary>
        private readonly float cashImpulse;
        private readonly float cashSettleSpeed;
        /// <summary>
        /// How long the thrown bag stays after launch before Cleanup deletes it.
        /// </summary>
        private readonly int cashKeepMs;

        private enum RobberyPhase { Giving, Throwing, Waiting }

        /// <summary>
        /// Starts at Giving, the enum's first value, because OnEnter never assigns it.
        /// </summary>
        private RobberyPhase phase;

        private bool animStarted;
        private Prop heldBag;

        private Prop thrownBag;
        private bool bagLaunched;

        /// <summary>
        /// Game time at which the Waiting phase ends and the state finishes.
        /// </summary>
        private int waitUntil;

        public override string DisplayName => "Give Money";
        public override Color DebugColor => Color.OrangeRed;

        public RobberyGiveMoneyState(
            Ped ped,
            int duration,
            Ped robber,
            string animDict = "random@shop_robbery",
            string animName = "robbery_action_f",
            string bagModel = "prop_money_bag_01",
            int actionTimeMs = 0,
            float cashImpulse = 9f,
            float cashSettleSpeed = 1.2f,
            int cashKeepMs = 4_500) : base(ped, duration)
        {
            this.robber = robber;
            this.animDict = animDict;
            this.animName = animName;
            this.bagModel = bagModel;
            this.actionTimeMs = actionTimeMs;
            this.cashImpulse = cashImpulse;
            this.cashSettleSpeed = cashSettleSpeed;
            this.cashKeepMs = cashKeepMs;
        }

        /// <summary>
        /// Completion comes only from IsDone, which is set by the phases or by a failure path.
        /// </summary>
        public override bool CheckCompletion() => IsDone;

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists())
            {
                IsDone = true;
                return;
            }

            Ped.Task.ClearAll();
            Ped.BlockPermanentEvents = false;

            // This only requests the dictionary. The animation starts in ProcessGiving once the
            // dictionary reports loaded.
            AnimUtils.LoadAnimDict(this.animDict);
            Status = "Press Start";
        }

        public override void Process()
        {
            // Once the state is done, further calls do nothing, so Cleanup is not repeated from
            // here.
            if (IsDone)
            {
                return;
            }

            if (Ped == null || !Ped.Exists())
            {
                Cleanup();
                IsDone = true;
                return;
            }

            switch (phase)
            {
                case RobberyPhase.Giving:
                    ProcessGiving();
                    break;

                case RobberyPhase.Throwing:
                    ProcessThrowing();
                    break;

                case RobberyPhase.Waiting:
                    if (Game.GameTime >= this.waitUntil)
                    {
                        Cleanup();
                        IsDone = true;
                        Status = "Money State Done";
                    }

                    break;
            }
        }

        private void ProcessGiving()
        {
            // The load is checked on every call until it succeeds, and the animation and held bag
            // are then set up once.
            if (!animStarted && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, this.animDict))
            {
                Function.Call(
                    Hash.TASK_PLAY_ANIM,
                    Ped.Handle,
                    this.animDict,
                    this.animName,
                    8f,
                    -8f,
                    -1,
                    0,
                    0f,
                    false,
                    false,
                    false);

                AttachHeldBag();

                animStarted = true;
                Status = "Giving Money";
            }

            // For example, actionTimeMs 0 and Duration 5000 give 4000 ms. The timer counts from
            // StartTime whether or not the animation began, so the phase still moves on if the
            // dictionary never loads.
            int actionTimeMs = this.actionTimeMs > 0 ? this.actionTimeMs : (int)(Duration * 0.8f);

            if (Game.GameTime - StartTime >= actionTimeMs)
            {
                // The held bag is removed before a separate bag is spawned for the throw.
                DeleteHeldBag();

                phase = RobberyPhase.Throwing;
                Status = "Launching Cash";
            }
        }

        private void AttachHeldBag()
        {
            Model bagModel = new Model(this.bagModel);
            // Waits up to 500 ms for the model. If it is still not loaded, giving continues with
            // no bag in hand.
            bagModel.Request(500);

            if (!bagModel.IsLoaded)
            {
                bagModel.MarkAsNoLongerNeeded();
                return;
            }

            heldBag = World.CreateProp(
                bagModel,
                Ped.Position,
                false,
                false);

            bagModel.MarkAsNoLongerNeeded();

            if (heldBag == null || !heldBag.Exists())
            {
                heldBag = null;
                return;
            }

            // The prop is created at the ped's position and then fixed to the right hand bone with
            // a small offset and a 90° turn about Y.
            heldBag.AttachTo(
                Ped.Bones[Bone.SKEL_R_Hand],
                new Vector3(0.06f, 0.02f, -0.05f),
                new Vector3(0f, 90f, 0f));
        }

        private void ProcessThrowing()
        {
            // Each step returns, so spawning, launching and the switch to Waiting happen on three
            // separate Process calls.
            if (thrownBag == null)
            {
                SpawnThrownBag();
                return;
            }

            if (!bagLaunched)
            {
                LaunchThrownBag();
                return;
            }

            phase = RobberyPhase.Waiting;
            // For example, with cashKeepMs 4500 the bag is deleted about 4.5 s after the call that
            // follows the launch.
            this.waitUntil = Game.GameTime + this.cashKeepMs;
            Status = StringTable.GetString12272();
        }

        private void SpawnThrownBag()
        {
            // Without a robber there is no direction to throw in, so the state ends.
            if (this.robber == null || !this.robber.Exists())
            {
                Cleanup();
                IsDone = true;
                return;
            }

            // The bag spawns at the right hand bone, where the held bag was attached.
            Vector3 handPosition = Ped.Bones[Bone.SKEL_R_Hand].Position;

            Model bagModel = new Model(this.bagModel);
            bagModel.Request(500);

            if (!bagModel.IsLoaded)
            {
                bagModel.MarkAsNoLongerNeeded();
                Cleanup();
                IsDone = true;
                return;
            }

            thrownBag = World.CreateProp(
                bagModel,
                handPosition,
                true,
                false);

            bagModel.MarkAsNoLongerNeeded();

            if (thrownBag == null || !thrownBag.Exists())
            {
                thrownBag = null;
                Cleanup();
                IsDone = true;
            }
        }

        private void LaunchThrownBag()
        {
            if (thrownBag == null || !thrownBag.Exists())
            {
                Cleanup();
                IsDone = true;
                return;
            }

            Vector3 direction = this.robber.Position - thrownBag.Position;
            // Zeroing Z keeps the aim horizontal, so vertical speed comes only from
            // cashSettleSpeed.
            direction.Z = 0f;

            // When the robber is almost straight above or below, the flat vector is near zero and
            // cannot be normalized, so the ped's forward direction is used instead.
            if (direction.Length() < 0.01f)
            {
                direction = Ped.ForwardVector;
            }

            // For example, a robber 3 m east of the bag gives (3,0,0), which normalizes to
            // (1,0,0); with the defaults the velocity becomes (9, 0, 1.2).
            direction.Normalize();

            Function.Call(
                Hash.SET_ENTITY_VELOCITY,
                thrownBag.Handle,
                direction.X * this.cashImpulse,
                direction.Y * this.cashImpulse,
                this.cashSettleSpeed);

            bagLaunched = true;
            Status = StringTable.GetString12273();
        }

        private void DeleteHeldBag()
        {
            if (heldBag != null && heldBag.Exists())
            {
                heldBag.Delete();
            }

            // Nulling the reference makes repeated calls harmless.
            heldBag = null;
        }

        private void Cleanup()
        {
            // Deletes both bags. It is called from failure paths, at the end of Waiting and from
            // OnExit, and is harmless to repeat.
            DeleteHeldBag();

            if (thrownBag != null && thrownBag.Exists())
            {
                thrownBag.Delete();
            }

            thrownBag = null;
        }

        public override void OnExit()
        {
            Cleanup();
        }
    }
}
