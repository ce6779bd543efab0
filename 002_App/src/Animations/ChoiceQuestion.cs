using System;
using InteractV.Configuration;

namespace Animations
{
    /// <summary>
    /// A yes/no question the convoy controller puts to the player through one ChoicePrompt; the
    /// subclasses supply the texts.
    /// </summary>
    internal abstract class ChoiceQuestion
    {
        private readonly ChoicePrompt prompt;

        protected ChoiceQuestion(Config config)
        {
            prompt = new ChoicePrompt(config);
        }

        /// <summary>True while the question waits for an answer.</summary>
        public bool IsActive()
        {
            return prompt.IsVisible();
        }

        /// <summary>True while the question holds the player (the same as IsActive).</summary>
        public bool IsHoldingPlayer()
        {
            return prompt.IsVisible();
        }

        /// <summary>Call every frame.</summary>
        public void Update()
        {
            prompt.Process();
        }

        /// <summary>Asks the question; a question already open is kept and the new one dropped.</summary>
        protected void Ask(string titleEn, string titleFr, string acceptEn, string acceptFr, string declineEn, string declineFr, Action accept, Action decline)
        {
            if (prompt.IsVisible())
            {
                return;
            }
            prompt.Show(titleEn, titleFr, acceptEn, acceptFr, declineEn, declineFr, accept, decline);
        }
    }
}
