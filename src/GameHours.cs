/*
 * Combines the day count times 24 with the sun's global time into an hour total; fails without a
 * sun.
 */
using UnityEngine;

namespace BetterStorm
{
    internal static class GameHours
    {
        internal static bool TryNow(out double hours)
        {
            hours = 0.0;
            if (Sun.sun == null)
            {
                return false;
            }

            hours = GameState.day * 24.0 + Sun.sun.globalTime;
            return true;
        }
    }
}
