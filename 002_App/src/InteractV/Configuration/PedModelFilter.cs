using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace InteractV.Configuration
{
    /// <summary>
    /// Per-ped-model filter. A filter runs in one of three modes: Include (allow-list),
    /// Exclude (deny-list), or All (no filtering), and can additionally reject female peds.
    /// </summary>
    public class PedModelFilter
    {
        public FilterMode Mode;
        public bool ExcludeFemales;

        /// <summary>
        /// With ExcludeFemales set, female peds are rejected even in All mode; the sex check runs
        /// before the list lookup.
        /// </summary>
        public bool IsAllowed(Ped p)
        {
            if (Mode == FilterMode.All && !ExcludeFemales)
            {
                return true;
            }
            if (ExcludeFemales && !Function.Call<bool>(Hash.IS_PED_MALE, p.Handle))
            {
                return false;
            }
            if (Mode == FilterMode.All)
            {
                return true;
            }

            bool listed = ModelHashes.Contains(p.Model.Hash);
            // Any mode other than Include is treated as Exclude, so an unlisted model passes.
            if (Mode != FilterMode.Include)
            {
                return !listed;
            }
            return listed;
        }

        /// <summary>
        /// Holds signed model hashes, compared against Model.Hash as is.
        /// </summary>
        public HashSet<int> ModelHashes = new HashSet<int>();
    }
}
