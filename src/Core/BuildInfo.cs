/*
 * Version and build constants; each backup records Version and BuildId as its app version.
 */
namespace PCHealthCheck.Core {
    public static class BuildInfo {
        public const string Version = "1.1.0";
        public const string BuildId = "e53c691f3c17";
        public const string SourceCommit = "4221b902f2a333b155d350f604ce678719bcb064";
    }
}
