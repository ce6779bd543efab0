using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using InteractV.Models;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Registry of Peds taken over by the mod, each with an optional tag.
    /// Tracked Peds are made mission entities while keeping their relationship group.
    /// </summary>
    internal static class PedRegistry
    {
        /// <summary>
        /// Handles and tags are kept in two collections; Track writes both and Forget removes from
        /// both, so they stay in step.
        /// </summary>
        private static readonly HashSet<int> _carrierHandles = new HashSet<int>();
        private static readonly Dictionary<int, string> _carrierGroupByHandle = new Dictionary<int, string>();

        /// <summary>Returns true if the Ped handle is tracked.</summary>
        public static bool IsTracked(int pedHandle)
        {
            return _carrierHandles.Contains(pedHandle);
        }

        /// <summary>Returns the tag stored for a handle, or the default tag when none is stored.</summary>
        public static string GetTag(int pedHandle)
        {
            string group;
            // A handle that was never tracked, or has been forgotten, reads as the default tag
            // rather than null.
            if (!_carrierGroupByHandle.TryGetValue(pedHandle, out group))
            {
                return InteractionAIConstants.UnknownPedGroup;
            }
            return group;
        }

        /// <summary>Stop tracking a Ped.</summary>
        public static void Release(Ped ped)
        {
            if (ped == null) return;
            Forget(ped.Handle);
        }

        /// <summary>Stop tracking by raw handle.</summary>
        public static void Forget(int pedHandle)
        {
            _carrierHandles.Remove(pedHandle);
            _carrierGroupByHandle.Remove(pedHandle);
        }

        /// <summary>Track a living, non-player Ped under a tag and make it a mission entity.</summary>
        public static void Track(Ped ped, string pedGroupName = null)
        {
            // Dead-or-missing and player Peds are ignored, so a player is never tracked or made a
            // mission entity.
            if (ped == null || !ped.Exists() || ped.IsPlayer) return;
            _carrierHandles.Add(ped.Handle);
            // A null, empty or whitespace tag is stored as the default tag; tracking the same Ped
            // again overwrites its tag.
            _carrierGroupByHandle[ped.Handle] = string.IsNullOrWhiteSpace(pedGroupName) ? InteractionAIConstants.UnknownPedGroup : pedGroupName;
            // The relationship group is read before the mission-entity call and written back after
            // it, so the Ped keeps the group it had before.
            int relationshipGroup = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle);
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
            Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle, relationshipGroup);
        }
    }

    internal static class ExpiringBlocks
    {
        private static readonly Dictionary<int, int> _immuneUntil = new Dictionary<int, int>();

        /// <summary>Block a Ped for the given duration.</summary>
        public static void Block(int pedHandle, int durationMs = 8000)
        {
            // Handles of zero or below are ignored here and in IsBlocked and Unblock.
            if (pedHandle <= 0) return;
            // The duration is floored at 500 ms; e.g. Block(h, 100) at GameTime 10000 blocks until
            // 10500. Blocking again replaces the old expiry rather than extending it.
            _immuneUntil[pedHandle] = Game.GameTime + Math.Max(500, durationMs);
        }

        /// <summary>Check if a Ped is currently blocked.</summary>
        public static bool IsBlocked(int pedHandle)
        {
            if (pedHandle <= 0) return false;
            // Expired entries are purged on every check, so a Ped counts as unblocked from the
            // moment GameTime reaches its expiry.
            ExpireOld();
            return _immuneUntil.ContainsKey(pedHandle);
        }

        /// <summary>Remove a block entry.</summary>
        public static void Unblock(int pedHandle)
        {
            if (pedHandle <= 0) return;
            _immuneUntil.Remove(pedHandle);
        }

        /// <summary>Purge expired entries.</summary>
        public static void ExpireOld()
        {
            if (_immuneUntil.Count == 0) return;
            int now = Game.GameTime;
            // Keys are collected first and removed afterwards because a Dictionary cannot be
            // changed while it is being enumerated.
            var expired = new List<int>();
            foreach (var kvp in _immuneUntil)
                if (kvp.Value <= now) expired.Add(kvp.Key);
            foreach (var h in expired)
                _immuneUntil.Remove(h);
        }
    }

    /// <summary>
    /// Per-Ped timestamp of the last touch, read back as a cooldown window.
    /// </summary>
    internal sealed class CooldownTracker
    {
        private readonly Func<int> _getGameTime;
        private readonly Dictionary<int, int> _touchedAt = new Dictionary<int, int>();

        /// <summary>
        /// The clock is injected so the tracker can run on any time source; a null clock throws at
        /// construction.
        /// </summary>
        public CooldownTracker(Func<int> getGameTime)
        {
            _getGameTime = getGameTime ?? throw new ArgumentNullException(nameof(getGameTime));
        }

        /// <summary>Number of Peds currently recorded.</summary>
        public int Count { get { return _touchedAt.Count; } }

        /// <summary>Record the current time for a Ped.</summary>
        public void Touch(int pedHandle)
        {
            if (pedHandle <= 0) return;
            _touchedAt[pedHandle] = _getGameTime();
        }

        /// <summary>True while less than durationMs has passed since the Ped was last touched.</summary>
        public bool IsCoolingDown(int pedHandle, int durationMs)
        {
            if (!_touchedAt.TryGetValue(pedHandle, out int touchedAt)) return false;
            // The window is strict: touched at 1000 with durationMs 500 cools down through 1499
            // and is free at 1500. A handle never touched is never cooling down.
            return _getGameTime() - touchedAt < durationMs;
        }

        /// <summary>Remove entries older than the given age.</summary>
        public void Prune(int backoffMs)
        {
            int now = _getGameTime();
            var expired = new List<int>();
            foreach (var kvp in _touchedAt)
            {
                // Only entries strictly older than backoffMs are removed; an entry exactly
                // backoffMs old survives one more prune.
                if (now - kvp.Value > backoffMs) expired.Add(kvp.Key);
            }
            foreach (var handle in expired) _touchedAt.Remove(handle);
        }
    }
}
