using System.Collections.Generic;
using InteractAI.Interfaces;

namespace InteractV.Tests.AI
{
    /// <summary>
    /// The library's caller hands in the agent and the clock; the tests hand in these.
    /// </summary>
    internal sealed class FakeClock : IGameClock
    {
        public int CurrentTime { get; set; }
    }

    internal sealed class FakeAgent : IAgent
    {
        public readonly List<string> Actions = new List<string>();
        public string AgentId { get; set; } = "agent";
        public bool IsAlive { get; set; } = true;
        public bool IsArmed { get; set; }
        public float Distance { get; set; }
        public float DistanceTo(IAgent other) => Distance;
        public void ExecuteAction(string actionType, object parameters = null) => Actions.Add(actionType);
    }
}
