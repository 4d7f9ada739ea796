using UnityEngine;

namespace MigratingCreatures
{
    /// <summary>
    /// When a band is allowed to go abroad, by the local in-game hour.
    /// </summary>
    internal static class TimeWindow
    {
        /// <summary>
        /// Any value other than Day or Night leaves the window always open.
        /// </summary>
        internal static bool Open(ActiveTime window)
        {
            switch (window)
            {
                case ActiveTime.Day: return EnvMan.IsDay();
                case ActiveTime.Night: return EnvMan.IsNight();
                default: return true; // Any
            }
        }
    }
}
