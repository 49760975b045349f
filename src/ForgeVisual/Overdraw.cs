namespace ForgeVisual
{
    /// <summary>Overdraw budget: which small parts of the visual model to shed.</summary>
    internal static class Overdraw
    {
        internal const float ScreenBudget = 5f;
        internal const float MaxShed = 0.85f;
        private const float MinDistance = 0.3f;
        private const float Aspect = 16f / 9f;
        private const float FadeBand = 0.15f;

        internal static float Coverage(float size, float distance, float tanHalfFov)
        {
            // Depth and field of view are floored, so a part at the camera or a near-zero angle
            // cannot divide by zero.
            float depth = System.Math.Max(distance, MinDistance), up = System.Math.Max(tanHalfFov, 0.01f);
            float frustum = 2f * depth * up;
            // This is a share of a 16:9 screen: size 1 at distance 1 with tanHalfFov 0.5 covers
            // about 0.56.
            float coverage = size * size / (frustum * frustum * Aspect);
            return coverage > 1f ? 1f : coverage;
        }

        /// <summary>Fraction of the small parts' screen coverage to give back at this
        /// total: 0 within budget, capped below 1 so no part vanishes outright.</summary>
        internal static float Shed(float total, float sheddable, float budget)
        {
            if (total <= budget || sheddable <= 0f) return 0f;
            // A total of 6 against a budget of 5, with 2 sheddable, gives 0.5.
            return System.Math.Min(MaxShed, (total - budget) / sheddable);
        }

        /// <summary>Apparent size of one small part at this shed amount: 0 at or below the
        /// shed amount, full a whole band above it, and linear in between.</summary>
        internal static float Fade(float cut, float shed)
        {
            if (shed <= 0f) return 1f;
            // With shed 0.5, a cut of 0.575 gives 0.5.
            float t = (cut - shed) / FadeBand;
            return t <= 0f ? 0f : t >= 1f ? 1f : t;
        }
    }
}
