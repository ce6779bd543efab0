using GTA.Native;
using Localization;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Gate of the drag and carry moves: they may start only once every animation dictionary they
    /// play is loaded. Request asks the game for the missing ones; asking again is harmless.
    /// </summary>
    internal static class DragLock
    {
        private static string[] Dictionaries()
        {
            return new[]
            {
                StringTable.DragAnimDictionary(),
                StringTable.WalkAnimDictionary(),
                StringTable.GrabAnimDict(),
                StringTable.BackingAnimDict()
            };
        }

        /// <summary>
        /// Requests each dictionary that is not loaded yet.
        /// </summary>
        public static void Request()
        {
            foreach (string dictionary in Dictionaries())
            {
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dictionary))
                {
                    Function.Call(Hash.REQUEST_ANIM_DICT, dictionary);
                }
            }
        }

        /// <summary>
        /// True once every dictionary is loaded.
        /// </summary>
        public static bool IsReady()
        {
            foreach (string dictionary in Dictionaries())
            {
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dictionary))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same as IsReady: the lock is granted as soon as the animations are there.
        /// </summary>
        public static bool IsGranted()
        {
            return IsReady();
        }
    }
}
