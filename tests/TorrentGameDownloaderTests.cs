using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace MilaTix.Tests;

[Collection("Launcher")]
public sealed class TorrentGameDownloaderTests
{
    /// <summary>
    /// 32 KiB pieces split 75000 bytes into 32768 + 32768 + 9464.
    /// </summary>
    private const int PieceLength = 32 * 1024;
    /// <summary>
    /// The port is fixed so the test can check that it answers while seeding and stops answering
    /// afterwards.
    /// </summary>
    private const int SeedPort = 21242;

    // 75000 bytes in three pieces; the second piece spans the first two files.
    private static readonly (string Path, int Length)[] GameFiles =
    {
        ("DayZ_x64.exe", 40_000),
        ("addons/core.pbo", 30_000),
        ("dta/readme.txt", 5_000)
    };

    private static FakeServer Server => FakeServer.Instance;

    private static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "milatix-game-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Writes the game folder and serves its .torrent; returns the folder and the torrent's URL.</summary>
    private static (string Folder, string TorrentUrl) ServeGame()
    {
        var folder = NewFolder();
        // A fixed seed gives the same file contents on every run.
        var random = new Random(42);
        var data = new List<byte>();
        using var torrent = new MemoryStream();
        void Write(string text) => torrent.Write(Encoding.UTF8.GetBytes(text));
        void WriteBytes(byte[] bytes)
        {
            Write($"{bytes.Length}:");
            torrent.Write(bytes);
        }

        // The torrent is bencoded by hand. Dictionary keys must appear in sorted order: files,
        // name, piece length, pieces, and length before path.
        Write("d4:infod5:filesl");
        foreach (var (path, length) in GameFiles)
        {
            var content = new byte[length];
            random.NextBytes(content);
            data.AddRange(content);
            var fullPath = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            File.WriteAllBytes(fullPath, content);

            Write($"d6:lengthi{length}e4:pathl");
            foreach (var segment in path.Split('/'))
                WriteBytes(Encoding.UTF8.GetBytes(segment));
            Write("ee");
        }
        Write($"e4:name4:game12:piece lengthi{PieceLength}e6:pieces");
        // Each piece hash is the SHA-1 of one 32 KiB chunk of the concatenated files, 20 bytes
        // each, 60 bytes in all.
        WriteBytes(data.Chunk(PieceLength).SelectMany(SHA1.HashData).ToArray());
        Write("ee");

        var name = Guid.NewGuid().ToString("N") + ".torrent";
        Server.Files[name] = torrent.ToArray();
        return (folder, $"{Server.BaseUrl}/files/{name}");
    }

    private static void AssertSameFiles(string expectedFolder, string actualFolder)
    {
        foreach (var (path, _) in GameFiles)
            Assert.Equal(File.ReadAllBytes(Path.Combine(expectedFolder, path)), File.ReadAllBytes(Path.Combine(actualFolder, path)));
    }

    private static async Task<bool> SeedPortAnswersAsync()
    {
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, SeedPort);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    [Fact]
    public async Task ASeededGameFolderFillsAnEmptyFolderAndRepairsADamagedOne()
    {
        var (gameFolder, torrentUrl) = ServeGame();
        var emptyFolder = NewFolder();
        var damagedFolder = NewFolder();
        // The damaged folder lacks the first file, and the copy of core.pbo gets its first byte
        // overwritten below.
        foreach (var (path, _) in GameFiles.Skip(1))
        {
            Directory.CreateDirectory(Path.Combine(damagedFolder, Path.GetDirectoryName(path)!));
            File.Copy(Path.Combine(gameFolder, path), Path.Combine(damagedFolder, path));
        }
        // OpenWrite does not truncate, so the length stays 30000 and only the piece hash check can
        // find the change.
        using (var stream = File.OpenWrite(Path.Combine(damagedFolder, "addons/core.pbo")))
            stream.WriteByte(0xFF);
        var percents = new ConcurrentQueue<int>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        try
        {
            Assert.True(await TorrentGameDownloader.StartSeedingAsync(gameFolder, torrentUrl));
            Assert.True(TorrentGameDownloader.IsSeedingActive);
            Assert.True(await SeedPortAnswersAsync());

            Assert.True(await TorrentGameDownloader.EnsureGameDownloadedAsync(
                emptyFolder, torrentUrl, (_, percent, _) => percents.Enqueue(percent), timeout.Token));
            Assert.True(await TorrentGameDownloader.EnsureGameDownloadedAsync(damagedFolder, torrentUrl, null, timeout.Token));
        }
        finally
        {
            // Seeding is stopped in finally so the fixed port is free for later tests.
            await TorrentGameDownloader.StopSeedingAsync();
        }

        AssertSameFiles(gameFolder, emptyFolder);
        AssertSameFiles(gameFolder, damagedFolder);
        Assert.Contains(100, percents);
        Assert.False(TorrentGameDownloader.IsSeedingActive);
        Assert.False(await SeedPortAnswersAsync());
    }

    [Fact]
    public async Task ACompleteFolderNeedsNoPeerAndAMissingTorrentFails()
    {
        var (gameFolder, torrentUrl) = ServeGame();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        Assert.False(TorrentGameDownloader.IsSeedingActive);
        // A folder that already matches every piece hash completes with no peer seeding.
        Assert.True(await TorrentGameDownloader.EnsureGameDownloadedAsync(gameFolder, torrentUrl, null, timeout.Token));
        // A torrent URL that answers 404 makes the call return false.
        Assert.False(await TorrentGameDownloader.EnsureGameDownloadedAsync(NewFolder(), $"{Server.BaseUrl}/files/absent.torrent"));
    }
}
