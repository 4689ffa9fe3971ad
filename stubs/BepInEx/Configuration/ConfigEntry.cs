// Stand-in for BepInEx's ConfigEntry<T> (mod loader): a typed setting whose value is clamped and saved on change.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                // This stub raises the event with the entry and EventArgs.Empty; BepInEx relays
                // the config file's event, whose args are SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile?.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
