using InteractV.Enums;

namespace InteractEngine.GTA
{
    /// <summary>
    /// What the main menu picked for a scene: the gang of each side and how many peds each side
    /// brings, its leader included.
    /// </summary>
    public class MainMenuSelection
    {
        /// <summary>Gang of side A.</summary>
        public GangId GangA { get; set; }

        /// <summary>Gang of side B.</summary>
        public GangId GangB { get; set; }

        /// <summary>Peds of side A, leader included.</summary>
        public int GroupCountA { get; set; }

        /// <summary>Peds of side B, leader included.</summary>
        public int GroupCountB { get; set; }
    }
}
