using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;

namespace Support
{
    /// <summary>
    /// Scans of the world around a point, activity checks, shocking events and the per-ped
    /// watch timers.
    /// </summary>
    public static partial class PedQuery
    {
        // ADD_SHOCKING_EVENT_FOR_ENTITY and ADD_SHOCKING_EVENT_AT_POSITION (no named entry in Hash).
        private const Hash AddShockingEventForEntity = (Hash)0x7FD8F3BE76F89422;
        private const Hash AddShockingEventAtPosition = (Hash)0xD9F8455409B525E9;

        private static int cachedScanTime = -1;
        private static readonly Dictionary<(Vector3, float), Ped[]> cachedScans = new Dictionary<(Vector3, float), Ped[]>();

        /// <summary>Game time when the ped started watching its target, per ped handle.</summary>
        private static readonly Dictionary<int, int> watchStarts = new Dictionary<int, int>();

        /// <summary>Every existing ped within radius of the position, the player included.</summary>
        public static Ped[] GetNearbyPeds(Vector3 position, float radius)
        {
            Ped[] peds = World.GetNearbyPeds(position, radius);
            return peds == null ? new Ped[0] : peds.Where(IsValid).ToArray();
        }

        /// <summary>Same as GetNearbyPeds.</summary>
        public static Ped[] GetPedsNear(Vector3 position, float radius) => GetNearbyPeds(position, radius);

        /// <summary>Same as GetNearbyPeds.</summary>
        public static Ped[] GetPedsInRange(Vector3 position, float radius) => GetNearbyPeds(position, radius);

        /// <summary>Same as GetNearbyPeds.</summary>
        public static Ped[] GetPedsInRadius(Vector3 position, float radius) => GetNearbyPeds(position, radius);

        /// <summary>Same as GetNearbyPeds.</summary>
        public static Ped[] GetAllPeds(Vector3 position, float radius) => GetNearbyPeds(position, radius);

        /// <summary>Same as GetNearbyPeds.</summary>
        public static Ped[] GetAllPedsInArea(Vector3 position, float radius) => GetNearbyPeds(position, radius);

        /// <summary>Same as GetNearbyPeds.</summary>
        public static Ped[] FindPedsNear(Vector3 position, float radius) => GetNearbyPeds(position, radius);

        /// <summary>Same as GetNearbyPeds.</summary>
        public static Ped[] FindPedsInRange(Vector3 position, float radius) => GetNearbyPeds(position, radius);

        /// <summary>Same as GetNearbyPeds.</summary>
        public static Ped[] FindNearbyPedsByRange(Vector3 position, float radius) => GetNearbyPeds(position, radius);

        /// <summary>Same as GetNearbyPeds.</summary>
        public static Ped[] Nearby(Vector3 position, float radius) => GetNearbyPeds(position, radius);

        /// <summary>Same as GetNearbyPeds.</summary>
        public static Ped[] Scan(Vector3 position, float radius) => GetNearbyPeds(position, radius);

        /// <summary>
        /// GetNearbyPeds, remembered for the current game tick: the same position and radius asked
        /// again in the same tick get the same array without a new scan.
        /// </summary>
        public static Ped[] GetCachedPeds(Vector3 position, float radius)
        {
            int now = Game.GameTime;
            if (now != cachedScanTime)
            {
                cachedScans.Clear();
                cachedScanTime = now;
            }

            if (!cachedScans.TryGetValue((position, radius), out Ped[] peds))
            {
                peds = GetNearbyPeds(position, radius);
                cachedScans[(position, radius)] = peds;
            }

            return peds.Where(IsValid).ToArray();
        }

        /// <summary>Same as GetCachedPeds.</summary>
        public static Ped[] GetNearbyPeds_FAST(Vector3 position, float radius) => GetCachedPeds(position, radius);

        /// <summary>Living, non-player human peds within radius.</summary>
        public static Ped[] GetValidPedsInRadius(Vector3 position, float radius)
        {
            return GetNearbyPeds(position, radius).Where(p => !p.IsDead && !p.IsPlayer && p.IsHuman).ToArray();
        }

        /// <summary>
        /// Peds within radius that the world still runs on its own: living, not the player, in no
        /// interaction, not held, tagged or managed by the script and not excluded.
        /// </summary>
        public static Ped[] GetAmbientPedsInRange(Vector3 position, float radius)
        {
            return GetNearbyPeds(position, radius).Where(p => !p.IsDead && !p.IsPlayer && !IsInInteraction(p, ActiveInteractions)
                && !IsPedReserved(p) && !pedTags.ContainsKey(p.Handle) && !IsManagedHandle(p.Handle) && !IsExcludedPed(p)).ToArray();
        }

        /// <summary>Every existing vehicle within radius of the position.</summary>
        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius)
        {
            Vehicle[] vehicles = World.GetNearbyVehicles(position, radius);
            return vehicles == null ? new Vehicle[0] : vehicles.Where(IsValid).ToArray();
        }

        /// <summary>Same as GetNearbyVehicles.</summary>
        public static Vehicle[] GetVehiclesNear(Vector3 position, float radius) => GetNearbyVehicles(position, radius);

        /// <summary>True when a living non-player ped within radius fights, melees or shoots.</summary>
        public static bool IsCombatNear(Vector3 position, float radius)
        {
            return GetNearbyPeds(position, radius).Any(p => !p.IsDead && !p.IsPlayer && (p.IsInCombat || p.IsInMeleeCombat || p.IsShooting));
        }

        /// <summary>True when a living ped within radius fights the player or hates the player.</summary>
        public static bool HasHostilesNear(Vector3 position, float radius)
        {
            Ped player = Game.Player.Character;
            if (!IsValid(player))
            {
                return false;
            }

            return GetNearbyPeds(position, radius).Any(p => !p.IsDead && !p.IsPlayer
                && (p.IsInCombatAgainst(player) || Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_PEDS, p.Handle, player.Handle) == RelationshipHate));
        }

        /// <summary>True when the living player stands within distance of the position.</summary>
        public static bool IsPlayerNear(Config config, Vector3 position, float distance)
        {
            Ped player = Game.Player.Character;
            return IsValid(player) && !player.IsDead && player.Position.DistanceTo(position) <= distance;
        }

        /// <summary>Adds a shocking event of the given type around the ped; returns the event's handle.</summary>
        public static int AddShockingEvent(int eventType, Ped ped, int durationMs)
        {
            if (!IsValid(ped))
            {
                return 0;
            }

            return Function.Call<int>(AddShockingEventForEntity, eventType, ped.Handle, durationMs / 1000f);
        }

        /// <summary>Same as AddShockingEvent.</summary>
        public static int RegisterEvent(int eventType, Ped ped, int durationMs) => AddShockingEvent(eventType, ped, durationMs);

        /// <summary>Same as AddShockingEvent, for callers that do not keep the handle.</summary>
        public static void TriggerCue(int eventType, Ped ped, int durationMs) => AddShockingEvent(eventType, ped, durationMs);

        /// <summary>Same as AddShockingEvent, for callers that do not keep the handle.</summary>
        public static void AlertNearby(int eventType, Ped ped, int durationMs) => AddShockingEvent(eventType, ped, durationMs);

        /// <summary>Adds a shocking event of the given type at a position; returns the event's handle.</summary>
        public static int RegisterLocationEvent(int eventType, Vector3 position, float durationMs)
        {
            return Function.Call<int>(AddShockingEventAtPosition, eventType, position.X, position.Y, position.Z, durationMs / 1000f);
        }

        /// <summary>
        /// True once the ped has kept watching the target for watchMs without a break: the target
        /// within range and, with requireFacing, within angle degrees of where the ped faces. A
        /// break restarts the count.
        /// </summary>
        public static bool HasWatchedLongEnough(Ped ped, Ped target, int watchMs, float range, float angle, bool requireFacing)
        {
            if (!IsValid(ped) || !IsValid(target))
            {
                return false;
            }

            Vector3 toTarget = target.Position - ped.Position;
            bool watching = toTarget.Length() <= range;
            if (watching && requireFacing && toTarget.Length() > 0.01f)
            {
                Vector3 forward = ped.ForwardVector;
                float cos = Vector3.Dot(Vector3.Normalize(new Vector3(forward.X, forward.Y, 0f)), Vector3.Normalize(new Vector3(toTarget.X, toTarget.Y, 0f)));
                watching = Math.Acos(Math.Max(-1f, Math.Min(1f, cos))) * 180.0 / Math.PI <= angle;
            }

            int now = Game.GameTime;
            if (!watching)
            {
                watchStarts.Remove(ped.Handle);
                return false;
            }

            if (!watchStarts.TryGetValue(ped.Handle, out int since))
            {
                watchStarts[ped.Handle] = now;
                since = now;
            }

            return now - since >= watchMs;
        }

        /// <summary>True when developer mode is on and the ped is within DebugVisibleRange of the player.</summary>
        public static bool IsDebugVisible(Ped ped)
        {
            Ped player = Game.Player.Character;
            Config config = ActiveConfig;
            return IsValid(ped) && IsValid(player) && config != null && config.DeveloperMode
                && ped.Position.DistanceTo(player.Position) <= DebugVisibleRange;
        }

        private const float DebugVisibleRange = 60f;
    }
}
