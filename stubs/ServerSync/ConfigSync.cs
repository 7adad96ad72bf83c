// Replacement for the ServerSync library's ConfigSync and CustomSyncedValueBase, written from
// their callers in src/ (the library is compiled in as source by plug-ins of this kind and no
// registry serves it). It keeps the synchronized config entries and custom values by identifier.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;

        private readonly List<OwnConfigEntryBase> _allConfigs = new();
        private readonly Dictionary<string, CustomSyncedValueBase> _customValues = new();

        public ConfigSync(string name) => Name = name;

        public IEnumerable<OwnConfigEntryBase> AllConfigs => _allConfigs;
        public IEnumerable<CustomSyncedValueBase> AllCustomValues => _customValues.Values;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            _allConfigs.Add(synced);
            return synced;
        }

        internal void AddCustomValue(CustomSyncedValueBase value)
        {
            if (_customValues.ContainsKey(value.Identifier))
                throw new InvalidOperationException("Duplicate custom synced value identifier " + value.Identifier);
            _customValues[value.Identifier] = value;
        }
    }

    public abstract class CustomSyncedValueBase
    {
        public object LocalBaseValue;
        public readonly string Identifier;
        public readonly Type Type;
        public readonly int Priority;
        protected bool localIsOwner = true;
        private object _boxedValue;

        public event Action ValueChanged;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
            Identifier = identifier;
            Type = type;
            Priority = priority;
            configSync.AddCustomValue(this);
        }

        public object BoxedValue
        {
            get => _boxedValue;
            set
            {
                _boxedValue = value;
                ValueChanged?.Invoke();
            }
        }
    }
}
