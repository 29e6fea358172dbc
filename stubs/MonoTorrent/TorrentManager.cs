// Stand-in for MonoTorrent's TorrentManager: checks the files on disk against the piece hashes,
// serves verified pieces to connected peers and, while incomplete, connects to the peers it is
// given and downloads the missing pieces; a piece that cannot be written puts it in the error state
// and stops it. Leaves out trackers (a tracker is only recorded),
// peer exchange, DHT, choking algorithms, endgame mode and rate limits.
using System.Net.Sockets;
using System.Security.Cryptography;

namespace MonoTorrent.Client
{
    public sealed class TorrentManager
    {
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

        private readonly ClientEngine _engine;
        private readonly object _lock = new();
        private readonly object _diskLock = new();
        private readonly bool[] _verified;
        private readonly HashSet<int> _piecesInFlight = new();
        private readonly HashSet<PeerInfo> _knownPeers = new();
        private readonly HashSet<PeerInfo> _connectingPeers = new();
        private readonly List<PeerConnection> _connections = new();
        private CancellationTokenSource? _runCts;
        private bool _hashChecked;
        private bool _failed;

        internal TorrentManager(ClientEngine engine, Torrent torrent, string savePath)
        {
            _engine = engine;
            Torrent = torrent;
            SavePath = savePath;
            _verified = new bool[torrent.PieceCount];
            Peers = new PeerStatistics(this);
        }

        public event EventHandler<PeerConnectedEventArgs>? PeerConnected;
        public event EventHandler<PeerDisconnectedEventArgs>? PeerDisconnected;
        public event EventHandler<ConnectionAttemptFailedEventArgs>? ConnectionAttemptFailed;
        public event EventHandler<PeersAddedEventArgs>? PeersFound;
        public event EventHandler<PieceHashedEventArgs>? PieceHashed;

        public Torrent Torrent { get; }
        public string SavePath { get; }
        public PeerStatistics Peers { get; }
        public ConnectionMonitor Monitor { get; } = new();
        public TrackerManager TrackerManager { get; } = new();

        public double Progress
        {
            get
            {
                lock (_lock)
                    return _verified.Length == 0 ? 100 : _verified.Count(piece => piece) * 100.0 / _verified.Length;
            }
        }

        public bool Complete
        {
            get
            {
                lock (_lock)
                    return _verified.All(piece => piece);
            }
        }

        public TorrentState State
        {
            get
            {
                lock (_lock)
                    return _failed ? TorrentState.Error
                        : _runCts == null ? TorrentState.Stopped
                        : Complete ? TorrentState.Seeding : TorrentState.Downloading;
            }
        }

        internal bool IsRunning
        {
            get
            {
                lock (_lock)
                    return _runCts != null;
            }
        }

        public async Task HashCheckAsync(bool autoStart)
        {
            await Task.Run(() =>
            {
                for (var index = 0; index < _verified.Length; index++)
                {
                    var data = ReadRange((long)index * Torrent.PieceLength, Torrent.BytesInPiece(index));
                    var passed = data != null && SHA1.HashData(data).AsSpan().SequenceEqual(Torrent.PieceHashes[index]);
                    lock (_lock)
                        _verified[index] = passed;
                    PieceHashed?.Invoke(this, new PieceHashedEventArgs(index, passed, (index + 1.0) / _verified.Length));
                }
            });
            _hashChecked = true;
            if (autoStart)
                await StartAsync();
        }

        public async Task StartAsync()
        {
            if (!_hashChecked)
                await HashCheckAsync(false);
            CancellationTokenSource runCts;
            lock (_lock)
            {
                if (_runCts != null)
                    return;
                _runCts = runCts = new CancellationTokenSource();
            }

            _engine.EnsureListening();
            _ = RetryLoopAsync(runCts.Token);
        }

        public Task StopAsync()
        {
            CancellationTokenSource? runCts;
            PeerConnection[] connections;
            lock (_lock)
            {
                runCts = _runCts;
                _runCts = null;
                connections = _connections.ToArray();
            }

            runCts?.Cancel();
            foreach (var connection in connections)
                connection.Close();
            return Task.CompletedTask;
        }

        public Task<bool> AddPeerAsync(PeerInfo peer)
        {
            bool added;
            lock (_lock)
                added = _knownPeers.Add(peer);
            if (added)
            {
                PeersFound?.Invoke(this, new PeersAddedEventArgs(1, 0));
                ConnectToKnownPeers();
            }
            return Task.FromResult(added);
        }

        private async Task RetryLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                ConnectToKnownPeers();
                try
                {
                    await Task.Delay(RetryDelay, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>Starts a connection to every known peer that is neither connected nor being connected.</summary>
        private void ConnectToKnownPeers()
        {
            List<PeerInfo> peers;
            CancellationToken token;
            lock (_lock)
            {
                if (_runCts == null || _verified.All(piece => piece))
                    return;
                token = _runCts.Token;
                peers = _knownPeers.Where(peer => !_connectingPeers.Contains(peer) && _connections.All(connection => !connection.Peer.Equals(peer))).ToList();
                _connectingPeers.UnionWith(peers);
            }

            foreach (var peer in peers)
                _ = ConnectAsync(peer, token);
        }

        private async Task ConnectAsync(PeerInfo peer, CancellationToken token)
        {
            var client = new TcpClient();
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await client.ConnectAsync(peer.ConnectionUri.Host, peer.ConnectionUri.Port, timeout.Token);
                var stream = client.GetStream();
                await _engine.WriteHandshakeAsync(stream, Torrent.InfoHash, timeout.Token);
                var infoHash = await _engine.ReadHandshakeAsync(stream, timeout.Token);
                if (!infoHash.AsSpan().SequenceEqual(Torrent.InfoHash))
                    throw new InvalidDataException("Peer раздаёт другой торрент.");
                RunConnection(peer, client);
            }
            catch (Exception ex)
            {
                client.Dispose();
                if (!token.IsCancellationRequested)
                    ConnectionAttemptFailed?.Invoke(this, new ConnectionAttemptFailedEventArgs(peer, ex.Message));
            }
            finally
            {
                lock (_lock)
                    _connectingPeers.Remove(peer);
            }
        }

        internal void RunConnection(PeerInfo peer, TcpClient client)
        {
            var connection = new PeerConnection(this, peer, client);
            lock (_lock)
            {
                if (_runCts == null)
                {
                    client.Dispose();
                    return;
                }
                _connections.Add(connection);
            }

            PeerConnected?.Invoke(this, new PeerConnectedEventArgs(peer));
            _ = Task.Run(async () =>
            {
                try
                {
                    await connection.RunAsync();
                }
                catch
                {
                    // A dropped or misbehaving peer only ends its own connection.
                }
                finally
                {
                    connection.Close();
                    lock (_lock)
                        _connections.Remove(connection);
                    PeerDisconnected?.Invoke(this, new PeerDisconnectedEventArgs(peer));
                }
            });
        }

        internal bool[] VerifiedPieces()
        {
            lock (_lock)
                return (bool[])_verified.Clone();
        }

        internal bool HasPiece(int index)
        {
            lock (_lock)
                return index >= 0 && index < _verified.Length && _verified[index];
        }

        /// <summary>Reserves a piece that this client lacks, the peer has and no other connection is fetching.</summary>
        internal int? ReservePiece(bool[] peerHas)
        {
            lock (_lock)
            {
                for (var index = 0; index < _verified.Length; index++)
                {
                    if (!_verified[index] && peerHas[index] && _piecesInFlight.Add(index))
                        return index;
                }
                return null;
            }
        }

        internal void ReleasePiece(int index)
        {
            lock (_lock)
                _piecesInFlight.Remove(index);
        }

        /// <summary>Checks a downloaded piece against its hash and writes it; a bad piece is released to be fetched again.</summary>
        internal bool CompletePiece(int index, byte[] data)
        {
            var passed = SHA1.HashData(data).AsSpan().SequenceEqual(Torrent.PieceHashes[index]);
            try
            {
                if (passed)
                    WriteRange((long)index * Torrent.PieceLength, data);
            }
            catch
            {
                lock (_lock)
                    _failed = true;
                _ = StopAsync();
                throw;
            }
            PeerConnection[] connections;
            lock (_lock)
            {
                _piecesInFlight.Remove(index);
                _verified[index] |= passed;
                connections = _connections.ToArray();
            }

            if (passed)
            {
                foreach (var connection in connections)
                    connection.SendHave(index);
            }
            return passed;
        }

        internal PeerConnection[] Connections()
        {
            lock (_lock)
                return _connections.ToArray();
        }

        internal int KnownPeerCount()
        {
            lock (_lock)
                return _knownPeers.Count;
        }

        /// <summary>Reads a range of the torrent's data, or null when a file is missing or too short.</summary>
        internal byte[]? ReadRange(long offset, int length)
        {
            var data = new byte[length];
            lock (_diskLock)
            {
                foreach (var (file, fileOffset, dataOffset, count) in Spans(offset, length))
                {
                    var path = FilePath(file);
                    if (!File.Exists(path) || new FileInfo(path).Length != file.Length)
                        return null;
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    stream.Position = fileOffset;
                    stream.ReadExactly(data, dataOffset, count);
                }
            }
            return data;
        }

        private void WriteRange(long offset, byte[] data)
        {
            lock (_diskLock)
            {
                foreach (var (file, fileOffset, dataOffset, count) in Spans(offset, data.Length))
                {
                    var path = FilePath(file);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    if (stream.Length != file.Length)
                        stream.SetLength(file.Length);
                    stream.Position = fileOffset;
                    stream.Write(data, dataOffset, count);
                }
            }
        }

        /// <summary>The parts of each file that a range of the torrent's data covers.</summary>
        private IEnumerable<(TorrentFile File, long FileOffset, int DataOffset, int Count)> Spans(long offset, int length)
        {
            var end = offset + length;
            foreach (TorrentFile file in Torrent.Files)
            {
                var start = Math.Max(offset, file.Offset);
                var stop = Math.Min(end, file.Offset + file.Length);
                if (start < stop)
                    yield return (file, start - file.Offset, (int)(start - offset), (int)(stop - start));
            }
        }

        private string FilePath(TorrentFile file) =>
            Path.Combine(SavePath, file.Path.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// This stub reports only these four states, so a hash check run before starting shows as
    /// Stopped. MonoTorrent's TorrentState also has Hashing, Starting, Stopping and Paused.
    /// </summary>
    public enum TorrentState
    {
        Stopped,
        Downloading,
        Seeding,
        Error
    }

    public sealed class PeerStatistics
    {
        private readonly TorrentManager _manager;

        internal PeerStatistics(TorrentManager manager)
        {
            _manager = manager;
        }

        public int Available => _manager.KnownPeerCount();
        public int Seeds => _manager.Connections().Count(connection => connection.IsSeed);
        public int Leechs => _manager.Connections().Count(connection => !connection.IsSeed);
    }

    public sealed class ConnectionMonitor
    {
        private readonly object _lock = new();
        private long _totalDownloaded;
        private long _windowDownloaded;
        private DateTime _windowStart = DateTime.UtcNow;
        private long _downloadRate;

        /// <summary>Bytes per second received over the last measured second or more.</summary>
        public long DownloadRate
        {
            get
            {
                lock (_lock)
                {
                    // A read that comes a second or more after the last recomputation averages the
                    // bytes received since then and restarts the window. For example, 3,000,000
                    // bytes over 2 s gives 1,500,000. MonoTorrent updates its rate on the engine's
                    // ticks, not on reads.
                    var elapsed = (DateTime.UtcNow - _windowStart).TotalSeconds;
                    if (elapsed >= 1)
                    {
                        _downloadRate = (long)((_totalDownloaded - _windowDownloaded) / elapsed);
                        _windowDownloaded = _totalDownloaded;
                        _windowStart = DateTime.UtcNow;
                    }
                    return _downloadRate;
                }
            }
        }

        internal void AddDownloaded(int bytes)
        {
            lock (_lock)
                _totalDownloaded += bytes;
        }
    }

    public sealed class TrackerManager
    {
        private readonly List<Uri> _trackers = new();

        public IReadOnlyList<Uri> Trackers => _trackers;

        /// <summary>Only records the tracker: the stand-in speaks no tracker protocol.</summary>
        public Task AddTrackerAsync(Uri trackerUri)
        {
            _trackers.Add(trackerUri);
            return Task.CompletedTask;
        }

        /// <summary>
        /// This does nothing and completes at once, so trackers never supply any peers. MonoTorrent
        /// announces to the recorded trackers.
        /// </summary>
        public Task AnnounceAsync(CancellationToken token) => Task.CompletedTask;
    }

    public sealed class PeerConnectedEventArgs(PeerInfo peer) : EventArgs
    {
        public PeerInfo Peer { get; } = peer;
    }

    public sealed class PeerDisconnectedEventArgs(PeerInfo peer) : EventArgs
    {
        public PeerInfo Peer { get; } = peer;
    }

    public sealed class ConnectionAttemptFailedEventArgs(PeerInfo peer, string reason) : EventArgs
    {
        public PeerInfo Peer { get; } = peer;
        public string Reason { get; } = reason;
    }

    public sealed class PeersAddedEventArgs(int newPeers, int existingPeers) : EventArgs
    {
        public int NewPeers { get; } = newPeers;
        public int ExistingPeers { get; } = existingPeers;
    }

    public sealed class PieceHashedEventArgs(int pieceIndex, bool hashPassed, double progress) : EventArgs
    {
        public int PieceIndex { get; } = pieceIndex;
        public bool HashPassed { get; } = hashPassed;
        /// <summary>Share of the pieces hashed so far, from 0 to 1.</summary>
        public double Progress { get; } = progress;
    }
}
