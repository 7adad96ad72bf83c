/*
 * Typed wrapper over a boxed synced value, where Value casts to and from the base's boxed store.
 */
using JetBrains.Annotations;

namespace ServerSync
{
    [PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public T Value
        {
            get => (T)BoxedValue;
            set => BoxedValue = value;
        }

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority)
        {
            Value = value;
        }

        /// <summary>
        /// When the local side owns the value, it is written through Value. Otherwise it is kept
        /// only as LocalBaseValue.
        /// </summary>
        public void AssignLocalValue(T value)
        {
            if (localIsOwner)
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
