using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using OBVATO.Cat.Core.Exceptions;
using Serilog;

namespace OBVATO.Cat.Core.Instance.Limitations;

/// <summary>
/// The encrypted, per-cat-user record of checks given out by a machine since midnight.
/// </summary>
internal sealed class ChecksFile : IChecksFile
{
    private const string FolderName = ".checks";

    /// <summary>
    /// The record's encrypted form: a version byte, a nonce, the authentication tag and the
    /// ciphertext, in that order.
    /// </summary>
    private const byte FormatVersion = 1;

    private const int NonceSize = 12;

    private const int TagSize = 16;

    /// <summary>
    /// The header is 29 bytes (1 + 12 + 16), so anything shorter cannot hold even an empty
    /// ciphertext and is rejected before decryption.
    /// </summary>
    private const int HeaderSize = 1 + NonceSize + TagSize;

    private static readonly byte[] Key = Convert.FromBase64String("PLACEHOLDERKEYPLACEHOLDERKEYPLACEHOLDERKEYA=");

    private static readonly TimeSpan FutureTolerance = TimeSpan.FromHours(24);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IDefaultsProvider defaultsProvider;

    private readonly ILimitationProvider limitationProvider;

    private readonly TimeProvider timeProvider;

    private readonly ILogger logger;

    public ChecksFile(IDefaultsProvider defaultsProvider, ILimitationProvider limitationProvider, TimeProvider timeProvider, ILogger logger)
    {
        this.defaultsProvider = defaultsProvider;
        this.limitationProvider = limitationProvider;
        this.timeProvider = timeProvider;
        this.logger = logger;
    }

    private string Folder => Path.Combine(this.defaultsProvider.CatConfigDirectory, FolderName);

    private string FilePathFor(int userId) => Path.Combine(this.Folder, userId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// With no daily limit set this is 0, so Take grants nothing and Left is 0.
    /// </summary>
    private int Limit => this.limitationProvider.CurrentLimitations.ChecksPerDay ?? 0;

    public void Ensure(int userId)
    {
        try
        {
            Directory.CreateDirectory(this.Folder);
            // FileShare.None keeps the file exclusive while it is checked and rewritten. A newly
            // created file is empty and fails validation, so it gets an empty record. Any existing
            // file that fails validation is also replaced by an empty record.
            using var stream = new FileStream(this.FilePathFor(userId), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            if (this.ReadValid(stream, userId) != null)
            {
                return;
            }

            Write(stream, new Content(userId, []));
        }
        catch (Exception ex)
        {
            this.logger.Debug(ex, "The checks file could not be created.");
        }
    }

    public ChecksStatus Read(int userId)
    {
        using var stream = this.OpenExisting(userId, out var blocked);
        if (blocked)
        {
            // another process decides
            return null;
        }

        var content = stream == null ? null : this.ReadValid(stream, userId);
        if (content == null)
        {
            // missing or tampered
            throw new ChecksUnavailableException();
        }

        return this.StatusOf(this.TodaysEntries(content));
    }

    public ChecksGrant Take(int userId, int requested)
    {
        var now = this.timeProvider.GetLocalNow();

        using var stream = this.OpenExisting(userId, out var blocked);
        if (blocked)
        {
            // deliver; the taker counts it
            return new ChecksGrant(userId, requested, requested, ChecksSource.Machine, null, DateOnly.FromDateTime(now.DateTime), false);
        }

        var content = stream == null ? null : this.ReadValid(stream, userId);
        if (content == null)
        {
            // missing or tampered
            throw new ChecksUnavailableException();
        }

        var today = this.TodaysEntries(content);
        // With a limit of 100, 80 used and 50 requested, 20 is granted. Once the limit is reached,
        // 0 is granted.
        var granted = Math.Min(requested, Math.Max(0, this.Limit - Used(today)));
        // A zero grant is still recorded as an entry.
        today.Add(new(now, granted));

        // Only today's entries are written back, so entries from other days are dropped from the
        // file. The write goes through the same exclusive stream as the read, so no other process
        // can write in between.
        Write(stream, content with { Entries = today });
        return new ChecksGrant(userId, requested, granted, ChecksSource.Machine, this.StatusOf(today), DateOnly.FromDateTime(now.DateTime), true);
    }

    public void GiveBack(ChecksGrant grant, int unused)
    {
        try
        {
            var now = this.timeProvider.GetLocalNow();
            // The day is compared on local dates, the same way Take stamped it.
            if (unused <= 0 || !grant.Tracked || grant.Day != DateOnly.FromDateTime(now.DateTime))
            {
                // yesterday's spend is already gone
                return;
            }

            // A blocked file comes back as a null stream, so the give-back is dropped.
            using var stream = this.OpenExisting(grant.UserId, out _);
            var content = stream == null ? null : this.ReadValid(stream, grant.UserId);
            if (content == null)
            {
                return;
            }

            var today = this.TodaysEntries(content);
            // A negative entry cancels the unspent part of the earlier grant in today's sum.
            today.Add(new(now, -unused));
            Write(stream, content with { Entries = today });
        }
        catch (Exception ex)
        {
            this.logger.Debug(ex, "Giving checks back to the checks file failed.");
        }
    }

    /// <summary>
    /// Opens the existing file, or <c>null</c> when there is none. <paramref name="blocked"/> says another process holds the
    /// file, which the caller treats as a definitive answer itself; everything else that cannot be opened reads as failing
    /// on its own.
    /// </summary>
    private FileStream OpenExisting(int userId, out bool blocked)
    {
        blocked = false;
        try
        {
            return new FileStream(this.FilePathFor(userId), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (IOException exception)
        {
            this.logger.Debug(exception, "The checks file is in use by another process.");
            blocked = true;
            return null;
        }
        catch (UnauthorizedAccessException exception)
        {
            this.logger.Debug(exception, "The checks file cannot be opened.");
            return null;
        }
    }

    /// <summary>
    /// The record, provided it decrypts and names the right user and is not dated ahead of the machine's own clock — the
    /// counter lives in the file, so pulling the clock back is the one move that would reset it.
    /// Anything else reads as failing.
    /// </summary>
    private Content ReadValid(FileStream stream, int userId)
    {
        try
        {
            // Ensure reads and then writes on one stream, so reading always starts from the
            // beginning.
            stream.Position = 0;
            using var source = new MemoryStream();
            stream.CopyTo(source);
            var bytes = source.ToArray();
            if (bytes.Length < HeaderSize || bytes[0] != FormatVersion)
            {
                return null;
            }

            var plaintext = new byte[bytes.Length - HeaderSize];
            using var aes = new AesGcm(Key, TagSize);
            // A wrong key, a changed byte or a wrong tag makes Decrypt throw
            // CryptographicException, which the catch below turns into null.
            aes.Decrypt(bytes.AsSpan(1, NonceSize), bytes.AsSpan(HeaderSize), bytes.AsSpan(1 + NonceSize, TagSize), plaintext);

            var content = JsonSerializer.Deserialize<Content>(plaintext, Json);
            if (content == null || content.UserId != userId || content.Entries == null)
            {
                return null;
            }

            // DateTimeOffset compares instants, so entries written under any offset are measured
            // against UTC now. One entry more than 24 hours ahead rejects the whole record.
            var latestAllowed = this.timeProvider.GetUtcNow() + FutureTolerance;
            return content.Entries.Any(entry => entry.At > latestAllowed) ? null : content;
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or IOException)
        {
            // a tampered, foreign or damaged file reads as absent
            return null;
        }
    }

    private static void Write(FileStream stream, Content content)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(content, Json);
        var bytes = new byte[HeaderSize + plaintext.Length];
        bytes[0] = FormatVersion;
        // Every write uses a fresh random nonce, because AES-GCM must never reuse a nonce with the
        // same key.
        RandomNumberGenerator.Fill(bytes.AsSpan(1, NonceSize));

        using (var aes = new AesGcm(Key, TagSize))
        {
            aes.Encrypt(bytes.AsSpan(1, NonceSize), plaintext, bytes.AsSpan(HeaderSize), bytes.AsSpan(1 + NonceSize, TagSize));
        }

        stream.Position = 0;
        // Truncating first stops a shorter record from leaving stale tail bytes, which would break
        // the tag on the next read.
        stream.SetLength(0);
        stream.Write(bytes);
        // Flush(true) also flushes the operating system buffers to disk.
        stream.Flush(true);
    }

    /// <summary>
    /// The entries dated on its own clock's day, so rolling past midnight starts everyone from zero; older ones are already
    /// nothing.
    /// </summary>
    private List<Entry> TodaysEntries(Content content)
    {
        var today = DateOnly.FromDateTime(this.timeProvider.GetLocalNow().DateTime);
        // The entry's own offset clock decides its day, because At.DateTime does not convert to
        // the current zone.
        return content.Entries.Where(entry => DateOnly.FromDateTime(entry.At.DateTime) == today).ToList();
    }

    /// <summary>
    /// Gives can be taken back, so the sum can dip below zero.
    /// </summary>
    private static int Used(IEnumerable<Entry> today) => Math.Max(0, today.Sum(entry => entry.Checks));

    private ChecksStatus StatusOf(List<Entry> today) => new(Used(today), this.Limit, this.NextLocalMidnight(), ChecksSource.Machine);

    /// <summary>
    /// The next midnight on the machine's own clock, as this clock measures it — the user's clock is read for nothing.
    /// </summary>
    private DateTimeOffset NextLocalMidnight()
    {
        var now = this.timeProvider.GetLocalNow();
        // Date has an unspecified kind, so it can be paired with any offset below.
        var next = now.Date.AddDays(1);
        var zone = this.timeProvider.LocalTimeZone;

        // the day a zone skips has no midnight of its own
        var offset = zone.IsInvalidTime(next) ? now.Offset : zone.GetUtcOffset(next);
        return new(next, offset);
    }

    internal sealed record Content([property: JsonPropertyName("userId")] int UserId, [property: JsonPropertyName("entries")] List<Entry> Entries);

    internal sealed record Entry([property: JsonPropertyName("at")] DateTimeOffset At, [property: JsonPropertyName("checks")] int Checks);
}
