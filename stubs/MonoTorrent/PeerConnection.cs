// Stand-in for MonoTorrent's peer wire: after the handshake, length-prefixed choke, unchoke,
// interested, have, bitfield, request and piece messages in 16 KiB blocks. Every peer is unchoked
// at once; cancel, port and extension messages are read and ignored.
using System.Buffers.Binary;
using System.Net.Sockets;

namespace MonoTorrent.Client
{
    internal sealed class PeerConnection
    {
        private const int BlockSize = 16 * 1024;
        private const int MaxMessageLength = 2 * 1024 * 1024;

        private readonly TorrentManager _manager;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly bool[] _peerHas;
        private bool _peerChoking = true;
        private bool _amInterested;
        private int? _piece;
        private byte[] _pieceData = Array.Empty<byte>();
        private int _pieceReceived;

        public PeerConnection(TorrentManager manager, PeerInfo peer, TcpClient client)
        {
            _manager = manager;
            _client = client;
            _stream = client.GetStream();
            _peerHas = new bool[manager.Torrent.PieceCount];
            Peer = peer;
        }

        public PeerInfo Peer { get; }

        public bool IsSeed
        {
            get
            {
                lock (_peerHas)
                    return _peerHas.All(has => has);
            }
        }

        public async Task RunAsync()
        {
            await SendAsync(5, EncodeBitfield(_manager.VerifiedPieces()));
            await SendAsync(1, Array.Empty<byte>());

            var lengthPrefix = new byte[4];
            while (true)
            {
                await _stream.ReadExactlyAsync(lengthPrefix);
                var length = BinaryPrimitives.ReadInt32BigEndian(lengthPrefix);
                if (length == 0)
                    continue;
                if (length < 0 || length > MaxMessageLength)
                    throw new InvalidDataException("Слишком длинное сообщение peer.");
                var message = new byte[length];
                await _stream.ReadExactlyAsync(message);
                await HandleAsync(message[0], message.AsMemory(1));
            }
        }

        private async Task HandleAsync(byte id, ReadOnlyMemory<byte> payload)
        {
            switch (id)
            {
                case 0:
                    _peerChoking = true;
                    ReleasePiece();
                    break;
                case 1:
                    _peerChoking = false;
                    break;
                case 4:
                    var index = BinaryPrimitives.ReadInt32BigEndian(payload.Span);
                    lock (_peerHas)
                    {
                        if (index >= 0 && index < _peerHas.Length)
                            _peerHas[index] = true;
                    }
                    break;
                case 5:
                    lock (_peerHas)
                    {
                        for (var piece = 0; piece < _peerHas.Length && piece / 8 < payload.Length; piece++)
                            _peerHas[piece] = (payload.Span[piece / 8] & (0x80 >> (piece % 8))) != 0;
                    }
                    break;
                case 6:
                    await ServeRequestAsync(payload);
                    return;
                case 7:
                    ReceiveBlock(payload);
                    break;
                default:
                    return;
            }

            await UpdateInterestAsync();
            await RequestNextPieceAsync();
        }

        private async Task ServeRequestAsync(ReadOnlyMemory<byte> payload)
        {
            var index = BinaryPrimitives.ReadInt32BigEndian(payload.Span);
            var begin = BinaryPrimitives.ReadInt32BigEndian(payload.Span[4..]);
            var length = BinaryPrimitives.ReadInt32BigEndian(payload.Span[8..]);
            if (!_manager.HasPiece(index) || begin < 0 || length <= 0 || length > 8 * BlockSize ||
                begin + length > _manager.Torrent.BytesInPiece(index))
                return;
            var block = _manager.ReadRange((long)index * _manager.Torrent.PieceLength + begin, length);
            if (block == null)
                return;
            var message = new byte[8 + block.Length];
            BinaryPrimitives.WriteInt32BigEndian(message, index);
            BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(4), begin);
            block.CopyTo(message, 8);
            await SendAsync(7, message);
        }

        private void ReceiveBlock(ReadOnlyMemory<byte> payload)
        {
            var index = BinaryPrimitives.ReadInt32BigEndian(payload.Span);
            var begin = BinaryPrimitives.ReadInt32BigEndian(payload.Span[4..]);
            var block = payload[8..];
            if (index != _piece || begin < 0 || begin + block.Length > _pieceData.Length)
                return;
            block.CopyTo(_pieceData.AsMemory(begin));
            _pieceReceived += block.Length;
            _manager.Monitor.AddDownloaded(block.Length);
            if (_pieceReceived < _pieceData.Length)
                return;

            _piece = null;
            _manager.CompletePiece(index, _pieceData);
        }

        private async Task UpdateInterestAsync()
        {
            if (_amInterested)
                return;
            var verified = _manager.VerifiedPieces();
            bool wanted;
            lock (_peerHas)
                wanted = _peerHas.Where((has, index) => has && !verified[index]).Any();
            if (!wanted)
                return;
            _amInterested = true;
            await SendAsync(2, Array.Empty<byte>());
        }

        /// <summary>Asks for every block of one missing piece at a time.</summary>
        private async Task RequestNextPieceAsync()
        {
            if (_peerChoking || _piece != null)
                return;
            bool[] peerHas;
            lock (_peerHas)
                peerHas = (bool[])_peerHas.Clone();
            var index = _manager.ReservePiece(peerHas);
            if (index == null)
                return;

            _piece = index;
            _pieceData = new byte[_manager.Torrent.BytesInPiece(index.Value)];
            _pieceReceived = 0;
            for (var begin = 0; begin < _pieceData.Length; begin += BlockSize)
            {
                var request = new byte[12];
                BinaryPrimitives.WriteInt32BigEndian(request, index.Value);
                BinaryPrimitives.WriteInt32BigEndian(request.AsSpan(4), begin);
                BinaryPrimitives.WriteInt32BigEndian(request.AsSpan(8), Math.Min(BlockSize, _pieceData.Length - begin));
                await SendAsync(6, request);
            }
        }

        public void SendHave(int index)
        {
            var payload = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(payload, index);
            _ = SendAsync(4, payload).ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        public void Close()
        {
            ReleasePiece();
            _client.Dispose();
        }

        private void ReleasePiece()
        {
            if (_piece is int index)
                _manager.ReleasePiece(index);
            _piece = null;
        }

        private async Task SendAsync(byte id, byte[] payload)
        {
            var message = new byte[5 + payload.Length];
            BinaryPrimitives.WriteInt32BigEndian(message, 1 + payload.Length);
            message[4] = id;
            payload.CopyTo(message, 5);
            await _writeLock.WaitAsync();
            try
            {
                await _stream.WriteAsync(message);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private static byte[] EncodeBitfield(bool[] pieces)
        {
            var bitfield = new byte[(pieces.Length + 7) / 8];
            for (var index = 0; index < pieces.Length; index++)
            {
                if (pieces[index])
                    bitfield[index / 8] |= (byte)(0x80 >> (index % 8));
            }
            return bitfield;
        }
    }
}
