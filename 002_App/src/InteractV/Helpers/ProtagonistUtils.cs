using GTA;
using GTA.Native;
using InteractV.Enums;

namespace InteractV.Helpers
{
    /// <summary>
    /// Single source of truth for mapping a ped model hash back to a <see cref="Protagonist"/>.
    /// </summary>
    public static class ProtagonistUtils
    {
        public const int MP_MALE_HASH = 1885233650;   // mp_m_freemode_01
        public const int MP_FEMALE_HASH = -1667301416; // mp_f_freemode_01

        /// <summary>
        /// Compares signed 32-bit model hashes. Franklin is matched by two hashes.
        /// </summary>
        public static Protagonist Resolve(int modelHash)
        {
            if (modelHash == (int)PedHash.Michael) return Protagonist.Michael;
            // unchecked allows a model hash above int.MaxValue to wrap into the signed int range
            // without an overflow error.
            if (modelHash == unchecked((int)PedHash.Franklin) ||
                modelHash == -1357857450) return Protagonist.Franklin;
            if (modelHash == MP_MALE_HASH) return Protagonist.MPMale;
            if (modelHash == MP_FEMALE_HASH) return Protagonist.MPFemale;
            if (modelHash == unchecked((int)PedHash.Trevor)) return Protagonist.Trevor;
            return Protagonist.Unknown;
        }

        /// <summary>
        /// Resolves the protagonist currently under player control from the player ped's
        /// model hash. Returns <see cref="Protagonist.Unknown"/> when there is no player ped
        /// or its model is not a known protagonist model.
        /// </summary>
        public static Protagonist ResolveCurrentPlayer()
        {
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return Protagonist.Unknown;
            }

            return Resolve(player.Model.Hash);
        }

        public static bool IsFranklin(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            return Resolve(ped.Model.Hash) == Protagonist.Franklin;
        }
    }
}
