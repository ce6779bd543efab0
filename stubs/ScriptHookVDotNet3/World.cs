// Stand-in of the game host's script API (the world), written from this tree's callers; not the real library.
// The world is in memory: the entities and blips created by the code (or by a host program through the same
// World.Create* methods), the player's character, and the assets requested. The ground is flat at height 0,
// every position is on a street and on a sidewalk, and rays hit the first entity on their way.
//
// Hooks for a host program or a test (besides the API the tree itself calls):
//   World.Reset()       empties the world (entities, blips, assets, player character; the old entities no longer
//                       exist) and sets Game.GameTime to 0.
//   World.Entities      every entity in the world.
//   World.GroundHeight  the height of the flat ground (0 by default).
//   World.CreatePickup(model, position)  lays a pickup the code can find with GetNearbyPickupObjects.
//   World.AnimationLengthMs  the length of every animation and synchronized scene (there are no clip files).
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    /// <summary>The game world: creation and queries of entities.</summary>
    public static class World
    {
        private static readonly Dictionary<int, Entity> EntitiesByHandle = new Dictionary<int, Entity>();
        private static readonly Dictionary<int, BlipData> BlipsByHandle = new Dictionary<int, BlipData>();
        private static int _nextHandle = 1;

        internal static readonly HashSet<string> Assets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly HashSet<int> VehicleModels = new HashSet<int>();
        internal static readonly HashSet<int> PedModels = new HashSet<int>();
        internal static Ped PlayerPed;

        /// <summary>Height of the flat ground.</summary>
        public static float GroundHeight { get; set; }

        /// <summary>Length of every animation and synchronized scene in milliseconds (there are no clip files).</summary>
        public static int AnimationLengthMs { get; set; } = 3000;

        /// <summary>Every entity in the world.</summary>
        public static IEnumerable<Entity> Entities => EntitiesByHandle.Values.ToList();

        /// <summary>Empties the world and restarts the game clock.</summary>
        public static void Reset()
        {
            foreach (Entity entity in EntitiesByHandle.Values)
            {
                entity.Deleted = true;
            }
            EntitiesByHandle.Clear();
            BlipsByHandle.Clear();
            Assets.Clear();
            VehicleModels.Clear();
            PedModels.Clear();
            PlayerPed = null;
            // A new world's player is not wanted.
            Game.Player.Wanted.SetWantedLevel(0, false);
            Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
            GroundHeight = 0f;
            Native.Natives.Reset();
            Game.ResetClock();
        }

        internal static int NextHandle() => _nextHandle++;

        internal static Entity Find(int handle)
        {
            return EntitiesByHandle.TryGetValue(handle, out Entity e) && e.Exists() ? e : null;
        }

        internal static BlipData BlipState(int handle) => BlipsByHandle.TryGetValue(handle, out BlipData b) ? b : null;

        internal static Blip AddBlip(Entity entity, Vector3 position)
        {
            int handle = NextHandle();
            BlipsByHandle[handle] = new BlipData(entity, position);
            return new Blip(handle);
        }

        internal static void RemoveBlip(int handle)
        {
            BlipsByHandle.Remove(handle);
        }

        internal static Blip BlipOf(Entity entity)
        {
            foreach (var pair in BlipsByHandle)
            {
                if (pair.Value.Entity == entity)
                {
                    return new Blip(pair.Key);
                }
            }
            return null;
        }

        internal static void Remove(Entity entity)
        {
            entity.Deleted = true;
            EntitiesByHandle.Remove(entity.Handle);
            foreach (int handle in BlipsByHandle.Where(b => b.Value.Entity == entity).Select(b => b.Key).ToList())
            {
                BlipsByHandle.Remove(handle);
            }
        }

        private static T Add<T>(T entity, Vector3 position, float heading) where T : Entity
        {
            entity.Position = position;
            entity.Heading = heading;
            EntitiesByHandle[entity.Handle] = entity;
            return entity;
        }

        /// <summary>Creates a ped.</summary>
        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
        {
            if (!model.IsValid)
            {
                return null;
            }
            PedModels.Add(model.Hash);
            return Add(new Ped(NextHandle(), model), position, heading);
        }

        /// <summary>Creates a vehicle.</summary>
        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f)
        {
            if (!model.IsValid)
            {
                return null;
            }
            VehicleModels.Add(model.Hash);
            var vehicle = new Vehicle(NextHandle(), model);
            vehicle.ClassType = VehicleClasses.Of(model);
            return Add(vehicle, position, heading);
        }

        /// <summary>Creates a prop, optionally standing on the ground.</summary>
        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround)
        {
            if (!model.IsValid)
            {
                return null;
            }
            if (placeOnGround)
            {
                position.Z = GroundHeight;
            }
            return Add(new Prop(NextHandle(), model), position, 0f);
        }

        /// <summary>Creates a pickup lying at a position, found by <see cref="GetNearbyPickupObjects"/> (host hook).</summary>
        public static Prop CreatePickup(Model model, Vector3 position)
        {
            Prop prop = CreateProp(model, position, false, false);
            if (prop != null)
            {
                prop.IsPickup = true;
            }
            return prop;
        }

        /// <summary>Creates a blip at a position.</summary>
        public static Blip CreateBlip(Vector3 position)
        {
            return AddBlip(null, position);
        }

        /// <summary>Every blip in the world.</summary>
        public static Blip[] GetAllBlips() => BlipsByHandle.Keys.Select(h => new Blip(h)).ToArray();

        /// <summary>Every ped in the world.</summary>
        public static Ped[] GetAllPeds() => EntitiesByHandle.Values.OfType<Ped>().ToArray();

        /// <summary>Every vehicle in the world.</summary>
        public static Vehicle[] GetAllVehicles() => EntitiesByHandle.Values.OfType<Vehicle>().ToArray();

        /// <summary>Peds within a radius of a position, nearest first; when models are given, only those.</summary>
        public static Ped[] GetNearbyPeds(Vector3 position, float radius, params Model[] models) => Nearby<Ped>(position, radius, models);

        /// <summary>Peds within a radius of a ped, itself excluded.</summary>
        public static Ped[] GetNearbyPeds(Ped ped, float radius)
        {
            return Nearby<Ped>(ped.Position, radius, null).Where(p => p != ped).ToArray();
        }

        /// <summary>Vehicles within a radius of a position, nearest first; when models are given, only those.</summary>
        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius, params Model[] models) => Nearby<Vehicle>(position, radius, models);

        /// <summary>Props within a radius of a position, nearest first; when models are given, only those.</summary>
        public static Prop[] GetNearbyProps(Vector3 position, float radius, params Model[] models)
        {
            return Nearby<Prop>(position, radius, models);
        }

        /// <summary>Pickups lying within a radius of a position, nearest first.</summary>
        public static Prop[] GetNearbyPickupObjects(Vector3 position, float radius)
        {
            return Nearby<Prop>(position, radius, null).Where(p => p.IsPickup).ToArray();
        }

        private static T[] Nearby<T>(Vector3 position, float radius, Model[] models) where T : Entity
        {
            float r2 = radius * radius;
            return EntitiesByHandle.Values.OfType<T>()
                .Where(e => e.Position.DistanceToSquared(position) <= r2)
                .Where(e => models == null || models.Length == 0 || models.Contains(e.Model))
                .OrderBy(e => e.Position.DistanceToSquared(position))
                .ToArray();
        }

        /// <summary>Height of the ground below a position (the flat ground here).</summary>
        public static float GetGroundHeight(Vector3 position) => GroundHeight;

        /// <summary>Height of the ground below a position; true when found (always, here).</summary>
        public static bool GetGroundHeight(Vector3 position, out float height, GetGroundHeightMode mode = GetGroundHeightMode.Normal)
        {
            height = GroundHeight;
            return true;
        }

        /// <summary>The nearest street position (the position itself on the ground: every place is a street here).</summary>
        public static Vector3 GetNextPositionOnStreet(Vector3 position, bool unoccupied = false)
        {
            return new Vector3(position.X, position.Y, GroundHeight);
        }

        /// <summary>The nearest sidewalk position (the position itself on the ground).</summary>
        public static Vector3 GetNextPositionOnSidewalk(Vector3 position)
        {
            return new Vector3(position.X, position.Y, GroundHeight);
        }

        /// <summary>Casts a ray; it hits the nearest entity of the kinds asked for that lies within a metre of the ray, or the ground.</summary>
        public static RaycastResult Raycast(Vector3 source, Vector3 target, IntersectFlags options, Entity ignoreEntity = null)
        {
            Vector3 dir = target - source;
            float length = dir.Length();
            Entity best = null;
            float bestAlong = float.MaxValue;
            if (length > 0f)
            {
                dir /= length;
                foreach (Entity e in EntitiesByHandle.Values)
                {
                    if (e == ignoreEntity || !Hits(e, options))
                    {
                        continue;
                    }
                    float along = Vector3.Dot(e.Position - source, dir);
                    if (along < 0f || along > length)
                    {
                        continue;
                    }
                    Vector3 closest = source + dir * along;
                    if (closest.DistanceTo(e.Position) <= 1f && along < bestAlong)
                    {
                        best = e;
                        bestAlong = along;
                    }
                }
            }
            if (best != null)
            {
                return new RaycastResult(true, source + dir * bestAlong, best, -dir);
            }
            if ((options & IntersectFlags.Map) != 0 && (source.Z - GroundHeight) * (target.Z - GroundHeight) <= 0f && source.Z != target.Z)
            {
                float t = (source.Z - GroundHeight) / (source.Z - target.Z);
                return new RaycastResult(true, source + (target - source) * t, null, Vector3.WorldUp);
            }
            return new RaycastResult(false, Vector3.Zero, null, Vector3.Zero);
        }

        private static bool Hits(Entity e, IntersectFlags options)
        {
            if (e is Ped)
            {
                return (options & IntersectFlags.Peds) != 0;
            }
            if (e is Vehicle)
            {
                return (options & IntersectFlags.Vehicles) != 0;
            }
            return (options & IntersectFlags.Objects) != 0;
        }

        /// <summary>Draws a marker this frame (nothing is rendered).</summary>
        public static void DrawMarker(MarkerType type, Vector3 pos, Vector3 dir, Vector3 rot, Vector3 scale, System.Drawing.Color color,
            bool bobUpAndDown = false, bool faceCamera = false, bool rotateY = false, string textueDict = null, string textureName = null, bool drawOnEntity = false)
        {
        }
    }

    /// <summary>What a ray hit.</summary>
    public struct RaycastResult
    {
        internal RaycastResult(bool didHit, Vector3 hitPosition, Entity hitEntity, Vector3 surfaceNormal)
        {
            DidHit = didHit;
            HitPosition = hitPosition;
            HitEntity = hitEntity;
            SurfaceNormal = surfaceNormal;
        }

        /// <summary>Normal of the surface hit (up for the ground, back along the ray for an entity).</summary>
        public Vector3 SurfaceNormal { get; }

        /// <summary>Whether the ray hit anything.</summary>
        public bool DidHit { get; }

        /// <summary>Where it hit.</summary>
        public Vector3 HitPosition { get; }

        /// <summary>The entity hit, or null.</summary>
        public Entity HitEntity { get; }
    }
}
