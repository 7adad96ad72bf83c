/*
 * Wraps a BepInEx ConfigEntry so that its Value reads and writes the entry directly.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    [PublicAPI]
    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

        public override ConfigEntryBase BaseConfig => SourceConfig;

        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }

        /// <summary>
        /// When no local base value is stored, the value goes straight into the config entry.
        /// Otherwise only LocalBaseValue is replaced and the entry is left as it is.
        /// </summary>
        public void AssignLocalValue(T value)
        {
            if (LocalBaseValue == null)
            {
                Value = value;
            }
            else
            {
                LocalBaseValue = value;
            }
        }
    }
}
