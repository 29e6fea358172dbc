// Stand-in for MonoTorrent (not served by any registry here): loads a .torrent file, its files,
// pieces and info hash. Leaves out magnet links, BitTorrent v2 metadata and announce lists.
using System.Security.Cryptography;
using System.Text;

namespace MonoTorrent
{
    public interface ITorrentFile
    {
        string Path { get; }
        long Length { get; }
    }

    internal sealed class TorrentFile : ITorrentFile
    {
        public string Path { get; init; } = string.Empty;
        public long Length { get; init; }
        /// <summary>Byte offset of the file's first byte within the torrent's data.</summary>
        public long Offset { get; init; }
    }

    public sealed class Torrent
    {
        public string Name { get; private set; } = string.Empty;
        public IList<ITorrentFile> Files { get; private set; } = new List<ITorrentFile>();
        public int PieceLength { get; private set; }
        public long Size { get; private set; }
        public int PieceCount => PieceHashes.Count;
        public byte[] InfoHash { get; private set; } = Array.Empty<byte>();
        internal IReadOnlyList<byte[]> PieceHashes { get; private set; } = Array.Empty<byte[]>();

        public static Torrent Load(string path) => Load(File.ReadAllBytes(path));

        public static Torrent Load(Stream stream)
        {
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return Load(buffer.ToArray());
        }

        private static Torrent Load(byte[] raw)
        {
            var position = 0;
            var root = Bencode.Read(raw, ref position, out _) as Dictionary<string, object>
                       ?? throw new InvalidDataException("Торрент-файл не является словарём bencode.");
            if (!root.TryGetValue("info", out var infoValue) || infoValue is not Dictionary<string, object> info)
                throw new InvalidDataException("В торрент-файле нет словаря info.");

            var name = Bencode.Text(info, "name");
            var pieceLength = info.TryGetValue("piece length", out var lengthValue) && lengthValue is long length && length > 0
                ? (int)length
                : throw new InvalidDataException("В торрент-файле нет piece length.");
            var pieces = info.TryGetValue("pieces", out var piecesValue) && piecesValue is byte[] bytes && bytes.Length % 20 == 0
                ? bytes
                : throw new InvalidDataException("Поле pieces повреждено.");

            var files = new List<ITorrentFile>();
            long offset = 0;
            if (info.TryGetValue("files", out var filesValue) && filesValue is List<object> list)
            {
                foreach (var item in list)
                {
                    if (item is not Dictionary<string, object> file || file.GetValueOrDefault("length") is not long fileLength ||
                        file.GetValueOrDefault("path") is not List<object> segments)
                        throw new InvalidDataException("Запись файла в торренте повреждена.");
                    var path = string.Join("/", segments.Select(segment => segment is byte[] part
                        ? Encoding.UTF8.GetString(part)
                        : throw new InvalidDataException("Путь файла в торренте повреждён.")));
                    files.Add(new TorrentFile { Path = path, Length = fileLength, Offset = offset });
                    offset += fileLength;
                }
            }
            else if (info.GetValueOrDefault("length") is long singleLength)
            {
                files.Add(new TorrentFile { Path = name, Length = singleLength, Offset = 0 });
                offset = singleLength;
            }
            else
            {
                throw new InvalidDataException("В торренте нет ни files, ни length.");
            }

            var hashes = Enumerable.Range(0, pieces.Length / 20).Select(i => pieces[(i * 20)..(i * 20 + 20)]).ToList();
            if (hashes.Count != (int)((offset + pieceLength - 1) / pieceLength))
                throw new InvalidDataException("Число хешей не совпадает с размером данных.");

            var (infoStart, infoEnd) = Bencode.FindValueSpan(raw, "info");
            return new Torrent
            {
                Name = name,
                Files = files,
                PieceLength = pieceLength,
                Size = offset,
                PieceHashes = hashes,
                InfoHash = SHA1.HashData(raw.AsSpan(infoStart, infoEnd - infoStart))
            };
        }

        internal int BytesInPiece(int index) => (int)Math.Min(PieceLength, Size - (long)index * PieceLength);
    }

    public sealed class PeerInfo
    {
        public PeerInfo(Uri connectionUri)
        {
            ConnectionUri = connectionUri;
        }

        public Uri ConnectionUri { get; }

        public override string ToString() => ConnectionUri.ToString();
        public override bool Equals(object? obj) => obj is PeerInfo other && other.ConnectionUri == ConnectionUri;
        public override int GetHashCode() => ConnectionUri.GetHashCode();
    }

    /// <summary>
    /// Reads bencoded values: dictionaries as Dictionary&lt;string, object&gt;, lists as
    /// List&lt;object&gt;, integers as long and byte strings as byte[].
    /// </summary>
    internal static class Bencode
    {
        public static object Read(byte[] raw, ref int position, out int start)
        {
            start = position;
            if (position >= raw.Length)
                throw new InvalidDataException("Неожиданный конец bencode.");
            switch (raw[position])
            {
                case (byte)'d':
                    position++;
                    var dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
                    while (Peek(raw, position) != 'e')
                    {
                        if (Read(raw, ref position, out _) is not byte[] key)
                            throw new InvalidDataException("Ключ словаря bencode не строка.");
                        dictionary[Encoding.UTF8.GetString(key)] = Read(raw, ref position, out _);
                    }
                    position++;
                    return dictionary;
                case (byte)'l':
                    position++;
                    var list = new List<object>();
                    while (Peek(raw, position) != 'e')
                        list.Add(Read(raw, ref position, out _));
                    position++;
                    return list;
                case (byte)'i':
                    var end = Array.IndexOf(raw, (byte)'e', position);
                    if (end < 0 || !long.TryParse(Encoding.ASCII.GetString(raw, position + 1, end - position - 1), out var number))
                        throw new InvalidDataException("Число bencode повреждено.");
                    position = end + 1;
                    return number;
                default:
                    var colon = Array.IndexOf(raw, (byte)':', position);
                    if (colon < 0 || !int.TryParse(Encoding.ASCII.GetString(raw, position, colon - position), out var length) ||
                        length < 0 || colon + 1 + length > raw.Length)
                        throw new InvalidDataException("Строка bencode повреждена.");
                    position = colon + 1 + length;
                    return raw[(colon + 1)..position];
            }
        }

        /// <summary>Start and end offsets of the raw bytes of a key's value in the root dictionary.</summary>
        public static (int Start, int End) FindValueSpan(byte[] raw, string wantedKey)
        {
            var position = 1;
            while (Peek(raw, position) != 'e')
            {
                var key = Encoding.UTF8.GetString((byte[])Read(raw, ref position, out _));
                Read(raw, ref position, out var start);
                if (key == wantedKey)
                    return (start, position);
            }
            throw new InvalidDataException("Ключ " + wantedKey + " не найден.");
        }

        public static string Text(Dictionary<string, object> dictionary, string key) =>
            dictionary.GetValueOrDefault(key) is byte[] value ? Encoding.UTF8.GetString(value) : string.Empty;

        private static char Peek(byte[] raw, int position) =>
            position < raw.Length ? (char)raw[position] : throw new InvalidDataException("Неожиданный конец bencode.");
    }
}
