using System;

namespace Dorbefen.FlexProfiles.SelfSupport.Model
{
    /// <summary>A working copy of a profile archive that the user edits and saves back.</summary>
    public class ProfileArchive : IDisposable
    {
        public ProfileArchive(string archive)
        {
            throw new NotImplementedException();
        }

        public bool Expand() => throw new NotImplementedException();

        public bool Edit() => throw new NotImplementedException();

        public void Save(string archive) => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }
}
