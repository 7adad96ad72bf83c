// Replacement for the ServerSync library's ConfigSync and CustomSyncedValueBase, written from
// their callers in src/ (the library is compiled in as source by plug-ins of this kind and no
// registry serves it). It keeps the synchronized config entries and custom values by identifier.
// The server sends them to a peer when it connects, and sends each one that changes to every peer,
// by the routed RPC "<Name> ConfigSync"; a client applies what it receives: a config entry takes the
// server's value (its own kept in LocalBaseValue), a custom value's BoxedValue is set and the
// server becomes its owner.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace ServerSync
{
    public class ConfigSync
    {
        private static readonly List<ConfigSync> configSyncs = new();

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;

        private readonly List<OwnConfigEntryBase> _allConfigs = new();
        private readonly Dictionary<string, CustomSyncedValueBase> _customValues = new();

        public ConfigSync(string name)
        {
            Name = name;
            configSyncs.Add(this);
        }

        public IEnumerable<OwnConfigEntryBase> AllConfigs => _allConfigs;

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            _allConfigs.Add(synced);
            configEntry.SettingChanged += (_, _) =>
            {
                if (synced.SynchronizedConfig) SendValues(ZRoutedRpc.Everybody, new[] { synced }, Array.Empty<CustomSyncedValueBase>());
            };
            return synced;
        }

        internal void AddCustomValue(CustomSyncedValueBase value)
        {
            if (_customValues.ContainsKey(value.Identifier))
                throw new InvalidOperationException("Duplicate custom synced value identifier " + value.Identifier);
            _customValues[value.Identifier] = value;
            value.ValueChanged += () =>
            {
                if (value.LocalIsOwner) SendValues(ZRoutedRpc.Everybody, Array.Empty<OwnConfigEntryBase>(), new[] { value });
            };
        }

        /// <summary>Server only: the entries (by section and key) and values (by identifier), as text.</summary>
        private void SendValues(long target, IEnumerable<OwnConfigEntryBase> entries, IEnumerable<CustomSyncedValueBase> values)
        {
            if (!IsServer || ZRoutedRpc.instance == null) return;
            var package = new ZPackage();
            var synced = entries.Where(e => e.SynchronizedConfig).ToList();
            package.Write(synced.Count);
            foreach (OwnConfigEntryBase entry in synced)
            {
                package.Write(entry.BaseConfig.Definition.Section);
                package.Write(entry.BaseConfig.Definition.Key);
                package.Write(entry.BaseConfig.GetSerializedValue());
            }
            var custom = values.ToList();
            package.Write(custom.Count);
            foreach (CustomSyncedValueBase value in custom)
            {
                package.Write(value.Identifier);
                // The values in use are the YAML texts: strings.
                package.Write(value.BoxedValue as string ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Name + " ConfigSync", package);
        }

        private void RPC_ConfigSync(long sender, ZPackage package)
        {
            if (IsServer) return;
            for (int count = package.ReadInt(); count > 0; count--)
            {
                var definition = new ConfigDefinition(package.ReadString(), package.ReadString());
                string value = package.ReadString();
                OwnConfigEntryBase entry = _allConfigs.FirstOrDefault(e => e.BaseConfig.Definition.Equals(definition));
                if (entry == null) continue;
                entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
                entry.BaseConfig.SetSerializedValue(value);
            }
            for (int count = package.ReadInt(); count > 0; count--)
            {
                string identifier = package.ReadString();
                string value = package.ReadString();
                if (_customValues.TryGetValue(identifier, out CustomSyncedValueBase custom)) custom.SetFromServer(value);
            }
        }

        /// <summary>Each ConfigSync listens for its RPC once the network is up, and the server answers each new peer.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class RegisterRpc
        {
            private static void Postfix()
            {
                foreach (ConfigSync sync in configSyncs)
                {
                    ZRoutedRpc.instance.Register<ZPackage>(sync.Name + " ConfigSync", sync.RPC_ConfigSync);
                    ZRoutedRpc.instance.m_onNewPeer += peer => sync.SendValues(peer, sync._allConfigs, sync._customValues.Values);
                }
            }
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

        internal bool LocalIsOwner => localIsOwner;

        public object BoxedValue
        {
            get => _boxedValue;
            set
            {
                _boxedValue = value;
                ValueChanged?.Invoke();
            }
        }

        /// <summary>The server's value: the local one is kept, and the server owns the value from now on.</summary>
        internal void SetFromServer(object value)
        {
            if (localIsOwner)
            {
                LocalBaseValue = _boxedValue;
                localIsOwner = false;
            }
            BoxedValue = value;
        }
    }
}
