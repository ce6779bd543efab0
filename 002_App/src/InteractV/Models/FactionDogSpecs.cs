using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace InteractV.Models
{
    /// <summary>
    /// An optional attack-dog escort for a faction.
    /// </summary>
    public class FactionDogSpec
    {
        /// <summary>Models are picked at random, weighted.</summary>
        public List<FactionDogModel> Models = new List<FactionDogModel>();

        /// <summary>Dogs per squad, rolled uniformly. CountMax of 0 disables the escort.</summary>
        public int CountMin;
        public int CountMax;

        public bool HasDogs => CountMax > 0 && Models.Count > 0;

        public int RollCount(Random rng)
        {
            if (!HasDogs) return 0;
            int min = Math.Max(0, CountMin);
            // Clamps a negative CountMin to 0 and lifts CountMax to at least min, so rng.Next
            // never gets an inverted range; the +1 makes CountMax inclusive.
            int max = Math.Max(min, CountMax);
            return rng.Next(min, max + 1);
        }

        /// <summary>Weighted model pick.</summary>
        public string PickModel(Random rng)
        {
            if (Models.Count == 0) return null;
            int total = 0;
            // Weights below 1 count as 1, so every model stays pickable and the total is never
            // zero.
            foreach (var m in Models) total += Math.Max(1, m.Weight);
            int roll = rng.Next(total);
            foreach (var m in Models)
            {
                // Walks the cumulative weights: with weights 3 and 1, rolls 0-2 give the first
                // model and roll 3 the second.
                roll -= Math.Max(1, m.Weight);
                if (roll < 0) return m.Model;
            }
            // Reached only if the loop does not return, which the matching totals should prevent.
            return Models[Models.Count - 1].Model;
        }
    }

    public class FactionDogModel
    {
        public string Model;
        public int Weight = 1;
    }
}
