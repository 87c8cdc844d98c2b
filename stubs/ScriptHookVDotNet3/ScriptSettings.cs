// Stands in for the game with ScriptHookVDotNet: its settings file, [SECTION] and key=value lines, read and written for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GTA
{
    public class ScriptSettings
    {
        private readonly string path;
        private readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();

        private ScriptSettings(string path)
        {
            this.path = path;
        }

        public static ScriptSettings Load(string path)
        {
            ScriptSettings settings = new ScriptSettings(path);
            string section = "";
            // A missing file throws here, while ScriptHookVDotNet's Load gives empty settings.
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                int split = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]")) section = text.Substring(1, text.Length - 2);
                else if (split > 0) settings.SetValue(section, text.Substring(0, split).Trim(), text.Substring(split + 1).Trim());
            }
            return settings;
        }

        /// <summary>
        /// A missing key, or text that does not convert to T, gives the default.
        /// </summary>
        public T GetValue<T>(string section, string name, T defaultValue)
        {
            Dictionary<string, string> values;
            string text;
            if (!sections.TryGetValue(section, out values) || !values.TryGetValue(name, out text)) return defaultValue;
            try
            {
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                return defaultValue;
            }
        }

        public void SetValue<T>(string section, string name, T value)
        {
            if (!sections.ContainsKey(section)) sections[section] = new Dictionary<string, string>();
            sections[section][name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the whole file from the values this object holds.
        /// </summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> section in sections)
            {
                text.Append("[" + section.Key + "]\n");
                foreach (KeyValuePair<string, string> value in section.Value) text.Append(value.Key + "=" + value.Value + "\n");
            }
            File.WriteAllText(path, text.ToString());
        }
    }
}
