// Stand-in for the Bluetooth LE radio and the Windows SDK's advertisement API, compiled into the
// test project in place of the Windows SDK projection: only the members that
// BluetoothDiscoveryService calls. Every started publisher's manufacturer data reaches every
// started watcher through an in-process "air", each publisher under an address of its own.
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);

        /// <summary>
        /// This works only on buffers made by AsBuffer in this stub, unlike the Windows extension,
        /// which accepts any IBuffer.
        /// </summary>
        public static byte[] ToArray(this IBuffer source) => ((ArrayBuffer)source).Bytes.ToArray();

        private sealed class ArrayBuffer(byte[] bytes) : IBuffer
        {
            public byte[] Bytes { get; } = bytes;
        }
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    using Windows.Foundation;

    public enum BluetoothLEAdvertisementPublisherStatus { Created, Waiting, Started, Stopping, Stopped, Aborted }

    public enum BluetoothLEAdvertisementWatcherStatus { Created, Started, Stopping, Stopped, Aborted }

    public sealed class BluetoothLEManufacturerData(ushort companyId, IBuffer data)
    {
        public ushort CompanyId { get; } = companyId;
        public IBuffer Data { get; } = data;
    }

    public sealed class BluetoothLEAdvertisement
    {
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs(ulong address, BluetoothLEAdvertisement advertisement)
    {
        public ulong BluetoothAddress { get; } = address;
        public BluetoothLEAdvertisement Advertisement { get; } = advertisement;
    }

    public sealed class BluetoothLEAdvertisementPublisher
    {
        private static long _nextAddress = 0x0000_1A2B_3C4D_0000;

        internal ulong Address { get; } = (ulong)Interlocked.Increment(ref _nextAddress);
        public BluetoothLEAdvertisement Advertisement { get; } = new();
        public BluetoothLEAdvertisementPublisherStatus Status { get; private set; }

        /// <summary>
        /// Status turns Started at once and never becomes Aborted, unlike Windows, where it changes
        /// asynchronously and can become Aborted when the radio is off.
        /// </summary>
        public void Start()
        {
            Status = BluetoothLEAdvertisementPublisherStatus.Started;
            Air.Publish(this);
        }

        public void Stop()
        {
            Status = BluetoothLEAdvertisementPublisherStatus.Stopped;
            Air.Leave(this);
        }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }

        public void Start()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            Air.Listen(this);
        }

        public void Stop()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            Air.Leave(this);
        }

        /// <summary>
        /// Each start delivers an advertisement to a watcher once, unlike a real watcher, which
        /// hears it again each time it is broadcast.
        /// </summary>
        internal void Hear(BluetoothLEAdvertisementPublisher publisher)
            => Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(publisher.Address, publisher.Advertisement));
    }

    /// <summary>
    /// What is on the air: the started publishers, heard by the started watchers.
    /// </summary>
    internal static class Air
    {
        private static readonly List<BluetoothLEAdvertisementPublisher> Publishers = new();
        private static readonly List<BluetoothLEAdvertisementWatcher> Watchers = new();

        public static void Publish(BluetoothLEAdvertisementPublisher publisher)
        {
            BluetoothLEAdvertisementWatcher[] watchers;
            lock (Publishers)
            {
                Publishers.Add(publisher);
                watchers = Watchers.ToArray();
            }
            foreach (var watcher in watchers) watcher.Hear(publisher);
        }

        public static void Listen(BluetoothLEAdvertisementWatcher watcher)
        {
            BluetoothLEAdvertisementPublisher[] publishers;
            lock (Publishers)
            {
                Watchers.Add(watcher);
                publishers = Publishers.ToArray();
            }
            foreach (var publisher in publishers) watcher.Hear(publisher);
        }

        public static void Leave(object radio)
        {
            lock (Publishers)
            {
                if (radio is BluetoothLEAdvertisementPublisher publisher) Publishers.Remove(publisher);
                if (radio is BluetoothLEAdvertisementWatcher watcher) Watchers.Remove(watcher);
            }
        }
    }
}
