/*
 * Plays per-NPC voice lines from audio files through NAudio, one playback session per ped handle,
 * with volume by distance, a timed facial animation, a look-at and an optional upper-body talk
 * animation. Play finds a file, stops any earlier session for that ped, starts the output device
 * and stores the session. PlayTts either plays a cached file at once or starts background
 * generation, which Update later hands to Play. Update has to be called every frame: it pauses and
 * resumes devices when the game pause state changes, drains finished generation requests,
 * refreshes volume and mouth movement, and tears down sessions whose ped is gone or whose audio
 * has stopped. Every teardown goes through StopSpeaking, which releases the device and stream and
 * clears the ped's facial, look-at and, when a talk animation was used, task state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using GTA;
using GTA.Math;
using GTA.Native;
using Localization;
using NAudio.Wave;
using InteractV.Configuration;
using InteractV.Data;
using InteractV.Helpers;
using InteractV.Models;

namespace InteractV.Runtime
{
    public class Mp3SpeechEngine
    {
        /// <summary>
        /// Distance in game units at which volume reaches zero; UpdatePropagation applies a squared
        /// falloff inside it.
        /// </summary>
        const float SoundPropagationRadius = 50f;
        const int MouthRealtimeCycleMs = 100;
        /// <summary>
        /// Interval used by UpdateLipSync between flips of lipSyncOn; because the facial animation
        /// starts only on every second flip, it restarts about once per 500 ms.
        /// </summary>
        const int MouthFileFallbackCycleMs = 250;

        /// <summary>
        /// Master multiplier applied on top of distance falloff; it is not clamped here, and a
        /// change reaches a live session at its next UpdatePropagation.
        /// </summary>
        public float GlobalVolume
        {
            get { return _volume; }
            set { _volume = value; }
        }
        
        private float _volume = 0.3f;

        /// <summary>
        /// Holds at most one session per handle, because Play calls Stop before storing a new one.
        /// </summary>
        private readonly Dictionary<int, PlaybackSession> _states = new Dictionary<int, PlaybackSession>(); // NPC 句柄 -> 语音状态
        private readonly List<int> _removalBuffer = new List<int>(); // 复用 ID 列表，防止每帧分配
        /// <summary>
        /// Holds at most one request per handle; PlayTts ignores new requests for a ped while one
        /// is still in flight.
        /// </summary>
        private readonly Dictionary<int, PendingSpeech> _ttsPending = new Dictionary<int, PendingSpeech>(); // NPC 句柄 -> 在途 TTS 请求
        private readonly List<int> _ttsRemovalBuffer = new List<int>();

        /// <summary>
        /// Set once from configuration in the static constructor; every relative lookup and TTS
        /// output path is built under it.
        /// </summary>
        private static readonly string AudioRoot;
        /// <summary>
        /// Shared generator for choosing among numbered variants in FindFileInFolder.
        /// </summary>
        private static readonly Random RandomPicker = new Random();
        /// <summary>
        /// Lets PauseAll and ResumeAll run once per change of Game.IsPaused rather than on every
        /// frame.
        /// </summary>
        private bool _isPausedByGamePause = false; // 独立暂停标志，避免干扰场景自身状态

        /// <summary>
        /// Per-ped playback state; StopSpeaking sets its audio fields to null, so a stopped session
        /// is only discarded, never restarted.
        /// </summary>
        private class PlaybackSession
        {
            public Ped TargetPed;
            public IWavePlayer waveOut;
            public AudioFileReader reader; // 持有流引用以防 GC
            public bool isPlaying;
            /// <summary>
            /// Game time at which UpdateLipSync next flips lipSyncOn; Play sets it to the current
            /// time, so the first Update flips it at once.
            /// </summary>
            public int nextToggleTime;
            public bool lipSyncOn;
            public string animDict; // 记录播放时的动画字典，停止时清理任务
        }

        /// <summary>
        /// Arguments captured at request time so that Update can call Play with them once
        /// ResultTask completes.
        /// </summary>
        private class PendingSpeech
        {
            /// <summary>
            /// A non-null result means a file is ready under FolderName with the FileName stem; a
            /// null result means nothing is played.
            /// </summary>
            public Task<string> ResultTask;
            public Ped Speaker;
            public string FileName;
            public string FolderName;
            public string AnimDictionary;
            public string AnimationName;
        }

        // 同一前缀的编号系列（如 Foo_0.mp3、Foo_1.mp3 ...）在播放时随机挑选其一。

        static Mp3SpeechEngine()
        {
            AudioRoot = PathConfig.GetAudioRoot();
        }

        /// <summary>
        /// Returns false when the ped is gone, the name is empty, no file is found or opening the
        /// audio throws; true means the session was stored. modelOnly limits the lookup to
        /// modelFolder.
        /// </summary>
        public bool Play(
            Ped ped, 
            string fileName, 
            string fileType, 
            string modelFolder = null, 
            string animDict = null, 
            string animName = null,
            bool modelOnly = false
        )
        {
            if (ped == null || !ped.Exists()) return false;
            if (string.IsNullOrEmpty(fileName)) return false;

            string resolvedPath = ResolveFilePath(fileName, fileType, modelFolder, modelOnly);
            if (resolvedPath == null) return false;

            // Runs before the new file is opened, so the earlier device and stream are released
            // and the ped's old animation and look-at are cleared first.
            Stop(ped);

            try
            {
                // 打开音频文件
                var reader = new AudioFileReader(resolvedPath);

                // 创建输出设备
                var waveOut = new WaveOutEvent() { DesiredLatency = 100 };
                
                waveOut.Init(reader);
                waveOut.Play();

                var state = new PlaybackSession
                {
                    TargetPed = ped,
                    reader = reader,
                    waveOut = waveOut,
                    isPlaying = true,
                    nextToggleTime = Game.GameTime,
                    lipSyncOn = false,
                    animDict = animDict
                };

                // 播放对话动画
                if (!string.IsNullOrEmpty(animDict) && !string.IsNullOrEmpty(animName))
                {
                    // Can hold this script for up to 1000 ms of game time while the dictionary
                    // loads, yielding each frame; the audio is already playing by then.
                    PlayConversationAnimation(ped, animDict, animName);
                }

                // 语音播放时 NPC 持续看向玩家
                ped.Task.LookAt(Game.Player.Character, -1);

                // 按距离设置音量
                UpdatePropagation(state); // 立即设置一次
                
                // The session is stored only after the volume was set from the current distance
                // and the ped was told to look at the player with no time limit; ClearLookAt in
                // StopSpeaking ends that look-at.
                _states[ped.Handle] = state;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 播放 TTS 语音：缓存文件已存在时直接播放，否则在后台生成音频，
        /// 生成完成后由 Update 交给常规播放管线。
        /// </summary>
        public bool PlayTts(Ped ped, ScheduledFileSpeech info)
        {
            if (ped == null || !ped.Exists()) return false;
            if (string.IsNullOrEmpty(info.TtsText)) return false;

            VoiceResult resolved = VoiceConfig.Resolve(ped, info.Voice);
            if (resolved == null) return false;

            string voiceFolder = resolved.FolderName;
            string resolvedElevenLabsId = resolved.ElevenLabsId;
            // Without an explicit FileName, the cache name comes from a hash of the text joined
            // with the voice id, so the same text in the same voice maps to one file and another
            // voice gets a separate file.
            string cacheStem = !string.IsNullOrEmpty(info.FileName) ? info.FileName : "TTS_" + ElevenLabsTTS.ComputeHash(info.TtsText + "|" + resolvedElevenLabsId);
            string dir = !string.IsNullOrEmpty(voiceFolder) ? Path.Combine(AudioRoot, voiceFolder) : AudioRoot;
            // The voice folder is created in advance so that generation has a place to write its
            // output.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string outputPath = Path.Combine(dir, cacheStem + ".mp3");

            // 缓存文件已存在：直接复用，不再启动后台请求
            if (info.Cached && File.Exists(outputPath))
            {
                // Reuse needs both the Cached flag and an existing file. Play's own result is
                // ignored here, so true comes back even if the file fails to open.
                Play(ped, cacheStem, "mp3", voiceFolder, info.AnimDict, info.AnimName);
                return true;
            }

            // 同一 NPC 尚有在途请求：不重入
            if (_ttsPending.ContainsKey(ped.Handle)) return true;

            // An earlier in-flight request for this ped makes the code above return true and drop
            // this one. Otherwise the task runs in the background, and this method never waits on
            // it.
            Task<string> generation = ElevenLabsTTS.GenerateAsync(info.TtsText, outputPath, info.Cached, resolvedElevenLabsId);
            _ttsPending[ped.Handle] = new PendingSpeech
            {
                ResultTask = generation,
                Speaker = ped,
                FileName = cacheStem,
                FolderName = voiceFolder,
                AnimDictionary = info.AnimDict,
                AnimationName = info.AnimName
            };
            // True means the speech was accepted or queued, not that audio is already playing.
            return true;
        }

        /// <summary>
        /// Does nothing when no session exists. A pending TTS request for the ped is left in place,
        /// so its later completion can still start playback.
        /// </summary>
        public void Stop(Ped ped)
        {
            if (ped == null) return;

            if (_states.TryGetValue(ped.Handle, out PlaybackSession state))
            {
                StopSpeaking(state);
                _states.Remove(ped.Handle);
            }
        }

        /// <summary>
        /// Pending generations are also forgotten, so their results are never played; their tasks
        /// are not cancelled here.
        /// </summary>
        public void StopAll()
        {
            foreach (var state in _states.Values)
            {
                StopSpeaking(state);
            }
            _states.Clear();
            _ttsPending.Clear();
        }

        /// <summary>
        /// Stays true from Play until Update sees the device stopped, so it can lag the end of the
        /// audio by up to one Update call; a pending TTS request does not count.
        /// </summary>
        public bool IsPlaying(Ped ped)
        {
            if (ped == null) return false;
            return _states.ContainsKey(ped.Handle) && _states[ped.Handle].isPlaying;
        }

        // 游戏暂停时调用
        public void PauseAll()
        {
            // Only devices that are playing get paused, and ResumeAll restarts only devices in the
            // Paused state, so sessions that already finished stay stopped.
            foreach (var state in _states.Values)
            {
                if (state.waveOut != null && state.waveOut.PlaybackState == PlaybackState.Playing)
                {
                    state.waveOut.Pause();
                }
            }
        }

        // 恢复播放
        public void ResumeAll()
        {
            foreach (var state in _states.Values)
            {
                if (state.waveOut != null && state.waveOut.PlaybackState == PlaybackState.Paused)
                {
                    state.waveOut.Play();
                }
            }
        }

        /// <summary>
        /// Nothing else advances pending requests, volume, mouth movement or cleanup, so this must
        /// run every frame.
        /// </summary>
        public void Update()
        {
            // 检查暂停状态
            bool currentPaused = Game.IsPaused;
            // Detects changes against the flag: a pause beginning at frame N calls PauseAll once,
            // later paused frames do nothing, and unpausing calls ResumeAll once.
            if (currentPaused && !_isPausedByGamePause)
            {
                PauseAll();
                _isPausedByGamePause = true;
            }
            else if (!currentPaused && _isPausedByGamePause)
            {
                ResumeAll();
                _isPausedByGamePause = false;
            }

            // 在暂停时跳过更新
            if (currentPaused) return;

            // 推进 TTS 请求（生成完成即注入播放流水线）
            if (_ttsPending.Count > 0)
            {
                // Reached only when the game is not paused, so generations that finish during a
                // pause start after it ends. Handles are collected and removed after the loop
                // because the dictionary cannot change while it is being enumerated.
                _ttsRemovalBuffer.Clear();
                foreach (var kvp in _ttsPending)
                {
                    var pending = kvp.Value;
                    // Requests for a speaker that is missing or dead are dropped without playing,
                    // even if audio was already generated.
                    if (pending.Speaker == null || !pending.Speaker.Exists() || pending.Speaker.IsDead)
                    {
                        _ttsRemovalBuffer.Add(kvp.Key);
                    }
                    else if (pending.ResultTask.IsCompleted)
                    {
                        _ttsRemovalBuffer.Add(kvp.Key);
                        // A null result means no file was produced; the request is still removed,
                        // so there is no retry.
                        if (pending.ResultTask.Result != null)
                        {
                            // Play can replace an existing session for this ped and can yield
                            // while the animation dictionary loads.
                            Play(pending.Speaker, pending.FileName, "mp3", pending.FolderName, pending.AnimDictionary, pending.AnimationName, false);
                        }
                    }
                }

                foreach (int handle in _ttsRemovalBuffer)
                {
                    _ttsPending.Remove(handle);
                }
            }

            if (_states.Count == 0) return;

            _removalBuffer.Clear();

            foreach (var kvp in _states)
            {
                var state = kvp.Value;

                // NPC 死亡或消失
                if (state.TargetPed == null || !state.TargetPed.Exists() || state.TargetPed.IsDead)
                {
                    _removalBuffer.Add(kvp.Key);
                    continue;
                }

                // 检查播放是否完成
                if (state.waveOut == null || state.waveOut.PlaybackState == PlaybackState.Stopped)
                {
                    // A Stopped state also covers the natural end of the file, so finished
                    // sessions are reaped here; isPlaying turns false only in the StopSpeaking
                    // call below.
                    _removalBuffer.Add(kvp.Key);
                    continue;
                }

                // 每帧更新传播 (位置变化)
                UpdatePropagation(state);

                // 每帧更新嘴型同步
                UpdateLipSync(state);
            }

            // Reaping goes through StopSpeaking, which releases the audio and clears the ped's
            // facial animation and look-at and, when an animation dictionary was recorded, all of
            // its tasks.
            foreach (int handle in _removalBuffer)
            {
                if (_states.TryGetValue(handle, out PlaybackSession state))
                {
                    StopSpeaking(state);
                    _states.Remove(handle);
                }
            }
        }

        /// <summary>
        /// Volume falls off with the square of the remaining distance: at 25 units t is 0.5 and
        /// prop is 0.25, and with the default global volume of 0.3 the reader gets 0.075; at 50
        /// units or more it gets 0.
        /// </summary>
        private void UpdatePropagation(PlaybackSession state)
        {
            if (state.reader == null) return;

            Vector3 pedPos = state.TargetPed.Position;
            Vector3 playerPos = Game.Player.Character.Position;
            float dist = Vector3.Distance(playerPos, pedPos);

            float prop = 0f;
            if (dist < SoundPropagationRadius)
            {
                float t = 1f - (dist / SoundPropagationRadius);
                prop = t * t; // 平方衰减
            }

            // Clamps only the distance factor to 0..1; GlobalVolume is multiplied in afterwards
            // without a clamp.
            prop = Math.Max(0f, Math.Min(1f, prop));
            state.reader.Volume = prop * GlobalVolume;
        }

        // --------------------------------------------------
        // 动画同步与辅助方法
        // --------------------------------------------------

        // 嘴型同步（按固定周期切换）
        private static void UpdateLipSync(PlaybackSession state)
        {
            // 频率限制
            if (Game.GameTime < state.nextToggleTime) return;

            // 每次更新只切换一次 (模拟说话)
            if (!state.lipSyncOn)
            {
                // Only the on phase starts the facial animation and the off phase just flips the
                // flag, so with the 250 ms cycle it restarts at, for example, 1000, 1500 and 2000
                // ms of game time.
                Function.Call(Hash.PLAY_FACIAL_ANIM, state.TargetPed.Handle, "mic_chatter", StringTable.TextSlot4687());
                state.lipSyncOn = true;
            }
            else
            {
                state.lipSyncOn = false;
            }

            // The next toggle is scheduled from the current time, not from the previous target, so
            // a long frame delays later toggles instead of bunching them.
            state.nextToggleTime = Game.GameTime + MouthFileFallbackCycleMs;
        }

        // 辅助方法

        private static void PlayConversationAnimation(Ped ped, string dict, string anim)
        {
            // Script.Yield lets the game advance while loading is polled, so the caller waits
            // until the dictionary loads or 1000 ms of game time pass; on timeout no animation
            // plays and no error is reported.
            Function.Call(Hash.REQUEST_ANIM_DICT, dict);
            int timeout = Game.GameTime + 1000;
            while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict))
            {
                Script.Yield();
                if (Game.GameTime > timeout) return; // Failed to load
            }

            // The animation loops with the upper-body and secondary flags, so the rest of the ped
            // keeps moving on its own while the talk gestures run until StopSpeaking clears tasks.
            ped.Task.PlayAnimation(dict, anim, 8.0f, -8.0f, -1, AnimationFlags.Loop | AnimationFlags.UpperBodyOnly | AnimationFlags.Secondary, 0f);
        }

        /// <summary>
        /// Exceptions from Stop and Dispose are swallowed so the ped cleanup still runs. The fields
        /// are then set to null, so a second call skips the audio part and only repeats the ped
        /// cleanup.
        /// </summary>
        private static void StopSpeaking(PlaybackSession state)
        {
            state.isPlaying = false;

            // 终止并释放音频设备
            if (state.waveOut != null)
            {
                try
                {
                    state.waveOut.Stop();
                    state.waveOut.Dispose();
                }
                catch { }
                state.waveOut = null;
            }

            // 释放文件流
            if (state.reader != null)
            {
                try
                {
                    state.reader.Dispose();
                }
                catch { }
                state.reader = null;
            }

            // 清理状态与动画
            if (state.TargetPed != null && state.TargetPed.Exists())
            {
                // Resets the facial animation with values from the string table; this ped cleanup
                // runs only while the ped still exists.
                Function.Call(Hash.PLAY_FACIAL_ANIM, state.TargetPed.Handle, StringTable.TextSlot4688(), StringTable.TextSlot4689());
                if (!string.IsNullOrEmpty(state.animDict))
                {
                    // This clears every task the ped has, not just the talk animation, and it is
                    // skipped when Play got no dictionary.
                    state.TargetPed.Task.ClearAll(); // 清除所有任务以结束对话动画
                }
                state.TargetPed.Task.ClearLookAt();
            }
        }

        /// <summary>
        /// The search order is the model folder, then the audio root unless modelOnly is set, then
        /// fileName as an existing absolute path; a null fileType means mp3. For example, Hello
        /// with folder VoiceA tries AudioRoot/VoiceA before AudioRoot.
        /// </summary>
        private static string ResolveFilePath(string fileName, string fileType, string modelFolder = null, bool modelOnly = false)
        {
            string ext = fileType ?? "mp3";

            // 优先：角色声音包目录
            if (!string.IsNullOrEmpty(modelFolder))
            {
                string modelPath = FindFileInFolder(Path.Combine(AudioRoot, modelFolder), fileName, ext);
                if (modelPath != null) return modelPath;
            }

            // modelOnly：只在声音包目录中查找，不回退到根目录
            if (modelOnly) return null;

            // 回退：音频根目录，或直接给出的绝对路径
            string rootPath = FindFileInFolder(AudioRoot, fileName, ext);
            if (rootPath != null) return rootPath;
            if (Path.IsPathRooted(fileName) && File.Exists(fileName)) return fileName;

            return null;
        }

        /// <summary>
        /// Returns null when the folder does not exist.
        /// </summary>
        private static string FindFileInFolder(string folderPath, string fileName, string ext)
        {
            if (!Directory.Exists(folderPath)) return null;

            // Numbered variants like name_0.ext are preferred. A bare name.ext is returned only
            // when no numbered variant exists.
            string[] files = Directory.GetFiles(folderPath, fileName + "_*." + ext);

            List<string> candidates = new List<string>();
            foreach (string f in files)
            {
                string nameInFile = Path.GetFileNameWithoutExtension(f);
                string suffix = nameInFile.Substring(fileName.Length); // 剥离前缀

                // Accepts only an underscore followed by one or more digits: Foo_3 and Foo_12
                // qualify, while Foo_a, Foo_1b and Foo_Bar_1 (which the wildcard also matches) are
                // skipped.
                if (suffix.Length < 2 || suffix[0] != '_')
                    continue;

                string remainder = suffix.Substring(1);

                bool isAllDigit = remainder.All(char.IsDigit);
                if (isAllDigit)
                {
                    candidates.Add(f);
                }
            }

            if (candidates.Count > 0)
            {
                // Each numbered variant has an equal chance, and a new pick is made on every call,
                // so repeated plays of one line can use different files.
                return candidates[RandomPicker.Next(candidates.Count)];
            }

            string barePath = Path.Combine(folderPath, fileName + "." + ext);
            if (File.Exists(barePath)) return barePath;

            return null;
        }

        // 截断文本 (调试用)
        private static string Truncate(string s, int maxLen)
        {
            // Null, empty and short strings pass through unchanged; longer ones come back as
            // maxLen characters plus an ellipsis, so maxLen + 3 characters in total.
            if (string.IsNullOrEmpty(s) || s.Length <= maxLen) return s;
            return s.Substring(0, maxLen) + "...";
        }
    }
}
