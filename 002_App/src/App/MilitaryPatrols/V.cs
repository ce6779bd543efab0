using GTA;
using InteractV.Enums;
using InteractV.Models;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Picks the gang profile that answers an event (implemented by the lieutenant dispatcher).
    /// </summary>
    internal interface V
    {
        /// <summary>Resolves the responder from the event's sources for the player.</summary>
        GangProfile A(EventDefinition definition, Ped player, string source, bool autofillReference);

        /// <summary>Resolves the given responder gang's profile for the event.</summary>
        GangProfile A(EventDefinition definition, GangId responderGang, bool autofillReference);
    }
}
