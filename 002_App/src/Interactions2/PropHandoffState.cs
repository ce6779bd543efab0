/*
 * Runs one ped through a handoff scene in one of two modes. With no animation dictionary and name,
 * Process makes the ped drop its named weapon at once and waits for it to leave the inventory.
 * Otherwise it waits for the dictionary, plays the animation with the given flags and can spawn a
 * prop in the ped's right hand. At set fractions of the animation it can move that prop to a
 * target ped, drop the ped's weapon, or move a second weapon to the target. Each timed action
 * fires at most once, guarded by its flag. A missing weapon ends the state through
 * FailMissingWeapon, and OnExit deletes any spawned prop.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;

namespace Interactions2
{
    internal class PropHandoffState : InteractV.Runtime.StateBase
    {
        private readonly string _dict;
        private readonly string _name;
        private readonly int _flags;
        private readonly Vector3 _positionOffset;
        private readonly Vector3 _rotationOffset;
        private readonly bool _hasProp;
        private string _prop;
        private bool _animStarted;
        private int _animStartTime;
        private readonly Config _config;
        private GTA.Prop _modelProp;
        private readonly GTA.Ped _weaponTarget;
        private readonly float _dropWeaponAfterAnimTime;
        private bool _weaponDropped;
        private readonly InteractV.Models.Interaction _interaction;
        private readonly string _weaponName;
        private readonly float _grantWeaponAfterAnimTime;
        private readonly string _targetWeaponName;
        private readonly float _grantTargetWeaponAfterAnimTime;
        private readonly string _targetWeaponLabel;
        private bool _weaponGranted;
        private bool _targetWeaponGranted;

        public override string DisplayName => Localization.StringTable.CachedText12434();

        /// <summary>
        /// Bit 1 of the animation flags marks the state as passive. Once the animation starts,
        /// Process then does nothing more: no prop move, no grants and no Duration stop.
        /// </summary>
        private bool HasPassiveFlag => (_flags & 1) != 0;

        /// <summary>
        /// True only when both the dictionary and the animation name are null or empty, which
        /// selects the weapon-drop mode with no animation.
        /// </summary>
        private bool HasDirectWeapon => string.IsNullOrEmpty(_dict) && string.IsNullOrEmpty(_name);
        public override bool IsPassive => HasPassiveFlag;

        public PropHandoffState(
            GTA.Ped ped,
            int durationMs,
            string dict,
            string name,
            int flags,
            string prop = "",
            Vector3? positionOffset = null,
            Vector3? rotationOffset = null,
            Config config = null,
            GTA.Ped weaponTarget = null,
            float dropWeaponAfterAnimTime = -1.0f,
            Interaction interaction = null,
            string weaponName = "",
            float grantWeaponAfterAnimTime = -1.0f,
            string targetWeaponName = "",
            float grantTargetWeaponAfterAnimTime = -1.0f,
            string targetWeaponLabel = "")
        : base(ped, durationMs)
        {
            _dict = dict;
            _name = name;
            _flags = flags;
            _config = config;
            _hasProp = !string.IsNullOrWhiteSpace(prop);
            _weaponTarget = weaponTarget;
            // Each after-anim time is a fraction of the animation. A positive value is clamped
            // into 0.05 to 0.95, so 1.2 becomes 0.95 and 0.01 becomes 0.05. Zero, negative values
            // or a missing requirement give -1, which disables that action.
            _dropWeaponAfterAnimTime = weaponTarget != null && dropWeaponAfterAnimTime > 0.0f
                ? System.Math.Min(0.95f, System.Math.Max(0.05f, dropWeaponAfterAnimTime))
                : -1.0f;

            _interaction = interaction;
            // A null name falls back to the FallbackText value. The trimmed length then decides
            // whether the own-weapon grant can be enabled.
            _weaponName = weaponName?.Trim() ?? Localization.StringTable.FallbackText();
            _grantWeaponAfterAnimTime = _weaponName.Length > 0 && grantWeaponAfterAnimTime > 0.0f
                ? System.Math.Min(0.95f, System.Math.Max(0.05f, grantWeaponAfterAnimTime))
                : -1.0f;
            _targetWeaponName = targetWeaponName?.Trim() ?? Localization.StringTable.FallbackText();
            // Moving a weapon to the target needs a non-empty name, a target ped and a positive
            // time; the own-weapon grant needs only the name and the time.
            _grantTargetWeaponAfterAnimTime = _targetWeaponName.Length > 0 && weaponTarget != null && grantTargetWeaponAfterAnimTime > 0.0f
                ? System.Math.Min(0.95f, System.Math.Max(0.05f, grantTargetWeaponAfterAnimTime))
                : -1.0f;
            _targetWeaponLabel = targetWeaponLabel?.Trim() ?? Localization.StringTable.FallbackText();
            if (_targetWeaponLabel.Length > 0)
            {
                DebugUtils.Log(_config, Localization.StringTable.CachedText12435());
            }

            // A prop string that is empty or only whitespace counts as no prop. In that case _prop
            // stays null and the offsets stay zero vectors, and AttachModelPropAtHand checks
            // _hasProp before reading _prop.Length.
            if (_hasProp)
            {
                _prop = prop;
                _positionOffset = positionOffset ?? new Vector3(0.06f, 0.02f, -0.05f);
                _rotationOffset = rotationOffset ?? new Vector3(0.0f, 90.0f, 0.0f);
            }
        }

        public override void OnEnter()
        {
            if (!string.IsNullOrEmpty(_dict))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, _dict);
            }
        }

        public override void Process()
        {
            // Direct mode: the weapon is dropped on the first frame. _weaponGranted stops a second
            // drop while the state waits for the inventory to change.
            if (HasDirectWeapon)
            {
                if (!_weaponGranted)
                {
                    var directWeapon = (GTA.WeaponHash)(uint)GTA.AtHashValue.FromString(_weaponName);

                    // A missing interaction or a weapon the ped does not hold fails the state at
                    // once, so nothing is dropped.
                    if (_interaction == null || !Ped.Weapons.HasWeapon(directWeapon))
                    {
                        FailMissingWeapon(
                            Localization.StringTable.CachedText12436(),
                            Localization.StringTable.CachedText12437() + _weaponName + Localization.StringTable.TextSlot7());
                        return;
                    }

                    GrantTransferWeapon(directWeapon);
                }

                // The state stays active until the dropped weapon has actually left the ped's
                // inventory, or until Duration has passed since the state started.
                if (Ped.Weapons.HasWeapon((GTA.WeaponHash)(uint)GTA.AtHashValue.FromString(_weaponName))
                    && Game.GameTime - StartTime <= Duration)
                {
                    return;
                }

                IsDone = true;
                return;
            }

            if (!_animStarted)
            {
                // The dictionary wait is timed from StartTime. If it runs out, the state ends
                // without playing anything.
                if (!AnimUtils.IsDictReady(_dict))
                {
                    if (Game.GameTime - StartTime > Duration)
                    {
                        DebugUtils.Log(_config, string.Format(
                            Localization.StringTable.CachedText12438(),
                            _dict,
                            _name,
                            Ped.Handle));
                        IsDone = true;
                    }

                    return;
                }

                // The animation is started with no duration limit (-1) and the caller's flags. The
                // prop is attached on the same frame.
                Function.Call(
                    Hash.TASK_PLAY_ANIM,
                    Ped.Handle,
                    _dict,
                    _name,
                    8.0f,
                    -8.0f,
                    -1,
                    _flags,
                    0,
                    0,
                    0,
                    0);

                AttachModelPropAtHand();

                _animStarted = true;
                _animStartTime = Game.GameTime;
                return;
            }

            if (HasPassiveFlag)
            {
                return;
            }

            // The prop move runs before the grants, and both run before the finish checks, so an
            // action due on the last frame still fires.
            DropWeaponIfReady();
            GrantWeaponsIfReady();

            if (AnimUtils.IsAnimFinished(Ped, _dict, _name, Game.GameTime - _animStartTime, 0.95f))
            {
                Status = Localization.StringTable.CachedText12439();
                IsDone = true;
                return;
            }

            // Hard stop by Duration returns control if animation-finished event is missed.
            if (Game.GameTime - _animStartTime > Duration)
            {
                DebugUtils.Log(
                    _config,
                    string.Format(Localization.StringTable.CachedText12440(), _dict, _name, Ped.Handle, Duration));

                Status = Localization.StringTable.CachedText12441();
                IsDone = true;
            }
        }

        private void AttachModelPropAtHand()
        {
            // _hasProp is tested first, so a state built without a prop never reads the null
            // _prop.
            if (!_hasProp || _prop.Length == 0)
            {
                return;
            }

            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                return;
            }

            var model = new Model(_prop);

            // The model gets up to 500 ms to load. If it is not loaded by then, no prop is created
            // and the animation plays without it.
            model.Request(500);
            if (!model.IsLoaded)
            {
                model.MarkAsNoLongerNeeded();
                return;
            }

            // The prop is spawned at the ped's position and then attached to the right-hand bone
            // with the configured offsets. An entity that fails to spawn is dropped, so later
            // steps see null.
            _modelProp = World.CreateProp(
                model,
                Ped.Position,
                false,
                false);

            model.MarkAsNoLongerNeeded();

            if (_modelProp == null || !_modelProp.Exists())
            {
                _modelProp = null;
                return;
            }

            _modelProp.AttachTo(
                Ped.Bones[Bone.SkelRightHand],
                _positionOffset,
                _rotationOffset);
        }

        private void DropWeaponIfReady()
        {
            // This needs an enabled drop time, a spawned prop that still exists and a live target.
            // Until all hold, the move is simply retried on later frames.
            if (_weaponDropped || _dropWeaponAfterAnimTime < 0.0f || _modelProp == null || !_modelProp.Exists())
            {
                return;
            }

            if (_weaponTarget == null || !_weaponTarget.Exists() || _weaponTarget.IsDead)
            {
                return;
            }

            // The native returns the animation's progress as a fraction from 0 to 1, compared
            // directly against the clamped drop time.
            float phase = Function.Call<float>(
                Hash.GET_ENTITY_ANIM_CURRENT_TIME,
                Ped.Handle,
                _dict,
                _name);

            if (phase < _dropWeaponAfterAnimTime)
            {
                return;
            }

            // The prop is detached from the ped and re-attached to the target's right hand with
            // the same offsets, so it looks passed over. It stays owned by this state and is still
            // deleted in OnExit.
            Function.Call(Hash.DETACH_ENTITY, _modelProp.Handle, false, false);
            _modelProp.AttachTo(_weaponTarget.Bones[Bone.SkelRightHand], _positionOffset, _rotationOffset);
            _weaponDropped = true;
        }

        private void GrantWeaponsIfReady()
        {
            // This exits without reading the phase when each grant is either disabled or already
            // done.
            if ((_grantWeaponAfterAnimTime < 0.0f || _weaponGranted)
                && (_grantTargetWeaponAfterAnimTime < 0.0f || _targetWeaponGranted))
            {
                return;
            }

            // One phase reading per frame serves both grants, so both can fire on the same frame
            // when both times have been reached.
            float phase = Function.Call<float>(
                Hash.GET_ENTITY_ANIM_CURRENT_TIME,
                Ped.Handle,
                _dict,
                _name);

            if (!_weaponGranted && _grantWeaponAfterAnimTime >= 0.0f && phase >= _grantWeaponAfterAnimTime)
            {
                var weapon = (GTA.WeaponHash)(uint)GTA.AtHashValue.FromString(_weaponName);

                // A failure here returns before the target grant, and IsDone is already set.
                if (_interaction == null || !Ped.Weapons.HasWeapon(weapon))
                {
                    FailMissingWeapon(
                        Localization.StringTable.CachedText12436(),
                        Localization.StringTable.CachedText12437() + _weaponName + Localization.StringTable.TextSlot7());
                    return;
                }

                GrantTransferWeapon(weapon);
            }

            if (!_targetWeaponGranted && _grantTargetWeaponAfterAnimTime >= 0.0f && phase >= _grantTargetWeaponAfterAnimTime)
            {
                var weaponHash = (GTA.WeaponHash)(uint)GTA.AtHashValue.FromString(_targetWeaponName);

                // The weapon must still be in the ped's inventory, and the target must exist and
                // be alive. Otherwise the state fails instead of giving the weapon.
                if (_weaponTarget == null || !_weaponTarget.Exists() || _weaponTarget.IsDead || !Ped.Weapons.HasWeapon(weaponHash))
                {
                    FailMissingWeapon(
                        Localization.StringTable.CachedText12442(),
                        Localization.StringTable.CachedText12443() + _targetWeaponName + Localization.StringTable.TextSlot7());
                    return;
                }

                // The weapon is taken from the ped and given to the target with 1 ammo, then
                // equipped and shown in the target's hand.
                Function.Call(Hash.REMOVE_WEAPON_FROM_PED, Ped.Handle, (uint)weaponHash);
                Function.Call(Hash.GIVE_WEAPON_TO_PED, _weaponTarget.Handle, (uint)weaponHash, 1, false, true);
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, _weaponTarget.Handle, (uint)weaponHash, true);
                Function.Call(Hash.SET_PED_CURRENT_WEAPON_VISIBLE, _weaponTarget.Handle, true, false, false, false);
                _targetWeaponGranted = true;
                DebugUtils.Log(_config, string.Format(
                    Localization.StringTable.CachedText12444(),
                    Ped.Handle,
                    _weaponTarget.Handle) + string.Format(
                    Localization.StringTable.CachedText12445(),
                    _targetWeaponName,
                    phase));
            }
        }

        /// <summary>
        /// The log line tolerates a null ped by logging handle 0. Setting both RequestEnd and
        /// IsDone stops the state on the current frame.
        /// </summary>
        private void FailMissingWeapon(string reason, string detail)
        {
            DebugUtils.Log(
                _config,
                string.Format(Localization.StringTable.CachedText12446(), reason.ToUpperInvariant(), Ped?.Handle ?? 0, detail));
            RequestEnd = true;
            IsDone = true;
        }

        private void GrantTransferWeapon(GTA.WeaponHash weapon)
        {
            // The weapon is equipped and made visible first, so the drop below acts on the
            // selected inventory weapon.
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)weapon, true);
            Function.Call(Hash.SET_PED_CURRENT_WEAPON_VISIBLE, Ped.Handle, true, false, false, false);

            // At least 1 ammo goes with the drop, so a weapon holding 0 still drops with 1.
            int ammo = System.Math.Max(1, Ped.Weapons[weapon].Ammo);

            // The zero offsets drop the weapon at the ped's own position.
            Function.Call(
                Hash.SET_PED_DROPS_INVENTORY_WEAPON,
                Ped.Handle,
                (uint)weapon,
                0.0f,
                0.0f,
                0.0f,
                ammo);

            // The interaction, the dropping ped, the weapon and the target, which may be null, are
            // handed to the registry.
            WeaponDropRegistry.RegisterSceneDrop(_interaction, Ped, weapon, _weaponTarget);

            _weaponGranted = true;
            DebugUtils.Log(
                _config,
                string.Format(Localization.StringTable.CachedText12447(), Ped.Handle) +
                string.Format(Localization.StringTable.CachedText12448(), _weaponName, _weaponTarget?.Handle ?? 0, ammo));
        }

        public override void OnExit()
        {
            // Runs on every exit path, including failures, whether the prop is still in the ped's
            // hand or was moved to the target.
            if (_modelProp != null && _modelProp.Exists())
            {
                _modelProp.Delete();
            }

            _modelProp = null;
        }
    }
}
