using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Dorbefen.FlexProfiles.SelfSupport.Model
{
    /// <summary>The zip calls of ProfileArchive, through System.IO.Compression.</summary>
    public static class FlexZip
    {
        /// <summary>True when the zip library loads.</summary>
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

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool LoadZipLibrary() => typeof(ZipFile).Assembly != null;
    }
}
