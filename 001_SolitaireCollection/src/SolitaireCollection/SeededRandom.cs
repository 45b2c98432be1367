namespace SolitaireCollection
{
    /// <summary>
    /// A generator that gives the same sequence for the same seed on every machine and runtime
    /// (SplitMix64), so a seed names one deal for good.
    /// </summary>
    public class SeededRandom
    {
        ulong state;

        public SeededRandom(int seed)
        {
            state = (uint)seed;
        }

        /// <summary>
        /// Returns a number from 0 to maxValue - 1.
        /// </summary>
        public int Next(int maxValue)
        {
            ulong z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            return (int)(z % (ulong)maxValue);
        }
    }
}
