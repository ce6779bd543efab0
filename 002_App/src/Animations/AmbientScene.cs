using System;
using InteractV.Configuration;

namespace Animations
{
    /// <summary>
    /// Asks the player, for the convoy controller, whether the followers left without a seat are
    /// let go: the first callback releases them, the second keeps them off the seat search.
    /// </summary>
    internal sealed class AmbientScene
    {
        private readonly ChoicePrompt prompt;

        public AmbientScene(Config config)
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

        /// <summary>Asks the question; a question already open is kept and the new one dropped.</summary>
        public void A(Action release, Action keep)
        {
            if (prompt.IsVisible())
            {
                return;
            }
            prompt.Show("No seat left for your crew", "Plus de place pour l'équipe",
                "Let them go", "Les laisser partir",
                "Keep them on foot", "Les garder à pied",
                release, keep);
        }

        /// <summary>Call every frame.</summary>
        public void Update()
        {
            prompt.Process();
        }
    }
}
