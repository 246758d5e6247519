using System;
using System.Collections;
using System.IO;
using System.Xml.Linq;

namespace Dorbefen.FlexProfiles.Support.Properties
{
    // The settings in Settings.xml beside the program: one element for each setting, and the
    // repeatable path elements with an optional label attribute. An absent setting is null or false.
    public sealed class Settings
    {
        /// <summary>
        /// Loaded once, on first use of Settings. A missing file gives all nulls and falses; a
        /// malformed one makes every access throw.
        /// </summary>
        public static Settings Default { get; } = Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml"));

        public string UserFolderPlaceholder { get; set; }

        public string ProfileConfigurationPath { get; set; }

        public string ProfileConfigurationPathManaged { get; set; }

        public string ProfileConfigurationPathUnmanaged { get; set; }

        // Key: a path that holds the placeholder; value: its label, or null.
        public Hashtable ProfileArchivePath { get; set; }

        public Hashtable ProfileArchiveBackupPath { get; set; }

        public Hashtable LogFilePath { get; set; }

        public bool AllowMultiSelectManaged { get; set; }

        public bool AllowEditArchiveManaged { get; set; }

        public bool AllowExploreManaged { get; set; }

        public bool AllowForcedDebugLoggingManaged { get; set; }

        public bool DisableAclUpdateManaged { get; set; }

        public bool OwnershipWorkaroundManaged { get; set; }

        public bool DisallowAllLabelsManaged { get; set; }

        private static Settings Load(string file)
        {
            XElement root = File.Exists(file) ? XDocument.Load(file).Root : new XElement("settings");
            string Text(string name) => (string)root.Element(name);
            // Accepts true, false, 1 or 0 in any case; any other text throws.
            bool Flag(string name) => (bool?)root.Element(name) ?? false;
            Hashtable Paths(string name)
            {
                // Stays null when no element is present, so callers get null rather than an empty
                // table.
                Hashtable paths = null;
                foreach (XElement element in root.Elements(name))
                {
                    paths = paths ?? new Hashtable();
                    // Paths are trimmed and labels are not. A repeated path keeps its last label,
                    // and a missing label gives null.
                    paths[element.Value.Trim()] = (string)element.Attribute("label");
                }

                return paths;
            }

            return new Settings
            {
                UserFolderPlaceholder = Text("userFolderPlaceholder"),
                ProfileConfigurationPath = Text("profileConfigurationPath"),
                ProfileConfigurationPathManaged = Text("profileConfigurationPathManaged"),
                ProfileConfigurationPathUnmanaged = Text("profileConfigurationPathUnmanaged"),
                ProfileArchivePath = Paths("profileArchivePath"),
                ProfileArchiveBackupPath = Paths("profileArchiveBackupPath"),
                LogFilePath = Paths("logFilePath"),
                AllowMultiSelectManaged = Flag("allowMultiSelectManaged"),
                AllowEditArchiveManaged = Flag("allowEditArchiveManaged"),
                AllowExploreManaged = Flag("allowExploreManaged"),
                AllowForcedDebugLoggingManaged = Flag("allowForcedDebugLoggingManaged"),
                DisableAclUpdateManaged = Flag("disableAclUpdateManaged"),
                OwnershipWorkaroundManaged = Flag("ownershipWorkaroundManaged"),
                DisallowAllLabelsManaged = Flag("disallowAllLabelsManaged")
            };
        }
    }
}
