using System;
using System.IO;

namespace Dorbefen.FlexProfiles.ManagementConsole.PredefinedSettings
{
    // An application's .ini on the configuration share: Title and OsSpecific in [Settings].
    public class FlexConfigurationFile
    {
        public FlexConfigurationFile(string path)
        {
            string section = null;
            // Keys outside [Settings] are ignored, and a repeated key overrides the earlier one. A
            // missing file throws.
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                // equals must be above 0 so that a line starting with '=' has no key and is
                // skipped.
                int equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2).Trim();
                }
                else if (equals > 0 && string.Equals(section, "Settings", StringComparison.OrdinalIgnoreCase))
                {
                    string key = text.Substring(0, equals).Trim();
                    string value = text.Substring(equals + 1).Trim();
                    if (string.Equals(key, "Title", StringComparison.OrdinalIgnoreCase))
                    {
                        Title = value.Length > 0 ? value : null;
                    }
                    else if (string.Equals(key, "OsSpecific", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only "1" or "true", in any case, give true; any other value gives false.
                        IsOsSpecific = value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
        }

        public string Title { get; }

        public bool IsOsSpecific { get; }
    }
}
