/*
 * Three public float fields carry default values and can be overwritten after construction.
 */
namespace InteractV.Models
{
    // The combat engine's tunables.
    public class CombatDoctrine
    {
        public float Takedown = 0.6f;

        public float Execution = 0.5f;

        public float Hostage = 0.5f;
    }
}
