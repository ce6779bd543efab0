/*
 * Attaches a handcuff prop to a ped's left hand and tracks it in a dictionary keyed by the ped's
 * handle. Restrain creates and attaches the prop. IsRestrained and Release read or clear that
 * dictionary. UpdateRestraints, if called regularly, deletes props whose ped no longer exists, is
 * not a ped, or is dead, checking at most once per second of game time. A ped counts as restrained
 * only while its handle is in the dictionary.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System.Collections.Generic;
using Localization;

namespace Support
{
    internal static class HandcuffService
    {
        private const string CuffsModel = "p_cs_cuffs_02_s";
        private const string CuffsModelAlt = "prop_cs_cuffs_01";
        private const string CuffsSoundName = "CUFFS_TIGHTEN_01";
        private const string CuffsSoundSet = "Handcuffing";
        private static readonly Vector3 CuffsOffset = new Vector3(0.012f, 0.06f, 0.022f);
        private static readonly Vector3 CuffsRotation = new Vector3(-68f, 283f, 0f);
        private static readonly Dictionary<int, Prop> Cuffs = new Dictionary<int, Prop>();
        private static int _nextUpdateTime;
        public static void Restrain(Ped ped)
        {
            // Players, dead peds and missing peds are never cuffed.
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
            {
                return;
            }
            // A ped that is already cuffed keeps its existing prop; no second prop is created.
            if (Cuffs.ContainsKey(ped.Handle))
            {
                return;
            }
            PedQuery.Apply(ped, StringTable.TextSlot3937());
            // The model name comes from the string table, chosen by the ped's gender.
            Model model = new Model((ped.Gender == Gender.Male) ? StringTable.TextSlot3939() : StringTable.TextSlot3938());
            // Waits up to 500 ms for the model; if it is still not loaded, the request is released
            // and no prop is made.
            model.Request(500);
            if (!model.IsLoaded)
            {
                model.MarkAsNoLongerNeeded();
                return;
            }
            // The prop is spawned 50 units above the ped and then attached to the hand bone with
            // the fixed offset and rotation.
            Prop cuffs = World.CreateProp(model, ped.GetOffsetPosition(new Vector3(0f, 0f, 50f)), false, false);
            model.MarkAsNoLongerNeeded();
            if (cuffs == null || !cuffs.Exists())
            {
                return;
            }
            cuffs.AttachTo(ped.Bones[Bone.SkelLeftHand], CuffsOffset, CuffsRotation);
            Function.Call(Hash.PLAY_SOUND_FROM_ENTITY, -1, StringTable.TextSlot3940(), ped.Handle, StringTable.TextSlot3941(), false, 0);
            Cuffs[ped.Handle] = cuffs;
        }
        public static bool IsRestrained(Ped ped)
        {
            // Reads only the dictionary, so a ped whose prop was deleted elsewhere still counts as
            // restrained until Release or UpdateRestraints removes its entry.
            return ped != null && ped.Exists() && Cuffs.ContainsKey(ped.Handle);
        }
        public static void Release(Ped ped)
        {
            // Only null is rejected; the lookup uses the handle, so a ped that no longer exists
            // can still be released.
            if (ped == null)
            {
                return;
            }
            if (Cuffs.TryGetValue(ped.Handle, out Prop prop))
            {
                if (prop != null && prop.Exists())
                {
                    prop.Delete();
                }
                Cuffs.Remove(ped.Handle);
            }
        }
        public static void UpdateRestraints()
        {
            // Runs at most once per 1000 ms of game time, and returns immediately when no ped is
            // cuffed.
            if (Cuffs.Count == 0 || Game.GameTime < _nextUpdateTime)
            {
                return;
            }
            _nextUpdateTime = Game.GameTime + 1000;
            // Iterates over a copy so entries can be removed inside the loop without breaking
            // enumeration.
            foreach (KeyValuePair<int, Prop> item in new List<KeyValuePair<int, Prop>>(Cuffs))
            {
                int key = item.Key;
                // Checks the raw handle through natives, because only the handle is stored for
                // each cuffed ped.
                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, key) || !Function.Call<bool>(Hash.IS_ENTITY_A_PED, key) || Function.Call<bool>(Hash.IS_ENTITY_DEAD, key, false))
                {
                    if (item.Value != null && item.Value.Exists())
                    {
                        item.Value.Delete();
                    }
                    Cuffs.Remove(item.Key);
                }
            }
        }
    }
}
