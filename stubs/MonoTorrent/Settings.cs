// Stand-in for MonoTorrent's settings builders. Every setting the launcher gives is accepted; only
// ListenEndPoints and CreateContainingDirectory change what the stand-in does, and CacheDirectory
// is kept for the caller. DHT, local peer discovery, port forwarding, caches, fast resume and rate
// or connection limits are left out.
using System.Net;

namespace MonoTorrent.Client
{
    public sealed class EngineSettings
    {
        internal EngineSettings(string cacheDirectory, Dictionary<string, IPEndPoint> listenEndPoints)
        {
            CacheDirectory = cacheDirectory;
            ListenEndPoints = listenEndPoints;
        }

        public string CacheDirectory { get; }
        public IReadOnlyDictionary<string, IPEndPoint> ListenEndPoints { get; }
    }

    public sealed class EngineSettingsBuilder
    {
        public string CacheDirectory { get; set; } = string.Empty;
        public Dictionary<string, IPEndPoint> ListenEndPoints { get; set; } = new();
        public IPEndPoint? DhtEndPoint { get; set; }
        public int MaximumConnections { get; set; }
        public int MaximumDownloadRate { get; set; }
        public int MaximumUploadRate { get; set; }
        public bool AutoSaveLoadFastResume { get; set; }
        public bool AutoSaveLoadDhtCache { get; set; }
        public bool AutoSaveLoadMagnetLinkMetadata { get; set; }
        public bool UsePartialFiles { get; set; }
        public bool AllowLocalPeerDiscovery { get; set; }
        public bool AllowPortForwarding { get; set; }

        public EngineSettings ToSettings() => new(CacheDirectory, new Dictionary<string, IPEndPoint>(ListenEndPoints));
    }

    public sealed class TorrentSettings
    {
        internal TorrentSettings(bool createContainingDirectory)
        {
            CreateContainingDirectory = createContainingDirectory;
        }

        public bool CreateContainingDirectory { get; }
    }

    public sealed class TorrentSettingsBuilder
    {
        public bool AllowDht { get; set; }
        public bool AllowPeerExchange { get; set; }
        public bool CreateContainingDirectory { get; set; } = true;
        public int MaximumConnections { get; set; }
        public int MaximumDownloadRate { get; set; }
        public int MaximumUploadRate { get; set; }
        public int UploadSlots { get; set; }

        public TorrentSettings ToSettings() => new(CreateContainingDirectory);
    }
}
