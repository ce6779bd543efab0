// Stand-in of the game host's script API (tasks, weapons, bones, groups, models, the player), written from this
// tree's callers; not the real library. Tasks given to a ped are recorded on it (see TaskInvoker.History) so a host
// program or a test can see what the code asked for; the go-to and follow tasks the tree gives are walked (see
// Movement.cs), nothing else is simulated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    /// <summary>One task given to a ped: its name and arguments, and the game time it was given at.</summary>
    public sealed class GivenTask
    {
        internal GivenTask(string name, object[] arguments)
        {
            Name = name;
            Arguments = arguments;
            GameTime = Game.GameTime;
        }

        /// <summary>Task name (the TaskInvoker method or the native that gave it).</summary>
        public string Name { get; }

        /// <summary>The arguments it was given with.</summary>
        public object[] Arguments { get; }

        /// <summary>Game time when it was given.</summary>
        public int GameTime { get; }

        /// <inheritdoc />
        public override string ToString() => Name + "(" + string.Join(", ", Arguments.Select(a => a?.ToString() ?? "null")) + ")";
    }

    /// <summary>A list of tasks given one after another: AddTask records them, TaskInvoker.PerformSequence gives them.</summary>
    public sealed class TaskSequence : IDisposable
    {
        /// <summary>Records the tasks of the sequence.</summary>
        public TaskInvoker AddTask { get; } = new TaskInvoker(null);

        /// <summary>Ends the list.</summary>
        public void Close()
        {
        }

        /// <inheritdoc />
        public void Dispose()
        {
        }
    }

    /// <summary>Gives tasks to a ped and records them.</summary>
    public sealed class TaskInvoker
    {
        private readonly Ped _ped;
        private readonly List<GivenTask> _history = new List<GivenTask>();

        internal TaskInvoker(Ped ped)
        {
            _ped = ped;
        }

        /// <summary>Every task given to the ped, oldest first.</summary>
        public IReadOnlyList<GivenTask> History => _history;

        /// <summary>The task the ped runs now, or null after a clear.</summary>
        public GivenTask Current { get; private set; }

        internal string CurrentName => Current?.Name;

        internal Ped CombatTarget { get; private set; }

        /// <summary>Whether the ped walked a go-to or follow task last frame (see Movement).</summary>
        internal bool Walking { get; set; }

        internal void Record(string name, params object[] arguments)
        {
            var task = new GivenTask(name, arguments);
            _history.Add(task);
            Current = task;
            CombatTarget = null;
        }

        internal void Clear()
        {
            Current = null;
            CombatTarget = null;
        }

        /// <summary>Stops every task and animation.</summary>
        public void ClearAll()
        {
            Clear();
            _ped.State.ClearAnims();
            _history.Add(new GivenTask("ClearAll", Array.Empty<object>()));
        }

        /// <summary>Stops every task at once, animations included.</summary>
        public void ClearAllImmediately()
        {
            Clear();
            _ped.State.ClearAnims();
            _history.Add(new GivenTask("ClearAllImmediately", Array.Empty<object>()));
        }

        /// <summary>Stops looking at anything.</summary>
        public void ClearLookAt()
        {
            _history.Add(new GivenTask("ClearLookAt", Array.Empty<object>()));
        }

        /// <summary>Drives the vehicle around.</summary>
        public void CruiseWithVehicle(Vehicle vehicle, float speed, VehicleDrivingFlags drivingFlags)
        {
            Record("CruiseWithVehicle", vehicle, speed, drivingFlags);
        }

        /// <summary>Wanders on foot.</summary>
        public void Wander(float radius, bool walk)
        {
            Record("Wander", radius, walk);
        }

        /// <summary>Leaves the current vehicle.</summary>
        public void LeaveVehicle(LeaveVehicleFlags flags)
        {
            LeaveVehicle(_ped.CurrentVehicle, flags);
        }

        /// <summary>Leaves the given vehicle (the ped steps out at once).</summary>
        public void LeaveVehicle(Vehicle vehicle, LeaveVehicleFlags flags)
        {
            Record("LeaveVehicle", vehicle, flags);
            if (vehicle != null && _ped.CurrentVehicle == vehicle)
            {
                vehicle.RemoveOccupant(_ped);
            }
        }

        /// <summary>Enters a vehicle (the ped is seated at once: there is no walking here).</summary>
        public void EnterVehicle(Vehicle vehicle, VehicleSeat seat = VehicleSeat.Any, int timeout = -1, float speed = 1f, EnterVehicleFlags flags = EnterVehicleFlags.None)
        {
            Record("EnterVehicle", vehicle, seat, timeout, speed, flags);
            if (vehicle != null && vehicle.Exists() && (seat == VehicleSeat.Any || vehicle.IsSeatFree(seat)))
            {
                vehicle.PutInside(_ped, seat);
            }
        }

        /// <summary>Looks at an entity.</summary>
        public void LookAt(Entity target, int duration = -1)
        {
            _history.Add(new GivenTask("LookAt", new object[] { target, duration }));
        }

        /// <summary>Looks at a position.</summary>
        public void LookAt(Vector3 position, int duration = -1)
        {
            _history.Add(new GivenTask("LookAt", new object[] { position, duration }));
        }

        /// <summary>Turns to face an entity (done at once).</summary>
        public void TurnTo(Entity target, int duration)
        {
            Record("TurnTo", target, duration);
            if (target != null)
            {
                _ped.Heading = (target.Position - _ped.Position).ToHeading();
            }
        }

        /// <summary>Drives a vehicle to a position.</summary>
        public void DriveTo(Vehicle vehicle, Vector3 target, float radius, VehicleDrivingFlags drivingFlags, float speed)
        {
            Record("DriveTo", vehicle, target, radius, drivingFlags, speed);
        }

        /// <summary>Fights a ped.</summary>
        public void Combat(Ped target, TaskCombatFlags combatFlags = TaskCombatFlags.None, TaskThreatResponseFlags threatResponseFlags = TaskThreatResponseFlags.None)
        {
            Record("Combat", target, combatFlags, threatResponseFlags);
            CombatTarget = target;
        }

        /// <summary>Fights hostile peds around.</summary>
        public void CombatHatedTargetsAroundPed(float radius, TaskCombatFlags combatFlags = TaskCombatFlags.None)
        {
            Record("CombatHatedTargetsAroundPed", radius, combatFlags);
        }

        /// <summary>Stands still.</summary>
        public void StandStill(int duration)
        {
            Record("StandStill", duration);
        }

        /// <summary>Flees from a position.</summary>
        public void FleeFrom(Vector3 position, int duration = -1)
        {
            Record("FleeFrom", position, duration);
        }

        /// <summary>Walks to a position.</summary>
        public void GoTo(Vector3 position, int timeout = -1)
        {
            Record("GoTo", position, timeout);
        }

        /// <summary>Runs the tasks of a closed sequence; the ped takes them on in order, the last one current.</summary>
        public void PerformSequence(TaskSequence sequence)
        {
            foreach (GivenTask task in sequence.AddTask.History)
            {
                Record(task.Name, task.Arguments);
            }
        }

        /// <summary>Runs to a position.</summary>
        public void RunTo(Vector3 position, bool ignorePaths = false, int timeout = -1)
        {
            Record("RunTo", position, ignorePaths, timeout);
        }

        /// <summary>Reacts to a ped and flees.</summary>
        public void ReactAndFlee(Ped ped)
        {
            Record("ReactAndFlee", ped);
        }

        /// <summary>Plays an animation.</summary>
        public void PlayAnimation(string animDict, string animName, float blendInSpeed, float blendOutSpeed, int duration, AnimationFlags flags, float playbackRate)
        {
            Native.Natives.PlayAnim(_ped, animDict, animName, duration, (flags & AnimationFlags.Loop) != 0, false);
            // An upper-body or secondary animation plays beside a running task, not in its place.
            if ((flags & (AnimationFlags.UpperBodyOnly | AnimationFlags.Secondary)) == 0 || Current == null)
            {
                Record("PlayAnimation", animDict, animName, blendInSpeed, blendOutSpeed, duration, flags, playbackRate);
            }
        }

        /// <summary>Raises the hands.</summary>
        public void HandsUp(int duration)
        {
            Record("HandsUp", duration);
        }

        /// <summary>Follows an entity at an offset.</summary>
        public void FollowToOffsetFromEntity(Entity target, Vector3 offset, float movementSpeed, int timeout = -1, float distanceToFollow = 10f, bool persistFollowing = true)
        {
            Record("FollowToOffsetFromEntity", target, offset, movementSpeed, timeout, distanceToFollow, persistFollowing);
        }

        /// <summary>Aims at an entity.</summary>
        public void AimGunAtEntity(Entity target, int duration, bool instantBlendToAim = false)
        {
            Record("AimGunAtEntity", target, duration, instantBlendToAim);
        }
    }

    /// <summary>A weapon a ped holds.</summary>
    public sealed class Weapon
    {
        private readonly WeaponCollection _owner;

        internal Weapon(WeaponCollection owner, WeaponHash hash, int ammo)
        {
            _owner = owner;
            Hash = hash;
            Ammo = ammo;
        }

        /// <summary>Whether the ped holds this weapon.</summary>
        public bool IsPresent => _owner.HasWeapon(Hash);

        /// <summary>Name shown for the weapon (its WeaponHash name).</summary>
        public string LocalizedName => Hash.ToString();

        /// <summary>Which weapon.</summary>
        public WeaponHash Hash { get; }

        /// <summary>Ammunition held.</summary>
        public int Ammo { get; set; }

        /// <summary>Weapon group (melee, thrown, unarmed or other).</summary>
        public WeaponGroup Group => WeaponGroups.Of(Hash);
    }

    /// <summary>Weapon group of each weapon the tree names.</summary>
    internal static class WeaponGroups
    {
        internal static WeaponGroup Of(WeaponHash hash)
        {
            switch (hash)
            {
                case WeaponHash.Unarmed:
                    return WeaponGroup.Unarmed;
                case WeaponHash.BattleAxe:
                case WeaponHash.Flashlight:
                case WeaponHash.GolfClub:
                case WeaponHash.Hatchet:
                case WeaponHash.Knife:
                case WeaponHash.Machete:
                case WeaponHash.Nightstick:
                case WeaponHash.PoolCue:
                case WeaponHash.StoneHatchet:
                case WeaponHash.SwitchBlade:
                    return WeaponGroup.Melee;
                default:
                    return WeaponGroup.Other;
            }
        }
    }

    /// <summary>The weapons of a ped.</summary>
    public sealed class WeaponCollection : IEnumerable<Weapon>
    {
        private readonly Ped _ped;
        private readonly Dictionary<WeaponHash, Weapon> _weapons = new Dictionary<WeaponHash, Weapon>();

        internal WeaponCollection(Ped ped)
        {
            _ped = ped;
            _weapons[WeaponHash.Unarmed] = new Weapon(this, WeaponHash.Unarmed, 0);
            Current = _weapons[WeaponHash.Unarmed];
        }

        /// <summary>The weapon in hand.</summary>
        public Weapon Current { get; private set; }

        /// <summary>The weapon of that kind (not present when the ped does not hold it).</summary>
        public Weapon this[WeaponHash hash] => _weapons.TryGetValue(hash, out Weapon w) ? w : new Weapon(this, hash, 0);

        /// <summary>Whether the ped holds the weapon.</summary>
        public bool HasWeapon(WeaponHash hash) => _weapons.ContainsKey(hash);

        /// <summary>Gives a weapon (or adds ammo), optionally putting it in hand.</summary>
        public Weapon Give(WeaponHash hash, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
            if (!_weapons.TryGetValue(hash, out Weapon weapon))
            {
                weapon = new Weapon(this, hash, 0);
                _weapons[hash] = weapon;
            }
            weapon.Ammo += ammoCount;
            if (equipNow)
            {
                Current = weapon;
            }
            return weapon;
        }

        /// <summary>Puts a held weapon in hand; the weapon swap is instant here, so equipNow changes nothing.</summary>
        public bool Select(WeaponHash hash, bool equipNow) => Select(hash);

        /// <summary>Puts a held weapon in hand.</summary>
        public bool Select(WeaponHash hash)
        {
            if (!_weapons.TryGetValue(hash, out Weapon weapon))
            {
                return false;
            }
            Current = weapon;
            return true;
        }

        /// <summary>Takes a weapon away.</summary>
        public void Remove(WeaponHash hash)
        {
            if (hash == WeaponHash.Unarmed)
            {
                return;
            }
            _weapons.Remove(hash);
            if (Current.Hash == hash)
            {
                Current = _weapons[WeaponHash.Unarmed];
            }
        }

        /// <summary>Takes a weapon away.</summary>
        public void Remove(Weapon weapon)
        {
            if (weapon != null)
            {
                Remove(weapon.Hash);
            }
        }

        /// <summary>Takes every weapon away.</summary>
        public void RemoveAll()
        {
            foreach (WeaponHash hash in _weapons.Keys.ToList())
            {
                Remove(hash);
            }
        }

        /// <inheritdoc />
        public IEnumerator<Weapon> GetEnumerator() => _weapons.Values.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The bones of a ped.</summary>
    public sealed class PedBoneCollection
    {
        private readonly Ped _ped;

        internal PedBoneCollection(Ped ped)
        {
            _ped = ped;
        }

        /// <summary>A bone of the ped.</summary>
        public PedBone this[Bone bone] => new PedBone(_ped, bone);
    }

    /// <summary>A bone of a ped.</summary>
    public sealed class PedBone
    {
        private readonly Ped _ped;

        internal PedBone(Ped ped, Bone bone)
        {
            _ped = ped;
        }

        /// <summary>The owner ped.</summary>
        internal Ped Owner => _ped;

        /// <summary>World position (the ped's position at hand height: there is no skeleton here).</summary>
        public Vector3 Position => _ped.Position + new Vector3(0f, 0f, 0.5f);
    }

    /// <summary>A group of peds following a leader.</summary>
    public sealed class PedGroup : PoolObject
    {
        private readonly List<Ped> _members = new List<Ped>();
        private bool _deleted;

        /// <summary>Creates an empty group.</summary>
        public PedGroup() : base(World.NextHandle())
        {
        }

        /// <summary>The leader, or null.</summary>
        public Ped Leader { get; private set; }

        /// <summary>Whether the group has a leader.</summary>
        public bool HasLeader => Leader != null && Leader.Exists();

        /// <summary>Number of members besides the leader.</summary>
        public int MemberCount => _members.Count(m => m.Exists());

        /// <summary>Formation the members keep.</summary>
        public Formation Formation { get; set; }

        /// <summary>Distance at which a member counts as separated.</summary>
        public float SeparationRange { get; set; }

        /// <summary>Spacing of the formation.</summary>
        public void SetFormationSpacing(float distance, float adjustSpeedMinDistance, float adjustSpeedMaxDistance)
        {
            FormationSpacing = distance;
        }

        /// <summary>The spacing last set.</summary>
        public float FormationSpacing { get; private set; }

        /// <summary>Adds a ped as leader or member.</summary>
        public void Add(Ped ped, bool leader)
        {
            if (ped == null)
            {
                return;
            }
            ped.PedGroup?.Remove(ped);
            if (leader)
            {
                Leader = ped;
            }
            else if (!_members.Contains(ped))
            {
                _members.Add(ped);
            }
            ped.PedGroup = this;
        }

        /// <summary>Removes a ped from the group.</summary>
        public void Remove(Ped ped)
        {
            if (ped == null)
            {
                return;
            }
            _members.Remove(ped);
            if (Leader == ped)
            {
                Leader = null;
            }
            if (ped.PedGroup == this)
            {
                ped.PedGroup = null;
            }
        }

        /// <summary>Whether the ped is the leader or a member.</summary>
        public bool Contains(Ped ped) => ped != null && (Leader == ped || _members.Contains(ped));

        /// <inheritdoc />
        public override bool Exists() => !_deleted;

        /// <inheritdoc />
        public override void Delete()
        {
            foreach (Ped p in _members.ToList())
            {
                Remove(p);
            }
            if (Leader != null)
            {
                Remove(Leader);
            }
            _deleted = true;
        }
    }

    /// <summary>A model (ped, vehicle or prop kind), known by its hash. Every model counts as loaded once requested.</summary>
    public struct Model : IEquatable<Model>
    {
        /// <summary>Creates a model from its hash.</summary>
        public Model(int hash)
        {
            Hash = hash;
        }

        /// <summary>Creates a model from its name.</summary>
        public Model(string name) : this((int)AtHashValue.FromString(name).Value)
        {
        }

        /// <summary>Creates a vehicle model.</summary>
        public Model(VehicleHash hash) : this((int)hash)
        {
        }

        /// <summary>Creates a ped model.</summary>
        public Model(PedHash hash) : this((int)hash)
        {
        }

        /// <summary>The model hash.</summary>
        public int Hash { get; }

        /// <summary>Whether the model names anything (any non-zero hash does here).</summary>
        public bool IsValid => Hash != 0;

        /// <summary>Whether the model is in the game files (any valid one is).</summary>
        public bool IsInCdImage => IsValid;

        /// <summary>Whether the model is loaded (a requested model counts as loaded).</summary>
        public bool IsLoaded => IsValid && World.Assets.Contains("model:" + Hash);

        /// <summary>Whether this is a vehicle model (a VehicleHash value or a model a vehicle was created with).</summary>
        public bool IsVehicle => Enum.IsDefined(typeof(VehicleHash), (uint)Hash) || World.VehicleModels.Contains(Hash);

        /// <summary>Whether this is a ped model (a PedHash value or a model a ped was created with).</summary>
        public bool IsPed => Enum.IsDefined(typeof(PedHash), (uint)Hash) || World.PedModels.Contains(Hash);

        /// <summary>Whether this is a human ped model (every ped model here).</summary>
        public bool IsHumanPed => IsPed;

        /// <summary>Whether this is a motorbike model.</summary>
        public bool IsBike => IsVehicle && VehicleClasses.Of(this) == VehicleClass.Motorcycles;

        /// <summary>Whether this is a quad bike model (none of the named ones).</summary>
        public bool IsQuadBike => false;

        /// <summary>Corners of the model's box (a one metre cube here: there are no model files).</summary>
        public (Vector3 rearBottomLeft, Vector3 frontTopRight) Dimensions
        {
            get
            {
                GetDimensions(out Vector3 minimum, out Vector3 maximum);
                return (minimum, maximum);
            }
        }

        /// <summary>Corners of the model's box (a one metre cube here: there are no model files).</summary>
        public void GetDimensions(out Vector3 minimum, out Vector3 maximum)
        {
            maximum = new Vector3(0.5f, 0.5f, 0.5f);
            minimum = -maximum;
        }

        /// <summary>Requests the model; it is loaded at once.</summary>
        public void Request()
        {
            if (IsValid)
            {
                World.Assets.Add("model:" + Hash);
            }
        }

        /// <summary>Requests the model and waits up to a timeout; true when loaded.</summary>
        public bool Request(int timeout)
        {
            Request();
            return IsLoaded;
        }

        /// <summary>Lets the game unload the model.</summary>
        public void MarkAsNoLongerNeeded()
        {
        }

        /// <summary>A model from its hash.</summary>
        public static implicit operator Model(int hash) => new Model(hash);

        /// <summary>A model from its name.</summary>
        public static implicit operator Model(string name) => new Model(name);

        /// <summary>A vehicle model.</summary>
        public static implicit operator Model(VehicleHash hash) => new Model(hash);

        /// <summary>A ped model.</summary>
        public static implicit operator Model(PedHash hash) => new Model(hash);

        /// <summary>The model hash.</summary>
        public static implicit operator int(Model model) => model.Hash;

        /// <summary>Same hash.</summary>
        public static bool operator ==(Model left, Model right) => left.Hash == right.Hash;

        /// <summary>Different hash.</summary>
        public static bool operator !=(Model left, Model right) => left.Hash != right.Hash;

        /// <inheritdoc />
        public bool Equals(Model other) => Hash == other.Hash;

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is Model m && Equals(m);

        /// <inheritdoc />
        public override int GetHashCode() => Hash;

        /// <inheritdoc />
        public override string ToString() => "0x" + ((uint)Hash).ToString("X8");
    }

    /// <summary>Vehicle class of the named vehicle models.</summary>
    internal static class VehicleClasses
    {
        internal static VehicleClass Of(Model model)
        {
            switch ((VehicleHash)(uint)model.Hash)
            {
                case VehicleHash.Akuma:
                case VehicleHash.Bagger:
                case VehicleHash.Bati:
                case VehicleHash.Daemon:
                case VehicleHash.Sanchez:
                    return VehicleClass.Motorcycles;
                case VehicleHash.Polmav:
                case VehicleHash.Valkyrie:
                    return VehicleClass.Helicopters;
                case VehicleHash.Barracks:
                case VehicleHash.Barracks2:
                case VehicleHash.Barracks3:
                case VehicleHash.Crusader:
                    return VehicleClass.Military;
                case VehicleHash.Ambulance:
                case VehicleHash.FBI:
                case VehicleHash.FBI2:
                case VehicleHash.FireTruck:
                case VehicleHash.Police:
                case VehicleHash.Police2:
                case VehicleHash.Police3:
                case VehicleHash.Police4:
                case VehicleHash.PoliceOld1:
                case VehicleHash.PoliceOld2:
                case VehicleHash.PoliceT:
                case VehicleHash.Pranger:
                case VehicleHash.Riot:
                case VehicleHash.Sheriff:
                case VehicleHash.Sheriff2:
                    return VehicleClass.Emergency;
                default:
                    return VehicleClass.Sedans;
            }
        }
    }

    /// <summary>The game's ped type of a ped model: the player characters', cops' and sheriffs', swat's and army's;
    /// any other model is a civilian of the ped's gender.</summary>
    internal static class PedTypes
    {
        internal static PedType Of(Model model, Gender gender)
        {
            switch ((PedHash)(uint)model.Hash)
            {
                case PedHash.Michael:
                    return PedType.Player0;
                case PedHash.Franklin:
                    return PedType.Player1;
                case PedHash.Trevor:
                    return PedType.Player2;
                case PedHash.Cop01SMY:
                case PedHash.Sheriff01SMY:
                    return PedType.Cop;
                case PedHash.Swat01SMY:
                    return PedType.Swat;
                case PedHash.Armymech01SMY:
                    return PedType.Army;
                default:
                    return gender == Gender.Female ? PedType.CivFemale : PedType.CivMale;
            }
        }
    }

    /// <summary>A hashed name, as the game hashes its names.</summary>
    public struct AtHashValue
    {
        /// <summary>Wraps a hash.</summary>
        public AtHashValue(uint value)
        {
            Value = value;
        }

        /// <summary>The hash.</summary>
        public uint Value { get; }

        /// <summary>Hashes a name (one-at-a-time hash of the lower-cased text).</summary>
        public static AtHashValue FromString(string text)
        {
            uint h = 0;
            if (text != null)
            {
                foreach (char ch in text.ToLowerInvariant())
                {
                    h += ch;
                    h += h << 10;
                    h ^= h >> 6;
                }
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            return new AtHashValue(h);
        }

        /// <summary>The hash.</summary>
        public static explicit operator uint(AtHashValue value) => value.Value;

        /// <summary>The hash as a signed number.</summary>
        public static explicit operator int(AtHashValue value) => unchecked((int)value.Value);
    }

    /// <summary>The player.</summary>
    public sealed class Player
    {
        internal Player()
        {
            Wanted = new Wanted();
            CanControlCharacter = true;
        }

        /// <summary>The player's name.</summary>
        public string Name => "Player";

        /// <summary>The player's index for natives.</summary>
        public int Handle => 0;

        /// <summary>The player's character (created on first use, at the origin).</summary>
        public Ped Character
        {
            get
            {
                if (World.PlayerPed == null || !World.PlayerPed.Exists())
                {
                    World.PlayerPed = World.CreatePed(new Model(PedHash.Franklin), Vector3.Zero, 0f);
                }
                return World.PlayerPed;
            }
        }

        /// <summary>The player's wanted level.</summary>
        public Wanted Wanted { get; }

        /// <summary>Whether the player may move the character.</summary>
        public bool CanControlCharacter { get; set; }

        /// <summary>Whether the player is invincible (SET_PLAYER_INVINCIBLE).</summary>
        public bool IsInvincible { get; set; }

        /// <summary>Gives the character another model (the character keeps its place and state).</summary>
        public bool ChangeModel(Model model)
        {
            model.Request();
            Character.Model = model;
            World.PedModels.Add(model.Hash);
            return true;
        }
    }

    /// <summary>The player's wanted level.</summary>
    public sealed class Wanted
    {
        private int _pending;

        /// <summary>The level in force.</summary>
        public int WantedLevel { get; private set; }

        /// <summary>Sets the level to apply.</summary>
        public void SetWantedLevel(int wantedLevel, bool delayLawResponse)
        {
            _pending = wantedLevel;
        }

        /// <summary>Applies the level set.</summary>
        public void ApplyWantedLevelChangeNow(bool delayLawResponse)
        {
            WantedLevel = _pending;
        }
    }
}
