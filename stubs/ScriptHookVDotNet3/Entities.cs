// Stand-in of the game host's script API (entities), written from this tree's callers; not the real library.
// Entities are plain objects held by the in-memory world (see World.cs): each has a handle, and the state the
// tree reads and writes (position, heading, health, model, tasks given, ...). There is no physics: a value set
// stays as set until the code or the host program changes it, or a ped walks a go-to task (see Movement.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    /// <summary>An object of the host's pools, known by its handle.</summary>
    public abstract class PoolObject
    {
        /// <summary>Creates a pool object with the given handle.</summary>
        protected PoolObject(int handle)
        {
            Handle = handle;
        }

        /// <summary>The handle natives take.</summary>
        public int Handle { get; protected set; }

        /// <summary>Whether the object is still in the world.</summary>
        public abstract bool Exists();

        /// <summary>Removes the object from the world.</summary>
        public abstract void Delete();
    }

    /// <summary>A ped, vehicle or prop of the world.</summary>
    public abstract class Entity : PoolObject, IEquatable<Entity>
    {
        private Vector3 _rotation;

        /// <summary>Creates an entity with the given handle (use the World methods to add one to the world).</summary>
        protected Entity(int handle) : base(handle)
        {
            MaxHealth = 200;
            _health = 200;
            IsVisible = true;
        }

        internal bool Deleted;

        /// <summary>World position.</summary>
        public Vector3 Position { get; set; }

        /// <summary>Rotation in degrees (pitch, roll, yaw); yaw is the heading.</summary>
        internal Vector3 Rotation
        {
            get => new Vector3(_rotation.X, _rotation.Y, Heading);
            set
            {
                _rotation = value;
                Heading = value.Z;
            }
        }

        private float _heading;

        /// <summary>Heading in degrees, 0..360.</summary>
        public float Heading
        {
            get => _heading;
            set
            {
                float h = value % 360f;
                _heading = h < 0f ? h + 360f : h;
            }
        }

        /// <summary>Velocity in metres per second.</summary>
        public Vector3 Velocity { get; set; }

        /// <summary>Speed in metres per second.</summary>
        public float Speed
        {
            get => Velocity.Length();
            set => Velocity = ForwardVector * value;
        }

        private int _health;

        /// <summary>Health points; at zero or less the entity is dead. A drop counts as damage.</summary>
        public int Health
        {
            get => _health;
            set
            {
                if (value < _health)
                {
                    Damaged = true;
                    if (value <= 0 && _health > 0)
                    {
                        DeathTime = Game.GameTime;
                        // A ped that dies holding a weapon drops it: a pickup beside the body (its model the weapon's hash, as
                        // there are no weapon models here). The dead ped still reports the weapon, which the script reads to
                        // register the drop (RegisterDeathDrops) and a corpse search takes.
                        if (this is Ped ped && ped.Weapons.Current.Hash != WeaponHash.Unarmed)
                        {
                            World.CreatePickup(new Model((int)ped.Weapons.Current.Hash), GetOffsetPosition(new Vector3(0.5f, 0f, 0f)));
                        }
                    }
                }
                _health = value;
            }
        }

        /// <summary>Health points as a float.</summary>
        public float HealthFloat
        {
            get => Health;
            set => Health = (int)value;
        }

        internal bool Damaged;

        /// <summary>State only natives read and write (animations, decorators, ...).</summary>
        internal readonly EntityState State = new EntityState();

        internal int DeathTime;

        /// <summary>Whether the entity lost health since it was created or the damage was cleared.</summary>
        public bool HasBeenDamagedByAnyWeapon() => Damaged;

        /// <summary>The entity this one is attached to, or null.</summary>
        internal Entity AttachedTo { get; private set; }

        /// <summary>Whether the entity is attached to another.</summary>
        public bool IsAttached() => AttachedTo != null;

        /// <summary>Attaches the entity to another at an offset (it is moved there; it does not follow later moves).</summary>
        public void AttachTo(Entity entity, Vector3 position = default(Vector3), Vector3 rotation = default(Vector3))
        {
            if (entity == null)
            {
                return;
            }
            AttachedTo = entity;
            Position = entity.GetOffsetPosition(position);
            Rotation = rotation;
        }

        /// <summary>Attaches the entity to a ped's bone at an offset.</summary>
        public void AttachTo(PedBone bone, Vector3 position = default(Vector3), Vector3 rotation = default(Vector3))
        {
            if (bone == null)
            {
                return;
            }
            AttachedTo = bone.Owner;
            Position = bone.Position + position;
            Rotation = rotation;
        }

        /// <summary>Detaches the entity.</summary>
        public void Detach()
        {
            AttachedTo = null;
        }

        /// <summary>Whether the entity is in water (the world has none).</summary>
        public bool IsInWater => false;

        /// <summary>Maximum health points.</summary>
        public int MaxHealth { get; set; }

        /// <summary>The model the entity was created with.</summary>
        public Model Model { get; internal set; }

        /// <summary>Whether the entity is dead.</summary>
        public bool IsDead => Health <= 0;

        /// <summary>Whether the entity is alive.</summary>
        public bool IsAlive => !IsDead;

        /// <summary>Whether the entity is kept when no longer needed.</summary>
        public bool IsPersistent { get; set; }

        /// <summary>Whether the entity is drawn.</summary>
        public bool IsVisible { get; set; }

        /// <summary>Whether the entity takes no damage.</summary>
        public bool IsInvincible { get; set; }

        /// <summary>Whether the entity is frozen in place.</summary>
        public bool IsPositionFrozen { get; set; }

        /// <summary>The blip attached to this entity, or null.</summary>
        public Blip AttachedBlip => World.BlipOf(this);

        /// <summary>The direction the entity faces.</summary>
        public Vector3 ForwardVector
        {
            get
            {
                double rad = Heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(rad), (float)System.Math.Cos(rad), 0f);
            }
        }

        /// <summary>The entity's right side direction.</summary>
        public Vector3 RightVector
        {
            get
            {
                double rad = Heading * System.Math.PI / 180.0;
                return new Vector3((float)System.Math.Cos(rad), (float)System.Math.Sin(rad), 0f);
            }
        }

        /// <summary>The entity's up direction.</summary>
        internal Vector3 UpVector => Vector3.WorldUp;

        /// <summary>The world position of an offset given in the entity's own axes (X right, Y front, Z up).</summary>
        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            return Position + RightVector * offset.X + ForwardVector * offset.Y + UpVector * offset.Z;
        }

        /// <summary>The offset, in the entity's own axes, of a world position.</summary>
        internal Vector3 GetPositionOffset(Vector3 worldCoords)
        {
            Vector3 d = worldCoords - Position;
            return new Vector3(Vector3.Dot(d, RightVector), Vector3.Dot(d, ForwardVector), d.Z);
        }

        /// <summary>Creates a blip on this entity.</summary>
        public Blip AddBlip()
        {
            return World.AddBlip(this, Position);
        }

        /// <summary>Lets the world remove the entity when it wants.</summary>
        public void MarkAsNoLongerNeeded()
        {
            IsPersistent = false;
        }

        /// <inheritdoc />
        public override bool Exists() => !Deleted;

        /// <inheritdoc />
        public override void Delete()
        {
            World.Remove(this);
        }

        /// <summary>The entity with the given handle, or null.</summary>
        public static Entity FromHandle(int handle) => World.Find(handle);

        /// <inheritdoc />
        public bool Equals(Entity other) => !ReferenceEquals(other, null) && other.Handle == Handle;

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is Entity e && Equals(e);

        /// <inheritdoc />
        public override int GetHashCode() => Handle.GetHashCode();

        /// <summary>Same handle.</summary>
        public static bool operator ==(Entity left, Entity right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        /// <summary>Different handles.</summary>
        public static bool operator !=(Entity left, Entity right) => !(left == right);
    }

    /// <summary>A person of the world.</summary>
    public sealed class Ped : Entity
    {
        private readonly Dictionary<int, bool> _configFlags = new Dictionary<int, bool>();

        internal Ped(int handle, Model model) : base(handle)
        {
            Model = model;
            Task = new TaskInvoker(this);
            Weapons = new WeaponCollection(this);
            Bones = new PedBoneCollection(this);
            SeatIndex = VehicleSeat.None;
            Accuracy = 50;
            Gender = Gender.Male;
        }

        /// <summary>The tasks given to this ped.</summary>
        public TaskInvoker Task { get; }

        /// <summary>The ped's weapons.</summary>
        public WeaponCollection Weapons { get; }

        /// <summary>The ped's bones.</summary>
        public PedBoneCollection Bones { get; }

        /// <summary>The vehicle the ped sits in, or null.</summary>
        public Vehicle CurrentVehicle { get; internal set; }

        /// <summary>The last vehicle the ped sat in, or null.</summary>
        public Vehicle LastVehicle { get; internal set; }

        /// <summary>The seat the ped sits on.</summary>
        public VehicleSeat SeatIndex { get; internal set; }

        /// <summary>Whether the ped ignores events that would interrupt its tasks.</summary>
        public bool BlockPermanentEvents { get; set; }

        /// <summary>Whether the ped keeps its task when no longer needed.</summary>
        public bool KeepTaskWhenMarkedAsNoLongerNeeded { get; set; }

        /// <summary>Whether the ped can be pulled out of its vehicle.</summary>
        public bool CanBeDraggedOutOfVehicle { get; set; } = true;

        /// <summary>Whether other peds can target this ped.</summary>
        public bool CanBeTargetted { get; set; } = true;

        /// <summary>Armor points.</summary>
        public int Armor { get; set; }

        /// <summary>Shooting accuracy, 0..100.</summary>
        public int Accuracy { get; set; }

        /// <summary>Driving style used for driving tasks.</summary>
        public DrivingStyle DrivingStyle { get; set; }

        /// <summary>Gender of the ped.</summary>
        public Gender Gender { get; set; }

        /// <summary>Kind of ped: the game's type of its model and gender (PedTypes.Of), so a created ped has its model's
        /// type and a new model (Player.ChangeModel) brings its own; a type set here stays instead.</summary>
        public PedType PedType { get => _pedType ?? PedTypes.Of(Model, Gender); set => _pedType = value; }
        private PedType? _pedType;

        /// <summary>The group the ped belongs to, or null.</summary>
        public PedGroup PedGroup { get; internal set; }

        /// <summary>Whether the ped is shooting.</summary>
        public bool IsShooting { get; set; }

        /// <summary>Whether the ped is ragdolling.</summary>
        public bool IsRagdoll
        {
            get => _ragdoll || Game.GameTime < State.RagdollUntil;
            set => _ragdoll = value;
        }

        private bool _ragdoll;

        /// <summary>Whether the ped is in combat.</summary>
        public bool IsInCombat => Task.CombatTarget != null || Task.CurrentName == "CombatHatedTargetsAroundPed" || Task.CurrentName == "TASK_COMBAT_HATED_TARGETS_AROUND_PED";

        /// <summary>Whether the ped is in melee combat.</summary>
        public bool IsInMeleeCombat { get; set; }

        /// <summary>Whether the ped is being stunned.</summary>
        public bool IsBeingStunned { get; set; }

        /// <summary>Whether the ped is falling.</summary>
        public bool IsFalling { get; set; }

        /// <summary>Whether this ped is the player's character.</summary>
        public bool IsPlayer => World.PlayerPed == this;

        /// <summary>Whether the ped walks.</summary>
        public bool IsWalking => CurrentVehicle == null && Speed > 0.1f && Speed <= 2.5f;

        /// <summary>Whether the ped runs.</summary>
        public bool IsRunning => CurrentVehicle == null && Speed > 2.5f;

        /// <summary>Whether the ped sprints.</summary>
        public bool IsSprinting => CurrentVehicle == null && Speed > 5f;

        /// <summary>Whether the ped is on foot.</summary>
        public bool IsOnFoot => CurrentVehicle == null;

        /// <summary>Whether the ped flees (its current task is a flee task).</summary>
        public bool IsFleeing => Task.CurrentName == "FleeFrom" || Task.CurrentName == "ReactAndFlee" || (Task.CurrentName ?? string.Empty).StartsWith("TASK_SMART_FLEE");

        /// <summary>Whether the ped aims (its current task is an aim task).</summary>
        public bool IsAiming => (Task.CurrentName ?? string.Empty).IndexOf("Aim", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Whether the ped aims from cover.</summary>
        public bool IsAimingFromCover { get; set; }

        /// <summary>Whether the ped gets up from the ground.</summary>
        public bool IsGettingUp { get; set; }

        /// <summary>Whether the ped lies on the ground.</summary>
        public bool IsProne { get; set; }

        /// <summary>Whether the ped climbs.</summary>
        public bool IsClimbing { get; set; }

        /// <summary>Whether the ped has a human model.</summary>
        public bool IsHuman => Model.IsHumanPed;

        /// <summary>The weapon that killed the ped.</summary>
        public WeaponHash CauseOfDeath { get; set; }

        /// <summary>The entity that killed the ped, or null (set by a host program that kills it).</summary>
        public Entity Killer { get; set; }

        /// <summary>Kills the ped.</summary>
        public void Kill()
        {
            Health = 0;
        }

        /// <summary>Whether the ped sits in any vehicle.</summary>
        public bool IsSittingInVehicle() => IsInVehicle();

        /// <summary>Whether the ped sits in the given vehicle.</summary>
        public bool IsSittingInVehicle(Vehicle vehicle) => IsInVehicle(vehicle);

        /// <summary>Whether the ped is in any vehicle.</summary>
        public bool IsInVehicle() => CurrentVehicle != null && CurrentVehicle.Exists();

        /// <summary>Whether the ped is in the given vehicle.</summary>
        public bool IsInVehicle(Vehicle vehicle) => vehicle != null && CurrentVehicle == vehicle;

        /// <summary>Whether the ped fights the given ped.</summary>
        public bool IsInCombatAgainst(Ped target) => target != null && Task.CombatTarget == target;

        /// <summary>Sets a config flag.</summary>
        public void SetConfigFlag(int flagId, bool value)
        {
            _configFlags[flagId] = value;
        }

        /// <summary>Reads a config flag (false when never set).</summary>
        internal bool GetConfigFlag(int flagId) => _configFlags.TryGetValue(flagId, out bool v) && v;

        /// <inheritdoc />
        public override void Delete()
        {
            if (CurrentVehicle != null)
            {
                CurrentVehicle.RemoveOccupant(this);
            }
            base.Delete();
        }
    }

    /// <summary>A vehicle of the world.</summary>
    public sealed class Vehicle : Entity
    {
        private readonly Dictionary<VehicleSeat, Ped> _seats = new Dictionary<VehicleSeat, Ped>();

        internal Vehicle(int handle, Model model) : base(handle)
        {
            Model = model;
            MaxHealth = 1000;
            Health = 1000;
            Damaged = false;
            PassengerCapacity = 3;
            LockStatus = VehicleLockStatus.Unlocked;
        }

        /// <summary>Number of seats besides the driver's.</summary>
        public int PassengerCapacity { get; set; }

        /// <summary>Whether the vehicle can be driven (not wrecked).</summary>
        public bool IsDriveable => Exists() && Health > 0;

        /// <summary>Whether the engine runs.</summary>
        public bool IsEngineRunning { get; set; }

        /// <summary>Engine speed, 0..1 (idle 0.2 when running, rising with speed).</summary>
        public float CurrentRPM => IsEngineRunning ? System.Math.Min(1f, 0.2f + Speed / 40f) : 0f;

        /// <summary>Whether the siren is on.</summary>
        public bool IsSirenActive { get; set; }

        /// <summary>Whether the siren makes no sound.</summary>
        public bool IsSirenSilent { get; set; }

        /// <summary>Whether the lights are on.</summary>
        public bool AreLightsOn { get; set; }

        /// <summary>Whether the left indicator blinks.</summary>
        public bool IsLeftIndicatorLightOn { get; set; }

        /// <summary>Whether the right indicator blinks.</summary>
        public bool IsRightIndicatorLightOn { get; set; }

        /// <summary>Whether the vehicle must be hotwired to start.</summary>
        public bool NeedsToBeHotwired { get; set; }

        /// <summary>Whether the tyres can burst.</summary>
        public bool CanTiresBurst { get; set; } = true;

        /// <summary>Whether the vehicle lies on its roof (never here: the world has no physics).</summary>
        public bool IsUpsideDown => false;

        /// <summary>How the vehicle came into the world.</summary>
        public EntityPopulationType PopulationType { get; set; } = EntityPopulationType.Mission;

        /// <summary>Name of the model (the VehicleHash name when it has one).</summary>
        public string DisplayName
        {
            get
            {
                var hash = (VehicleHash)(uint)Model.Hash;
                return Enum.IsDefined(typeof(VehicleHash), hash) ? hash.ToString().ToUpperInvariant() : Model.ToString();
            }
        }

        /// <summary>Number of passengers.</summary>
        public int PassengerCount => Passengers.Length;

        /// <summary>Sounds the horn for a time (nothing is heard here).</summary>
        public void SoundHorn(int duration)
        {
        }

        /// <summary>Puts the vehicle on the ground.</summary>
        public void PlaceOnGround()
        {
            Vector3 p = Position;
            p.Z = World.GroundHeight;
            Position = p;
        }

        /// <summary>Class of the vehicle's model.</summary>
        public VehicleClass ClassType { get; internal set; }

        /// <summary>Door lock state.</summary>
        public VehicleLockStatus LockStatus { get; set; }

        /// <summary>The ped on the driver's seat, or null.</summary>
        public Ped Driver => GetPedOnSeat(VehicleSeat.Driver);

        /// <summary>The peds on the other seats.</summary>
        public Ped[] Passengers => _seats.Where(s => s.Key != VehicleSeat.Driver && s.Value.Exists()).Select(s => s.Value).ToArray();

        /// <summary>Every ped inside.</summary>
        public Ped[] Occupants => _seats.Values.Where(p => p.Exists()).ToArray();

        /// <summary>The ped on a seat, or null.</summary>
        public Ped GetPedOnSeat(VehicleSeat seat)
        {
            return _seats.TryGetValue(seat, out Ped p) && p.Exists() ? p : null;
        }

        /// <summary>Whether nobody sits on a seat.</summary>
        public bool IsSeatFree(VehicleSeat seat) => GetPedOnSeat(seat) == null;

        /// <summary>Creates a ped on a seat of this vehicle.</summary>
        public Ped CreatePedOnSeat(VehicleSeat seat, Model model)
        {
            Ped ped = World.CreatePed(model, Position, Heading);
            PutInside(ped, seat);
            return ped;
        }

        /// <summary>Seats a ped (taking it out of any other vehicle). <see cref="VehicleSeat.Any"/> picks a free seat.</summary>
        internal void PutInside(Ped ped, VehicleSeat seat)
        {
            if (ped == null)
            {
                return;
            }
            if (seat == VehicleSeat.Any)
            {
                seat = FirstFreeSeat();
            }
            ped.CurrentVehicle?.RemoveOccupant(ped);
            _seats[seat] = ped;
            ped.CurrentVehicle = this;
            ped.LastVehicle = this;
            ped.SeatIndex = seat;
            ped.Position = Position;
        }

        /// <summary>Takes a ped out of this vehicle, next to it.</summary>
        internal void RemoveOccupant(Ped ped)
        {
            foreach (var pair in _seats.Where(s => s.Value == ped).ToList())
            {
                _seats.Remove(pair.Key);
            }
            if (ped.CurrentVehicle == this)
            {
                ped.CurrentVehicle = null;
                ped.SeatIndex = VehicleSeat.None;
                ped.Position = Position + RightVector * -1.5f;
            }
        }

        private VehicleSeat FirstFreeSeat()
        {
            if (IsSeatFree(VehicleSeat.Driver))
            {
                return VehicleSeat.Driver;
            }
            for (int i = 0; i < PassengerCapacity; i++)
            {
                if (IsSeatFree((VehicleSeat)i))
                {
                    return (VehicleSeat)i;
                }
            }
            return VehicleSeat.None;
        }

        /// <inheritdoc />
        public override void Delete()
        {
            foreach (Ped p in _seats.Values.ToList())
            {
                RemoveOccupant(p);
            }
            base.Delete();
        }
    }

    /// <summary>An object (prop) of the world.</summary>
    public sealed class Prop : Entity
    {
        internal Prop(int handle, Model model) : base(handle)
        {
            Model = model;
        }

        /// <summary>Whether this prop is a pickup lying in the world.</summary>
        internal bool IsPickup { get; set; }
    }

    /// <summary>A map blip, on an entity or at a position. Its state is held by the world under its handle.</summary>
    public sealed class Blip : PoolObject
    {
        /// <summary>The blip with the given handle (one the world created, or none).</summary>
        public Blip(int handle) : base(handle)
        {
        }

        private BlipData Data => World.BlipState(Handle) ?? BlipData.Detached;

        /// <summary>The entity the blip is on, or null.</summary>
        public Entity Entity => Data.Entity;

        /// <summary>The blip's position (its entity's position when on one).</summary>
        public Vector3 Position
        {
            get => Data.Entity != null ? Data.Entity.Position : Data.Position;
            set => Data.Position = value;
        }

        /// <summary>Colour.</summary>
        public BlipColor Color
        {
            get => Data.Color;
            set => Data.Color = value;
        }

        /// <summary>Icon.</summary>
        public BlipSprite Sprite
        {
            get => Data.Sprite;
            set => Data.Sprite = value;
        }

        /// <summary>Size.</summary>
        public float Scale
        {
            get => Data.Scale;
            set => Data.Scale = value;
        }

        /// <summary>Name shown in the map legend.</summary>
        public string Name
        {
            get => Data.Name;
            set => Data.Name = value;
        }

        /// <summary>Whether the blip shows only when near.</summary>
        public bool IsShortRange
        {
            get => Data.IsShortRange;
            set => Data.IsShortRange = value;
        }

        /// <summary>Whether the blip flashes.</summary>
        public bool IsFlashing
        {
            get => Data.IsFlashing;
            set => Data.IsFlashing = value;
        }

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is Blip b && b.Handle == Handle;

        /// <inheritdoc />
        public override int GetHashCode() => Handle.GetHashCode();

        /// <summary>Same handle.</summary>
        public static bool operator ==(Blip left, Blip right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        /// <summary>Different handles.</summary>
        public static bool operator !=(Blip left, Blip right) => !(left == right);

        /// <inheritdoc />
        public override bool Exists() => World.BlipState(Handle) != null;

        /// <inheritdoc />
        public override void Delete()
        {
            World.RemoveBlip(Handle);
        }
    }

    /// <summary>State of a blip, held by the world under the blip's handle.</summary>
    internal sealed class BlipData
    {
        internal static readonly BlipData Detached = new BlipData(null, Vector3.Zero);

        internal BlipData(Entity entity, Vector3 position)
        {
            Entity = entity;
            Position = position;
            Scale = 1f;
            Alpha = 255;
            Color = BlipColor.White;
            Sprite = BlipSprite.Standard;
        }

        internal Entity Entity;
        internal Vector3 Position;
        internal BlipColor Color;
        internal BlipSprite Sprite;
        internal float Scale;
        internal string Name;
        internal bool IsShortRange;
        internal bool IsFlashing;
        internal bool ShowRoute;
        internal int Alpha;
    }
}
