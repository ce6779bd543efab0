using System;
using InteractV.Configuration;

namespace Animations
{
    /// <summary>
    /// Asks the player, for the convoy controller, whether the recruits nearby join the interaction
    /// they are near: the first callback sends them in, the second leaves them be.
    /// </summary>
    internal sealed class CombatDirector : ChoiceQuestion
    {
        public CombatDirector(Config config) : base(config)
        {
        }

        /// <summary>Asks about <paramref name="count"/> recruits; a question already open is kept and the new one dropped.</summary>
        public void AskToSendRecruits(int count, Action join, Action stay)
        {
            Ask(string.Format("Send {0} recruits in?", count), string.Format("Envoyer {0} recrues ?", count),
                "Send them", "Les envoyer",
                "Hold back", "Les retenir",
                join, stay);
        }
    }
}
