using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using Windows.Devices.Bluetooth.Advertisement;

namespace Transferly;

/// <summary>
/// Finds nearby devices over Bluetooth LE advertisements. Each device advertises manufacturer data
/// holding a short marker, its rendezvous token (4 bytes) and the first 8 bytes of its identity
/// fingerprint; a device found this way is then reached through the relay presence and handoff.
/// </summary>
public sealed class BluetoothDiscoveryService : IDisposable
{
    /// <summary>
    /// 0xFFFF is the company id reserved for tests and internal use.
    /// </summary>
    private const ushort CompanyId = 0xFFFF;
    private static readonly byte[] Marker = "TL"u8.ToArray();
    private readonly byte[] _payload;
    private BluetoothLEAdvertisementPublisher? _publisher;
    private BluetoothLEAdvertisementWatcher? _watcher;
    private bool _abortReported;

    public BluetoothDiscoveryService(DeviceIdentity identity)
    {
        var token = RandomNumberGenerator.GetBytes(4);
        OwnToken = Convert.ToHexStringLower(token);
        _payload = [.. Marker, .. token, .. Convert.FromHexString(identity.Fingerprint[..16])];
    }

    /// <summary>
    /// Random per run: the token this device publishes to the relay and polls offers for.
    /// </summary>
    public string OwnToken { get; }

    public event Action<NearbyPeer>? PeerFound;
    public event Action<string>? Error;

    public void Start(bool advertise, bool scan) => EnsureRunning(advertise, scan);

    /// <summary>
    /// Starts the publisher and watcher, or restarts one that has stopped or aborted. An abort
    /// (radio off or missing) is reported once.
    /// </summary>
    public void EnsureRunning(bool advertise, bool scan)
    {
        try
        {
            if (advertise)
            {
                if (_publisher is null)
                {
                    _publisher = new BluetoothLEAdvertisementPublisher();
                    _publisher.Advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData(CompanyId, _payload.AsBuffer()));
                }
                if (_publisher.Status == BluetoothLEAdvertisementPublisherStatus.Aborted) ReportAbort();
                if (_publisher.Status is BluetoothLEAdvertisementPublisherStatus.Created
                    or BluetoothLEAdvertisementPublisherStatus.Stopped
                    or BluetoothLEAdvertisementPublisherStatus.Aborted)
                    _publisher.Start();
            }
            if (scan)
            {
                if (_watcher is null)
                {
                    _watcher = new BluetoothLEAdvertisementWatcher();
                    _watcher.Received += OnReceived;
                }
                if (_watcher.Status == BluetoothLEAdvertisementWatcherStatus.Aborted) ReportAbort();
                if (_watcher.Status is BluetoothLEAdvertisementWatcherStatus.Created
                    or BluetoothLEAdvertisementWatcherStatus.Stopped
                    or BluetoothLEAdvertisementWatcherStatus.Aborted)
                    _watcher.Start();
            }
        }
        catch (Exception)
        {
            ReportAbort();
        }
    }

    private void ReportAbort()
    {
        if (_abortReported) return;
        _abortReported = true;
        Error?.Invoke("Bluetooth is off or unavailable - nearby devices are found over Wi-Fi only");
    }

    private void OnReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
    {
        foreach (var data in args.Advertisement.ManufacturerData)
        {
            if (data.CompanyId != CompanyId) continue;
            var bytes = data.Data.ToArray();
            if (bytes.Length != _payload.Length || !bytes.AsSpan(0, Marker.Length).SequenceEqual(Marker)) continue;
            var token = Convert.ToHexStringLower(bytes, Marker.Length, 4);
            if (token == OwnToken) continue;
            PeerFound?.Invoke(new NearbyPeer
            {
                DeviceId = "bt:" + token,
                RendezvousToken = token,
                IdentityPrefix = Convert.ToHexStringLower(bytes, Marker.Length + 4, 8),
                BluetoothAddress = args.BluetoothAddress,
                Transport = "Bluetooth",
                LastSeen = DateTimeOffset.UtcNow
            });
        }
    }

    public void Dispose()
    {
        if (_watcher is not null)
        {
            _watcher.Received -= OnReceived;
            _watcher.Stop();
        }
        _publisher?.Stop();
    }
}
