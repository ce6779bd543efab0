/*
 * Runs a player-started hostage sequence as a state machine that advances once per Tick.
 * TryBeginRestraint validates the attacker and target and equips a pistol if needed. It then
 * starts the animated scene at once in Cautious mode, or builds a PedAligner and enters Approach.
 * Tick checks the abort conditions and then dispatches to the current state: Approach, then
 * Restraining for Standard mode, then Hold, which branches to Hostage on attack or Release on aim.
 * The scene object plays the animations, while this class owns input, timing and state. Reset is
 * the only place that returns state to Inactive.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Data;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Animations;
using Support;
using Localization;

namespace App.MilitaryPatrols
{
    internal sealed class HostageController
    {
        /// <summary>
        /// Pools of speech line names that SayRandom picks from at random. Some names appear in
        /// both the victim start pool and the victim execution pool.
        /// </summary>
        private static readonly string[] PerpetratorStartLines = new[] { StringTable.aDj(), StringTable.kI(), StringTable.aSN(), StringTable.aSU() };
        private static readonly string[] VictimStartLines = new[] { StringTable.kE(), StringTable.aLl(), StringTable.bfC(), StringTable.aSs(), StringTable.kd(), StringTable.BlD(), StringTable.bfc() };
        private static readonly string[] VictimIdleLines = new[] { StringTable.bfD(), StringTable.Pu(), StringTable.bfd(), StringTable.bfE() };
        private static readonly string[] VictimExecutionLines = new[] { StringTable.bfC(), StringTable.kd(), StringTable.PT() };

        /// <summary>
        /// Kept after the constructor reads it back through the LogRelay; a null config is
        /// tolerated where language is picked, through ?.Language.
        /// </summary>
        private readonly Config config;
        /// <summary>
        /// Ticked on every Tick, including while Inactive; after a release it receives the freed
        /// victim through StartInteraction.
        /// </summary>
        private readonly InteractionController interactions;

        /// <summary>
        /// Null until BeginScene. The Restraining, Hold, Hostage and Release updates dereference it
        /// without a check, so those states require it to be set.
        /// </summary>
        private global::ActionDispatch.HostageController scene;
        /// <summary>
        /// Used only while in Approach. BeginScene and Reset set it back to null.
        /// </summary>
        private PedAligner aligner;
        private Ped victim;
        /// <summary>
        /// Must be initialised explicitly because Inactive is not the enum's zero value;
        /// default(HostageState) is Approach.
        /// </summary>
        private HostageState state = HostageState.Inactive;
        /// <summary>
        /// Game time in milliseconds until which Tick keeps disabling combat controls after a scene
        /// state has ended.
        /// </summary>
        private int controlBlockUntil;
        private Interaction interaction;
        /// <summary>
        /// Animation phase, kept within [0, 0.99]. It falls toward ControlLockPhase during
        /// Restraining and rises toward ReleaseEndPhase during Release.
        /// </summary>
        private float phase;
        private float phaseFloor;
        /// <summary>
        /// Captured from the attacker's current weapon after any pistol switch, and passed to
        /// SendVictimAway on each shot.
        /// </summary>
        private uint weaponHash;
        /// <summary>
        /// Counts the SendVictimAway calls since BeginScene; used only in log messages.
        /// </summary>
        private int burstCount;
        private int nextShotTime;
        private int releaseTime;
        /// <summary>
        /// Becomes true once the victim's success animation has been triggered, either immediately
        /// in BeginRelease or later in UpdateRelease; UpdateRelease will not finish until it is
        /// set.
        /// </summary>
        private bool released;

        /// <summary>
        /// Remembers whether walk-back was active on the previous tick, so the stop transition runs
        /// exactly once.
        /// </summary>
        private bool walkingBack;

        private int nextStepTime;

        /// <summary>
        /// Refreshed every Tick, so a health drop is measured frame to frame rather than from the
        /// start of the scene.
        /// </summary>
        private int lastVictimHealth;
        /// <summary>
        /// Zero means the shout timer has not been armed yet. BeginScene sets it to zero, so the
        /// first due check only schedules a shout.
        /// </summary>
        private int nextShoutTime;

        /// <summary>
        /// Chosen by PickMode. Standard goes through Restraining; any other mode enters Hold
        /// directly; Cautious also skips Approach.
        /// </summary>
        private global::ActionDispatch.HostageController.ReactionMode mode = global::ActionDispatch.HostageController.ReactionMode.Standard;

        private readonly System.Random random;

        /// <summary>
        /// Checked only at validation time. UpdateApproach allows up to 6 m before aborting, which
        /// leaves slack while the aligner moves the player.
        /// </summary>
        private const float MaxStartDistance = 4.0f;

        private const int ControlBlockDurationMs = 1000;

        /// <summary>
        /// The LogRelay binds the config to a delegate, so InteractionController logs through
        /// DebugUtils with the same config. The Random instance is seeded from a fresh Guid hash.
        /// </summary>
        public HostageController(Config config)
        {
            var relay = new HostageController.LogRelay();
            relay.config = config;
            this.config = relay.config;
            this.interactions = new InteractionController(relay.config, new System.Action<string>(relay.Log));
            var seed = System.Guid.NewGuid();
            this.random = new System.Random(seed.GetHashCode());
        }

        public bool IsActive
        {
            get { return this.state != HostageState.Inactive; }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets the reason. A busy controller, an
        /// invalid attacker, an invalid target, distance, weapon and an existing claim each map to
        /// their own localized message.
        /// </summary>
        public bool ValidateInteraction(Ped attacker, Ped target, out string reason)
        {
            reason = null;
            if (this.IsActive)
            {
                reason = LocalizationUtils.Pick(StringTable.bFl(), StringTable.bFM(), this.config?.Language);
                return false;
            }
            if (attacker == null || !attacker.Exists() || attacker.IsDead || attacker.IsInVehicle())
            {
                reason = LocalizationUtils.Pick(StringTable.beu(), StringTable.beV(), this.config?.Language);
                return false;
            }
            if (target == null || !target.Exists() || target.IsDead)
            {
                reason = LocalizationUtils.Pick(StringTable.bFm(), StringTable.bFN(), this.config?.Language);
                return false;
            }
            Vector3 attackerPosition = attacker.Position;
            if (attackerPosition.DistanceTo(target.Position) > MaxStartDistance)
            {
                reason = LocalizationUtils.Pick(StringTable.bey(), StringTable.beZ(), this.config?.Language);
                return false;
            }
            WeaponHash pistol;
            // Passes if the held weapon is already a firearm, or if any pistol is owned;
            // TryBeginRestraint later switches to that pistol.
            if (!WeaponClassifier.IsFirearm(attacker.Weapons.Current.Hash) && !TryFindPistol(attacker, out pistol))
            {
                reason = LocalizationUtils.Pick(StringTable.bFn(), StringTable.bFO(), this.config?.Language);
                return false;
            }
            Interaction existing = PedQuery.FindInteraction(target);
            // A HostageTakerHandle of 0 means unclaimed; a claim by the same attacker is accepted.
            if (existing != null && existing.HostageTakerHandle != 0 && existing.HostageTakerHandle != attacker.Handle)
            {
                reason = LocalizationUtils.Pick(StringTable.bFo(), StringTable.bFP(), this.config?.Language);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first owned pistol in WeaponData.Pistols order. On false, weapon stays
        /// Unarmed, which includes a null or missing ped.
        /// </summary>
        public static bool TryFindPistol(Ped entity, out WeaponHash weapon)
        {
            weapon = WeaponHash.Unarmed;
            if (entity == null || !entity.Exists())
                return false;
            foreach (WeaponHash candidate in WeaponData.Pistols)
            {
                if (Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, entity.Handle, (uint)candidate, false))
                {
                    weapon = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shown for 4000 ms with the sound flag set, unlike the approach and hold hints, which
        /// pass -1 and are redrawn every tick.
        /// </summary>
        private static void ShowHelp(string message)
        {
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, true, 4000);
        }

        /// <summary>
        /// Requests the animation dictionaries and checks them in the same call. If they are not
        /// loaded yet it shows a message and returns false, so the caller has to try again on a
        /// later tick.
        /// </summary>
        public bool TryBeginRestraint(Ped attacker, Ped target)
        {
            string reason;
            if (!this.ValidateInteraction(attacker, target, out reason))
            {
                if (!string.IsNullOrEmpty(reason))
                    ShowHelp(reason);
                return false;
            }
            if (!WeaponClassifier.IsFirearm(attacker.Weapons.Current.Hash))
            {
                WeaponHash weapon;
                if (TryFindPistol(attacker, out weapon))
                {
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, attacker.Handle, (uint)weapon, true);
                    DebugUtils.Log(this.config, string.Format(StringTable.bFp(), weapon));
                }
                else
                {
                    ShowHelp(LocalizationUtils.Pick(StringTable.bFn(), StringTable.bFO(), this.config?.Language));
                    return false;
                }
            }
            global::ActionDispatch.HostageController.RequestAnimDictionaries();
            if (!global::ActionDispatch.HostageController.AreAnimDictsLoaded())
            {
                ShowHelp(LocalizationUtils.Pick(StringTable.bez(), StringTable.bFA(), this.config?.Language));
                return false;
            }
            // Reset must run before victim and interaction are assigned, because it nulls both.
            this.Reset();
            this.victim = target;
            // Clears the target's damage records so that damage taken before the start is not read
            // by Tick as new damage.
            Function.Call(Hash.CLEAR_PED_LAST_WEAPON_DAMAGE, target.Handle);
            Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, target.Handle);
            this.weaponHash = (uint)attacker.Weapons.Current.Hash;
            this.interaction = PedQuery.FindInteraction(target);
            if (this.interaction != null)
                this.interaction.HostageTakerHandle = attacker.Handle;
            this.mode = global::ActionDispatch.HostageController.PickMode(attacker, target);
            if (this.mode == global::ActionDispatch.HostageController.ReactionMode.Cautious)
            {
                this.BeginScene(attacker, target);
                return true;
            }
            // Only non-Cautious modes walk the player into position first; BeginScene runs once
            // the aligner reports Aligned.
            this.aligner = new PedAligner(attacker, target, -AlignDistance, false, AlignHeadingOffset, AlignTolerance, true, AlignTimeout, 0f, 0f, false, false);
            this.state = HostageState.Approach;
            DebugUtils.Log(this.config, string.Format(StringTable.bFQ(), target.Handle, attacker.Position.DistanceTo(target.Position)) + string.Format(StringTable.bFq(), AlignDistance));
            return true;
        }

        private void BeginScene(Ped attacker, Ped target)
        {
            this.aligner = null;
            Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);
            // Every mode other than Standard skips the restraining blend and starts in Hold.
            bool holdDirectly = !(this.mode == global::ActionDispatch.HostageController.ReactionMode.Standard);
            this.scene = new global::ActionDispatch.HostageController(attacker, target, this.config, this.mode);
            this.burstCount = 0;
            this.nextShoutTime = 0;
            // Re-baselined here so that only health lost after the scene starts counts as damage.
            this.lastVictimHealth = target.Health;
            Function.Call(Hash.CLEAR_PED_TASKS, target.Handle);
            this.scene.DisableCollisionBetween();
            this.scene.BeginHoldSequence();
            this.scene.UpdateVictimAnimation();
            if (holdDirectly)
            {
                this.scene.ResetPerpIdle();
                this.state = HostageState.Hold;
            }
            else
            {
                // Start phase from tuning, clamped by ClampPhase; a tuned value of 1.2 becomes
                // 0.99. UpdateRestraining then lowers it to ControlLockPhase.
                this.phase = ClampPhase(StateTuning.Get(StringTable.axZ()));
                this.phaseFloor = System.Math.Max(0.01f, this.phase - ControlLockPhase);
                this.scene.StartPerpHold(this.phase);
                this.state = HostageState.Restraining;
            }
            this.SayRandom(attacker, PerpetratorStartLines);
            this.SayRandom(target, VictimStartLines);
            DebugUtils.Log(this.config, string.Format(StringTable.bFR(), target.Handle, this.weaponHash, this.mode) + string.Format(StringTable.bFr(), this.phase, ControlLockPhase));
        }

        /// <summary>
        /// Must be called every frame. While Inactive it only ticks interactions and applies the
        /// post-scene control block. Otherwise the abort checks run first, in order, and then the
        /// current state's update.
        /// </summary>
        public void Tick()
        {
            this.interactions.Tick();
            if (this.state == HostageState.Inactive)
            {
                if (Game.GameTime < this.controlBlockUntil)
                {
                    DisableCombatControls();
                }
                return;
            }
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead || this.victim == null || !this.victim.Exists())
            {
                DebugUtils.Log(this.config, StringTable.bFS());
                this.Reset();
                return;
            }
            // If the player ragdolls, the scene ends without forcing the victim to ragdoll; the
            // victim is only made able to ragdoll again.
            if (player.IsRagdoll || Function.Call<bool>(Hash.IS_PED_RAGDOLL, player.Handle))
            {
                DebugUtils.Log(this.config, StringTable.bFs());
                if (this.scene != null)
                {
                    this.scene.EndScene(false);
                    Function.Call(Hash.SET_PED_CAN_RAGDOLL, this.victim.Handle, true);
                }
                this.Reset();
                return;
            }
            int health = this.victim.Health;
            // Damage is detected three ways: a health drop since the last tick, the weapon-damage
            // flag, and the damaged-by-any-ped flag.
            bool damaged = health < this.lastVictimHealth || this.victim.HasBeenDamagedByAnyWeapon() || Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ANY_PED, this.victim.Handle);
            this.lastVictimHealth = health;
            bool ragdoll = this.victim.IsRagdoll || Function.Call<bool>(Hash.IS_PED_RAGDOLL, this.victim.Handle);
            // Because | binds tighter than &&, this reads (dead | ragdoll | damaged) && state !=
            // Hostage. All three are ignored in Hostage, where UpdateHostage handles the victim's
            // death itself.
            if (this.victim.IsDead | ragdoll | damaged && this.state != HostageState.Hostage)
            {
                DebugUtils.Log(this.config, string.Format(StringTable.bFT(), this.victim.Handle, this.victim.IsDead, ragdoll, damaged));
                if (this.scene != null)
                {
                    this.scene.EndScene(false);
                    Function.Call(Hash.SET_PED_CAN_RAGDOLL, this.victim.Handle, true);
                    // The victim is ragdolled for 3000 to 5000 ms so it drops out of the scene
                    // pose.
                    Function.Call(Hash.SET_PED_TO_RAGDOLL, this.victim.Handle, 3000, 5000, 0, false, false, false);
                }
                this.Reset();
                return;
            }
            if (player.IsInVehicle())
            {
                DebugUtils.Log(this.config, StringTable.bFt());
                this.Reset();
                return;
            }
            // Approach returns before DisableCombatControls, so Attack, Aim and movement still
            // register in UpdateApproach as cancel inputs.
            if (this.state == HostageState.Approach)
            {
                this.UpdateApproach(player);
                return;
            }
            DisableCombatControls();
            switch (this.state)
            {
                case HostageState.Restraining:
                    this.UpdateRestraining();
                    break;
                case HostageState.Hold:
                    this.UpdateHold(player);
                    break;
                case HostageState.Hostage:
                    this.UpdateHostage(player);
                    break;
                case HostageState.Release:
                    this.UpdateRelease();
                    break;
            }
        }

        /// <summary>
        /// Any stick deflection above 0.2, or a just-pressed jump, sprint, attack, aim or enter,
        /// cancels the approach. Moving the stick therefore takes control back from the aligner.
        /// </summary>
        private void UpdateApproach(Ped attacker)
        {
            float forward = System.Math.Abs(Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, (int)Control.MoveUpDown));
            float sideways = System.Math.Abs(Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, (int)Control.MoveLeftRight));
            if (forward > 0.2f || sideways > 0.2f || Game.IsControlJustPressed(Control.Jump) || Game.IsControlJustPressed(Control.Sprint) || Game.IsControlJustPressed(Control.Attack) || Game.IsControlJustPressed(Control.Aim) || Game.IsControlJustPressed(Control.Enter))
            {
                DebugUtils.Log(this.config, StringTable.bFU());
                this.Reset();
                return;
            }
            if (this.victim == null || !this.victim.Exists() || this.victim.IsDead || attacker.Position.DistanceTo(this.victim.Position) > 6f)
            {
                DebugUtils.Log(this.config, StringTable.bFu());
                this.Reset();
                return;
            }
            if (this.aligner == null)
            {
                this.Reset();
                return;
            }
            // Failed logs the aligner's FailureReason and resets.
            PedAligner.Status status = this.aligner.Update();
            if (status == PedAligner.Status.Failed)
            {
                DebugUtils.Log(this.config, StringTable.bFV() + this.aligner.FailureReason);
                this.Reset();
                return;
            }
            // Any status other than Failed or Moving ends this tick without a hint. Only Aligned
            // starts the scene.
            if (status != PedAligner.Status.Moving)
            {
                if (status == PedAligner.Status.Aligned)
                {
                    DebugUtils.Log(this.config, string.Format(StringTable.bFv(), this.victim.Handle));
                    this.BeginScene(attacker, this.victim);
                }
                return;
            }
            this.ShowApproachHint();
        }

        /// <summary>
        /// Passes -1 as the duration, so the hint stays up while UpdateApproach keeps calling this
        /// on each tick the aligner is Moving; Reset clears it.
        /// </summary>
        private void ShowApproachHint()
        {
            string message = LocalizationUtils.Pick(StringTable.bFW(), StringTable.bFw(), this.config?.Language);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, false, -1);
        }

        /// <summary>
        /// Disables each combat action in both control group 0 and group 2. The hold and release
        /// updates read the same actions through the disabled-control natives.
        /// </summary>
        private static void DisableCombatControls()
        {
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.Attack, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, (int)Control.Attack, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.Attack2, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, (int)Control.Attack2, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.Aim, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, (int)Control.Aim, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.MeleeAttack1, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, (int)Control.MeleeAttack1, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.MeleeAttackLight, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, (int)Control.MeleeAttackLight, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.MeleeAttackHeavy, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, (int)Control.MeleeAttackHeavy, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.MeleeAttackAlternate, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, (int)Control.MeleeAttackAlternate, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.SelectWeapon, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, (int)Control.SelectWeapon, true);
        }

        /// <summary>
        /// Example: phase 0.6, ControlLockPhase 0.3, PhaseSpeed 0.5 and a 0.016 s frame lower the
        /// phase by 0.008 per tick, so about 37 ticks pass before it drops within 0.005 of the
        /// lock. It then snaps exactly to the lock. A start phase already at or below lock + 0.005
        /// switches to Hold on the first tick.
        /// </summary>
        private void UpdateRestraining()
        {
            this.phase -= PhaseSpeed * Game.LastFrameTime;
            if (this.phase <= ControlLockPhase + 0.005f)
            {
                this.phase = ControlLockPhase;
                this.scene.ApplyPerpBlend(this.phase);
                this.scene.BeginHoldSequence();
                this.scene.ResetPerpIdle();
                this.state = HostageState.Hold;
                DebugUtils.Log(this.config, string.Format(StringTable.bFX(), this.victim.Handle));
                return;
            }
            this.scene.Update(this.phase);
        }

        /// <summary>
        /// Attack is checked before Aim, so pressing both in the same frame starts Hostage. The
        /// walk-back and shouts have already run for this tick before either branch.
        /// </summary>
        private void UpdateHold(Ped attacker)
        {
            this.scene.Update(-1.0f);
            this.scene.ShowSubtitle();
            this.ShowHoldHint();
            this.UpdateIdleShouts();
            this.UpdateWalkBack(attacker);
            if (Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, (int)Control.Attack) || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 2, (int)Control.Attack) || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, (int)Control.Attack2) || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 2, (int)Control.Attack2))
            {
                this.BeginHostage(attacker);
                return;
            }
            if (!Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, (int)Control.Aim) && !Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 2, (int)Control.Aim))
            {
                return;
            }
            this.BeginRelease();
        }

        /// <summary>
        /// While walk-back is requested, player movement input is disabled and the ped is moved by
        /// a go-straight task. A new step is issued every WalkBackIntervalMs, aimed WalkBackStep
        /// metres behind the ped at its current heading. On release of the input it ends the
        /// stagger, clears the tasks and restores the perpetrator's animation.
        /// </summary>
        private void UpdateWalkBack(Ped attacker)
        {
            if (!IsWalkBackRequested())
            {
                if (this.walkingBack)
                {
                    this.walkingBack = false;
                    this.scene.EndStagger();
                    Function.Call(Hash.CLEAR_PED_TASKS, attacker.Handle);
                    this.scene.UpdatePerpAnimation(-1.0f);
                    DebugUtils.Log(this.config, StringTable.bFx());
                }
                return;
            }
            this.walkingBack = true;
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.MoveLeftRight, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, (int)Control.MoveLeftRight, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)Control.MoveUpDown, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, (int)Control.MoveUpDown, true);
            this.TurnTowardsCamera(attacker);
            this.scene.ApplyStagger(StaggerAmount);
            if (Game.GameTime >= this.nextStepTime)
            {
                this.nextStepTime = Game.GameTime + WalkBackIntervalMs;
                Vector3 backward = -attacker.ForwardVector;
                Vector3 destination = attacker.Position + backward * WalkBackStep;
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, attacker.Handle, destination.X, destination.Y, destination.Z, WalkBackSpeed, -1, attacker.Heading, 0.1f);
            }
        }

        /// <summary>
        /// A MoveUpDown value above 0.35 or the MoveDownOnly control counts as a request. The
        /// disabled-control variants are read because this method disables movement on the previous
        /// tick.
        /// </summary>
        private static bool IsWalkBackRequested()
        {
            if (Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, (int)Control.MoveUpDown) > 0.35f)
            {
                return true;
            }
            return Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, (int)Control.MoveDownOnly);
        }

        /// <summary>
        /// The camera yaw is mapped from [-180, 180] to [0, 360) and the difference is wrapped to
        /// [-180, 180]. Each frame's turn is capped at TurnRateDegrees times the frame time.
        /// Example: camera 350 and heading 10 give delta -20; at 90 degrees per second and 0.02 s
        /// the cap is 1.8, so the heading becomes 8.2.
        /// </summary>
        private void TurnTowardsCamera(Ped attacker)
        {
            float cameraHeading = Function.Call<Vector3>(Hash.GET_GAMEPLAY_CAM_ROT, 2).Z;
            if (cameraHeading < 0f)
            {
                cameraHeading += 360f;
            }
            float heading = attacker.Heading;
            float delta = cameraHeading - heading;
            while (delta > 180f)
            {
                delta -= 360f;
            }
            while (delta < -180f)
            {
                delta += 360f;
            }
            float maxTurn = TurnRateDegrees * Game.LastFrameTime;
            if (System.Math.Abs(delta) > maxTurn)
            {
                delta = System.Math.Sign(delta) * maxTurn;
            }
            attacker.Heading = heading + delta;
        }

        /// <summary>
        /// The first SendVictimAway fires after the tuned delay, floored at 0 ms.
        /// </summary>
        private void BeginHostage(Ped attacker)
        {
            this.state = HostageState.Hostage;
            this.nextShotTime = Game.GameTime + System.Math.Max(0, (int)StateTuning.Get(StringTable.axJ()));
            this.SayRandom(this.victim, VictimExecutionLines);
            DebugUtils.Log(this.config, string.Format(StringTable.bFY(), this.victim.Handle));
        }

        /// <summary>
        /// Repeats SendVictimAway at the tuned interval, floored at 100 ms, until the victim is
        /// dead or gone. Only then does it reset.
        /// </summary>
        private void UpdateHostage(Ped attacker)
        {
            this.scene.UpdatePerpAnimation(-1.0f);
            this.scene.ShowSubtitle();
            if (this.victim == null || !this.victim.Exists() || this.victim.IsDead)
            {
                DebugUtils.Log(this.config, string.Format(StringTable.bFy(), this.victim?.Handle ?? 0, this.burstCount));
                this.Reset();
                return;
            }
            if (Game.GameTime < this.nextShotTime)
            {
                return;
            }
            string sendAwayDebug;
            this.scene.SendVictimAway(this.weaponHash, 1000, out sendAwayDebug);
            this.burstCount++;
            DebugUtils.Log(this.config, string.Format(StringTable.bFZ(), this.victim.Handle, this.burstCount, sendAwayDebug));
            this.nextShotTime = Game.GameTime + System.Math.Max(100, (int)StateTuning.Get(StringTable.aYV()));
        }

        /// <summary>
        /// Player and victim are captured before Reset because Reset nulls the victim. In a
        /// non-Standard mode the scene ends at once and the victim goes to the interaction
        /// controller.
        /// </summary>
        private void BeginRelease()
        {
            if (this.scene != null && this.scene.IsNonStandard())
            {
                Ped player = Game.Player.Character;
                Ped released = this.victim;
                global::ActionDispatch.HostageController.ReactionMode currentMode = this.scene.CurrentMode();
                this.scene.EndScene(false);
                this.Reset();
                if (player != null && player.Exists() && !player.IsDead && released != null && released.Exists())
                {
                    this.interactions.StartInteraction(player, released, true);
                    DebugUtils.Log(this.config, string.Format(StringTable.bFz(), released.Handle, currentMode));
                }
                return;
            }
            this.state = HostageState.Release;
            this.phase = ControlLockPhase;
            // A delay of 0 or less releases the victim immediately through EndScene(true).
            // Otherwise EndScene(false) is called and UpdateRelease plays the victim's success
            // animation once releaseTime is reached.
            int releaseDelay = System.Math.Max(0, (int)StateTuning.Get(StringTable.axM()));
            this.releaseTime = Game.GameTime + releaseDelay;
            this.released = releaseDelay <= 0;
            this.scene.EndScene(this.released);
            this.scene.StartPerpHold(this.phase);
            DebugUtils.Log(this.config, string.Format(StringTable.bfA(), this.victim.Handle, releaseDelay));
        }

        /// <summary>
        /// Finishes only when both the phase has reached ReleaseEndPhase and the victim has been
        /// released. If ReleaseEndPhase is at or below ControlLockPhase, the end phase is reached
        /// on the first tick and only the release delay is waited out.
        /// </summary>
        private void UpdateRelease()
        {
            if (!released && Game.GameTime >= releaseTime)
            {
                scene.PlayVictimSuccess();
                released = true;
            }
            float endPhase = ReleaseEndPhase;
            phase += PhaseSpeed * Game.LastFrameTime;
            if (phase < endPhase - 0.005f)
            {
                scene.UpdatePerpAnimation(phase);
                return;
            }
            phase = endPhase;
            scene.ApplyPerpBlend(phase);
            if (!released) return;
            Ped player = Game.Player.Character;
            // The victim is captured before Reset nulls it, so it can be passed on to
            // StartInteraction.
            Ped freed = victim;
            DebugUtils.Log(config, string.Format(StringTable.bfa(), victim?.Handle));
            Reset();
            if (player != null && player.Exists() && !player.IsDead && freed != null && freed.Exists())
                interactions.StartInteraction(player, freed, true);
        }

        /// <summary>
        /// Can be called in any state. Player tasks are cleared only when leaving Approach, where
        /// the aligner was moving the player. The control block starts only when leaving a scene
        /// state. A hostage-taker claim is cleared only if it still names the player.
        /// </summary>
        public void Reset()
        {
            if (this.state == HostageState.Approach)
            {
                Ped approachingPlayer = Game.Player.Character;
                if (approachingPlayer != null && approachingPlayer.Exists() && !approachingPlayer.IsDead)
                    Function.Call(Hash.CLEAR_PED_TASKS, approachingPlayer.Handle);
            }
            if (this.scene != null)
            {
                this.scene.EndStagger();
                this.scene.ReleasePerpetrator();
            }
            this.scene = null;
            this.aligner = null;
            this.victim = null;
            this.walkingBack = false;
            if (this.state != HostageState.Approach && this.state != HostageState.Inactive)
                this.controlBlockUntil = Game.GameTime + ControlBlockDurationMs;
            this.state = HostageState.Inactive;
            Ped player = Game.Player.Character;
            if (player != null && player.Exists())
            {
                Function.Call(Hash.CLEAR_PED_SECONDARY_TASK, player.Handle);
                if (player.IsDead)
                    Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, player.Handle);
                if (this.interaction != null && this.interaction.HostageTakerHandle == player.Handle)
                    this.interaction.HostageTakerHandle = 0;
            }
            this.interaction = null;
            Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);
        }

        private void ShowHoldHint()
        {
            string message = LocalizationUtils.Pick(StringTable.bfB(), StringTable.bfb(), this.config?.Language);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, false, -1);
        }

        /// <summary>
        /// A shout toggle below 0.5 disables shouts. Example: a minimum of 800 is floored to 1000,
        /// and a maximum of 1200 is raised to 1500, so the next shout is 1000 to 1499 ms away,
        /// since the upper bound of Random.Next is exclusive.
        /// </summary>
        private void UpdateIdleShouts()
        {
            if (StateTuning.Get(StringTable.axF()) < 0.5f)
                return;
            if (Game.GameTime < this.nextShoutTime)
                return;
            bool firstRun = this.nextShoutTime == 0;
            int minDelay = System.Math.Max(1000, (int)StateTuning.Get(StringTable.axG()));
            int maxDelay = System.Math.Max(minDelay + 500, (int)StateTuning.Get(StringTable.axh()));
            this.nextShoutTime = Game.GameTime + this.random.Next(minDelay, maxDelay);
            if (firstRun)
                return;
            this.SayRandom(this.victim, VictimIdleLines);
        }

        /// <summary>
        /// Uses the same toggle as idle shouts. Null, missing or dead speakers and empty pools are
        /// skipped without speaking.
        /// </summary>
        private void SayRandom(Ped speaker, string[] lines)
        {
            if (StateTuning.Get(StringTable.axF()) < 0.5f)
                return;
            if (speaker == null || !speaker.Exists() || speaker.IsDead)
                return;
            if (lines == null || lines.Length == 0)
                return;
            int index = this.random.Next(lines.Length);
            PedSpeech.PlaySpeech(speaker, lines[index], StringTable.kF());
        }

        /// <summary>
        /// Tuning properties read StateTuning on every access, so changed values take effect
        /// mid-scene. Each applies a lower bound so that a zero value cannot stall motion or
        /// timing.
        /// </summary>
        private static float AlignDistance
        {
            get { return System.Math.Max(0.4f, StateTuning.Get(StringTable.aXu())); }
        }

        private static float AlignHeadingOffset
        {
            get { return StateTuning.Get(StringTable.axc()); }
        }

        private static float AlignTolerance
        {
            get { return System.Math.Max(0.1f, StateTuning.Get(StringTable.axn())); }
        }

        private static float AlignTimeout
        {
            get { return System.Math.Max(2.0f, StateTuning.Get(StringTable.axP())); }
        }

        private static float WalkBackSpeed
        {
            get { return System.Math.Max(0.1f, StateTuning.Get(StringTable.aZG())); }
        }

        private static float StaggerAmount
        {
            get { return System.Math.Max(0.1f, StateTuning.Get(StringTable.ayz())); }
        }

        private static float TurnRateDegrees
        {
            get { return System.Math.Max(10.0f, StateTuning.Get(StringTable.aZB())); }
        }

        private static float WalkBackStep
        {
            get { return System.Math.Max(0.2f, StateTuning.Get(StringTable.aZe())); }
        }

        private static int WalkBackIntervalMs
        {
            get { return System.Math.Max(50, (int)StateTuning.Get(StringTable.aZh())); }
        }

        /// <summary>
        /// Target of Restraining and start of Release, clamped to [0, 0.99].
        /// </summary>
        private static float ControlLockPhase
        {
            get { return ClampPhase(StateTuning.Get(StringTable.aYE())); }
        }

        private static float PhaseSpeed
        {
            get { return System.Math.Max(0.05f, StateTuning.Get(StringTable.aYC())); }
        }

        /// <summary>
        /// A configured value at or below 0.001 falls back to the restraining start phase, so the
        /// release plays back to where the restraint began.
        /// </summary>
        private static float ReleaseEndPhase
        {
            get
            {
                float configured = StateTuning.Get(StringTable.aZM());
                return ClampPhase((configured <= 0.001f) ? StateTuning.Get(StringTable.axZ()) : configured);
            }
        }

        /// <summary>
        /// Example: 1.5 becomes 0.99 and -0.2 becomes 0.
        /// </summary>
        private static float ClampPhase(float value)
        {
            return System.Math.Max(0f, System.Math.Min(0.99f, value));
        }

        /// <summary>
        /// Holds the config for the delegate handed to InteractionController, so its log messages
        /// go through DebugUtils.Log.
        /// </summary>
        private sealed class LogRelay
        {
            public Config config;

            internal void Log(string message)
            {
                DebugUtils.Log(this.config, message);
            }
        }

        private enum HostageState
        {
            Approach,
            Restraining,
            Hold,
            Hostage,
            Release,
            Inactive
        }
    }
}
