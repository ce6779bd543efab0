using System.Collections.Generic;
using GTA;
using InteractV.Enums;
using InteractV.Helpers;

namespace InteractV.Configuration
{
    /// <summary>
    /// Parsed affiliation data for a single ped-spawn group type (CivData / GangsterData /
    /// PoliceData). A ped belongs to the group iff its resolved speech id contains GroupType
    /// (case-insensitive substring match, same as v1's voice-id matching).
    /// </summary>
    public sealed class CharacterAffiliation
    {
        /// <summary>
        /// Matched as a case-insensitive substring of the ped's resolved speech id.
        /// </summary>
        public string GroupType;
        public List<GangId> Affiliations;
    }
}
