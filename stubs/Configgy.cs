// Stand-in for Configgy, the settings-menu library, which no registry serves: a small working replacement. Build
// registers the calling assembly's static [Configgable] fields as the menu's entries, and the menu changes an entry
// by its display name from text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Configgy
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ConfiggableAttribute : Attribute
    {
        public string DisplayName { get; }

        /// <summary>
        /// Only the display name is kept; Configgy uses the path, order and description to place
        /// and describe the entry in its menu.
        /// </summary>
        public ConfiggableAttribute(string path = "", string displayName = null, int orderInList = 0, string description = null)
        {
            DisplayName = displayName;
        }
    }

    public abstract class ConfigValueElement
    {
        internal abstract bool SetFromText(string text);
    }

    public class ConfigToggle : ConfigValueElement
    {
        public bool Value { get; private set; }
        public ConfigToggle(bool defaultValue) => Value = defaultValue;

        internal override bool SetFromText(string text)
        {
            if (!bool.TryParse(text, out var value))
                return false;
            Value = value;
            return true;
        }
    }

    public class ConfigDropdown<T> : ConfigValueElement
    {
        readonly T[] values;
        readonly string[] names;
        int index;

        public T Value => values[index];

        public ConfigDropdown(T[] values, string[] names = null, int defaultIndex = 0)
        {
            this.values = values;
            this.names = names ?? values.Select(v => v.ToString()).ToArray();
            index = defaultIndex;
        }

        internal override bool SetFromText(string text)
        {
            int i = Array.IndexOf(names, text);
            if (i < 0)
                return false;
            index = i;
            return true;
        }
    }

    public class IntegerSlider : ConfigValueElement
    {
        readonly int min, max;
        public int Value { get; private set; }

        public IntegerSlider(int defaultValue, int min, int max)
        {
            Value = defaultValue;
            this.min = min;
            this.max = max;
        }

        internal override bool SetFromText(string text)
        {
            if (!int.TryParse(text, out var value))
                return false;
            Value = Math.Max(min, Math.Min(max, value));
            return true;
        }
    }

    public class ConfigBuilder
    {
        readonly Dictionary<string, ConfigValueElement> entries = new Dictionary<string, ConfigValueElement>();

        public ConfigBuilder(string guid, string menuName) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Build()
        {
            const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var field in Assembly.GetCallingAssembly().GetTypes().SelectMany(t => t.GetFields(statics)))
            {
                var attribute = field.GetCustomAttribute<ConfiggableAttribute>();
                if (attribute != null)
                    entries[attribute.DisplayName] = (ConfigValueElement)field.GetValue(null);
            }
        }

        /// <summary>The menu: sets the entry of that display name from text; says what is wrong, or null.</summary>
        public string Set(string displayName, string text)
        {
            if (!entries.TryGetValue(displayName, out var entry))
                return "no setting named \"" + displayName + "\"; the settings: " + string.Join(", ", entries.Keys);
            return entry.SetFromText(text) ? null : "\"" + text + "\" is not a value of " + displayName;
        }
    }
}
