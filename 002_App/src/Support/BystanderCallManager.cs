/*
 * Turns some bystanders who witness violence into callers who act out a short phone call, then
 * report the incident through the dispatch delegate given at construction. TryStartCall runs a
 * chain of checks: caller state, the call limit, whether the interaction was already handled, the
 * caller's gang, the aggressor's group, a random chance and whether the caller is already on a
 * call. On success it queues a CopCallEntry with its own PhoneCallChoreography. Tick must run
 * repeatedly: it forgets interactions older than ten minutes, advances each choreography, and when
 * one finishes, clears the caller's tasks, reports with or without a suspect, and removes the
 * entry. The most recently constructed instance is the one GetInstance returns.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using Localization;

namespace Support
{
    internal class BystanderCallManager
    {
        /// <summary>
        /// Set only by the constructor, so it is null until an instance exists and is replaced by
        /// each later construction.
        /// </summary>
        private static BystanderCallManager _instance;
        private readonly Config _config;
        /// <summary>
        /// Called with the report reason, the position, null, and the suspect or null. Its bool
        /// result only affects the log text.
        /// </summary>
        private readonly Func<string, Vector3, string, Ped, bool> _dispatch;
        /// <summary>
        /// Witnesses beyond two concurrent calls are rejected, not queued.
        /// </summary>
        private const int MaxActiveCalls = 2;
        /// <summary>
        /// These four stage durations, in milliseconds, are passed in this order to every
        /// PhoneCallChoreography.
        /// </summary>
        private const int FirstStageMs = 1500;
        private const int SecondStageMs = 1300;
        private const int ThirdStageMs = 5000;
        private const int FourthStageMs = 1200;
        /// <summary>
        /// 600000 ms keeps an interaction id blocked for ten minutes of game time after its call
        /// starts.
        /// </summary>
        private const int InteractionCooldownMs = 600000;

        public static BystanderCallManager GetInstance()
        {
            return _instance;
        }

        private static void SetInstance(BystanderCallManager value)
        {
            _instance = value;
        }

        /// <summary>
        /// Maps interaction id to the GameTime its call started; Tick removes stale keys.
        /// </summary>
        private readonly Dictionary<int, int> _handledInteractions = new Dictionary<int, int>();
        private readonly List<CopCallEntry> _activeCalls = new List<CopCallEntry>();

        public BystanderCallManager(Config config, Func<string, Vector3, string, Ped, bool> dispatch)
        {
            _config = config;
            _dispatch = dispatch;
            SetInstance(this);
        }

        public bool TryStartCall(Ped caller, Vector3 position, int interactionId, Ped aggressor = null)
        {
            if (_config == null || caller == null || !caller.Exists() || caller.IsDead || caller.IsPlayer)
            {
                return false;
            }
            if (caller.IsInVehicle())
            {
                return false;
            }
            if (_activeCalls.Count >= MaxActiveCalls)
            {
                return false;
            }
            // Ids of zero or below skip deduplication entirely.
            if (interactionId > 0 && _handledInteractions.ContainsKey(interactionId))
            {
                return false;
            }
            GangId gang = PedQuery.GetGangId(_config, caller);
            // Only callers with no gang or the civil gang may call.
            if (gang != GangId.None && gang != GangId.Civil)
            {
                return false;
            }
            if (IsExcludedGroup(aggressor))
            {
                return false;
            }
            // Next(100) yields 0..99, so a BystanderCopCallChance of 30 passes on 0..29, which is
            // 30%. A value of 0 never passes, and 100 or more always passes.
            if (_rng.Next(100) >= _config.BystanderCopCallChance)
            {
                return false;
            }
            // A ped already on a call cannot start a second one.
            foreach (CopCallEntry entry in _activeCalls)
            {
                if (entry.Caller != null && entry.Caller.Handle == caller.Handle)
                {
                    return false;
                }
            }
            if (interactionId > 0)
            {
                // Recorded when the call starts, so the interaction stays handled even if the
                // choreography later faults or the caller dies.
                _handledInteractions[interactionId] = Game.GameTime;
            }
            // The aggressor becomes the suspect only if it is alive and is not the caller; Tick
            // checks this again when the call ends.
            Ped target = IsValidOther(aggressor, caller) ? aggressor : null;
            _activeCalls.Add(new CopCallEntry
            {
                Caller = caller,
                Cop = target,
                Position = position,
                Choreography = new PhoneCallChoreography(caller, PhoneLines, FirstStageMs, SecondStageMs, ThirdStageMs, FourthStageMs, false)
            });
            string targetText = target != null ? target.Handle.ToString() : StringTable.TextSlot104();
            DebugUtils.Log(_config, string.Format(StringTable.CallStartedLogFormat(), caller.Handle, position, targetText));
            return true;
        }

        public void Tick()
        {
            int now = Game.GameTime;
            // Expired keys are collected first because a Dictionary cannot be modified while it is
            // being enumerated.
            if (_handledInteractions.Count > 0)
            {
                var expired = new List<int>();
                foreach (KeyValuePair<int, int> kvp in _handledInteractions)
                {
                    if (now - kvp.Value > InteractionCooldownMs)
                    {
                        expired.Add(kvp.Key);
                    }
                }
                foreach (int key in expired)
                {
                    _handledInteractions.Remove(key);
                }
            }
            if (_activeCalls.Count == 0)
            {
                return;
            }
            for (int i = _activeCalls.Count - 1; i >= 0; i--)
            {
                CopCallEntry entry = _activeCalls[i];
                // A true result means the choreography has ended; the entry is removed below
                // whether or not a report is sent.
                if (entry.Choreography.Tick(now))
                {
                    // No report is sent if the choreography faulted or the caller died or vanished
                    // during the call.
                    if (!entry.Choreography.Faulted && entry.Caller != null && entry.Caller.Exists() && !entry.Caller.IsDead)
                    {
                        entry.Caller.Task.ClearAll();
                        Ped target = IsValidOther(entry.Cop, entry.Caller) ? entry.Cop : null;
                        string reason = target != null ? ReportWithSuspect : ReportWithoutSuspect;
                        // With no dispatch delegate, the report counts as not dispatched but is
                        // still logged.
                        bool dispatched = _dispatch != null && _dispatch(reason, entry.Position, null, target);
                        string targetText = target != null ? target.Handle.ToString() : StringTable.TextSlot104();
                        DebugUtils.Log(_config, string.Format(StringTable.CallFinishedLogFormat(), entry.Caller.Handle, reason, targetText,
                            dispatched ? StringTable.DispatchedText() : StringTable.NotDispatchedText()));
                    }
                    _activeCalls.RemoveAt(i);
                }
            }
        }

        private static bool IsValidOther(Ped ped, Ped other)
        {
            // True when ped is alive and is a different ped from other; a null or missing other
            // counts as different. Example: an aggressor equal to the caller gives false, so the
            // report has no suspect.
            return ped != null && ped.Exists() && !ped.IsDead && (other == null || !other.Exists() || ped.Handle != other.Handle);
        }

        private bool IsExcludedGroup(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }
            GangProfile profile = PedQuery.GetGangProfile(_config, ped);
            // The group type is compared case-insensitively, and a missing profile means the ped
            // is not excluded.
            return profile != null && string.Equals(profile.GroupType, StringTable.ExcludedGroupType(), StringComparison.OrdinalIgnoreCase);
        }

        private static readonly string ReportWithSuspect = StringTable.TextSlot338();
        private static readonly string ReportWithoutSuspect = StringTable.ReportWithoutSuspectText();
        /// <summary>
        /// Built once when the class is first used and shared by every choreography.
        /// </summary>
        private static readonly string[] PhoneLines = new[] { StringTable.CallLine1(), StringTable.CallLine2() };
        private static readonly Random _rng = new Random();

        private sealed class CopCallEntry
        {
            public Ped Caller;
            public Ped Cop;
            public Vector3 Position;
            public PhoneCallChoreography Choreography;
        }
    }
}
