using System;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;

namespace AnimationStates
{
    /// <summary>
    /// Walks the ped to the rear of a vehicle and closes its open boot. Part way
    /// through the closing animation the ped either puts a carried weapon away and
    /// leaves a prop in the boot, or takes a prop out of the boot and equips the
    /// weapon instead, depending on the animation dictionary in use.
    /// </summary>
    [StateAction("CLOSE_TRUNK")]
    [EditorInfo("Close Trunk", "Economy")]
    internal class CloseTrunkState : InteractV.Runtime.StateBase
    {
        public override string DisplayName => Localization.StringTable.bRi();

        public override System.Drawing.Color DebugColor => System.Drawing.Color.Orange;

        /// <summary>The game configuration; drives debug logging and language.</summary>
        private readonly InteractV.Configuration.Config config;

        /// <summary>
        /// Furthest the ped may stand from the standing spot once the aligner reports
        /// arrival.
        /// </summary>
        private const float MaxStandDistance = 4f;

        /// <summary>The stage the interaction is currently in.</summary>
        private TrunkCloseStage stage;

        /// <summary>Distance behind the vehicle at which the ped stands.</summary>
        private float standOffset;

        /// <summary>The vehicle whose boot is closed.</summary>
        private Vehicle vehicle;

        /// <summary>Walks and turns the ped to the standing spot.</summary>
        private PedAligner aligner;

        /// <summary>The running boot-closing motion.</summary>
        private VehicleTrunkUtils.BootMotion bootMotion;

        /// <summary>The animation dictionary used for closing the boot.</summary>
        private readonly string animDict;

        /// <summary>
        /// Whether the animation dictionary is the variant in which the prop is taken
        /// out of the boot and the weapon is equipped.
        /// </summary>
        private readonly bool takesPropOut;

        /// <summary>Whether a prop model was given.</summary>
        private readonly bool hasPropModel;

        /// <summary>The weapon name, trimmed.</summary>
        private readonly string weaponName;

        /// <summary>The weapon hash resolved from <see cref="weaponName"/>.</summary>
        private readonly GTA.WeaponHash weaponHash;

        /// <summary>Whether a weapon name was given.</summary>
        private readonly bool hasWeapon;

        /// <summary>The prop model placed into or taken out of the boot.</summary>
        private string propModel;

        /// <summary>
        /// Normalized animation time at which the weapon and prop are swapped,
        /// clamped to 0.05..0.95.
        /// </summary>
        private float swapPhase;

        /// <summary>The prop currently handled by this state.</summary>
        private Prop prop;

        /// <summary>True once the swap has been done.</summary>
        private bool swapped;

        /// <summary>True while the ped has the weapon equipped.</summary>
        private bool weaponEquipped;

        public CloseTrunkState(GTA.Ped ped, int id, GTA.Vehicle vehicle, InteractV.Configuration.Config config, string animDict = null, string propModel = "", float swapPhase = 0.2f, string weaponName = "") : base(ped, id)
        {
            this.vehicle = vehicle;
            this.config = config;
            this.animDict = string.IsNullOrEmpty(animDict) ? Localization.StringTable.aRj() : animDict;
            // The variant is chosen by the suffix of the dictionary name using an ordinal match.
            // Every other dictionary is treated as the put-away variant.
            this.takesPropOut = this.animDict.EndsWith(Localization.StringTable.bRJ(), System.StringComparison.Ordinal);
            this.hasPropModel = !string.IsNullOrWhiteSpace(propModel);
            if (this.hasPropModel)
            {
                this.propModel = propModel;
            }
            // A blank name falls back to a default. Any given name is trimmed before hashing, so
            // surrounding spaces do not change the weapon.
            this.weaponName = string.IsNullOrWhiteSpace(weaponName) ? Localization.StringTable.IQ() : weaponName.Trim();
            this.hasWeapon = this.weaponName.Length > 0;
            // With no weapon the hash is Unarmed, and every weapon helper bails out on hasWeapon
            // first.
            this.weaponHash = this.hasWeapon ? (GTA.WeaponHash)(uint)GTA.AtHashValue.FromString(this.weaponName) : GTA.WeaponHash.Unarmed;
            // Keeps the swap away from the very start and end of the clip. For example, 0 becomes
            // 0.05 and 1.2 becomes 0.95, so the swap still fires before the motion finishes.
            this.swapPhase = System.Math.Min(0.95f, System.Math.Max(0.05f, swapPhase));
        }

        /// <summary>
        /// Checks the ped and the vehicle, sets up the walk to the rear of the vehicle
        /// and prepares the prop or the weapon for the swap.
        /// </summary>
        public override void OnEnter()
        {
            // A missing or dead ped ends this state quietly. No log is written and the boot is not
            // touched.
            if (this.Ped == null || !this.Ped.Exists() || this.Ped.IsDead)
            {
                this.IsDone = true;
                return;
            }

            if (this.vehicle == null || !this.vehicle.Exists() || this.vehicle.IsDead)
            {
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(Localization.StringTable.bRj(), (object)Ped?.Handle));
                this.IsDone = true;
                return;
            }

            InteractV.Helpers.VehicleTrunkUtils.RequestAnims();
            // Nothing to do if the boot is already shut. The state ends without walking.
            if (!InteractV.Helpers.VehicleTrunkUtils.IsBootOpen(this.vehicle))
            {
                this.IsDone = true;
                return;
            }

            this.standOffset = InteractV.Helpers.VehicleTrunkUtils.RearStandOffset(this.vehicle);
            this.aligner = new InteractV.Helpers.PedAligner(
                this.Ped,
                this.vehicle,
                this.standOffset,
                false,
                0f,
                0.45f,
                false,
                0f,
                0f,
                0f,
                false,
                false);
            this.Status = Localization.StringTable.bRK();
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(Localization.StringTable.bRk(), this.Ped.Handle, this.vehicle.Handle, this.vehicle.DisplayName) + string.Format(Localization.StringTable.bRL(), this.standOffset));

            if (this.hasPropModel)
            {
                if (this.takesPropOut)
                {
                    this.RemoveWeapon();
                    // In the take-out variant the prop registered in the boot is claimed first. A
                    // fresh prop is spawned and attached only when none is registered or the
                    // registered one no longer exists.
                    this.prop = global::Support.VehiclePropAttacher.TakeRegisteredProp(this.vehicle, this.propModel);
                    if (this.prop == null || !this.prop.Exists())
                    {
                        if (this.EnsurePropSpawned())
                        {
                            this.AttachPropToBoot();
                            // Returns straight after attaching, so the found-prop log below is
                            // written only when a registered prop was reused.
                            return;
                        }

                        this.Fail(Localization.StringTable.bRl());
                        return;
                    }

                    InteractV.Helpers.DebugUtils.Log(this.config, string.Format(Localization.StringTable.bRM(), this.Ped.Handle, this.propModel, this.vehicle.Handle));
                }
                else
                {
                    // The put-away variant equips only a weapon the ped already owns. If the ped
                    // lacks it and a weapon name was given, the interaction ends before walking
                    // starts.
                    this.weaponEquipped = this.EquipWeapon(false);
                    // With no weapon name, EquipWeapon returns false without failing.
                    // weaponEquipped stays false and the swap later skips the put-away branch, so
                    // no prop is placed.
                    if (!this.weaponEquipped && this.hasWeapon)
                    {
                        this.Fail(Localization.StringTable.bRm() + this.weaponName);
                    }
                }
            }
        }

        /// <summary>
        /// Drives one frame: walking to the standing spot, then closing the boot.
        /// </summary>
        public override void Process()
        {
            if (base.IsDone)
            {
                return;
            }

            if (this.vehicle == null || !this.vehicle.Exists() || this.vehicle.IsDead)
            {
                this.Abort(Localization.StringTable.bRN());
                return;
            }

            switch (this.stage)
            {
                // Unknown stages do nothing, so the state stays idle rather than finishing.
                default:
                    return;
                case TrunkCloseStage.Approach:
                    UpdateApproach();
                    break;

                case TrunkCloseStage.Closing:
                    this.UpdateClosing();
                    break;

                // Finished is marked done on the frame after the motion ends, not in the same
                // frame.
                case TrunkCloseStage.Finished:
                    this.IsDone = true;
                    break;
            }
        }

        private void UpdateApproach()
        {
            if (this.aligner == null)
            {
                this.IsDone = true;
                return;
            }

            PedAligner.Status status = this.aligner.Update();
            if (status == PedAligner.Status.Failed)
            {
                this.Abort(Localization.StringTable.bRn() + this.aligner.FailureReason + Localization.StringTable.TextSlot7());
                return;
            }

            if (status == PedAligner.Status.Moving)
            {
                this.Status = string.Format(Localization.StringTable.bRO(), this.aligner.DistanceToSpot);
                return;
            }

            // Reaching the spot by the aligner's own measure is not enough. The ped must also be
            // within MaxStandDistance of the computed standing spot, or the close is abandoned.
            if (this.Ped.Position.DistanceTo(InteractV.Helpers.VehicleTrunkUtils.StandingSpot(this.vehicle, this.standOffset)) > MaxStandDistance)
            {
                this.Abort(Localization.StringTable.bRo());
                return;
            }

            // The close waits frame by frame, asking again for the animations, rather than
            // starting before they are loaded.
            if (!InteractV.Helpers.VehicleTrunkUtils.AnimsReady())
            {
                InteractV.Helpers.VehicleTrunkUtils.RequestAnims();
                this.Status = Localization.StringTable.bRP();
                return;
            }

            this.bootMotion = InteractV.Helpers.VehicleTrunkUtils.BeginClose(this.Ped, this.vehicle, this.animDict);
            this.stage = TrunkCloseStage.Closing;
            this.Status = Localization.StringTable.bRp();
        }

        /// <summary>
        /// Runs the boot-closing motion and, once the animation passes the swap
        /// phase, swaps the prop and the weapon a single time.
        /// </summary>
        private void UpdateClosing()
        {
            // Only checked while the swap is still pending and a prop model was given, so the swap
            // runs at most once per entry. The value compared is the normalized time of the
            // closing animation. A default swapPhase of 0.2 means the swap fires once a fifth of
            // the clip has played.
            if (this.hasPropModel && !this.swapped && GTA.Native.Function.Call<float>((GTA.Native.Hash)3777817843249745730L, (GTA.Native.InputArgument)Ped.Handle, (GTA.Native.InputArgument)Localization.StringTable.aRi(), (GTA.Native.InputArgument)this.animDict) >= this.swapPhase)
            {
                if (this.takesPropOut)
                {
                    this.DeleteProp();
                    this.weaponEquipped = this.EquipWeapon(true);
                    if (!this.weaponEquipped)
                    {
                        this.Fail(Localization.StringTable.bRQ() + this.weaponName + Localization.StringTable.bRq());
                        return;
                    }
                }
                else if (this.weaponEquipped)
                {
                    this.RemoveWeapon();
                    if (this.EnsurePropSpawned())
                    {
                        this.AttachPropToBoot();
                        // Left in the boot: registered for a later take-out, and no longer this
                        // state's to delete on exit.
                        global::Support.VehiclePropAttacher.RegisterProp(this.vehicle, this.prop);
                        this.prop = null;
                    }
                    else
                    {
                        this.Fail(Localization.StringTable.bRR());
                        return;
                    }
                }

                // Set even when neither branch acted, so the phase check is not repeated on later
                // frames.
                this.swapped = true;
            }

            this.bootMotion?.Update();
            // A null motion counts as finished, so the stage still advances to Finished.
            if (this.bootMotion != null && !this.bootMotion.IsFinished)
            {
                return;
            }

            this.bootMotion = null;
            this.stage = TrunkCloseStage.Finished;
            this.Status = Localization.StringTable.bRr();
        }

        /// <summary>
        /// Spawns the prop at the ped unless it already exists.
        /// </summary>
        private bool EnsurePropSpawned()
        {
            // Refuses to spawn for a missing or dead ped, because the prop is created at the ped's
            // position.
            if (!this.hasPropModel || this.Ped == null || !this.Ped.Exists() || this.Ped.IsDead)
            {
                return false;
            }

            // An existing prop is reused, so calling this twice never spawns a second prop.
            if (this.prop != null && this.prop.Exists())
            {
                return true;
            }

            GTA.Model model = new GTA.Model(this.propModel);
            // Waits up to 500 ms for the model. The model is released on both the failure path and
            // the success path.
            model.Request(500);
            if (!model.IsLoaded)
            {
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(Localization.StringTable.bRS(), this.Ped.Handle, this.propModel));
                model.MarkAsNoLongerNeeded();
                return false;
            }

            this.prop = World.CreateProp(model, this.Ped.Position, false, false);
            model.MarkAsNoLongerNeeded();
            if (this.prop == null || !this.prop.Exists())
            {
                InteractV.Helpers.DebugUtils.Log(this.config, string.Format(Localization.StringTable.bRs(), this.Ped.Handle, this.propModel));
                // Cleared so later existence checks do not act on a handle that failed to spawn.
                this.prop = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gives the ped the weapon if asked to and it lacks it, then equips it.
        /// </summary>
        private bool EquipWeapon(bool giveIfMissing)
        {
            if (!this.hasWeapon || this.Ped == null || !this.Ped.Exists() || this.Ped.IsDead)
            {
                return false;
            }

            if (!this.Ped.Weapons.HasWeapon(this.weaponHash))
            {
                if (!giveIfMissing)
                {
                    return false;
                }

                // Given with one round, only in the take-out swap, where giveIfMissing is true.
                this.Ped.Weapons.Give(this.weaponHash, 1, false, true);
            }

            this.Ped.Weapons.Select(this.weaponHash, true);
            GTA.Native.Function.Call((GTA.Native.Hash)514998932744280688L, (GTA.Native.InputArgument)Ped.Handle, (GTA.Native.InputArgument)true, (GTA.Native.InputArgument)false, (GTA.Native.InputArgument)false, (GTA.Native.InputArgument)false);

            return true;
        }

        private void RemoveWeapon()
        {
            if (!this.hasWeapon || this.Ped == null || !this.Ped.Exists())
            {
                return;
            }

            if (this.Ped.Weapons.HasWeapon(this.weaponHash))
            {
                this.Ped.Weapons.Remove(this.weaponHash);
            }

            // Cleared even if the ped no longer held the weapon, so OnExit and the swap see it as
            // put away.
            this.weaponEquipped = false;
        }

        /// <summary>
        /// Detaches the prop from wherever it is and attaches it inside the boot.
        /// </summary>
        private void AttachPropToBoot()
        {
            if (this.prop == null || !this.prop.Exists() || this.vehicle == null || !this.vehicle.Exists())
            {
                return;
            }

            // The prop may still be attached to something else, such as a registered holder, so it
            // is detached before being re-attached to the vehicle.
            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-7630569688679760035L)), (GTA.Native.InputArgument)prop.Handle, (GTA.Native.InputArgument)false, (GTA.Native.InputArgument)false);

            Vector3 offset = new Vector3(StateTuning.Get(Localization.StringTable.aQu()), StateTuning.Get(Localization.StringTable.aQV()), StateTuning.Get(Localization.StringTable.aQv()));
            Vector3 rotation = new Vector3(0f, 0f, StateTuning.Get(Localization.StringTable.aQW()));
            // The base position scales with the rear stand offset and is raised 0.45 m. Tuning
            // values are added on top. For example, an offset of 2.5 gives a base y of 1.5.
            this.prop.AttachTo(this.vehicle, new Vector3(0f, this.standOffset * 0.6f, 0.45f) + offset, rotation);
        }

        /// <summary>
        /// Detaches and deletes the prop, if any.
        /// </summary>
        private void DeleteProp()
        {
            if (this.prop == null || !this.prop.Exists())
            {
                return;
            }

            // Detached before deletion, matching the attach step.
            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-7630569688679760035L)), (GTA.Native.InputArgument)prop.Handle, (GTA.Native.InputArgument)false, (GTA.Native.InputArgument)false);
            this.prop.Delete();
            this.prop = null;
        }

        /// <summary>
        /// Logs the reason, shuts the boot and finishes this state without ending the
        /// interaction.
        /// </summary>
        private void Abort(string reason)
        {
            // Ped is dereferenced without a null check, unlike in Fail.
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(Localization.StringTable.bRT(), this.Ped.Handle, reason));
            this.CloseBootIfOpen();
            this.IsDone = true;
        }

        /// <summary>
        /// Logs the reason, shows a subtitle, shuts the boot and ends the interaction.
        /// </summary>
        private void Fail(string reason)
        {
            // Falls back to 0 when Ped is null, since Fail can run for a ped that has gone.
            InteractV.Helpers.DebugUtils.Log(this.config, string.Format(Localization.StringTable.bRt(), this.Ped?.Handle ?? 0, reason));
            GTA.UI.Screen.ShowSubtitle(InteractV.Helpers.LocalizationUtils.Pick(Localization.StringTable.bRU(), Localization.StringTable.bRu(), this.config?.Language), 3000);
            this.CloseBootIfOpen();
            // Both flags are set, so the whole interaction stops and not just this state.
            this.RequestEnd = true;
            this.IsDone = true;
        }

        /// <summary>
        /// Shuts the boot door, skipped when it is not open.
        /// </summary>
        private void CloseBootIfOpen()
        {
            if (this.vehicle == null || !this.vehicle.Exists())
            {
                return;
            }

            // Skipped when the boot is already shut, so an abort after the close does not act on
            // the door again.
            if (!InteractV.Helpers.VehicleTrunkUtils.IsBootOpen(this.vehicle))
            {
                return;
            }

            // Door index 5 is passed here to shut the boot door.
            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-7792989666105914907L)), (GTA.Native.InputArgument)vehicle.Handle, (GTA.Native.InputArgument)5, (GTA.Native.InputArgument)false);
        }

        /// <summary>
        /// Removes the weapon unless it was equipped by a completed swap, deletes the
        /// prop unless it was left in the boot and stops the closing animation.
        /// </summary>
        public override void OnExit()
        {
            // A completed take-out swap leaves the weapon with the ped. In every other case,
            // including an abort before the swap phase, the weapon is removed. Example: put-away
            // variant aborted while walking, so the weapon given at entry is stripped.
            if (!(this.takesPropOut && this.swapped && this.weaponEquipped))
            {
                this.RemoveWeapon();
            }

            this.DeleteProp();
            if (this.Ped != null && this.Ped.Exists() && !this.Ped.IsDead)
            {
                // Stops the closing clip with a blend-out value of -4. This runs only for a living
                // ped.
                GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-7494211186245853174L)), (GTA.Native.InputArgument)Ped.Handle, (GTA.Native.InputArgument)Localization.StringTable.aRi(), (GTA.Native.InputArgument)this.animDict, (GTA.Native.InputArgument)(-4f));
            }
        }

        private enum TrunkCloseStage
        {
            Approach,
            Closing,
            Finished
        }
    }
}
