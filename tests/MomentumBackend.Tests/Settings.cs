using System;

namespace MomentumBackend.Tests
{
    /// <summary>Points the add-in's backend address setting at the stand-in.</summary>
    static class Settings
    {
        internal static void PointAt(string address)
        {
            Environment.SetEnvironmentVariable("MOMENTUM_BACKEND", address);
        }
    }
}
