/*
 * Declares the contracts the runtime reaches the game through: agents it can measure, query and
 * command by action name, a clock giving the time as an integer, and a store of named float scores
 * with two grudge value sequences.
 */
using System.Collections.Generic;

namespace InteractAI.Interfaces
{
    public interface IAgent
    {
        string AgentId { get; }
        bool IsAlive { get; }
        bool IsArmed { get; }
        float DistanceTo(IAgent other);
        void ExecuteAction(string actionType, object parameters = null);
    }

    public interface IGameClock
    {
        int CurrentTime { get; }
    }

    public interface IInteractionScores
    {
        float GetScore(string name);
        void AddScore(string name, float amount, float max = 100f);
        void SetScore(string name, float value);
        IEnumerable<float> GrudgeAValues { get; }
        IEnumerable<float> GrudgeBValues { get; }
    }
}
