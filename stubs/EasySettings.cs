// Stand-in for EasySettings, the library that adds a mod's tab to the game's settings menu. The tab
// keeps the controls that a mod adds; a control bound to a setting writes it when its value changes.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine.Events;

namespace Nessie.ATLYSS.EasySettings
{
    public static class Settings
    {
        // The tab that holds the controls of mods.
        public static SettingsTab ModTab { get; } = new SettingsTab();
    }

    public class SettingsControl
    {
        public SettingsControl(string label)
        {
            Label = label;
        }

        public string Label { get; }
    }

    public class SettingsControl<T> : SettingsControl
    {
        public SettingsControl(string label, T value) : base(label)
        {
            Value = value;
        }

        public T Value { get; private set; }
        public UnityEvent<T> OnValueChanged { get; } = new UnityEvent<T>();

        // The player changes the control.
        public void SetValue(T value)
        {
            Value = value;
            OnValueChanged.Invoke(value);
        }
    }

    public class SettingsDropdown : SettingsControl<int>
    {
        public SettingsDropdown(string label, string[] options, int index) : base(label, index)
        {
            Options = options;
        }

        public string[] Options { get; }
    }

    public class SettingsTab
    {
        public List<SettingsControl> Controls { get; } = new List<SettingsControl>();

        public SettingsControl AddHeader(string label) => Add(new SettingsControl(label));

        public SettingsControl<bool> AddToggle(ConfigEntry<bool> entry) => Bound(entry, v => v, v => v);

        public SettingsControl<float> AddSlider(ConfigEntry<float> entry) => Bound(entry, v => v, v => v);

        public SettingsControl<float> AddAdvancedSlider(ConfigEntry<int> entry) => Bound(entry, v => (float)v, v => (int)Math.Round(v));

        public SettingsDropdown AddDropdown(string label, string[] options, int index) => Add(new SettingsDropdown(label, options, index));

        private SettingsControl<TControl> Bound<TControl, TSetting>(ConfigEntry<TSetting> entry, Func<TSetting, TControl> show, Func<TControl, TSetting> write)
        {
            var control = Add(new SettingsControl<TControl>(entry.Definition.Key, show(entry.Value)));
            control.OnValueChanged.AddListener(v => entry.Value = write(v));
            return control;
        }

        private T Add<T>(T control) where T : SettingsControl
        {
            Controls.Add(control);
            return control;
        }
    }
}
