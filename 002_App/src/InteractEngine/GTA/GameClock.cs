using GTA;
using InteractAI.Interfaces;

namespace InteractEngine.GTA
{
    /// <summary>
    /// The AI library's clock read from the game: the current game time in milliseconds.
    /// </summary>
    public sealed class GameClock : IGameClock
    {
        /// <summary>
        /// The game has one clock, so every state shares this instance.
        /// </summary>
        public static readonly GameClock Instance = new GameClock();

        private GameClock()
        {
        }

        public int CurrentTime => Game.GameTime;
    }
}
