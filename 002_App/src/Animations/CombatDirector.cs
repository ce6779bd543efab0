using System;
using InteractV.Configuration;

namespace Animations
{
    /// <summary>
    /// Asks the player, for the convoy controller, whether the recruits nearby join the interaction
    /// they are near: the first callback sends them in, the second leaves them be.
    /// </summary>
    internal sealed class CombatDirector
    {
        private readonly ChoicePrompt prompt;

        public CombatDirector(Config config)
        {
            prompt = new ChoicePrompt(config);
        }

        /// <summary>True while the question waits for an answer.</summary>
        public bool IsActive()
        {
            return prompt.IsVisible();
        }

        /// <summary>True while the question holds the player (the same as IsActive).</summary>
        public bool B()
        {
            return prompt.IsVisible();
        }

        /// <summary>Asks about <paramref name="count"/> recruits; a question already open is kept and the new one dropped.</summary>
        public void A(int count, Action join, Action stay)
        {
            if (prompt.IsVisible())
            {
                return;
            }
            prompt.Show(string.Format("Send {0} recruits in?", count), string.Format("Envoyer {0} recrues ?", count),
                "Send them", "Les envoyer",
                "Hold back", "Les retenir",
                join, stay);
        }

        /// <summary>Call every frame.</summary>
        public void Update()
        {
            prompt.Process();
        }
    }
}
