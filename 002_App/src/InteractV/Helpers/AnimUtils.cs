using GTA;
using GTA.Native;
using Localization;

namespace InteractV.Helpers
{
    /// <summary>
    /// Helpers for the hands-up animations.
    /// Wraps HAS_ANIM_DICT_LOADED / REQUEST_ANIM_DICT / TASK_PLAY_ANIM /
    /// GET_ENTITY_ANIM_CURRENT_TIME into typed calls.
    /// </summary>
    public static class AnimUtils
    {
        public const string HandsUpDict  = "rcmminute2";
        public const string HandsUpEnter = "handsup_enter";
        public const string HandsUpBase  = "handsup_base";
        public const string HandsUpExit  = "handsup_exit";
        public const string HandsUpWalk  = "arrest_walk";

        // 49 = loop (1) + upper body (16) + secondary (32).
        public const int AnimFlagsHandsUpWalk = 49;
        // 1 = loop.
        public const int AnimFlagsHandsUpHold = 1;

        /// <summary>
        /// Within the first 500 ms a clip that is not yet playing is not counted as finished,
        /// because the task may not have started.
        /// </summary>
        public const int StartGraceMs = 500;

        /// <summary>
        /// Request an anim dict and wait up to 1000 frames for it to load.
        /// No-op if the dict does not exist.
        /// </summary>
        public static void LoadAnimDict(string dict)
        {
            // An unknown dict returns at once instead of spinning through the wait loop.
            if (!Function.Call<bool>(Hash.DOES_ANIM_DICT_EXIST, dict)) return;
            Function.Call(Hash.REQUEST_ANIM_DICT, dict);
            // This blocks the calling script for up to 1000 frames and then returns whether or not
            // the dict has loaded.
            for (int i = 0; i < 1000 && !Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict); i++)
                Script.Wait(0);
        }

        /// <summary>Non-blocking check that the dict is streamed in.</summary>
        public static bool IsDictReady(string dict)
        {
            return !string.IsNullOrEmpty(dict) && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict);
        }

        public static float GetAnimProgress(Ped ped, string dict, string anim)
        {
            if (ped == null || !ped.Exists()) return 0f;
            // For a clip that is not playing the result is not a usable progress value.
            // IsAnimFinished handles that case through the grace check.
            return Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, ped.Handle, dict, anim);
        }

        public static bool IsAnimPlaying(Ped ped, string dict, string anim)
        {
            if (ped == null || !ped.Exists()) return false;
            return Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, ped.Handle, dict, anim, 3);
        }

        /// <summary>
        /// True when the clip's progress has crossed the threshold, or when the
        /// ped is no longer playing it once the start grace has passed.
        /// </summary>
        public static bool IsAnimFinished(Ped ped, string dict, string anim, int startedMsAgo, float threshold = 0.95f)
        {
            if (ped == null || !ped.Exists()) return true;
            float prog = GetAnimProgress(ped, dict, anim);
            // The default threshold of 0.95 treats the last 5 % of the clip as finished, so the
            // next clip can be queued before the pose snaps back.
            if (prog >= threshold) return true;
            if (startedMsAgo > StartGraceMs && !IsAnimPlaying(ped, dict, anim)) return true;
            return false;
        }

        /// <summary>
        /// Request the hands-up dict if it is not loaded yet.
        /// </summary>
        public static void RequestHandsUp()
        {
            if (!IsDictReady(StringTable.HandsUpDictName()))
                Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.HandsUpDictName());
        }

        /// <summary>
        /// Play the hands-up enter clip on the ped. Returns the GameTime stamp
        /// at which it was started.
        /// </summary>
        public static int PlayHandsUpEnter(Ped ped)
        {
            // A missing ped returns 0 rather than a time stamp, so callers that compute elapsed
            // time from it get the full GameTime instead.
            if (ped == null || !ped.Exists()) return 0;
            Function.Call(Hash.TASK_PLAY_ANIM,
                ped.Handle, StringTable.HandsUpDictName(), StringTable.HandsUpEnterName(),
                8f, -8f, -1, 0, 0f, false, false, false);
            return Game.GameTime;
        }

        /// <summary>
        /// Play the hands-up base clip as a loop to hold the pose.
        /// </summary>
        public static void PlayHandsUpBase(Ped ped)
        {
            if (ped == null || !ped.Exists()) return;
            Function.Call(Hash.TASK_PLAY_ANIM,
                ped.Handle, StringTable.HandsUpDictName(), StringTable.HandsUpBaseName(),
                8f, -8f, -1, AnimFlagsHandsUpHold, 0f, false, false, false);
        }

        /// <summary>
        /// Play the hands-up exit clip on the ped.
        /// </summary>
        public static void PlayHandsUpExit(Ped ped)
        {
            if (ped == null || !ped.Exists()) return;
            Function.Call(Hash.TASK_PLAY_ANIM,
                ped.Handle, StringTable.HandsUpDictName(), StringTable.HandsUpExitName(),
                8f, -8f, -1, 0, 0f, false, false, false);
        }

        /// <summary>
        /// Play the walking hands-up clip with flags 49 (loop, upper body,
        /// secondary) so the legs keep walking. When the dict hasn't streamed
        /// in yet it is requested and callers may retry on a later tick.
        /// </summary>
        public static void PlayHandsUpWalk(Ped ped)
        {
            if (ped == null || !ped.Exists()) return;
            // When the dict is not ready the ped gets no clip on this call.
            if (!IsDictReady(StringTable.HandsUpDictName()))
            {
                RequestHandsUp();
                return;
            }
            // Skip re-applying if the clip is already playing — TASK_PLAY_ANIM
            // restarts the animation from t=0 and produces a visible hitch in
            // the arm sweep when called every frame.
            if (Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM,
                ped.Handle, StringTable.HandsUpDictName(), StringTable.HandsUpWalkName(), 3))
                return;
            Function.Call(Hash.TASK_PLAY_ANIM,
                ped.Handle, StringTable.HandsUpDictName(), StringTable.HandsUpWalkName(),
                8f, -8f, -1, AnimFlagsHandsUpWalk, 0f, false, false, false);
        }

        /// <summary>
        /// Stop the walking hands-up clip without applying a replacement task.
        /// </summary>
        public static void StopHandsUpWalk(Ped ped)
        {
            if (ped == null || !ped.Exists()) return;
            Function.Call(Hash.STOP_ANIM_TASK, ped.Handle, StringTable.HandsUpDictName(), StringTable.HandsUpWalkName(), -4f);
        }
    }
}
