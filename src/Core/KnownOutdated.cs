/*
 * Holds a hash, a source revision, a note and a repairable flag as plain fields.
 */
namespace PCHealthCheck.Core
{
    public sealed class KnownOutdated
    {
        public string Sha256;
        public string SourceRevision;
        public string Note;
        public bool Repairable;
    }
}
