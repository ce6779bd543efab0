/*
 * Keeps a static set of ped handles. When a ped is released it is put back to ordinary behaviour:
 * detached, move-speed limits reset, tasks cleared, event reactions restored and handcuffs
 * removed.
 */
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace Support
{
    /// <summary>Tracks registered peds and restores their normal state when they are released.</summary>
    internal static class PedRegistry
    {
        private const float DefaultMinMoveBlendRatio = 0f;
        private const float DefaultMaxMoveBlendRatio = 3f;

        /// <summary>
        /// Handles of registered peds. Being a HashSet, registering twice is harmless and one
        /// removal drops the ped.
        /// </summary>
        private static readonly HashSet<int> handles = new HashSet<int>();

        public static void Register(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            handles.Add(ped.Handle);
        }

        public static void Unregister(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            handles.Remove(ped.Handle);
        }

        public static bool Release(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            // Handcuffs are removed even from peds that were never registered.
            HandcuffService.Release(ped);
            Function.Call(Hash.SET_ENABLE_HANDCUFFS, ped.Handle, false);
            // Only registered peds are restored. A false return means the ped was not registered,
            // although its cuffs were already cleared above.
            if (!handles.Remove(ped.Handle))
            {
                return false;
            }

            RestorePed(ped.Handle);
            return true;
        }

        public static int ReleaseAll()
        {
            int released = 0;
            // Peds that no longer exist are neither restored nor counted, and the Clear afterwards
            // drops every handle.
            foreach (int handle in handles)
            {
                if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle))
                {
                    RestorePed(handle);
                    released++;
                }
            }

            handles.Clear();
            return released;
        }

        private static void RestorePed(int handle)
        {
            if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle))
            {
                return;
            }

            Function.Call(Hash.DETACH_ENTITY, handle, false, true);
            // Resets the move blend ratio limits to the range 0 to 3.
            Function.Call(Hash.SET_PED_MIN_MOVE_BLEND_RATIO, handle, DefaultMinMoveBlendRatio);
            Function.Call(Hash.SET_PED_MAX_MOVE_BLEND_RATIO, handle, DefaultMaxMoveBlendRatio);
            Function.Call(Hash.CLEAR_PED_TASKS, handle);
            // Lets the ped react to world events again.
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, handle, false);
            Function.Call(Hash.SET_ENABLE_HANDCUFFS, handle, false);
            // Entity.FromHandle with "as Ped" yields null for a handle that is not a ped.
            HandcuffService.Release(Entity.FromHandle(handle) as Ped);
        }
    }
}
