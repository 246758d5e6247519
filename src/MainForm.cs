/*
 * The main window of a helpdesk tool that finds users under the configured profile archive paths
 * and, for a chosen user, lists per-application profile archives and their timestamped backups, so
 * an operator can reset, restore, edit or browse them and open log files. Searching fills the user
 * list through FindProfileArchivePaths on a background worker. Selecting a user first fills in
 * backup and log paths on its ProfileTag (UpdateProfileTag), then ToggleFilesBinding builds one
 * row per application, matched against a configuration .ini through the GetConfigFromArchive
 * cache. Long-running work runs on BackgroundWorkers behind a modal ProgressDialog that stays
 * invisible until its first timer tick, and every reset, restore or edit reloads the file list
 * when it finishes.
 */
using ComponentFactory.Krypton.Toolkit;
using Dorbefen.FlexProfiles.ManagementConsole;
using Dorbefen.FlexProfiles.ManagementConsole.PredefinedSettings;
using Dorbefen.FlexProfiles.Support.Properties;
using Dorbefen.FlexProfiles.SelfSupport.Model;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Windows.Forms;

namespace Dorbefen.FlexProfiles.Support
{
    /// <summary>
    /// All state is owned by the UI thread except lvis and CurrentlySelectedUser, which the
    /// ToggleFilesBinding worker fills before its completion handler reads them, and the config
    /// cache, which that worker also fills. Settings.Default supplies the paths, as hashtables
    /// mapping a path pattern to a label, and the feature switches.
    /// </summary>
    public class MainForm : KryptonForm
    {
        private const string DEFAULT_STRING = default;

        /// <summary>
        /// Combo entry that disables label filtering. ToggleFoldersBinding also falls back to it
        /// when the combo has no selection, which is the case whenever InitializeLabelsCombo hides
        /// the combo, so then every configured path is searched.
        /// </summary>
        private const string LABEL_DEFAULT = "<ALL>";

        /// <summary>
        /// Second format tried by GetStringFromDateTime, only after PARSE_FORMAT_DATETIME fails; a
        /// match yields a date-only string.
        /// </summary>
        private const string PARSE_FORMAT_DATE = "yyyy-MM-dd 999999";

        /// <summary>
        /// Expected shape of the timestamp at the end of a backup file name: a dashed date, a space
        /// and six time digits, read with the invariant culture.
        /// </summary>
        private const string PARSE_FORMAT_DATETIME = "yyyy-MM-dd HHmmss";

        /// <summary>
        /// Subfolder of the configuration share (ConfigPath) where each application's .ini and
        /// optional .ico are looked up.
        /// </summary>
        private const string PATH_GENERAL = "general";

        /// <summary>
        /// Serves two purposes: it is appended to a backup base name to build a search pattern, and
        /// its length of 18 characters (leading space included) is cut from the end of a backup
        /// name to split base name and timestamp. For a backup "Office &lt;stamp&gt;.zip" the name
        /// without extension loses its last 18 characters and leaves "Office".
        /// </summary>
        private const string WILDCARD_DATETIME = " ????-??-?? ??????";

        /// <summary>
        /// Matches backup files: at least one name character, then the timestamp block, then .zip.
        /// </summary>
        private const string WILDCARD_ANY_BACKUP_ZIP = "?* ????-??-?? ??????.zip";

        /// <summary>
        /// Matches every profile archive with a non-empty name in the archive folder.
        /// </summary>
        private const string WILDCARD_ANY_ZIP = "?*.zip";

        /// <summary>
        /// Status logs looked for in the same folder as the configured log file and offered in the
        /// View Log menu next to it.
        /// </summary>
        private const string WILDCARD_ANY_SYNC_LOG = "FlexSyncToolStatus-*.log";

        private IContainer components;

        private KryptonButton SearchButton;

        private KryptonPanel FilePanel;

        /// <summary>
        /// Rows are built in ToggleFilesBinding. Subitem 1 holds the archive size and subitem 2 the
        /// backup size, each with the byte count as a long in Tag for numeric sorting. Subitem 3
        /// holds the OS label, and each row's Tag is an ArchiveTag.
        /// </summary>
        private EmptyListView FileList;

        private KryptonLabel TotalSizeLabel;

        private KryptonTextBox FileSearchBox;

        private KryptonTextBox FolderSearchBox;

        private ErrorProvider ErrorProvider;

        private KryptonButton RefreshButton;

        private KryptonSplitContainer SplitContainer;

        private KryptonButton ResetButton;

        /// <summary>
        /// Its drop-down is rebuilt from the file system each time it opens
        /// (OnRestoreButtonDropDown).
        /// </summary>
        private KryptonDropButton RestoreButton;

        private ImageList IconList;

        private KryptonComboBox LabelCombo;

        private ColumnHeader FileSpecialColumn;

        private KryptonPanel PersonalizationPanel;

        private KryptonContextMenu RestoreButtonMenu;

        private KryptonContextMenu ViewLogButtonMenu;

        private KryptonPanel FolderPanel;

        private KryptonPanel LabelPanel;

        private KryptonPanel FolderSearchPanel;

        private KryptonPanel FolderListPanel;

        /// <summary>
        /// Items are KryptonListItems whose Tag is either a ProfileTag or an error message string
        /// for a user name found under more than one archive path.
        /// </summary>
        private KryptonListBox FolderList;

        /// <summary>
        /// Enabled only when ToggleFilesBinding finds at least one log file. Its menu's first entry
        /// holds all log items, which OnViewLogItemClick reads.
        /// </summary>
        private KryptonDropButton LogViewButton;

        /// <summary>
        /// Maps a relative archive path such as "Apps\Office.zip" to its ConfigTag, ignoring case.
        /// A null value is stored too, so an archive without a readable .ini is not looked up again
        /// until InitializeCacheAndIcons clears the cache.
        /// </summary>
        private readonly Hashtable cache = new Hashtable(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Complete, unfiltered row list for the selected user. The file search box copies matching
        /// rows from it into FileList, so filtering never loses rows.
        /// </summary>
        private readonly List<ListViewItem> lvis = new List<ListViewItem>();

        /// <summary>
        /// Right-click menu for FileList, rebuilt on each click. It is added to components in the
        /// constructor so it is disposed with the form.
        /// </summary>
        private readonly ContextMenu menu = new ContextMenu();

        private readonly ContextMenu menu2 = new ContextMenu();

        /// <summary>
        /// Set by the ToggleFilesBinding worker to the user whose files were last loaded; passed to
        /// LogViewer.
        /// </summary>
        private string CurrentlySelectedUser { get; set; }

        /// <summary>
        /// Token in configured path patterns that stands for a user folder name; FindBackupPath and
        /// FindLogFilePath replace it with the user name.
        /// </summary>
        private static string UserFolderPlaceholder => Settings.Default.UserFolderPlaceholder;

        public MainForm()
        {
            // The container is created before InitializeComponent so the two context menus are in
            // it; InitializeComponent only creates one when none exists.
            components = new System.ComponentModel.Container();
            components.Add(menu);
            components.Add(menu2);
            // DPIHelper.Configure runs before the controls are created and DPIHelper.Initialize
            // after, so both calls stay around InitializeComponent.
            Dorbefen.FlexProfiles.ManagementConsole.WinFormHelpers.DPIHelper.Configure(this);
            InitializeComponent();
            Dorbefen.FlexProfiles.ManagementConsole.WinFormHelpers.DPIHelper.Initialize(this);

            ushort iIndex = 0;
            // The icon associated with the running assembly's file becomes the window icon.
            using (Icon icon = Icon.FromHandle(SafeNativeMethods.ExtractAssociatedIcon(NativeMethods.NullHandleRef, Assembly.GetExecutingAssembly().Location, ref iIndex)))
            {
                Icon = icon;
            }

            // Minimum pane widths keep both the user list and the file list usable when the
            // splitter is dragged.
            SplitContainer.Panel1MinSize = 120;
            SplitContainer.Panel2MinSize = 280;

            // Starts sorted by title ascending with the same comparer that OnFileListColumnClick
            // uses for column 0, so the first title click toggles to descending.
            FileList.ListViewItemSorter = new ColumnTextComparer(0, SortOrder.Ascending, ConfigNameComparer.Compare);
            FileList.SetSortIcon(0, SortOrder.Ascending);

            // Loads the default image at index 0 before any row is built, because every row falls
            // back to ImageIndex 0.
            InitializeCacheAndIcons();
            // May raise OnLabelComboSelectedIndexChanged while the form is still being
            // constructed, when it selects index 0.
            InitializeLabelsCombo();

            // Stays disabled until a user's files are loaded; the ToggleFilesBinding completion
            // handler sets it to the enable flag it was called with.
            PersonalizationPanel.Enabled = false;

            FileList.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
            // Ctrl+A in ProcessCmdKey selects all rows only when this setting allows multiple
            // selection.
            FileList.MultiSelect = Settings.Default.AllowMultiSelectManaged;

            Text = "EvteTo Dynamic Environment Manager Helpdesk Support Tool";
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Needs the window handle, so it runs only once the handle exists.
            AboutBox.AddMenuItem(Handle);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Each message gets default processing first and is then handed to AboutBox.
            AboutBox.ProcessMessage(m);
        }

        /// <summary>
        /// Runs on a worker started by UpdateProfileTag. For every backup path setting accepted by
        /// the predicate, it substitutes the user name for the placeholder and keeps the single
        /// resulting folder that exists. The offset is that folder's segment count, so slicing a
        /// backup file path at it leaves the path relative to the backup folder. Each exception
        /// becomes a message box in UpdateProfileTag.
        /// </summary>
        private static void FindBackupPath(Predicate<DictionaryEntry> predicate, ProfileTag tag)
        {
            // Cleared first so a path found for a previously selected user is not kept when
            // nothing matches now.
            tag.ProfileArchiveBackupPath = null;
            Hashtable profileArchiveBackupPath = Settings.Default.ProfileArchiveBackupPath;
            if (profileArchiveBackupPath == null)
            {
                return;
            }

            foreach (DictionaryEntry item in profileArchiveBackupPath.Where(predicate))
            {
                string key = (string)item.Key;
                string text = key.Replace(UserFolderPlaceholder, tag.UserName);
                // If Replace changed nothing, the key has no placeholder and would name the same
                // folder for every user.
                if (string.Compare(key, text) == 0)
                {
                    throw new ArgumentException(string.Format("'{0}' is not a valid '\u003cprofileArchiveBackupPath\u003e' setting ('{1}' placeholder is missing).\r\n\r\nNo backups will be displayed.", key, UserFolderPlaceholder));
                }

                if (Directory.Exists(text))
                {
                    // Two configured patterns that both resolve to existing folders for this user
                    // are rejected as ambiguous.
                    if (tag.ProfileArchiveBackupPath != null)
                    {
                        throw new ArgumentException(string.Format("Profile archive folder '{0}' matches multiple profile archive backup paths:\r\n\r\n\t'{1}'\r\n\t'{2}'\r\n\r\nNo backups will be displayed.", tag.UserName, tag.ProfileArchiveBackupPath, text));
                    }

                    // The backup path must carry the same label as the archive path the user was
                    // found under. This matters when "<ALL>" is selected, because the predicate
                    // then accepts every label.
                    if (!object.Equals(tag.Label, item.Value))
                    {
                        throw new ArgumentException(string.Format("Profile archive folder '{0}' has label '{1}'.\r\n\r\nMatching profile archive backup path '{2}' has label '{3}'.\r\n\r\nNo backups will be displayed.", tag.UserName, tag.Label, text, item.Value as string));
                    }

                    tag.ProfileArchiveBackupPath = text;
                    tag.ProfileArchiveBackupOffset = PathHelper.SplitPath(text).Length;
                }
            }
        }

        /// <summary>
        /// Works like FindBackupPath, but the entries name a log file, so only its parent folder
        /// has to exist. The offset is one less than the segment count, which makes it the index of
        /// the file name. The file path is then turned into a wildcard pattern so numbered variants
        /// also match.
        /// </summary>
        private static void FindLogFilePath(Predicate<DictionaryEntry> predicate, ProfileTag tag)
        {
            tag.LogPath = null;
            Hashtable logFilePath = Settings.Default.LogFilePath;
            if (logFilePath == null)
            {
                return;
            }

            foreach (DictionaryEntry item in logFilePath.Where(predicate))
            {
                string key = (string)item.Key;
                string text = key.Replace(UserFolderPlaceholder, tag.UserName);
                if (string.Compare(key, text) == 0)
                {
                    throw new ArgumentException(string.Format("'{0}' is not a valid '\u003clogFilePath\u003e' setting ('{1}' placeholder is missing).\r\n\r\nNo log files will be displayed.", key, UserFolderPlaceholder));
                }

                if (Directory.Exists(Path.GetDirectoryName(text)))
                {
                    if (tag.LogPath != null)
                    {
                        throw new ArgumentException(string.Format("Profile archive folder '{0}' matches multiple log file paths:\r\n\r\n\t'{1}'\r\n\t'{2}'\r\n\r\nNo log files will be displayed.", tag.UserName, tag.LogPath, text));
                    }

                    if (!object.Equals(tag.Label, item.Value))
                    {
                        throw new ArgumentException(string.Format("Profile archive folder '{0}' has label '{1}'.\r\n\r\nMatching log file path '{2}' has label '{3}'.\r\n\r\nNo log files will be displayed.", tag.UserName, tag.Label, text, item.Value as string));
                    }

                    tag.LogPath = text;
                    tag.LogOffset = PathHelper.SplitPath(text).Length - 1;
                }
            }

            // Inserts "*" before the extension: a configured "...\Sync.log" becomes
            // "...\Sync*.log", which matches Sync.log as well as rotated files that share its
            // prefix.
            if (tag.LogPath != null)
            {
                string directoryName = Path.GetDirectoryName(tag.LogPath);
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(tag.LogPath);
                string extension = Path.GetExtension(tag.LogPath);
                tag.LogPath = Path.Combine(directoryName, fileNameWithoutExtension + "*" + extension);
            }
        }

        /// <summary>
        /// Lazy iterator: the settings are read and every exception is raised only while the caller
        /// enumerates, which happens on the ToggleFoldersBinding worker. Each configured path is
        /// split around its first segment that contains the placeholder. Folders under the part
        /// before that segment are users, and the part after it is appended to each user folder.
        /// </summary>
        private IEnumerable<ProfileTag> FindProfileArchivePaths(Predicate<DictionaryEntry> predicate, string search)
        {
            Hashtable profileArchivePath = Settings.Default.ProfileArchivePath;
            if (profileArchivePath == null)
            {
                yield break;
            }

            foreach (DictionaryEntry entry in profileArchivePath.Where(predicate))
            {
                string configuredPath = (string)entry.Key;
                string[] segments = PathHelper.SplitPath(configuredPath);
                // Only the position of this segment is used; any other text in the same segment
                // plays no part in the folder pattern built below.
                int placeholderIndex = Array.FindIndex(segments, (string el) => el.IndexOf(UserFolderPlaceholder) != -1);
                if (placeholderIndex == -1)
                {
                    throw new ArgumentException($"'{configuredPath}' is not a valid '\u003cprofileArchivePath\u003e' setting ('{UserFolderPlaceholder}' placeholder is missing).");
                }

                // For "D:\Profiles\<placeholder>\Archives", root becomes "D:\Profiles" and must
                // exist, otherwise the setting is reported as invalid.
                string root = PathHelper.CombinePath(segments.Slice(0, placeholderIndex));
                if (!Directory.Exists(root))
                {
                    throw new ArgumentException($"'{configuredPath}' is not a valid '\u003cprofileArchivePath\u003e' setting (folder '{root}' does not exist).");
                }

                // The search text becomes a wildcard on the folder name ("*user*"), so only
                // folders containing it are listed. OnFolderSearchBoxValidating keeps path
                // separators out of this text.
                root = !string.IsNullOrEmpty(search) ? Path.Combine(root, "*" + search + "*") : Path.Combine(root, "*");
                string personalizationSuffix = placeholderIndex < segments.Length - 1 ? PathHelper.CombinePath(segments.Slice(placeholderIndex + 1)) : null;
                foreach (string folderPath in PathHelper.GetMatchingFolders(root))
                {
                    string userName = Path.GetFileName(folderPath);
                    string path = folderPath;
                    if (personalizationSuffix != null)
                    {
                        path = Path.Combine(path, personalizationSuffix);
                    }

                    // ProfileArchiveOffset is the segment count of the configured pattern.
                    // ToggleFilesBinding cuts that many leading segments from each archive file
                    // path to get the path relative to the archive folder.
                    yield return new ProfileTag
                    {
                        Label = (string)entry.Value,
                        ProfileArchivePath = path,
                        ProfileArchiveOffset = segments.Length,
                        UserName = userName
                    };
                }
            }
        }

        /// <summary>
        /// Returns the first non-empty of three settings. It throws when all are empty, and because
        /// GetConfigFromArchive reads it outside its try block, that error reaches the file list
        /// worker and is shown to the user.
        /// </summary>
        public static string ConfigPath
        {
            get
            {
                string text = Settings.Default.ProfileConfigurationPath;
                if (string.IsNullOrEmpty(text))
                {
                    text = Settings.Default.ProfileConfigurationPathManaged;
                }

                if (string.IsNullOrEmpty(text))
                {
                    text = Settings.Default.ProfileConfigurationPathUnmanaged;
                }

                if (string.IsNullOrEmpty(text))
                {
                    throw new InvalidOperationException("The EvteTo DEM configuration share path is not configured. Please contact your system administrator or consult the documentation.");
                }

                return text;
            }
        }

        /// <summary>
        /// Maps a relative archive path to the matching .ini under the general folder:
        /// "Apps\Office.zip" becomes "&lt;ConfigPath&gt;\general\Apps\Office.ini". The result is
        /// computed once per path and cached, null included, so archives without a readable
        /// configuration are skipped every time they are listed.
        /// </summary>
        private ConfigTag GetConfigFromArchive(string archive)
        {
            if (archive == null)
            {
                return null;
            }

            if (!cache.ContainsKey(archive))
            {
                string path = Path.Combine(ConfigPath, PATH_GENERAL);
                ConfigTag configTag = null;
                try
                {
                    string config = Path.Combine(path, Path.ChangeExtension(archive, ".ini"));
                    if (PathHelper.FileExists(config))
                    {
                        FlexConfigurationFile flexConfigurationFile = new FlexConfigurationFile(config);
                        // Without a title in the .ini, the file name without extension is shown
                        // instead.
                        string title = flexConfigurationFile.Title ?? Path.GetFileNameWithoutExtension(config);
                        string ico = Path.ChangeExtension(config, ".ico");
                        if (PathHelper.FileExists(ico))
                        {
                            try
                            {
                                using (Icon icon = new Icon(ico))
                                {
                                    // The icon is stored under its full path, which ConfigTag.Ico
                                    // keeps as the ImageKey of every row for this application.
                                    IconList.Images.Add(ico, icon);
                                }
                            }
                            catch
                            {
                                // An .ico that cannot be loaded is treated like a missing one, and
                                // the row keeps the default image at index 0.
                                ico = null;
                            }
                        }
                        else
                        {
                            ico = null;
                        }

                        configTag = new ConfigTag
                        {
                            Config = config,
                            ConfigOffset = PathHelper.SplitPath(path).Length,
                            Ico = ico,
                            IsOsSpecific = flexConfigurationFile.IsOsSpecific,
                            Title = title
                        };
                    }
                }
                catch
                {
                }

                cache[archive] = configTag;
            }

            return (ConfigTag)cache[archive];
        }

        /// <summary>
        /// Parses a timestamp cut from a backup name and formats it with the current culture's long
        /// date and time for menus and prompts. On failure it returns null and sets failed, which
        /// the menu builders use to skip that backup.
        /// </summary>
        private static string GetStringFromDateTime(string datetime, out bool failed)
        {
            failed = false;
            if (DateTime.TryParseExact(datetime, PARSE_FORMAT_DATETIME, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
            {
                return result.ToLongDateString() + " " + result.ToLongTimeString();
            }

            if (DateTime.TryParseExact(datetime, PARSE_FORMAT_DATE, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result.ToLongDateString();
            }

            failed = true;
            return null;
        }

        /// <summary>
        /// Formats a byte count with the native StrFormatKBSize into a 64-character buffer. The
        /// string is trimmed because the buffer's unused tail holds NUL characters.
        /// </summary>
        public static string GetStringFromKBSize(long size)
        {
            char[] array = new char[64];
            NativeMethods.StrFormatKBSize(size, array, (uint)array.Length);
            return new string(array).Trim('\0', ' ', '\t', '\n');
        }

        /// <summary>
        /// Text for the "Specific for OS" column. UNDEFINED gives an empty cell, and a value
        /// without its own case falls back to its enum name.
        /// </summary>
        private static string GetStringFromVersion(Version version)
        {
            return version switch
            {
                Version.UNDEFINED => string.Empty,
                Version.WINXP => "WinXP",
                Version.WIN2003 => "Win2003",
                Version.WINVISTA => "WinVista",
                Version.WIN2008 => "Win2008",
                Version.WIN7 => "Win7",
                Version.WIN2008R2 => "Win2008r2",
                Version.WIN8 => "Win8",
                Version.WIN2012 => "Win2012",
                Version.WIN81 => "Win81",
                Version.WIN2012R2 => "Win2012r2",
                Version.WIN10 => "Win10",
                Version.WIN2016 => "Win2016",
                Version.WIN2019 => "Win2019",
                Version.WIN11 => "Win11",
                Version.WIN2022 => "Win2022",
                _ => version.ToString(),
            };
        }

        /// <summary>
        /// Clears the cache and the image list together, because cached ConfigTags refer to image
        /// keys. Re-adding the embedded default image puts it back at index 0.
        /// </summary>
        private void InitializeCacheAndIcons()
        {
            cache.Clear();
            IconList.Images.Clear();
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dorbefen.FlexProfiles.Support.Default.png");
            using Image value = Image.FromStream(stream);
            IconList.Images.Add(value);
        }

        /// <summary>
        /// Returns a tag only for exactly one selected row; with none or several selected it
        /// returns null, so single-item actions do nothing.
        /// </summary>
        private ArchiveTag GetArchiveTagForSelectedFile()
        {
            ArchiveTag result = null;
            if (FileList.SelectedItems.Count == 1)
            {
                ListViewItem listViewItem = FileList.SelectedItems[0];
                if (listViewItem.Tag != null)
                {
                    result = (ArchiveTag)listViewItem.Tag;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs on a worker. The archive's access rules are read before Save and written back
        /// afterwards with UpdateAcl, unless ACL updates are disabled in settings.
        /// </summary>
        private void SaveEditedProfileArchive(string archive, ProfileArchive profileArchive)
        {
            if (Settings.Default.DisableAclUpdateManaged)
            {
                profileArchive.Save(archive);
                return;
            }

            FileSecurity fileSecurity = File.GetAccessControl(archive, AccessControlSections.Access);
            profileArchive.Save(archive);
            UpdateAcl(archive, fileSecurity);
        }

        private void ResetProfileArchive(string archive)
        {
            ResetOrRestoreProfileArchive(archive, null);
        }

        private void RestoreProfileArchive(string archive, string backup)
        {
            ResetOrRestoreProfileArchive(archive, backup);
        }

        /// <summary>
        /// Runs on a worker. With the ownership workaround enabled, the archive is handled by
        /// renaming files. Otherwise a reset deletes the archive and a restore copies the backup
        /// over it. In both cases a .flag file is written next to the archive. Access rules come
        /// from the old archive on a reset and from the backup on a restore, and are applied to the
        /// flag file and, on a restore, to the archive.
        /// </summary>
        private void ResetOrRestoreProfileArchive(string archive, string backup)
        {
            if (Settings.Default.OwnershipWorkaroundManaged)
            {
                ResetOrRestoreProfileArchiveWithOwnershipWorkaround(archive, backup);
                return;
            }

            bool copyAcl = !Settings.Default.DisableAclUpdateManaged;
            FileSecurity fileSecurity = null;
            FileInfo fileInfo = new FileInfo(archive);
            if (fileInfo.Exists)
            {
                if (copyAcl && string.IsNullOrEmpty(backup))
                {
                    // Captured before the delete below, because the file is gone afterwards. When
                    // the archive does not exist, no rules are captured and the flag file keeps
                    // the ones it is created with.
                    fileSecurity = fileInfo.GetAccessControl(AccessControlSections.Access);
                }

                // On a reset the archive is deleted. A restore copies the backup over it further
                // down, so the archive stays when the backup cannot be copied.
                if (string.IsNullOrEmpty(backup))
                {
                    fileInfo.Delete();
                }
            }
            else
            {
                // Creates the folder so that the copy of a backup into a place that has no
                // archive, and the flag file written below, both succeed.
                Directory.CreateDirectory(Path.GetDirectoryName(archive));
            }

            if (!string.IsNullOrEmpty(backup))
            {
                if (copyAcl)
                {
                    fileSecurity = File.GetAccessControl(backup, AccessControlSections.Access);
                }

                File.Copy(backup, archive, overwrite: true);
                // The restored archive gets the current time as its last write time instead of the
                // backup's.
                File.SetLastWriteTime(archive, DateTime.Now);
            }

            string text = archive + ".flag";
            File.WriteAllText(text, "# This file is used by EvteTo DEM - DO NOT REMOVE\n");
            if (copyAcl && fileSecurity != null)
            {
                UpdateAcl(text, fileSecurity);
                if (!string.IsNullOrEmpty(backup))
                {
                    UpdateAcl(archive, fileSecurity);
                }
            }
        }

        /// <summary>
        /// Renames the archive to its .flag name, replacing an older flag file. A reset ends there.
        /// A restore then moves the backup into the archive's place. Unlike the normal path, it
        /// refuses to run when the archive does not exist.
        /// </summary>
        private static void ResetOrRestoreProfileArchiveWithOwnershipWorkaround(string archive, string backup)
        {
            if (!File.Exists(archive))
            {
                throw new InvalidOperationException("Restoring from a profile archive backup is only possible if the profile archive itself exists.");
            }

            string text = archive + ".flag";
            if (File.Exists(text))
            {
                File.Delete(text);
            }

            File.Move(archive, text);

            if (!string.IsNullOrEmpty(backup))
            {
                // The backup is moved rather than copied, so the restored backup is gone from the
                // backup folder afterwards. When it cannot be moved, the current archive is moved
                // back from the flag file.
                try
                {
                    File.Move(backup, archive);
                }
                catch
                {
                    File.Move(text, archive);
                    throw;
                }

                File.SetLastWriteTime(archive, DateTime.Now);
            }
        }

        /// <summary>
        /// With SetAccessRuleProtection(true, true), the captured rules are applied as explicit
        /// rules and inheritance from the parent folder is blocked, so the target ends up with the
        /// same effective rules as the source.
        /// </summary>
        private void UpdateAcl(string fileName, FileSecurity acl)
        {
            try
            {
                acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: true);
                File.SetAccessControl(fileName, acl);
            }
            catch (Exception ex)
            {
                // This runs on a background worker, whose completion shows the error as a failure.
                throw new InvalidOperationException(string.Format("Error copying NTFS permissions:\r\n\r\n{0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Finds the last "-win" in the file name, ignoring case, and parses the text after the
        /// hyphen as a Version. "Apps\Office-Win10.zip" returns "Apps\Office.zip" with version
        /// WIN10. When the text does not parse, as for "-window", the path comes back unchanged
        /// with UNDEFINED.
        /// </summary>
        private static string StripVersionSuffix(string path, out Version version)
        {
            version = Version.UNDEFINED;
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);
            int suffixIndex = fileNameWithoutExtension.LastIndexOf("-win", StringComparison.InvariantCultureIgnoreCase);
            if (suffixIndex != -1)
            {
                try
                {
                    version = (Version)Enum.Parse(typeof(Version), fileNameWithoutExtension.Substring(suffixIndex + 1), ignoreCase: true);
                    string[] segments = PathHelper.SplitPath(path);
                    int lastIndex = segments.Length - 1;
                    string extension = Path.GetExtension(segments[lastIndex]);
                    // Only the last segment is rewritten; the original extension is put back after
                    // the shortened name.
                    segments[lastIndex] = fileNameWithoutExtension.Substring(0, suffixIndex) + extension;
                    path = PathHelper.CombinePath(segments);
                }
                catch
                {
                }
            }

            return path;
        }

        private void OnEditItemClick(object sender, EventArgs e)
        {
            ArchiveTag archiveTagForSelectedFile = GetArchiveTagForSelectedFile();
            if (archiveTagForSelectedFile != null)
            {
                PerformProfileEdit(archiveTagForSelectedFile.ProfileArchive);
            }
        }

        /// <summary>
        /// Clicking the current sort column flips its direction. Any other column sorts ascending
        /// with a comparer for its type: titles with ConfigNameComparer, the two size columns by
        /// the long in each subitem's Tag so that sizes compare numerically, and the OS column as
        /// case-insensitive text.
        /// </summary>
        private void OnFileListColumnClick(object sender, ColumnClickEventArgs e)
        {
            ListView listView = sender as ListView;
            // Relies on the constructor having set a ColumnComparer before the first click.
            ColumnComparer columnComparer = listView.ListViewItemSorter as ColumnComparer;
            SortOrder sortOrder = SortOrder.None;
            if (e.Column == columnComparer.Column)
            {
                if (columnComparer.Sorting == SortOrder.Ascending)
                {
                    columnComparer.Sorting = SortOrder.Descending;
                }
                else
                {
                    columnComparer.Sorting = SortOrder.Ascending;
                }

                sortOrder = columnComparer.Sorting;
            }
            else
            {
                if (e.Column == 0)
                {
                    listView.ListViewItemSorter = new ColumnTextComparer(e.Column, SortOrder.Ascending, ConfigNameComparer.Compare);
                }
                else if (e.Column == 1 || e.Column == 2)
                {
                    listView.ListViewItemSorter = new ColumnTagComparer(e.Column, SortOrder.Ascending, new Comparer(CultureInfo.CurrentCulture));
                }
                else
                {
                    listView.ListViewItemSorter = new ColumnTextComparer(e.Column, SortOrder.Ascending, StringComparer.CurrentCultureIgnoreCase);
                }

                sortOrder = SortOrder.Ascending;
            }

            listView.Sort();
            listView.SetSortIcon(e.Column, sortOrder);
        }

        /// <summary>
        /// Both buttons are recalculated from scratch. With one row selected, Reset needs an
        /// existing archive and Restore needs a file matching its backup pattern. With several
        /// rows, only Reset is offered, because a restore always works on one archive.
        /// </summary>
        private void OnFileListItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            ListView listView = sender as ListView;
            ResetButton.Enabled = RestoreButton.Enabled = false;
            int count = listView.SelectedIndices.Count;
            if (count == 1)
            {
                ArchiveTag archiveTagForSelectedFile = GetArchiveTagForSelectedFile();
                if (archiveTagForSelectedFile != null)
                {
                    ResetButton.Enabled = PathHelper.FileExists(archiveTagForSelectedFile.ProfileArchive);
                    RestoreButton.Enabled = PathHelper.FileMatchingPatternExists(archiveTagForSelectedFile.BackupArchive);
                }
            }
            else if (count > 1)
            {
                ResetButton.Enabled = true;
            }
        }

        private void OnFileListMouseClick(object sender, MouseEventArgs e)
        {
            // Old items are cleared on every click, so leftovers do not pile up.
            menu.MenuItems.Clear();
            menu2.MenuItems.Clear();
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            ListView listView = sender as ListView;
            // The state of the first selected row decides which entries are enabled, even when
            // several rows are selected.
            ListViewItem listViewItem = listView.SelectedItems.FirstOrDefault<ListViewItem>();
            if (listViewItem == null || listViewItem.Tag == null)
            {
                return;
            }

            ArchiveTag archiveTag = (ArchiveTag)listViewItem.Tag;
            bool archiveExists = PathHelper.FileExists(archiveTag.ProfileArchive);
            bool singleSelection = FileList.SelectedIndices.Count == 1;
            if (Settings.Default.AllowEditArchiveManaged)
            {
                MenuItem editItem = new MenuItem("Edit profile archive", OnEditItemClick);
                // Editing needs exactly one existing archive and a usable FlexZip.
                editItem.Enabled = archiveExists && singleSelection && FlexZip.CanZip;
                menu.MenuItems.Add(editItem);
            }

            MenuItem resetItem = new MenuItem(singleSelection ? "Reset profile archive" : "Reset multiple profile archives", OnResetItemClick);
            // With several rows selected, Reset stays enabled and PerformProfileArchiveReset skips
            // rows without an ArchiveTag.
            resetItem.Enabled = archiveExists || !singleSelection;
            menu.MenuItems.Add(resetItem);
            MenuItem restoreItem = new MenuItem("Restore profile archive");
            if (singleSelection)
            {
                using SafeLocalHandle safeLocalHandle = NativeMethods.LocalAlloc(NativeMethods.MEM_ATTRIBUTES.LMEM_ZEROINIT, Marshal.SizeOf(typeof(NativeMethods.WIN32_FIND_DATA)));
                foreach (string backup in PathHelper.GetMatchingFiles(archiveTag.BackupArchive, multiple: false, safeLocalHandle))
                {
                    NativeMethods.WIN32_FIND_DATA findData = (NativeMethods.WIN32_FIND_DATA)Marshal.PtrToStructure(safeLocalHandle.DangerousGetHandle(), typeof(NativeMethods.WIN32_FIND_DATA));
                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(backup);
                    // The timestamp is the last 18 characters of the name, trimmed of the leading
                    // space. Backups whose timestamp does not parse get no menu entry.
                    string time = GetStringFromDateTime(fileNameWithoutExtension.Substring(fileNameWithoutExtension.Length - WILDCARD_DATETIME.Length).Trim(), out var failed);
                    if (failed)
                    {
                        continue;
                    }

                    // The size is split into two 32-bit halves: a high part of 1 and a low part of
                    // 0 combine to 4294967296 bytes.
                    string size = GetStringFromKBSize(((long)findData.nFileSizeHigh << 32) | findData.nFileSizeLow);
                    // "&" is doubled so menus show it instead of treating it as a mnemonic. The
                    // left-to-right mark keeps the size in parentheses after the time. Name
                    // carries the backup's full path for OnRestoreItemClick.
                    MenuItem backupItem = new MenuItem(string.Format("{0} \u200E({1})", time, size).Replace("&", "&&"), OnRestoreItemClick);
                    backupItem.Name = backup;
                    restoreItem.MenuItems.Add(backupItem);
                }
            }

            restoreItem.Enabled = restoreItem.MenuItems.Count > 0;
            menu.MenuItems.Add(restoreItem);
            if (Settings.Default.AllowExploreManaged)
            {
                MenuItem showItem = new MenuItem("Show profile archive in Windows Explorer", OnShowItemClick);
                showItem.Enabled = archiveExists && singleSelection;
                menu.MenuItems.Add(showItem);
            }

            // Only the Reset and Restore entries are always added, so the menu is always shown
            // after a right-click on a row with a tag.
            if (menu.MenuItems.Count > 0)
            {
                menu.Show(listView, e.Location, LeftRightAlignment.Right);
            }
        }

        private void OnFileSearchBoxKeyDown(object sender, KeyEventArgs e)
        {
            KryptonTextBox kryptonTextBox = sender as KryptonTextBox;
            if (e.KeyCode == Keys.Escape)
            {
                // Clearing the text on Escape lets the key-up handler right after it refill the
                // list with every row.
                kryptonTextBox.Text = null;
                e.Handled = true;
            }
        }

        private void OnFileSearchBoxKeyUp(object sender, KeyEventArgs e)
        {
            KryptonTextBox ktb = sender as KryptonTextBox;
            FileList.BeginUpdate();
            FileList.Items.Clear();
            // Re-filters from the full lvis list on every key release, by case-insensitive
            // substring of the row title, so deleting characters brings rows back.
            FileList.Items.AddRange(lvis.FindAll((ListViewItem item) => item.Text.ToLower().Contains(ktb.Text.ToLower())).ToArray());
            FileList.EndUpdate();
        }

        private void OnLabelComboSelectedIndexChanged(object sender, EventArgs e)
        {
            // A different label makes the current user list and file list meaningless, so both are
            // emptied until the next search.
            ToggleFoldersBinding(enable: false);
            ToggleFilesBinding(enable: false);
        }

        private void OnFolderListSelectedIndexChanged(object sender, EventArgs e)
        {
            KryptonListBox kryptonListBox = sender as KryptonListBox;
            // Order matters: UpdateProfileTag blocks in a modal dialog until the backup and log
            // paths are set on the ProfileTag, and ToggleFilesBinding reads those paths.
            UpdateProfileTag();
            ToggleFilesBinding(enable: true);
            kryptonListBox.Focus();
        }

        private void OnFolderSearchBoxEnter(object sender, EventArgs e)
        {
            // Enter runs the search only while the user search box has focus; leaving the box
            // removes this again.
            AcceptButton = SearchButton;
        }

        private void OnFolderSearchBoxKeyDown(object sender, KeyEventArgs e)
        {
            KryptonTextBox kryptonTextBox = sender as KryptonTextBox;
            if (e.KeyCode == Keys.Escape)
            {
                kryptonTextBox.Text = null;
                e.Handled = true;
            }
        }

        private void OnFolderSearchBoxLeave(object sender, EventArgs e)
        {
            AcceptButton = null;
        }

        private void OnFolderSearchBoxValidating(object sender, CancelEventArgs e)
        {
            KryptonTextBox kryptonTextBox = sender as KryptonTextBox;
            // The text is put into a wildcard folder pattern by FindProfileArchivePaths, so
            // invalid path characters and every separator are rejected. Setting Cancel keeps focus
            // in the box until it is fixed.
            bool flag = kryptonTextBox.Text.IndexOfAny(Path.GetInvalidPathChars()) != -1 || kryptonTextBox.Text.IndexOfAny(new char[4]
            {
                Path.AltDirectorySeparatorChar,
                Path.DirectorySeparatorChar,
                Path.PathSeparator,
                Path.VolumeSeparatorChar
            }) != -1;
            e.Cancel = flag;
            ErrorProvider.SetError(kryptonTextBox, flag ? "Name contains invalid characters" : string.Empty);
        }

        /// <summary>
        /// Ctrl+E focuses the application search box, Ctrl+U the user search box, and Ctrl+A
        /// selects every row when multi-select is on and the list is enabled, then focuses the
        /// list. Returning true marks the key as handled; any other key goes to the base class.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Control control;
            if (keyData == (Keys.E | Keys.Control))
            {
                control = FileSearchBox;
            }
            else if (keyData == (Keys.U | Keys.Control))
            {
                control = FolderSearchBox;
            }
            else
            {
                if (keyData != (Keys.A | Keys.Control))
                {
                    return base.ProcessCmdKey(ref msg, keyData);
                }

                if (FileList.Enabled && FileList.MultiSelect && FileList.Items.Count > 0)
                {
                    foreach (ListViewItem item in FileList.Items)
                    {
                        item.Selected = true;
                    }
                }

                control = FileList;
            }

            control.Focus();
            return true;
        }

        /// <summary>
        /// Clearing the cache forces each .ini and .ico to be read again from the configuration
        /// share before the selected user's files are listed anew.
        /// </summary>
        private void OnRefreshButtonClick(object sender, EventArgs e)
        {
            FileSearchBox.Text = string.Empty;
            InitializeCacheAndIcons();
            ToggleFilesBinding(enable: true);
        }

        private void OnResetButtonClick(object sender, EventArgs e)
        {
            PerformProfileArchiveReset();
        }

        private void OnResetItemClick(object sender, EventArgs e)
        {
            PerformProfileArchiveReset();
        }

        /// <summary>
        /// Rebuilt on every opening from the backups that match the selected row's pattern, in the
        /// same way as the right-click menu. Each item's Tag pairs the row's ArchiveTag with the
        /// backup path. When no backup has a parsable timestamp, the button is disabled and no menu
        /// is added.
        /// </summary>
        private void OnRestoreButtonDropDown(object sender, ContextPositionMenuArgs e)
        {
            KryptonDropButton kryptonDropButton = sender as KryptonDropButton;
            KryptonContextMenu kryptonContextMenu = kryptonDropButton.KryptonContextMenu;
            kryptonContextMenu.Items.Clear();
            KryptonContextMenuItems kryptonContextMenuItems = new KryptonContextMenuItems();
            ArchiveTag archiveTagForSelectedFile = GetArchiveTagForSelectedFile();
            if (archiveTagForSelectedFile != null)
            {
                using SafeLocalHandle safeLocalHandle = NativeMethods.LocalAlloc(NativeMethods.MEM_ATTRIBUTES.LMEM_ZEROINIT, Marshal.SizeOf(typeof(NativeMethods.WIN32_FIND_DATA)));
                foreach (string backupArchive in PathHelper.GetMatchingFiles(archiveTagForSelectedFile.BackupArchive, multiple: false, safeLocalHandle))
                {
                    NativeMethods.WIN32_FIND_DATA findData = (NativeMethods.WIN32_FIND_DATA)Marshal.PtrToStructure(safeLocalHandle.DangerousGetHandle(), typeof(NativeMethods.WIN32_FIND_DATA));
                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(backupArchive);
                    string time = GetStringFromDateTime(fileNameWithoutExtension.Substring(fileNameWithoutExtension.Length - WILDCARD_DATETIME.Length).Trim(), out var failed);
                    if (failed)
                    {
                        continue;
                    }

                    string size = GetStringFromKBSize(((long)findData.nFileSizeHigh << 32) | findData.nFileSizeLow);
                    KryptonContextMenuItem kryptonContextMenuItem = new KryptonContextMenuItem(string.Format("{0} \u200E({1})", time, size).Replace("&", "&&"), OnRestoreItemClick);
                    kryptonContextMenuItem.Tag = new global::System.Pair<ArchiveTag, string>(archiveTagForSelectedFile, backupArchive);
                    kryptonContextMenuItems.Items.Add(kryptonContextMenuItem);
                }
            }

            if (kryptonContextMenuItems.Items.Count > 0)
            {
                kryptonContextMenu.Items.Add(kryptonContextMenuItems);
            }
            else
            {
                kryptonDropButton.Enabled = false;
            }
        }

        /// <summary>
        /// Handles both menu kinds: right-click entries carry the backup path in Name, drop-down
        /// entries in the Second field of their Pair tag. The archive to overwrite is taken from
        /// the current selection in PerformProfileArchiveRestore.
        /// </summary>
        private void OnRestoreItemClick(object sender, EventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                PerformProfileArchiveRestore(menuItem.Name);
                return;
            }

            if (!(sender is KryptonContextMenuItem kryptonContextMenuItem))
            {
                return;
            }

            global::System.Pair<ArchiveTag, string> pair = (global::System.Pair<ArchiveTag, string>)kryptonContextMenuItem.Tag;
            PerformProfileArchiveRestore(pair.Second);
        }

        private void OnSearchButtonClick(object sender, EventArgs e)
        {
            ToggleFoldersBinding(enable: true);
            ToggleFilesBinding(enable: false);
        }

        private void OnShowItemClick(object sender, EventArgs e)
        {
            ArchiveTag archiveTagForSelectedFile = GetArchiveTagForSelectedFile();
            if (archiveTagForSelectedFile != null)
            {
                // The /select switch opens the folder with the archive file highlighted.
                Process.Start("explorer.exe", string.Format(CultureInfo.InvariantCulture, "/select,\"{0}\"", archiveTagForSelectedFile.ProfileArchive));
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The hints name the same shortcuts that ProcessCmdKey handles.
            KryptonToolkitHelper.SetCueBanner(FolderSearchBox, "Search for user (Ctrl+U)", multiline: false);
            KryptonToolkitHelper.SetCueBanner(FileSearchBox, "Search for application (Ctrl+E)", multiline: false);
        }

        private void OnViewLogItemClick(object sender, EventArgs e)
        {
            KryptonContextMenuItem kryptonContextMenuItem = sender as KryptonContextMenuItem;
            using LogViewer logViewer = new LogViewer(CurrentlySelectedUser, kryptonContextMenuItem.Text, kryptonContextMenuItem.Tag as string, Settings.Default.AllowForcedDebugLoggingManaged);
            // Items[0] is the item group that ToggleFilesBinding put into the log menu. With more
            // than one log, the viewer receives the whole list.
            KryptonContextMenuItemCollection items = ((KryptonContextMenuItems)LogViewButton.KryptonContextMenu.Items[0]).Items;
            if (items.Count > 1)
            {
                logViewer.SetLogFiles(items);
            }

            logViewer.ShowDialog();
        }

        /// <summary>
        /// The archive is expanded and edited first; if either step returns false, nothing is
        /// saved. The save runs on a worker while the progress dialog is modal. ShowDialog returns
        /// only after the completion handler closes the dialog, so the archive and worker are
        /// disposed only after the save has finished.
        /// </summary>
        private void PerformProfileEdit(string archive)
        {
            using ProfileArchive profileArchive = new ProfileArchive(archive);
            if (!profileArchive.Expand() || !profileArchive.Edit())
            {
                return;
            }

            using ProgressDialog dialog = new ProgressDialog(base.Text, "Saving profile archive...");
            using BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += delegate
            {
                SaveEditedProfileArchive(archive, profileArchive);
            };
            backgroundWorker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                dialog.Close();
                if (e.Error != null)
                {
                    string text = string.Format("Failed to save profile archive.{0}{1}", Environment.NewLine, e.Error.Message);
                    MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }

                // Clearing the search text before reloading keeps the refreshed list from being
                // filtered by the old text.
                FileSearchBox.Text = string.Empty;
                ToggleFilesBinding(enable: true);
            };
            backgroundWorker.RunWorkerAsync();
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Collects the archive paths of all selected rows that have an ArchiveTag, asks for
        /// confirmation with No as the default button, and then resets them one after another on a
        /// worker.
        /// </summary>
        private void PerformProfileArchiveReset()
        {
            List<string> archives = new List<string>();
            string subject = "this profile archive";
            foreach (ListViewItem selectedItem in FileList.SelectedItems)
            {
                if (selectedItem.Tag is ArchiveTag archiveTag)
                {
                    archives.Add(archiveTag.ProfileArchive);
                    // With exactly one archive, the prompt names that row's title; with more, the
                    // count replaces it below.
                    subject = $"'{selectedItem.Text}'";
                }
            }

            if (archives.Count == 0)
            {
                return;
            }

            if (archives.Count > 1)
            {
                subject = $"these {archives.Count} profile archives";
            }

            if (MessageBox.Show(this, $"Do you want to reset {subject} to the default configuration?\r\n\r\nThe current settings will be deleted.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            using ProgressDialog dialog = new ProgressDialog(Text, $"Resetting profile archive{((archives.Count > 1) ? "s" : string.Empty)}...");
            // The dialog starts fully transparent and becomes visible at its first timer tick, so
            // short operations finish without a visible flash.
            dialog.Opacity = 0.0;
            dialog.Interval = 1000;
            dialog.TimerTick += delegate (object sender, CancelEventArgs e)
            {
                dialog.Opacity = 1.0;
                e.Cancel = true;
            };
            using BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += delegate
            {
                // The first failing archive throws out of the loop; the archives after it are not
                // reset, and the completion handler reports the error message.
                foreach (string archive in archives)
                {
                    ResetProfileArchive(archive);
                }
            };
            backgroundWorker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                dialog.Close();
                if (e.Error == null)
                {
                    MessageBox.Show(this, "Successfully reset settings to default.", Text, MessageBoxButtons.OK);
                }
                else
                {
                    string message = string.Format("Failed to reset settings to default:{0}{1}", Environment.NewLine, e.Error.Message);
                    MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }

                FileSearchBox.Text = string.Empty;
                ToggleFilesBinding(enable: true);
            };
            backgroundWorker.RunWorkerAsync();
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// The archive comes from the first selected row and the backup from the clicked menu
        /// entry. The menus list only backups whose timestamp parses, so the prompt normally shows
        /// a formatted time.
        /// </summary>
        private void PerformProfileArchiveRestore(string backup)
        {
            ListViewItem listViewItem = FileList.SelectedItems.FirstOrDefault<ListViewItem>();
            if (listViewItem == null || listViewItem.Tag == null)
            {
                return;
            }

            string archive = ((ArchiveTag)listViewItem.Tag).ProfileArchive;
            string title = $"'{listViewItem.Text}'";
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(backup);
            string time = fileNameWithoutExtension.Substring(fileNameWithoutExtension.Length - WILDCARD_DATETIME.Length).Trim();
            time = GetStringFromDateTime(time, out var _);
            if (MessageBox.Show(this, $"Do you want to restore the {title} settings from a backup?\r\n\r\nThe current settings will be replaced by the settings that were saved on {time}.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            using ProgressDialog dialog = new ProgressDialog(Text, "Restoring profile archive...");
            dialog.Opacity = 0.0;
            dialog.Interval = 1000;
            dialog.TimerTick += delegate (object sender, CancelEventArgs e)
            {
                dialog.Opacity = 1.0;
                e.Cancel = true;
            };
            using BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += delegate
            {
                // Calls ResetOrRestoreProfileArchive with a backup, which either copies it or,
                // with the ownership workaround, moves it over the archive.
                RestoreProfileArchive(archive, backup);
            };
            backgroundWorker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                dialog.Close();
                if (e.Error == null)
                {
                    MessageBox.Show(this, "Successfully restored settings.", Text, MessageBoxButtons.OK);
                }
                else
                {
                    string message = string.Format("Failed to restore settings:{0}{1}", Environment.NewLine, e.Error.Message);
                    MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }

                FileSearchBox.Text = string.Empty;
                ToggleFilesBinding(enable: true);
            };
            backgroundWorker.RunWorkerAsync();
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// With enable false, the worker only clears lvis and the completion handler empties the
        /// panel without showing a dialog. With enable true, the selected user's archives and
        /// backups are merged into one row per application and OS version, totals are summed, and
        /// log files are collected, while a modal progress dialog blocks the UI.
        /// </summary>
        private void ToggleFilesBinding(bool enable)
        {
            ListViewItem listViewItem = null;
            // The selection is read on the UI thread before the worker starts; the worker reads
            // only these captured values.
            KryptonListItem kli = FolderList.SelectedItems.FirstOrDefault<KryptonListItem>();
            ProfileTag tag = kli?.Tag as ProfileTag;
            SortedDictionary<string, string> logMenuItems = new SortedDictionary<string, string>();
            ProgressDialog d = new ProgressDialog(base.Text, $"Enumerating profile archives: {string.Empty}");
            using BackgroundWorker bgw = new BackgroundWorker();
            bgw.WorkerReportsProgress = true;
            bgw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                lvis.Clear();
                if (enable && kli != null)
                {
                    if (tag == null)
                    {
                        // A string Tag is the duplicate-folder message stored by
                        // ToggleFoldersBinding; throwing it makes the completion handler show it.
                        if (kli.Tag is string message)
                        {
                            throw new InvalidOperationException(message);
                        }

                        throw new InvalidOperationException("Selected user profile configuration contains errors.");
                    }

                    long totalBackupSize = 0L;
                    long totalArchiveSize = 0L;
                    if (!string.IsNullOrEmpty(tag.ProfileArchivePath))
                    {
                        using SafeLocalHandle safeLocalHandle = NativeMethods.LocalAlloc(NativeMethods.MEM_ATTRIBUTES.LMEM_ZEROINIT, Marshal.SizeOf(typeof(NativeMethods.WIN32_FIND_DATA)));
                        // The filter excludes the backup folder when it lies inside the archive
                        // folder, and the entry named FlexRepository directly under the archive
                        // folder.
                        foreach (string matchingFile in PathHelper.GetMatchingFiles(Path.Combine(tag.ProfileArchivePath, WILDCARD_ANY_ZIP), multiple: true, safeLocalHandle, (string path) => (tag.ProfileArchiveBackupPath == null || string.Compare(path, tag.ProfileArchiveBackupPath, true) != 0) && (string.Compare(Path.GetFileName(path), "FlexRepository", true) != 0 || string.Compare(Path.GetDirectoryName(path), tag.ProfileArchivePath, true) != 0)))
                        {
                            Version version;
                            // Cutting ProfileArchiveOffset leading segments leaves the path
                            // relative to the archive folder, which StripVersionSuffix then frees
                            // of any OS suffix so it can serve as the config cache key.
                            string strippedPath = StripVersionSuffix(PathHelper.CombinePath(PathHelper.SplitPath(matchingFile).Slice(tag.ProfileArchiveOffset)), out version);
                            ConfigTag configFromArchive = GetConfigFromArchive(strippedPath);
                            // An archive is listed only when its config exists and the suffix fits
                            // it: OS-specific configs need a version suffix, all others must have
                            // none.
                            if (configFromArchive == null || (configFromArchive.IsOsSpecific && version == Version.UNDEFINED) || (!configFromArchive.IsOsSpecific && version != Version.UNDEFINED))
                            {
                                continue;
                            }

                            // Key shared by an archive and its backups, using the enum name:
                            // "Apps\Office-Win10.zip" gives "Apps\Office-WIN10", and an archive
                            // without a suffix gives "Apps\Office-UNDEFINED".
                            string name = $"{Path.ChangeExtension(strippedPath, null)}-{version}";
                            NativeMethods.WIN32_FIND_DATA findData = (NativeMethods.WIN32_FIND_DATA)Marshal.PtrToStructure(safeLocalHandle.DangerousGetHandle(), typeof(NativeMethods.WIN32_FIND_DATA));
                            // The title is the config's subfolder under general plus its Title, so
                            // general\Apps\Office.ini with title "Office" is shown as
                            // "Apps\Office".
                            listViewItem = new ListViewItem(Path.Combine(Path.GetDirectoryName(PathHelper.CombinePath(PathHelper.SplitPath(configFromArchive.Config).Slice(configFromArchive.ConfigOffset))), configFromArchive.Title))
                            {
                                ImageIndex = 0,
                                Name = name
                            };
                            long archiveSize = ((long)findData.nFileSizeHigh << 32) | findData.nFileSizeLow;
                            totalArchiveSize += archiveSize;
                            listViewItem.SubItems.Add(new ListViewItem.ListViewSubItem
                            {
                                Tag = archiveSize,
                                Text = GetStringFromKBSize(archiveSize)
                            });
                            // The backup size starts at 0 and is added to for every backup merged
                            // into this row below.
                            listViewItem.SubItems.Add(new ListViewItem.ListViewSubItem
                            {
                                Tag = 0L
                            });
                            listViewItem.SubItems.Add(new ListViewItem.ListViewSubItem
                            {
                                Text = GetStringFromVersion(version)
                            });
                            listViewItem.Tag = new ArchiveTag
                            {
                                ProfileArchive = matchingFile,
                                ProfileArchiveOffset = tag.ProfileArchiveOffset,
                                UserName = tag.UserName
                            };
                            if (!string.IsNullOrEmpty(configFromArchive.Ico))
                            {
                                listViewItem.ImageKey = configFromArchive.Ico;
                            }

                            lvis.Add(listViewItem);
                            bgw.ReportProgress(0, configFromArchive.Title);
                        }
                    }

                    if (!string.IsNullOrEmpty(tag.ProfileArchiveBackupPath))
                    {
                        using SafeLocalHandle safeLocalHandle = NativeMethods.LocalAlloc(NativeMethods.MEM_ATTRIBUTES.LMEM_ZEROINIT, Marshal.SizeOf(typeof(NativeMethods.WIN32_FIND_DATA)));
                        foreach (string backupFile in PathHelper.GetMatchingFiles(Path.Combine(tag.ProfileArchiveBackupPath, WILDCARD_ANY_BACKUP_ZIP), multiple: true, safeLocalHandle))
                        {
                            string[] pathParts = PathHelper.SplitPath(backupFile);
                            int lastIndex = pathParts.Length - 1;
                            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(pathParts[lastIndex]);
                            // Removes the timestamp so the backup's path matches the archive it
                            // belongs to: "Office-Win10 <stamp>.zip" becomes "Office-Win10.zip".
                            pathParts[lastIndex] = fileNameWithoutExtension.Substring(0, fileNameWithoutExtension.Length - WILDCARD_DATETIME.Length) + ".zip";
                            string relativePath = PathHelper.CombinePath(pathParts.Slice(tag.ProfileArchiveBackupOffset));
                            Version version;
                            string strippedPath = StripVersionSuffix(relativePath, out version);
                            ConfigTag configFromArchive = GetConfigFromArchive(strippedPath);
                            if (configFromArchive == null || (configFromArchive.IsOsSpecific && version == Version.UNDEFINED) || (!configFromArchive.IsOsSpecific && version != Version.UNDEFINED))
                            {
                                continue;
                            }

                            string name = $"{Path.ChangeExtension(strippedPath, null)}-{version}";
                            NativeMethods.WIN32_FIND_DATA findData = (NativeMethods.WIN32_FIND_DATA)Marshal.PtrToStructure(safeLocalHandle.DangerousGetHandle(), typeof(NativeMethods.WIN32_FIND_DATA));
                            // Finds a row with the same key, created either from the archive or
                            // from an earlier backup of the same application.
                            listViewItem = lvis.FindAll((ListViewItem item) => string.Equals(name, item.Name)).FirstOrDefault();
                            if (listViewItem == null)
                            {
                                // A backup without a current archive still gets a row, with
                                // archive size 0 and an archive path where that archive would lie,
                                // so the backup can be restored to it.
                                listViewItem = new ListViewItem(Path.Combine(Path.GetDirectoryName(PathHelper.CombinePath(PathHelper.SplitPath(configFromArchive.Config).Slice(configFromArchive.ConfigOffset))), configFromArchive.Title))
                                {
                                    ImageIndex = 0,
                                    Name = name
                                };
                                listViewItem.SubItems.Add(new ListViewItem.ListViewSubItem
                                {
                                    Tag = 0L
                                });
                                long backupSize = ((long)findData.nFileSizeHigh << 32) | findData.nFileSizeLow;
                                totalBackupSize += backupSize;
                                listViewItem.SubItems.Add(new ListViewItem.ListViewSubItem
                                {
                                    Tag = backupSize,
                                    Text = GetStringFromKBSize(backupSize)
                                });
                                listViewItem.SubItems.Add(new ListViewItem.ListViewSubItem
                                {
                                    Text = GetStringFromVersion(version)
                                });
                                listViewItem.Tag = new ArchiveTag
                                {
                                    ProfileArchive = Path.Combine(tag.ProfileArchivePath, Path.ChangeExtension(relativePath, "zip")),
                                    ProfileArchiveOffset = tag.ProfileArchiveOffset,
                                    UserName = tag.UserName
                                };
                                if (!string.IsNullOrEmpty(configFromArchive.Ico))
                                {
                                    listViewItem.ImageKey = configFromArchive.Ico;
                                }

                                lvis.Add(listViewItem);
                                bgw.ReportProgress(0, configFromArchive.Title);
                            }
                            else
                            {
                                // Several timestamped backups of one archive are summed into a
                                // single backup size cell.
                                ListViewItem.ListViewSubItem backupSizeItem = listViewItem.SubItems[2];
                                long value = Convert.ToInt64(backupSizeItem.Tag);
                                long backupSize = ((long)findData.nFileSizeHigh << 32) | findData.nFileSizeLow;
                                totalBackupSize += backupSize;
                                value += backupSize;
                                backupSizeItem.Tag = value;
                                backupSizeItem.Text = GetStringFromKBSize(value);
                            }

                            ArchiveTag archiveTag = (ArchiveTag)listViewItem.Tag;
                            // The first backup seen for a row sets its pattern: its folder, base
                            // name and the timestamp wildcard. The restore menus then list every
                            // backup of this archive in that folder.
                            if (string.IsNullOrEmpty(archiveTag.BackupArchive))
                            {
                                archiveTag.BackupArchive = PathHelper.CombinePath(new string[] { Path.GetDirectoryName(backupFile), $"{fileNameWithoutExtension.Substring(0, fileNameWithoutExtension.Length - WILDCARD_DATETIME.Length)}{WILDCARD_DATETIME}.zip" });
                                archiveTag.BackupArchiveOffset = tag.ProfileArchiveBackupOffset;
                            }
                        }
                    }

                    // The totals are passed to the completion handler, which shows them on the UI
                    // thread.
                    e.Result = new global::System.Pair<long, long>(totalArchiveSize, totalBackupSize);
                    CurrentlySelectedUser = tag.UserName;

                    if (!string.IsNullOrEmpty(tag.LogPath))
                    {
                        using SafeLocalHandle safeLocalHandle = NativeMethods.LocalAlloc(NativeMethods.MEM_ATTRIBUTES.LMEM_ZEROINIT, Marshal.SizeOf(typeof(NativeMethods.WIN32_FIND_DATA)));
                        string statusLogPattern = Path.Combine(Path.GetDirectoryName(tag.LogPath), WILDCARD_ANY_SYNC_LOG);
                        // Matches of the configured log pattern come first, followed by the sync
                        // status logs in the same folder.
                        foreach (string logFile in PathHelper.GetMatchingFiles(tag.LogPath, multiple: false, safeLocalHandle).Concat(PathHelper.GetMatchingFiles(statusLogPattern, multiple: false, safeLocalHandle)))
                        {
                            NativeMethods.WIN32_FIND_DATA findData = (NativeMethods.WIN32_FIND_DATA)Marshal.PtrToStructure(safeLocalHandle.DangerousGetHandle(), typeof(NativeMethods.WIN32_FIND_DATA));
                            long fileSize = ((long)findData.nFileSizeHigh << 32) | findData.nFileSizeLow;
                            // The key is the display text for the menu; the SortedDictionary keeps
                            // the menu in key order and maps each key to the full log path.
                            string key = $"{Path.GetFileName(logFile)} \u200E({GetStringFromKBSize(fileSize)})";
                            logMenuItems.Add(key, logFile);
                        }
                    }
                }
            };
            bgw.ProgressChanged += delegate (object sender, ProgressChangedEventArgs e)
            {
                d.Description = string.Format("Enumerating profile archives: {0}", e.UserState);
            };
            bgw.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                // Runs for both values of enable: the panel is reset first and, when enable is
                // false, the method stops here with an empty list.
                PersonalizationPanel.Enabled = enable;
                FileSearchBox.Clear();
                FileList.BeginUpdate();
                FileList.Items.Clear();
                FileList.EmptyText = string.Empty;
                FileList.EndUpdate();
                TotalSizeLabel.Text = $"Total sizes: Profile archives {GetStringFromKBSize(0L)} – Profile archive backups {GetStringFromKBSize(0L)}";
                ResetButton.Enabled = RestoreButton.Enabled = LogViewButton.Enabled = false;
                ResetButton.Tag = RestoreButton.Tag = LogViewButton.Tag = null;
                if (enable)
                {
                    // Only a dialog that was shown is closed; it is disposed in both cases.
                    d.Close();
                }

                d.Dispose();
                if (!enable)
                {
                    return;
                }

                Exception error = e.Error;
                if (error == null)
                {
                    if (e.Result is global::System.Pair<long, long> pair)
                    {
                        TotalSizeLabel.Text = $"Total sizes: Profile archives {GetStringFromKBSize(pair.First)} – Profile archive backups {GetStringFromKBSize(pair.Second)}";
                    }

                    FileList.BeginUpdate();
                    // "No applications found" is set after rows are added, so it shows once the
                    // search box filters every row out. An empty result for a selected user shows
                    // the no-settings text instead.
                    if (lvis.Count > 0)
                    {
                        FileList.Items.AddRange(lvis.ToArray());
                        FileList.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
                        FileList.EmptyText = "No applications found";
                    }
                    else if (tag != null)
                    {
                        FileList.EmptyText = "No personalization settings found";
                    }

                    FileList.EndUpdate();
                    if (logMenuItems.Count > 0)
                    {
                        KryptonContextMenuItems kryptonContextMenuItems = new KryptonContextMenuItems();
                        foreach (string key in logMenuItems.Keys)
                        {
                            kryptonContextMenuItems.Items.Add(new KryptonContextMenuItem(key.Replace("&", "&&"), OnViewLogItemClick)
                            {
                                Tag = logMenuItems[key]
                            });
                        }

                        KryptonContextMenu kryptonContextMenu = LogViewButton.KryptonContextMenu;
                        // The old log entries are replaced; when no logs are found, the menu keeps
                        // its previous entries, but the button stays disabled.
                        kryptonContextMenu.Items.Clear();
                        kryptonContextMenu.Items.Add(kryptonContextMenuItems);
                        LogViewButton.Enabled = true;
                    }
                }
                else
                {
                    FileList.EmptyText = "Unable to read profile archive folder";
                    MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            };
            bgw.RunWorkerAsync();
            // The modal dialog is shown only when the caller waits for results; it blocks here
            // until the completion handler closes it.
            if (enable)
            {
                d.Opacity = 0.0;
                d.Interval = 1000;
                d.TimerTick += delegate (object sender, CancelEventArgs e)
                {
                    d.Opacity = 1.0;
                    e.Cancel = true;
                };
                d.ShowDialog(this);
            }
        }

        /// <summary>
        /// Collects distinct, non-null labels from the archive path settings. The combo is shown
        /// only when there are at least two, with "&lt;ALL&gt;" first unless it is disallowed and
        /// the labels sorted after it. Otherwise the label panel is hidden and the user list moves
        /// up into its space.
        /// </summary>
        private void InitializeLabelsCombo()
        {
            Hashtable profileArchivePath = Settings.Default.ProfileArchivePath;
            bool hideLabels = true;
            if (profileArchivePath != null)
            {
                ArrayList arrayList = new ArrayList();
                foreach (DictionaryEntry item in profileArchivePath)
                {
                    string text = (string)item.Value;
                    if (text != null && !arrayList.Contains(text))
                    {
                        arrayList.Add(text);
                    }
                }

                if (arrayList.Count > 1)
                {
                    hideLabels = false;
                    if (!Settings.Default.DisallowAllLabelsManaged)
                    {
                        LabelCombo.Items.Add(LABEL_DEFAULT);
                    }

                    arrayList.Sort(StringComparer.CurrentCulture);
                    LabelCombo.Items.AddRange(arrayList.ToArray());
                    LabelCombo.SelectedIndex = 0;
                }
            }

            if (hideLabels)
            {
                LabelPanel.Visible = false;
                // With the designer sizes, the list moves up from y 91 to 63 and grows by the
                // panel's 28 pixels, keeping its bottom edge in place.
                FolderListPanel.Location = new Point(FolderListPanel.Location.X, FolderListPanel.Location.Y - LabelPanel.Height);
                FolderListPanel.Height += LabelPanel.Height;
            }
        }

        /// <summary>
        /// Clearing the list first also clears the selection, which raises
        /// OnFolderListSelectedIndexChanged. Label and search text are read on the UI thread, and
        /// the predicate accepts every configured path when the label is "&lt;ALL&gt;". The worker
        /// returns the new items as its result, and the completion handler adds them to the list.
        /// </summary>
        private void ToggleFoldersBinding(bool enable)
        {
            FolderList.BeginUpdate();
            FolderList.SelectedIndex = -1;
            FolderList.Items.Clear();
            FolderList.EndUpdate();
            string label = LabelCombo.SelectedItem as string ?? LABEL_DEFAULT;
            string search = FolderSearchBox.Text;
            Predicate<DictionaryEntry> predicate = (DictionaryEntry entry) => object.Equals(LABEL_DEFAULT, label) || object.Equals(entry.Value, label);
            ProgressDialog d = new ProgressDialog(Text, $"Enumerating users: {string.Empty}");
            using BackgroundWorker bgw = new BackgroundWorker();
            bgw.WorkerReportsProgress = true;
            bgw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                ArrayList arrayList = new ArrayList();
                if (enable)
                {
                    foreach (ProfileTag item in FindProfileArchivePaths(predicate, search))
                    {
                        // Folder names already matched the wildcard; this check repeats the search
                        // ignoring case.
                        if (string.IsNullOrEmpty(search) || item.UserName.IndexOf(search, StringComparison.InvariantCultureIgnoreCase) != -1)
                        {
                            string escapedUserName = item.UserName.Replace("&", "&&");
                            // Compares escaped names, ignoring case, because those are the texts
                            // stored in the list items.
                            KryptonListItem kryptonListItem = arrayList.Where((KryptonListItem kli2) => string.Equals(kli2.ShortText, escapedUserName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                            if (kryptonListItem != null)
                            {
                                if (kryptonListItem.Tag is ProfileTag)
                                {
                                    // The same user under two archive paths stays in the list, but
                                    // its Tag becomes an error message. Only the first conflict is
                                    // recorded, because later matches no longer find a ProfileTag.
                                    kryptonListItem.Tag = string.Format("Folder '{0}' exists in multiple profile archive paths:\r\n\r\n\t'{1}'\r\n\t'{2}'.", item.UserName, item.ProfileArchivePath, ((ProfileTag)kryptonListItem.Tag).ProfileArchivePath);
                                }
                            }
                            else
                            {
                                kryptonListItem = new KryptonListItem(escapedUserName);
                                kryptonListItem.Tag = item;
                                arrayList.Add(kryptonListItem);
                                bgw.ReportProgress(0, escapedUserName);
                            }
                        }
                    }
                }

                e.Result = arrayList;
            };
            bgw.ProgressChanged += delegate (object sender, ProgressChangedEventArgs e)
            {
                d.Description = $"Enumerating users: {e.UserState}";
            };
            bgw.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                Exception error = e.Error;
                if (error == null)
                {
                    FolderList.BeginUpdate();
                    if (e.Result is ArrayList arrayList)
                    {
                        FolderList.Items.AddRange(arrayList.ToArray());
                    }

                    FolderList.EndUpdate();
                }

                if (enable)
                {
                    d.Close();
                }

                d.Dispose();
                if (error != null)
                {
                    MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            };
            bgw.RunWorkerAsync();
            // When only clearing, no dialog is shown and the completion handler just disposes it.
            if (!enable)
            {
                return;
            }

            d.Opacity = 0.0;
            d.Interval = 1000;
            d.TimerTick += delegate (object sender, CancelEventArgs e)
            {
                d.Opacity = 1.0;
                e.Cancel = true;
            };
            d.ShowDialog(this);
        }

        /// <summary>
        /// Fills the selected user's backup and log paths on its ProfileTag while a modal dialog
        /// blocks. With "&lt;ALL&gt;" every setting is considered; otherwise only settings with the
        /// user's label. The backup path is resolved before the log path, so an error from
        /// FindBackupPath stops the worker before log paths are resolved.
        /// </summary>
        private void UpdateProfileTag()
        {
            KryptonListItem kryptonListItem = FolderList.SelectedItems.FirstOrDefault<KryptonListItem>();
            ProfileTag tag = kryptonListItem?.Tag as ProfileTag;
            if (tag != null)
            {
                bool allGroupsSelected = object.Equals(LABEL_DEFAULT, LabelCombo.SelectedItem);
                Predicate<DictionaryEntry> predicate = (DictionaryEntry entry) => allGroupsSelected || object.Equals(entry.Value, tag.Label);
                using ProgressDialog dialog = new ProgressDialog(Text, $"Finding related paths: {tag.UserName}");
                dialog.Opacity = 0.0;
                dialog.Interval = 1000;
                dialog.TimerTick += delegate (object sender, CancelEventArgs e)
                {
                    dialog.Opacity = 1.0;
                    e.Cancel = true;
                };
                using BackgroundWorker backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += delegate
                {
                    FindBackupPath(predicate, tag);
                    FindLogFilePath(predicate, tag);
                };
                backgroundWorker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
                {
                    Exception error = e.Error;
                    dialog.Close();
                    if (error != null)
                    {
                        MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                };
                backgroundWorker.RunWorkerAsync();
                dialog.ShowDialog(this);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the container also disposes the two context menus added in the
            // constructor, along with the error provider and image list.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and wires their events. The column order set here (title, size,
        /// backup size, OS) is what the sort handler and the subitem indices in ToggleFilesBinding
        /// rely on.
        /// </summary>
        private void InitializeComponent()
        {
            // The constructor's container already holds the context menus, so it is kept.
            components ??= new System.ComponentModel.Container();
            ErrorProvider = new ErrorProvider(components);
            IconList = new ImageList(components);
            SplitContainer = new KryptonSplitContainer();
            FolderPanel = new KryptonPanel();
            FolderListPanel = new KryptonPanel();
            FolderList = new KryptonListBox();
            FolderSearchPanel = new KryptonPanel();
            FolderSearchBox = new KryptonTextBox();
            SearchButton = new KryptonButton();
            LabelPanel = new KryptonPanel();
            LabelCombo = new KryptonComboBox();
            FilePanel = new KryptonPanel();
            PersonalizationPanel = new KryptonPanel();
            LogViewButton = new KryptonDropButton();
            ViewLogButtonMenu = new KryptonContextMenu();
            FileSearchBox = new KryptonTextBox();
            TotalSizeLabel = new KryptonLabel();
            ResetButton = new KryptonButton();
            RestoreButton = new KryptonDropButton();
            RestoreButtonMenu = new KryptonContextMenu();
            RefreshButton = new KryptonButton();
            FileList = new EmptyListView();
            FileSpecialColumn = new ColumnHeader();
            ColumnHeader titleColumn = new ColumnHeader();
            ColumnHeader sizeColumn = new ColumnHeader();
            ColumnHeader backupSizeColumn = new ColumnHeader();
            ((ISupportInitialize)ErrorProvider).BeginInit();
            ((ISupportInitialize)SplitContainer).BeginInit();
            ((ISupportInitialize)SplitContainer.Panel1).BeginInit();
            SplitContainer.Panel1.SuspendLayout();
            ((ISupportInitialize)SplitContainer.Panel2).BeginInit();
            SplitContainer.Panel2.SuspendLayout();
            SplitContainer.SuspendLayout();
            ((ISupportInitialize)FolderPanel).BeginInit();
            FolderPanel.SuspendLayout();
            ((ISupportInitialize)FolderListPanel).BeginInit();
            FolderListPanel.SuspendLayout();
            ((ISupportInitialize)FolderSearchPanel).BeginInit();
            FolderSearchPanel.SuspendLayout();
            ((ISupportInitialize)LabelPanel).BeginInit();
            LabelPanel.SuspendLayout();
            ((ISupportInitialize)FilePanel).BeginInit();
            FilePanel.SuspendLayout();
            ((ISupportInitialize)PersonalizationPanel).BeginInit();
            PersonalizationPanel.SuspendLayout();
            SuspendLayout();

            ErrorProvider.ContainerControl = this;

            IconList.ColorDepth = ColorDepth.Depth32Bit;
            IconList.ImageSize = new Size(16, 16);
            IconList.TransparentColor = Color.Transparent;

            SplitContainer.ContainerBackStyle = PaletteBackStyle.PanelClient;
            SplitContainer.Cursor = Cursors.Default;
            SplitContainer.Dock = DockStyle.Fill;
            SplitContainer.Location = new Point(0, 0);
            SplitContainer.Name = "SplitContainer";
            SplitContainer.PaletteMode = PaletteMode.Global;
            SplitContainer.Panel1.Controls.Add(FolderPanel);
            SplitContainer.Panel1.PaletteMode = PaletteMode.Global;
            SplitContainer.Panel1.PanelBackStyle = PaletteBackStyle.PanelClient;
            SplitContainer.Panel1.StateCommon.Color1 = Color.FromArgb(214, 228, 245);
            SplitContainer.Panel2.Controls.Add(FilePanel);
            SplitContainer.Panel2.PaletteMode = PaletteMode.Global;
            SplitContainer.Panel2.PanelBackStyle = PaletteBackStyle.PanelClient;
            SplitContainer.Panel2.StateCommon.Color1 = Color.FromArgb(214, 228, 245);
            SplitContainer.SeparatorStyle = SeparatorStyle.LowProfile;
            SplitContainer.Size = new Size(784, 512);
            SplitContainer.SplitterDistance = 160;
            SplitContainer.StateCommon.Back.Color1 = Color.FromArgb(214, 228, 245);
            SplitContainer.TabIndex = 0;

            FolderPanel.Controls.Add(FolderListPanel);
            FolderPanel.Controls.Add(FolderSearchPanel);
            FolderPanel.Controls.Add(LabelPanel);
            FolderPanel.Dock = DockStyle.Fill;
            FolderPanel.Location = new Point(0, 0);
            FolderPanel.Margin = new Padding(0);
            FolderPanel.Name = "FolderPanel";
            FolderPanel.Padding = new Padding(5);
            FolderPanel.PaletteMode = PaletteMode.Global;
            FolderPanel.PanelBackStyle = PaletteBackStyle.PanelClient;
            FolderPanel.Size = new Size(160, 512);
            FolderPanel.TabIndex = 0;

            FolderListPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            FolderListPanel.Controls.Add(FolderList);
            FolderListPanel.Location = new Point(5, 91);
            FolderListPanel.Name = "FolderListPanel";
            FolderListPanel.PaletteMode = PaletteMode.Global;
            FolderListPanel.PanelBackStyle = PaletteBackStyle.PanelClient;
            FolderListPanel.Size = new Size(150, 416);
            FolderListPanel.TabIndex = 4;

            FolderList.BackStyle = PaletteBackStyle.InputControlStandalone;
            FolderList.BorderStyle = PaletteBorderStyle.InputControlStandalone;
            FolderList.Dock = DockStyle.Fill;
            FolderList.ItemStyle = ButtonStyle.ListItem;
            FolderList.Location = new Point(0, 0);
            FolderList.Name = "FolderList";
            FolderList.PaletteMode = PaletteMode.Global;
            FolderList.Size = new Size(150, 416);
            FolderList.Sorted = true;
            FolderList.TabIndex = 4;
            FolderList.SelectedIndexChanged += OnFolderListSelectedIndexChanged;

            FolderSearchPanel.Controls.Add(FolderSearchBox);
            FolderSearchPanel.Controls.Add(SearchButton);
            FolderSearchPanel.Dock = DockStyle.Top;
            FolderSearchPanel.Location = new Point(5, 33);
            FolderSearchPanel.Name = "FolderSearchPanel";
            FolderSearchPanel.Padding = new Padding(0, 3, 0, 3);
            FolderSearchPanel.PaletteMode = PaletteMode.Global;
            FolderSearchPanel.PanelBackStyle = PaletteBackStyle.PanelClient;
            FolderSearchPanel.Size = new Size(150, 58);
            FolderSearchPanel.TabIndex = 2;

            FolderSearchBox.Dock = DockStyle.Top;
            FolderSearchBox.InputControlStyle = InputControlStyle.Standalone;
            FolderSearchBox.Location = new Point(0, 3);
            FolderSearchBox.Name = "FolderSearchBox";
            FolderSearchBox.PaletteMode = PaletteMode.Global;
            FolderSearchBox.Size = new Size(150, 20);
            FolderSearchBox.TabIndex = 2;
            FolderSearchBox.KeyDown += OnFolderSearchBoxKeyDown;
            FolderSearchBox.Validating += OnFolderSearchBoxValidating;
            FolderSearchBox.Enter += OnFolderSearchBoxEnter;
            FolderSearchBox.Leave += OnFolderSearchBoxLeave;

            SearchButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            SearchButton.ButtonStyle = ButtonStyle.Standalone;
            SearchButton.ImeMode = ImeMode.NoControl;
            SearchButton.Location = new Point(80, 28);
            SearchButton.Name = "SearchButton";
            SearchButton.PaletteMode = PaletteMode.Global;
            SearchButton.Size = new Size(70, 25);
            SearchButton.TabIndex = 3;
            SearchButton.Text = "Search";
            SearchButton.Values.ExtraText = "";
            SearchButton.Values.Image = null;
            SearchButton.Values.ImageStates.ImageCheckedNormal = null;
            SearchButton.Values.ImageStates.ImageCheckedPressed = null;
            SearchButton.Values.ImageStates.ImageCheckedTracking = null;
            SearchButton.Values.Text = "Search";
            SearchButton.Click += OnSearchButtonClick;

            LabelPanel.Controls.Add(LabelCombo);
            LabelPanel.Dock = DockStyle.Top;
            LabelPanel.Location = new Point(5, 5);
            LabelPanel.Name = "LabelPanel";
            LabelPanel.Padding = new Padding(0, 3, 0, 3);
            LabelPanel.PaletteMode = PaletteMode.Global;
            LabelPanel.PanelBackStyle = PaletteBackStyle.PanelClient;
            LabelPanel.Size = new Size(150, 28);
            LabelPanel.TabIndex = 1;

            LabelCombo.Dock = DockStyle.Fill;
            LabelCombo.DropBackStyle = PaletteBackStyle.ControlClient;
            LabelCombo.DropButtonStyle = ButtonStyle.InputControl;
            LabelCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            LabelCombo.DropDownWidth = 144;
            LabelCombo.FormattingEnabled = true;
            LabelCombo.InputControlStyle = InputControlStyle.Standalone;
            LabelCombo.ItemStyle = ButtonStyle.ListItem;
            LabelCombo.Location = new Point(0, 3);
            LabelCombo.Name = "LabelCombo";
            LabelCombo.PaletteMode = PaletteMode.Global;
            LabelCombo.Size = new Size(150, 21);
            LabelCombo.TabIndex = 1;
            LabelCombo.SelectedIndexChanged += OnLabelComboSelectedIndexChanged;

            FilePanel.Controls.Add(PersonalizationPanel);
            FilePanel.Dock = DockStyle.Fill;
            FilePanel.Location = new Point(0, 0);
            FilePanel.Name = "FilePanel";
            FilePanel.Padding = new Padding(3, 5, 3, 5);
            FilePanel.PaletteMode = PaletteMode.Global;
            FilePanel.PanelBackStyle = PaletteBackStyle.PanelClient;
            FilePanel.Size = new Size(619, 512);
            FilePanel.TabIndex = 0;

            PersonalizationPanel.Controls.Add(LogViewButton);
            PersonalizationPanel.Controls.Add(FileSearchBox);
            PersonalizationPanel.Controls.Add(FileList);
            PersonalizationPanel.Controls.Add(TotalSizeLabel);
            PersonalizationPanel.Controls.Add(ResetButton);
            PersonalizationPanel.Controls.Add(RestoreButton);
            PersonalizationPanel.Controls.Add(RefreshButton);
            PersonalizationPanel.Dock = DockStyle.Fill;
            PersonalizationPanel.Location = new Point(3, 5);
            PersonalizationPanel.Margin = new Padding(0);
            PersonalizationPanel.Name = "PersonalizationPanel";
            PersonalizationPanel.Padding = new Padding(5);
            PersonalizationPanel.PaletteMode = PaletteMode.Global;
            PersonalizationPanel.PanelBackStyle = PaletteBackStyle.PanelClient;
            PersonalizationPanel.Size = new Size(613, 502);
            PersonalizationPanel.StateCommon.Color1 = Color.Transparent;
            PersonalizationPanel.TabIndex = 0;

            LogViewButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            LogViewButton.ButtonStyle = ButtonStyle.Standalone;
            LogViewButton.ImeMode = ImeMode.NoControl;
            LogViewButton.KryptonContextMenu = ViewLogButtonMenu;
            LogViewButton.Location = new Point(459, 477);
            LogViewButton.Margin = new Padding(0, 0, 7, 0);
            LogViewButton.Name = "LogViewButton";
            LogViewButton.PaletteMode = PaletteMode.Global;
            LogViewButton.Size = new Size(75, 25);
            LogViewButton.Splitter = false;
            LogViewButton.TabIndex = 10;
            LogViewButton.Text = "View Log";
            LogViewButton.Values.ExtraText = "";
            LogViewButton.Values.Image = null;
            LogViewButton.Values.ImageStates.ImageCheckedNormal = null;
            LogViewButton.Values.ImageStates.ImageCheckedPressed = null;
            LogViewButton.Values.ImageStates.ImageCheckedTracking = null;
            LogViewButton.Values.Text = "View Log";

            ViewLogButtonMenu.PaletteMode = PaletteMode.Global;
            ViewLogButtonMenu.Tag = null;

            FileSearchBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            FileSearchBox.InputControlStyle = InputControlStyle.Standalone;
            FileSearchBox.Location = new Point(2, 3);
            FileSearchBox.Name = "FileSearchBox";
            FileSearchBox.PaletteMode = PaletteMode.Global;
            FileSearchBox.Size = new Size(608, 20);
            FileSearchBox.TabIndex = 6;
            FileSearchBox.KeyDown += OnFileSearchBoxKeyDown;
            FileSearchBox.KeyUp += OnFileSearchBoxKeyUp;

            TotalSizeLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            TotalSizeLabel.ImeMode = ImeMode.NoControl;
            TotalSizeLabel.LabelStyle = LabelStyle.NormalControl;
            TotalSizeLabel.Location = new Point(-1, 452);
            TotalSizeLabel.Name = "TotalSizeLabel";
            TotalSizeLabel.PaletteMode = PaletteMode.Global;
            TotalSizeLabel.Size = new Size(59, 20);
            TotalSizeLabel.TabIndex = 0;
            TotalSizeLabel.Text = "TotalSize";
            TotalSizeLabel.Values.ExtraText = "";
            TotalSizeLabel.Values.Image = null;
            TotalSizeLabel.Values.Text = "TotalSize";

            ResetButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            ResetButton.ButtonStyle = ButtonStyle.Standalone;
            ResetButton.ImeMode = ImeMode.NoControl;
            ResetButton.Location = new Point(2, 477);
            ResetButton.Name = "ResetButton";
            ResetButton.PaletteMode = PaletteMode.Global;
            ResetButton.Size = new Size(70, 25);
            ResetButton.TabIndex = 8;
            ResetButton.Text = "Reset";
            ResetButton.Values.ExtraText = "";
            ResetButton.Values.Image = null;
            ResetButton.Values.ImageStates.ImageCheckedNormal = null;
            ResetButton.Values.ImageStates.ImageCheckedPressed = null;
            ResetButton.Values.ImageStates.ImageCheckedTracking = null;
            ResetButton.Values.Text = "Reset";
            ResetButton.Click += OnResetButtonClick;

            RestoreButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            RestoreButton.ButtonStyle = ButtonStyle.Standalone;
            RestoreButton.ImeMode = ImeMode.NoControl;
            RestoreButton.KryptonContextMenu = RestoreButtonMenu;
            RestoreButton.Location = new Point(79, 477);
            RestoreButton.Name = "RestoreButton";
            RestoreButton.PaletteMode = PaletteMode.Global;
            RestoreButton.Size = new Size(70, 25);
            RestoreButton.Splitter = false;
            RestoreButton.TabIndex = 9;
            RestoreButton.Text = "Restore";
            RestoreButton.Values.ExtraText = "";
            RestoreButton.Values.Image = null;
            RestoreButton.Values.ImageStates.ImageCheckedNormal = null;
            RestoreButton.Values.ImageStates.ImageCheckedPressed = null;
            RestoreButton.Values.ImageStates.ImageCheckedTracking = null;
            RestoreButton.Values.Text = "Restore";
            RestoreButton.DropDown += OnRestoreButtonDropDown;

            RestoreButtonMenu.PaletteMode = PaletteMode.Global;
            RestoreButtonMenu.Tag = null;

            RefreshButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            RefreshButton.ButtonStyle = ButtonStyle.Standalone;
            RefreshButton.ImeMode = ImeMode.NoControl;
            RefreshButton.Location = new Point(540, 477);
            RefreshButton.Name = "RefreshButton";
            RefreshButton.PaletteMode = PaletteMode.Global;
            RefreshButton.Size = new Size(70, 25);
            RefreshButton.TabIndex = 11;
            RefreshButton.Text = "Refresh";
            RefreshButton.Values.ExtraText = "";
            RefreshButton.Values.Image = null;
            RefreshButton.Values.ImageStates.ImageCheckedNormal = null;
            RefreshButton.Values.ImageStates.ImageCheckedPressed = null;
            RefreshButton.Values.ImageStates.ImageCheckedTracking = null;
            RefreshButton.Values.Text = "Refresh";
            RefreshButton.Click += OnRefreshButtonClick;

            FileList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            FileList.Columns.AddRange(new ColumnHeader[] { titleColumn, sizeColumn, backupSizeColumn, FileSpecialColumn });
            FileList.EmptyText = "";
            FileList.FullRowSelect = true;
            FileList.HideSelection = false;
            FileList.Location = new Point(2, 31);
            FileList.MultiSelect = false;
            FileList.Name = "FileList";
            FileList.Size = new Size(608, 414);
            FileList.SmallImageList = IconList;
            FileList.TabIndex = 7;
            FileList.UseCompatibleStateImageBehavior = false;
            FileList.View = View.Details;
            FileList.MouseClick += OnFileListMouseClick;
            FileList.ColumnClick += OnFileListColumnClick;
            FileList.ItemSelectionChanged += OnFileListItemSelectionChanged;

            titleColumn.Text = "Title";
            sizeColumn.Text = "Size";
            sizeColumn.TextAlign = HorizontalAlignment.Right;
            backupSizeColumn.Text = "Backup size";
            backupSizeColumn.TextAlign = HorizontalAlignment.Right;
            FileSpecialColumn.Text = "Specific for OS";

            AutoScaleDimensions = new SizeF(6f, 13f);
            ClientSize = new Size(784, 512);
            Controls.Add(SplitContainer);
            DoubleBuffered = true;
            KeyPreview = true;
            MinimumSize = new Size(640, 480);
            Name = "MainForm";
            PaletteMode = PaletteMode.ProfessionalSystem;
            ((ISupportInitialize)ErrorProvider).EndInit();
            ((ISupportInitialize)SplitContainer.Panel1).EndInit();
            SplitContainer.Panel1.ResumeLayout(false);
            ((ISupportInitialize)SplitContainer.Panel2).EndInit();
            SplitContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)SplitContainer).EndInit();
            SplitContainer.ResumeLayout(false);
            ((ISupportInitialize)FolderPanel).EndInit();
            FolderPanel.ResumeLayout(false);
            ((ISupportInitialize)FolderListPanel).EndInit();
            FolderListPanel.ResumeLayout(false);
            ((ISupportInitialize)FolderSearchPanel).EndInit();
            FolderSearchPanel.ResumeLayout(false);
            FolderSearchPanel.PerformLayout();
            ((ISupportInitialize)LabelPanel).EndInit();
            LabelPanel.ResumeLayout(false);
            ((ISupportInitialize)FilePanel).EndInit();
            FilePanel.ResumeLayout(false);
            ((ISupportInitialize)PersonalizationPanel).EndInit();
            PersonalizationPanel.ResumeLayout(false);
            PersonalizationPanel.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Parsed from the text after "-" in a "-win…" file name suffix by StripVersionSuffix,
        /// ignoring case. Rows use its names in their keys, and GetStringFromVersion turns it into
        /// column text.
        /// </summary>
        private enum Version
        {
            /// <summary>
            /// Default when a file name has no parsable OS suffix; only configs that are not
            /// OS-specific accept it.
            /// </summary>
            UNDEFINED = 0,
            WINXP = 1,
            WIN2003 = 2,
            WINVISTA = 3,
            WIN2008 = 4,
            WIN7 = 5,
            WIN2008R2 = 6,
            WIN8 = 7,
            WIN2012 = 8,
            WIN81 = 9,
            WIN2012R2 = 10,
            WIN10 = 11,
            WIN2016 = 12,
            WIN2019 = 13,
            WIN11 = 14,
            WIN2022 = 15
        }
    }
}
