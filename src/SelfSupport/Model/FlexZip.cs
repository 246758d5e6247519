using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Dorbefen.FlexProfiles.SelfSupport.Model
{
    // The zip calls of ProfileArchive, through System.IO.Compression.
    public static class FlexZip
    {
        // True when the zip library loads.
        public static bool CanZip
        {
            get
            {
                try
                {
                    return LoadZipLibrary();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public static void Extract(string zip, string folder) => ZipFile.ExtractToDirectory(zip, folder);

        // The zip is written anew from the folder, then copied over the old one, which keeps its place.
        public static void Create(string folder, string zip)
        {
            string temporary = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                ZipFile.CreateFromDirectory(folder, temporary);
                File.Copy(temporary, zip, true);
            }
            finally
            {
                File.Delete(temporary);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool LoadZipLibrary() => typeof(ZipFile).Assembly != null;
    }
}
