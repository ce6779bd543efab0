namespace Support
{
    /// <summary>
    /// Two values kept together.
    /// </summary>
    internal sealed class Pair<TFirst, TSecond>
    {
        private readonly TFirst first;
        private readonly TSecond second;

        public Pair(TFirst first, TSecond second)
        {
            this.first = first;
            this.second = second;
        }

        public TFirst First() => first;

        public TSecond Second() => second;
    }
}
