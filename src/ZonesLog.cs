using System;
using System.Collections.Generic;
using Verse;

namespace MineRa
{
    // Log-once helper. Each fail-safe catch routes through Once so a key is logged once
    // until the next reset.
    public static class ZonesLog
    {
        private static readonly HashSet<string> logged = new HashSet<string>();

        public static void Once(string where, Exception e)
        {
            try
            {
                // Add returns false for a key already logged, so repeats are silent until
                // ResetOnce.
                if (logged.Add(where))
                {
                    Log.Error("[MineRa] " + where + " failed (logged once per game): " + e);
                }
            }
            catch
            {
                // Logging itself must never throw inside a fail-safe path.
            }
        }

        public static void MessageOnce(string key, string text)
        {
            // The "msg:" prefix keeps message keys apart from error keys in the same set.
            if (logged.Add("msg:" + key))
            {
                Log.Message("[MineRa] " + text);
            }
        }

        public static void ResetOnce()
        {
            logged.Clear();
        }
    }
}
