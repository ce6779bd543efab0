using GTA;
using InteractV.Enums;
using InteractV.Models;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Picks the gang profile that answers an event (implemented by the lieutenant dispatcher).
    /// </summary>
    internal interface IResponderResolver
    {
        /// <summary>Resolves the responder from the event's sources for the player.</summary>
        GangProfile ResolveResponder(EventDefinition definition, Ped player, string source, bool autofillReference);

        /// <summary>Resolves the given responder gang's profile for the event.</summary>
        GangProfile ResolveResponder(EventDefinition definition, GangId responderGang, bool autofillReference);
    }
}
