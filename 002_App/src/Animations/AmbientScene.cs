using System;
using InteractV.Configuration;

namespace Animations
{
    /// <summary>
    /// Asks the player, for the convoy controller, whether the followers left without a seat are
    /// let go: the first callback releases them, the second keeps them off the seat search.
    /// </summary>
    internal sealed class AmbientScene : ChoiceQuestion
    {
        public AmbientScene(Config config) : base(config)
        {
        }

        /// <summary>Asks the question; a question already open is kept and the new one dropped.</summary>
        public void AskAboutSeatlessCrew(Action release, Action keep)
        {
            Ask("No seat left for your crew", "Plus de place pour l'équipe",
                "Let them go", "Les laisser partir",
                "Keep them on foot", "Les garder à pied",
                release, keep);
        }
    }
}
