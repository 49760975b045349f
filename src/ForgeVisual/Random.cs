namespace ForgeVisual
{
    /// <summary>Deterministic 32-bit xorshift stream for effect timing and placement jitter.</summary>
    internal sealed class FxRandom
    {
        private uint _state;
        /// <summary>
        /// Zero is replaced because a zero state stays zero under the shifts.
        /// </summary>
        internal FxRandom(uint seed) => _state = seed == 0 ? 0x9E3779B9u : seed;

        internal float Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // The top 24 bits over 2^24 give [0, 1) values that a float holds exactly.
            return (_state >> 8) * (1f / 16777216f);
        }

        internal float Range(float low, float high) => low + (high - low) * Next();
    }

    /// <summary>Fractional emission carried across frames, so a 3/s rate at 60 fps still
    /// emits 3/s. Positive rates only; non-positive inputs return zero.</summary>
    internal struct RateDebt
    {
        private float _debt;
        internal int Take(float perSecond, float seconds)
        {
            if (perSecond <= 0f || seconds <= 0f) return 0;
            _debt += perSecond * seconds;
            int n = (int)_debt;
            // The fraction carries over: 3/s at 1/60 s adds 0.05 a frame, so about one emission
            // every 20 frames.
            _debt -= n;
            return n;
        }
        internal void Reset() => _debt = 0f;
    }
}
