/*
 * Holds the pure decision rules for when the player may be made click-through, including a 350 ms
 * delay before locking.
 */
using System;

internal static class Policy
{
    /// <summary>
    /// Matches on the process name alone; title is not used.
    /// </summary>
    internal static bool IsSatisfactory(string process, string title)
    {
        return process.IndexOf("FactoryGame", StringComparison.OrdinalIgnoreCase) >= 0
            || process.Equals("Satisfactory", StringComparison.OrdinalIgnoreCase);
    }
    internal static bool SatisfactoryAllowsLock(bool known, int flags, bool centered)
    {
        return known && flags == 0 && centered;
    }

    /// <summary>
    /// In cautious mode, a lock also needs a known cursor clip that confines the cursor.
    /// </summary>
    internal static bool CursorAllowsLock(bool known, int flags, bool cautious, bool clipKnown, bool confined)
    {
        return known && flags == 0 && (!cautious || (clipKnown && confined));
    }
    internal static bool WantLock(bool automatic, bool hasPlayer, bool playing)
    {
        return automatic && hasPlayer && playing;
    }
    internal static bool Ready(long since, long now)
    {
        return since >= 0 && now - since >= 350;
    }
    /// <summary>
    /// Example: play seen at now 1000 sets since to 1000 and returns false; at 1350 it returns
    /// true; any call where WantLock fails sets since back to -1.
    /// </summary>
    internal static bool Decide(bool automatic, bool hasPlayer, bool playing, long now, ref long since)
    {
        if (!WantLock(automatic, hasPlayer, playing)) { since = -1; return false; }
        if (since < 0) since = now;
        return Ready(since, now);
    }
}
