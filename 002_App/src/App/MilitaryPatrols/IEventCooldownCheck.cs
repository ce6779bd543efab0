using InteractV.Enums;
using InteractV.Models;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Answers whether an event is still cooling down for a gang (implemented by the event
    /// cooldown tracker).
    /// </summary>
    internal interface IEventCooldownCheck
    {
        /// <summary>
        /// True while the event's cooldown for the gang runs; remaining then holds the
        /// milliseconds left, otherwise 0.
        /// </summary>
        bool TryGetRemainingCooldown(EventDefinition definition, GangId gang, int now, out int remaining);
    }
}
