/*
 * Plays ambient speech for peds. PlaySpeech takes a voice from per-model pools set by
 * SetVoiceLines, then a fixed voice for one model hash, then the ped's own voice, and keeps
 * handcuff animation flags on restrained speakers. SpeakBank plays from named config banks and can
 * make up to four nearby peds turn toward the speaker and sometimes voice fear, limited per
 * speaker by an 8-second debounce. PickGreeting filters a gang's or the generic greeting pool by
 * chance, gender suffix, hour and whether the ped has the speech context. All state is static and
 * shared: the random source, model pools, per-ped voice cache and debounce times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using Localization;

namespace Support
{
    static class PedSpeech
    {
        private static Random _rng = new Random();
        private static readonly int _mexicanNpcModelHash = -1920001264;
        private static readonly string _mexicanGreetFallbackText = "greeting_mx";
        /// <summary>
        /// Maps model hash to its pool of voice names; every hash in one SetVoiceLines call shares
        /// the same array.
        /// </summary>
        private static readonly Dictionary<int, string[]> _modelSpeechOverrides = new Dictionary<int, string[]>();
        /// <summary>
        /// Maps ped handle to the voice picked for it, along with the model hash at pick time, so a
        /// reused handle on a different model gets a new pick.
        /// </summary>
        private static readonly Dictionary<int, VoiceCacheEntry> _modelSpeechOverrideIndiv = new Dictionary<int, VoiceCacheEntry>();
        private static readonly string[] _idleFallbacks = new[]
        {
            StringTable.IdleSpeech1(),
            StringTable.IdleSpeech2(),
            StringTable.IdleSpeech3(),
            StringTable.IdleSpeech4()
        };
        /// <summary>
        /// Maps ped handle to the GameTime of its last bystander trigger.
        /// </summary>
        private static readonly Dictionary<int, int> _debounceDict = new Dictionary<int, int>();

        private struct VoiceCacheEntry
        {
            public int ModelHash;
            public string Voice;
        }

        public static void SetVoiceLines(IEnumerable<int> modelHashes, IEnumerable<string> recitalRows)
        {
            if (modelHashes == null || recitalRows == null)
            {
                return;
            }
            var rows = new List<string>();
            foreach (var r in recitalRows)
            {
                // Null rows become empty strings and are dropped along with blank ones.
                var line = (r ?? string.Empty).Trim();
                if (line.Length > 0)
                {
                    rows.Add(line);
                }
            }
            // If no usable rows remain, the existing pools are left unchanged.
            if (rows.Count == 0)
            {
                return;
            }

            var arr = rows.ToArray();
            foreach (var hash in modelHashes)
            {
                // Replaces any earlier pool for the hash. Voices already cached for individual
                // peds are not cleared and stay in use.
                _modelSpeechOverrides[hash] = arr;
            }
        }

        private static bool TryResolveModelSpeechAssignment(Ped ped, out string row)
        {
            row = null;
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            string[] pool;
            if (!_modelSpeechOverrides.TryGetValue(ped.Model.Hash, out pool) || pool == null || pool.Length == 0)
            {
                return false;
            }

            VoiceCacheEntry assigned;
            // A cached voice is reused only while the ped's model still matches, so a ped keeps
            // the same voice across lines.
            if (_modelSpeechOverrideIndiv.TryGetValue(ped.Handle, out assigned))
            {
                if (assigned.ModelHash == ped.Model.Hash)
                {
                    row = assigned.Voice;
                    return true;
                }
            }

            var pick = pool[_rng.Next(pool.Length)];
            // Once 512 peds are cached, the whole cache is cleared rather than trimmed, so
            // previously assigned peds pick again on their next line.
            if (_modelSpeechOverrideIndiv.Count >= 512)
            {
                _modelSpeechOverrideIndiv.Clear();
            }

            _modelSpeechOverrideIndiv[ped.Handle] = new VoiceCacheEntry
            {
                ModelHash = ped.Model.Hash,
                Voice = pick
            };
            row = pick;
            return true;
        }

        public static string[] GetSpeeches(Config cfg, string greetSpeechKey)
        {
            if (string.IsNullOrWhiteSpace(greetSpeechKey))
                return new[] { "GREET_GENERIC" };

            SpeechBankEntry e;
            if (cfg != null && cfg.SpeechBanks != null && cfg.SpeechBanks.TryGetValue(greetSpeechKey, out e)
                && e != null && e.Speeches != null && e.Speeches.Length > 0)
                return e.Speeches;

            // An unknown key is treated as a speech name itself, trimmed, so the result always has
            // at least one entry.
            return new[] { greetSpeechKey.Trim() };
        }

        public static string PlaySpeech(Ped speaker, string rawLine, string speechParams = "SPEECH_PARAMS_FORCE_SHOUTED_CLEAR")
        {
            if (speaker == null || !speaker.Exists())
                return rawLine;

            // Restraint is checked through both HandcuffService and the native cuffed state.
            bool wasRestrained = HandcuffService.IsRestrained(speaker) || Function.Call<bool>(Hash.IS_PED_CUFFED, speaker.Handle);

            if (wasRestrained)
            {
                // The flags are set before speaking and again after each native call. This keeps
                // handcuffs enabled and gesture and ambient animations off around the line, and
                // the shouted parameters are forced.
                Function.Call(Hash.SET_ENABLE_HANDCUFFS, speaker.Handle, true);
                Function.Call(Hash.SET_PED_CAN_PLAY_GESTURE_ANIMS, speaker.Handle, false);
                Function.Call(Hash.SET_PED_CAN_PLAY_AMBIENT_ANIMS, speaker.Handle, false);
                Function.Call(Hash.SET_PED_CAN_PLAY_AMBIENT_BASE_ANIMS, speaker.Handle, false);
                Function.Call(Hash.SET_PED_CAN_PLAY_VISEME_ANIMS, speaker.Handle, true, false);
                speechParams = "SPEECH_PARAMS_FORCE_SHOUTED_CLEAR";
            }

            string squaddieLine;
            // Voice order: the per-model pool first, then the fixed voice for
            // _mexicanNpcModelHash, then the ped's default voice.
            if (TryResolveModelSpeechAssignment(speaker, out squaddieLine))
            {
                Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_WITH_VOICE_NATIVE, speaker.Handle, rawLine, squaddieLine, speechParams, false);
                if (wasRestrained) ReapplyRestrainedSpeechFlags(speaker);
                return rawLine;
            }

            if (speaker.Model.Hash == _mexicanNpcModelHash)
            {
                Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_WITH_VOICE_NATIVE, speaker.Handle, rawLine, _mexicanGreetFallbackText, speechParams, false);
                if (wasRestrained) ReapplyRestrainedSpeechFlags(speaker);
                return rawLine;
            }

            Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, speaker.Handle, rawLine, speechParams);
            if (wasRestrained) ReapplyRestrainedSpeechFlags(speaker);
            // Every path returns rawLine unchanged, including when the speaker is missing.
            return rawLine;
        }

        private static void ReapplyRestrainedSpeechFlags(Ped speaker)
        {
            if (speaker == null || !speaker.Exists()) return;
            Function.Call(Hash.SET_ENABLE_HANDCUFFS, speaker.Handle, true);
            Function.Call(Hash.SET_PED_CAN_PLAY_GESTURE_ANIMS, speaker.Handle, false);
            Function.Call(Hash.SET_PED_CAN_PLAY_AMBIENT_ANIMS, speaker.Handle, false);
            Function.Call(Hash.SET_PED_CAN_PLAY_AMBIENT_BASE_ANIMS, speaker.Handle, false);
            Function.Call(Hash.SET_PED_CAN_PLAY_VISEME_ANIMS, speaker.Handle, true, false);
        }

        // ==================== Generic ====================
        public static void PlayRandomIdle(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return;
            // Goes through PlayLine, so idle lines use the ped's own voice.
            PlayLine(ped, _idleFallbacks[_rng.Next(_idleFallbacks.Length)]);
        }

        public static void PlayLine(Ped ped, string fallbackText)
        {
            // Calls the native directly with the ped's own voice, bypassing the model pools and
            // the restraint handling in PlaySpeech.
            if (ped == null || !ped.Exists() || ped.IsDead || string.IsNullOrEmpty(fallbackText)) return;
            Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, ped.Handle, fallbackText, "SPEECH_PARAMS_FORCE_SHOUTED_CLEAR");
        }

        public static void PlayRandomLine(Ped ped, string[] speeches)
        {
            if (ped == null || !ped.Exists() || speeches == null || speeches.Length == 0) return;
            // Goes through PlaySpeech, so model voice pools and restraint handling apply.
            PlaySpeech(ped, speeches[_rng.Next(speeches.Length)], "SPEECH_PARAMS_FORCE_SHOUTED_CLEAR");
        }
        
        // Randomly pick a greeting line for the speaker's gang
        public static string PickGreeting(Config cfg, Ped speaker)
        {
            if (cfg == null || speaker == null || !speaker.Exists()) return null;
            // With GreetChancePct 25, Next(100) values 25..99 return null, so 25% continue. A
            // value of 0 or less never greets, and 100 or more skips the roll.
            if (cfg.GreetChancePct < 100 && _rng.Next(100) >= cfg.GreetChancePct) return null;
            GangProfile prof = null;
            GangId id = PedQuery.ResolveGangId(cfg, speaker);
            if (cfg.GangLoadouts != null)
                cfg.GangLoadouts.TryGetValue(id, out prof);
            string[] pool = null;
            // A gang profile with greetings takes precedence over the generic pool.
            if (prof != null && prof.GreetSpeeches.Count > 0)
                pool = prof.GreetSpeeches.ToArray();
            else
                pool = cfg.GreetGenericPool;

            if (pool == null || pool.Length == 0)
                return null;

            bool isMale = speaker.Gender == Gender.Male;
            int hour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
            bool isMorning = hour >= 5 && hour < 12;

            List<string> filtered = new List<string>();
            foreach (string raw in pool)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string line = raw.Trim();
                // Lines ending in _FE_ are dropped for males, and lines ending in _MA_ for any
                // non-male gender.
                if (line.EndsWith("_FE_", StringComparison.OrdinalIgnoreCase) && isMale) continue;
                if (line.EndsWith("_MA_", StringComparison.OrdinalIgnoreCase) && !isMale) continue;
                // The morning greeting is allowed only from 05:00 to 11:59 on the game clock.
                if (String.Equals(line, "GANG_GREETING_MOR", StringComparison.OrdinalIgnoreCase) && !isMorning) continue;
                // Lines the ped's voice has no context for are dropped, so a line is never chosen
                // that the ped cannot say.
                if (!HasSpeechContext(speaker, line)) continue;
                filtered.Add(line);
            }

            if (filtered.Count == 0)
            {
                // The state key includes the gang id; the message records pool size and whether
                // the profile supplied no greetings.
                DebugUtils.LogState(cfg, "SpeakGreeting_Empty_Final:" + id.ToString(), "Speak greet: empty gang=" + id.ToString() + " poolSize=" + pool.Length + " profileEmpty=" + (prof == null || prof.GreetSpeeches.Count == 0 ? "1" : "0"));
                return null;
            }

            return filtered[_rng.Next(filtered.Count)];
        }

        private static bool HasSpeechContext(Ped speaker, string key)
        {
            if (speaker == null || !speaker.Exists() || string.IsNullOrWhiteSpace(key))
                return false;
            return Function.Call<bool>(Hash.DOES_CONTEXT_EXIST_FOR_THIS_PED, speaker.Handle, key, true);
        }

        // Play speech from a specific bank
        public static void SpeakBank(Ped ped, Config cfg, string bankName)
        {
            if (ped == null || !ped.Exists()) return;
            if (cfg == null || cfg.SpeechBanks == null) return;
            if (!cfg.SpeechBanks.ContainsKey(bankName)) return;
            SpeechBankEntry bank = cfg.SpeechBanks[bankName];
            if (bank.Speeches == null || bank.Speeches.Length == 0) return;
            
            // A uniform random pick from the bank.
            string speech = bank.Speeches[_rng.Next(bank.Speeches.Length)];
            PlaySpeech(ped, speech, "SPEECH_PARAMS_FORCE_SHOUTED_CLEAR");

            // Trigger reaction from the bank's specified event type with debounce
            if (bank.BystanderChance > 0 && _rng.Next(100) < bank.BystanderChance && TryDebounce(ped.Handle))
            {
                // The chance roll runs before TryDebounce, so the speaker's debounce time is
                // stamped only when a trigger actually happens. A BystanderChance of 0 or less
                // never triggers.
                TriggerBystanders(ped, bank.BystanderEventType, bank.BystanderRadius);
            }
        }

        // Debounce: check if ped has reacted in the last 8 seconds
        private static bool TryDebounce(int pedHandle)
        {
            int currentTime = Game.GameTime;
            int lastReaction;
            if (_debounceDict.TryGetValue(pedHandle, out lastReaction))
            {
                // Example: a last trigger at 10000 and now 15000 gives 5000, which is under the
                // limit, so false is returned and the stored time stays 10000.
                if (currentTime - lastReaction < 8000) // 8 second debounce
                {
                    return false; // Still in debounce window
                }
            }
            
            // Update debounce time
            _debounceDict[pedHandle] = currentTime;
            
            // Cleanup old entries
            if (_debounceDict.Count > 128)
            {
                // Cleanup runs only above 128 entries and drops those 8000 ms old or older; the
                // entry just written is never removed.
                int cutoff = currentTime - 8000;
                var toRemove = new List<int>();
                foreach (var kvp in _debounceDict)
                {
                    if (kvp.Value <= cutoff)
                        toRemove.Add(kvp.Key);
                }
                foreach (var handle in toRemove)
                    _debounceDict.Remove(handle);
            }
            
            return true; // OK to react
        }
        
        // Make nearby peds react to the event
        private static void TriggerBystanders(Ped sourcePed, int eventType, float radius)
        {
            // The returned event id is not used; the peds below get direct tasks instead.
            PedQuery.RegisterEvent(eventType, sourcePed, 9000);
            Ped[] nearby = PedQuery.GetNearbyPeds(sourcePed.Position, radius);
            if (nearby == null) return;
            
            // Only peds that pass every filter count toward the limit of four; skipped peds do
            // not.
            int maxReactions = 4;
            int count = 0;
            
            foreach (Ped ped in nearby)
            {
                if (count >= maxReactions) break;
                if (ped == null || !ped.Exists() || ped.IsDead) continue;
                if (ped.IsPlayer) continue;
                if (ped.Handle == sourcePed.Handle) continue;
                if (ped.BlockPermanentEvents || ped.IsPersistent) continue;
                if (ped.IsInVehicle()) continue;
                
                // Skip ped types 6, 28 and 29
                int pedType = Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle);
                if (pedType == 6 || pedType == 28 || pedType == 29) continue;
                
                // Turns the ped toward the speaker, with 2000 as the duration.
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, ped.Handle, sourcePed.Handle, 2000);
                
                // 40% chance to play fear speech
                if (_rng.Next(100) < 40)
                {
                    // The array is rebuilt for each ped that speaks, and one of its four lines is
                    // picked uniformly.
                    string[] fearSpeeches = new[] { "GENERIC_FRIGHTENED_MED", "GENERIC_WINDOW_LICKED", "GENERIC_SHOCKED_MED", "GENERIC_FRIGHTENED_HIGH" };
                    Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, ped.Handle, fearSpeeches[_rng.Next(fearSpeeches.Length)], "SPEECH_PARAMS_FORCE_SHOUTED_CLEAR");
                }
                
                count++;
            }
        }
    }
}
