/*
 * Holds a target flag, an attempt counter and a last index behind plain getter and setter pairs.
 */
namespace Support
{
    internal sealed class SpawnState
    {
        private bool hasTarget;
        private int attempts;
        /// <summary>
        /// Starts at -1 rather than 0, unlike the other fields.
        /// </summary>
        private int lastIndex = -1;

        public bool GetHasTarget() => hasTarget;
        public void SetHasTarget(bool value) => hasTarget = value;

        public int GetAttempts() => attempts;
        public void SetAttempts(int value) => attempts = value;

        public int GetLastIndex() => lastIndex;
        public void SetLastIndex(int value) => lastIndex = value;
    }
}
