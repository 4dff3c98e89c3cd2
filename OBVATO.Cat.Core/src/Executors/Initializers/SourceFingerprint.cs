using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Executors.Initializers
{
    /// <summary>
    /// Path, size and last write time of a source file.
    /// </summary>
    public sealed record FileStamp(string Path, long Size, DateTime LastWriteTimeUtc);

    /// <summary>
    /// A snapshot of everything that determines what is imported
    /// from a data source: its settings and the content of its source file(s).
    /// </summary>
    public sealed class SourceFingerprint : IEquatable<SourceFingerprint>
    {
        /// <summary>
        /// Construct a new instance of <see cref="SourceFingerprint"/>.
        /// </summary>
        public SourceFingerprint(string settings, IReadOnlyList<FileStamp> files)
        {
            Settings = settings;
            Files = files;
        }

        /// <summary>Provider/version plus the load settings.</summary>
        public string Settings { get; }

        /// <summary>File stamps captured at load time. Empty for non-file sources.</summary>
        public IReadOnlyList<FileStamp> Files { get; }

        /// <inheritdoc />
        public bool Equals(SourceFingerprint? other)
        {
            // File order matters, so the same stamps in a different order are not equal.
            return other != null
                && Settings == other.Settings
                && Files.SequenceEqual(other.Files);
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            return Equals(obj as SourceFingerprint);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(Settings);

            // Files are hashed in sequence to match the order-sensitive Equals, so equal
            // fingerprints always have equal hashes.
            foreach (var file in Files)
            {
                hash.Add(file);
            }

            return hash.ToHashCode();
        }
    }
}
