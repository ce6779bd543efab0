/*
 * Makes fleeing peds speak periodically while their flee state is active. OnStateReaction starts
 * tracking a ped by handle when its flee state activates and stops when that same activation ends.
 * Update, called each tick, checks each tracked ped at most every 2000 ms and plays a line from
 * the flee bank when the ped is not already speaking. Dead or missing peds are dropped during
 * Update, and Clear forgets all tracked peds.
 */
using System.Collections.Generic;
using GTA;
using GTA.Native;
using IEStateReaction = InteractEngine.GTA.Reactions.StateReactionEvent;
using IEStateReactionMoment = InteractEngine.GTA.Reactions.StateReactionMoment;
using InteractV;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;
using Support;

namespace InteractV.Features.Reactions
{
    /// <summary>
    /// Lógica específica de huida del world reaction host.
    /// Hace hablar periódicamente a los peatones en huida que no estén hablando ya.
    /// </summary>
    public sealed class FleeSpeechReactionPolicy
    {
        /// <summary>
        /// Per-ped tracking record: ActivationId ties it to one activation, and CooldownEnd is the
        /// game time of the next speech check.
        /// </summary>
        private sealed class ReactionEntry
        {
            public Ped Actor;
            public long ActivationId;
            public int CooldownEnd;
        }

        private readonly Dictionary<int, ReactionEntry> _tracked
            = new Dictionary<int, ReactionEntry>();

        /// <summary>
        /// Holds handles to remove after the loop, because the dictionary cannot change while it is
        /// being enumerated. The list is reused so no new one is allocated each tick.
        /// </summary>
        private readonly List<int> _deadCache = new List<int>();
        private const int ProbeIntervalMs = 2000;

        public void OnStateReaction(IEStateReaction evt)
        {
            if (evt == null || evt.Actor == null || !evt.Actor.Exists())
            {
                return;
            }

            if (evt.StateKey != StringTable.FleeStateKey())
            {
                return;
            }

            int handle = evt.Actor.Handle;

            switch (evt.Moment)
            {
                case IEStateReactionMoment.StateActivated:
                    // A new activation replaces any earlier entry for the handle, and the first
                    // check waits one full interval.
                    _tracked[handle] = new ReactionEntry
                    {
                        Actor = evt.Actor,
                        ActivationId = evt.ActivationId,
                        CooldownEnd = Game.GameTime + ProbeIntervalMs
                    };
                    break;

                case IEStateReactionMoment.StateStopped:
                case IEStateReactionMoment.StateExpired:
                    if (_tracked.TryGetValue(handle, out ReactionEntry removed))
                    {
                        // A stop or expiry from an older activation must not remove the entry of a
                        // newer activation on the same handle.
                        if (removed.ActivationId == evt.ActivationId)
                        {
                            _tracked.Remove(handle);
                        }
                    }
                    break;
            }
        }

        public void Update(Config config)
        {
            if (_tracked.Count == 0)
            {
                return;
            }

            int now = Game.GameTime;
            _deadCache.Clear();

            foreach (KeyValuePair<int, ReactionEntry> kv in _tracked)
            {
                ReactionEntry tracked = kv.Value;
                Ped actor = tracked.Actor;

                if (actor == null || !actor.Exists() || actor.IsDead)
                {
                    _deadCache.Add(kv.Key);
                    continue;
                }

                if (now < tracked.CooldownEnd)
                {
                    continue;
                }

                // ReactionEntry is a class, so this writes through to the tracked record without
                // changing the dictionary during enumeration. The timer advances whether or not
                // the ped speaks.
                tracked.CooldownEnd = now + ProbeIntervalMs;

                bool isSpeaking = Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, actor.Handle);

                if (!isSpeaking)
                {
                    PedSpeech.SpeakBank(
                        actor,
                        config,
                        StringTable.FleeSpeechBank());
                }
            }

            for (int i = 0; i < _deadCache.Count; i++)
            {
                _tracked.Remove(_deadCache[i]);
            }
        }

        public void Clear()
        {
            _tracked.Clear();
            _deadCache.Clear();
        }
    }
}
