// Stand-in for MonoTorrent's ClientEngine: holds the torrent managers and accepts peers on the
// "ipv4" listen end point, handing each one to the manager whose info hash it asks for. Leaves
// out DHT, local peer discovery, port forwarding, encryption and IPv6.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MonoTorrent.Client
{
    public sealed class ClientEngine : IDisposable
    {
        private static readonly byte[] ProtocolName = Encoding.ASCII.GetBytes("BitTorrent protocol");

        private readonly EngineSettings _settings;
        private readonly List<TorrentManager> _managers = new();
        private TcpListener? _listener;

        public ClientEngine(EngineSettings settings)
        {
            _settings = settings;
            PeerId = Encoding.ASCII.GetBytes("-MT0000-" + Random.Shared.NextInt64(100_000_000_000, 999_999_999_999));
        }

        public EngineSettings Settings => _settings;

        internal byte[] PeerId { get; }

        public Task<TorrentManager> AddAsync(Torrent torrent, string saveDirectory, TorrentSettings settings)
        {
            var savePath = settings.CreateContainingDirectory ? Path.Combine(saveDirectory, torrent.Name) : saveDirectory;
            var manager = new TorrentManager(this, torrent, savePath);
            // Nothing checks for duplicates, so adding the same torrent again registers a second
            // manager, and incoming peers go to the first running one. MonoTorrent throws a
            // TorrentException instead.
            lock (_managers)
                _managers.Add(manager);
            return Task.FromResult(manager);
        }

        public async Task StopAllAsync()
        {
            TorrentManager[] managers;
            lock (_managers)
            {
                managers = _managers.ToArray();
                _listener?.Stop();
                _listener = null;
            }

            foreach (var manager in managers)
                await manager.StopAsync();
        }

        public void Dispose()
        {
            StopAllAsync().GetAwaiter().GetResult();
            lock (_managers)
                _managers.Clear();
        }

        internal void EnsureListening()
        {
            lock (_managers)
            {
                if (_listener != null || !_settings.ListenEndPoints.TryGetValue("ipv4", out var endPoint))
                    return;
                _listener = new TcpListener(endPoint);
                _listener.Start();
                _ = AcceptLoopAsync(_listener);
            }
        }

        private async Task AcceptLoopAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch
                {
                    return;
                }

                _ = AcceptPeerAsync(client);
            }
        }

        private async Task AcceptPeerAsync(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var infoHash = await ReadHandshakeAsync(stream, CancellationToken.None);
                TorrentManager? manager;
                lock (_managers)
                    manager = _managers.FirstOrDefault(item => item.IsRunning && item.Torrent.InfoHash.AsSpan().SequenceEqual(infoHash));
                if (manager == null)
                {
                    client.Dispose();
                    return;
                }

                await WriteHandshakeAsync(stream, infoHash, CancellationToken.None);
                var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
                manager.RunConnection(new PeerInfo(new Uri($"ipv4://{remote.Address}:{remote.Port}")), client);
            }
            catch
            {
                client.Dispose();
            }
        }

        internal async Task WriteHandshakeAsync(Stream stream, byte[] infoHash, CancellationToken token)
        {
            var handshake = new byte[68];
            handshake[0] = (byte)ProtocolName.Length;
            ProtocolName.CopyTo(handshake, 1);
            infoHash.CopyTo(handshake, 28);
            PeerId.CopyTo(handshake, 48);
            await stream.WriteAsync(handshake, token);
        }

        /// <summary>Reads a peer's handshake and returns the info hash it asks for.</summary>
        internal async Task<byte[]> ReadHandshakeAsync(Stream stream, CancellationToken token)
        {
            var handshake = new byte[68];
            await stream.ReadExactlyAsync(handshake, token);
            if (handshake[0] != ProtocolName.Length || !handshake.AsSpan(1, ProtocolName.Length).SequenceEqual(ProtocolName))
                throw new InvalidDataException("Peer не поддерживает протокол BitTorrent.");
            if (handshake.AsSpan(48, 20).SequenceEqual(PeerId))
                throw new InvalidDataException("Подключение к самому себе.");
            return handshake[28..48];
        }
    }
}
