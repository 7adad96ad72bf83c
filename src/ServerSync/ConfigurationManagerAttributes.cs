/*
 * Carries a nullable ReadOnly flag, false by default, for a configuration manager to read.
 */
using JetBrains.Annotations;

namespace ServerSync
{
    internal class ConfigurationManagerAttributes
    {
        [UsedImplicitly]
        public bool? ReadOnly = false;
    }
}
