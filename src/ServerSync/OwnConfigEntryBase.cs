/*
 * Shared base for synced config entries. It holds a local fallback value and a sync flag that
 * defaults to true.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    [PublicAPI]
    public abstract class OwnConfigEntryBase
    {
        public object LocalBaseValue;
        public abstract ConfigEntryBase BaseConfig { get; }

        public bool SynchronizedConfig = true;
    }
}
