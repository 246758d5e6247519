namespace Dorbefen.FlexProfiles.Support
{
    // A user folder found under a configured profile archive path.
    public class ProfileTag
    {
        public string Label { get; set; }

        public string ProfileArchivePath { get; set; }

        public int ProfileArchiveOffset { get; set; }

        public string UserName { get; set; }

        public string ProfileArchiveBackupPath { get; set; }

        public int ProfileArchiveBackupOffset { get; set; }

        public string LogPath { get; set; }

        public int LogOffset { get; set; }
    }

    // One row of the application list.
    public class ArchiveTag
    {
        public string ProfileArchive { get; set; }

        public int ProfileArchiveOffset { get; set; }

        public string UserName { get; set; }

        public string BackupArchive { get; set; }

        public int BackupArchiveOffset { get; set; }
    }

    // The .ini on the configuration share that belongs to an archive.
    public class ConfigTag
    {
        public string Config { get; set; }

        public int ConfigOffset { get; set; }

        public string Ico { get; set; }

        public bool IsOsSpecific { get; set; }

        public string Title { get; set; }
    }
}
