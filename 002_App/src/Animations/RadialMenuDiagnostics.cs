using System;

namespace Animations
{
    /// <summary>
    /// Log sink of the radial wheel's asset loading. RadialMenuManager points Logger at the
    /// script's debug log; until then messages are dropped.
    /// </summary>
    internal static class RadialMenuDiagnostics
    {
        public static Action<string> Logger { get; set; }

        /// <summary>Hands one message to <see cref="Logger"/>.</summary>
        public static void Log(string message)
        {
            Logger?.Invoke(message);
        }
    }
}
