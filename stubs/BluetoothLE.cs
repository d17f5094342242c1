// Stand-in for Plugin.BluetoothLE, on System.Reactive: the phone's Bluetooth LE adapter. Its scan
// finds the Steady ground station's peripheral while the station is on and offers BLE; the
// peripheral's GATT service 0000ffe0 has the write characteristic ffe1 and the notify
// characteristic ffe2, whose notifications carry at most 20 bytes. Callbacks reach the app on
// the main Looper.
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.OS;
using Steady;

namespace Plugin.BluetoothLE
{
    public enum AdapterStatus
    {
        Unknown,
        PoweredOff,
        PoweredOn
    }

    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected
    }

    public enum ConnectionPriority
    {
        Normal,
        High,
        LowPower
    }

    public class ConnectionConfig
    {
        public bool AutoConnect { get; set; } = true;
        public ConnectionPriority AndroidConnectionPriority { get; set; }
    }

    public class ScanConfig
    {
    }

    public class CharacteristicGattResult
    {
        public CharacteristicGattResult(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    public interface IAdapter
    {
        AdapterStatus Status { get; }
        bool IsScanning { get; }
        IAdvertiser Advertiser { get; }
        IObservable<IScanResult> Scan(ScanConfig config = null);
        void StopScan();
    }

    public interface IAdvertiser
    {
        void Stop();
    }

    public interface IScanResult
    {
        IDevice Device { get; }
    }

    public interface IDevice
    {
        string Name { get; }
        ConnectionStatus Status { get; }
        void Connect(ConnectionConfig config = null);
        void CancelConnection();
        IObservable<ConnectionStatus> WhenStatusChanged();
        IObservable<IDevice> WhenDisconnected();
        IObservable<IGattService> WhenConnectedGetKnownService(Guid serviceUuid);
    }

    public interface IGattService
    {
        IObservable<IGattCharacteristic> GetKnownCharacteristics(params Guid[] characteristicIds);
    }

    public interface IGattCharacteristic
    {
        Guid Uuid { get; }
        IObservable<CharacteristicGattResult> EnableNotifications(bool useIndicationsIfAvailable = false);
        IObservable<CharacteristicGattResult> WhenNotificationReceived();
        IObservable<CharacteristicGattResult> WriteWithoutResponse(byte[] value);
    }

    public static class CrossBleAdapter
    {
        public static IAdapter Current { get; } = new Adapter();

        /// <summary>Values that arrive later, on the main Looper, for each subscriber.</summary>
        internal static IObservable<T> Later<T>(params T[] values)
        {
            return Observable.Create<T>(observer =>
            {
                Looper.MainLooper.Post(() =>
                {
                    foreach (T value in values) observer.OnNext(value);
                });
                return Disposable.Empty;
            });
        }
    }

    class Adapter : IAdapter, IAdvertiser
    {
        Peripheral peripheral;

        /// <summary>
        /// The adapter always reports PoweredOn, unlike the plugin, which reports the phone's real
        /// adapter state.
        /// </summary>
        public AdapterStatus Status => AdapterStatus.PoweredOn;
        public bool IsScanning { get; private set; }
        public IAdvertiser Advertiser => this;

        public IObservable<IScanResult> Scan(ScanConfig config = null)
        {
            IsScanning = true;
            GroundStation gs = GroundStation.Current;
            if (peripheral?.Station != gs) peripheral = new Peripheral(gs);
            // config is ignored, and each subscription gets the peripheral at most once, from a
            // single post, then nothing more. IsScanning stays true until StopScan, even after the
            // subscription is disposed.
            return CrossBleAdapter.Later<IScanResult>(gs.OffersBle && gs.IsOn ? new IScanResult[] { peripheral } : new IScanResult[0]);
        }

        public void StopScan() => IsScanning = false;

        /// <summary>The phone itself advertises nothing, so there is nothing to stop.</summary>
        public void Stop()
        {
        }
    }

    class Peripheral : IDevice, IScanResult, IGattService
    {
        internal static readonly Guid ServiceUuid = new Guid("0000ffe0-0000-1000-8000-00805f9b34fb");
        internal static readonly Guid WriteUuid = new Guid("0000ffe1-0000-1000-8000-00805f9b34fb");
        internal static readonly Guid NotifyUuid = new Guid("0000ffe2-0000-1000-8000-00805f9b34fb");

        internal readonly GroundStation Station;
        internal Subject<CharacteristicGattResult> notifications; // the current connection's
        readonly Subject<ConnectionStatus> statusChanged = new Subject<ConnectionStatus>();
        readonly Subject<IDevice> disconnected = new Subject<IDevice>();

        public Peripheral(GroundStation station)
        {
            Station = station;
            station.BleLinkDropped += () => Looper.MainLooper.Post(Drop);
        }

        public string Name => Station.Name;
        public IDevice Device => this;
        public ConnectionStatus Status { get; private set; }

        public IObservable<ConnectionStatus> WhenStatusChanged() => statusChanged;

        public IObservable<IDevice> WhenDisconnected() => disconnected;

        public void Connect(ConnectionConfig config = null)
        {
            // config, AutoConnect and priority alike, is ignored; a station that is off or already
            // connected gets no status change at all.
            if (!Station.IsOn || Status == ConnectionStatus.Connected) return;
            Looper.MainLooper.Post(() =>
            {
                notifications = new Subject<CharacteristicGattResult>();
                Status = ConnectionStatus.Connected;
                statusChanged.OnNext(Status);
            });
        }

        public void CancelConnection()
        {
            Station.Detach("BLE");
            Drop();
        }

        void Drop()
        {
            if (Status != ConnectionStatus.Connected) return;
            notifications.OnCompleted();
            Status = ConnectionStatus.Disconnected;
            statusChanged.OnNext(Status);
            disconnected.OnNext(this);
        }

        public IObservable<IGattService> WhenConnectedGetKnownService(Guid serviceUuid)
        {
            // Connection is checked only at the time of the call: a peripheral that connects later
            // never yields the service. The plugin's WhenConnectedGetKnownService instead waits
            // for the connection.
            return CrossBleAdapter.Later<IGattService>(Status == ConnectionStatus.Connected && serviceUuid == ServiceUuid ? new IGattService[] { this } : new IGattService[0]);
        }

        public IObservable<IGattCharacteristic> GetKnownCharacteristics(params Guid[] characteristicIds)
        {
            return CrossBleAdapter.Later(characteristicIds
                .Where(id => id == WriteUuid || id == NotifyUuid)
                .Select(id => (IGattCharacteristic)new Characteristic(this, id)).ToArray());
        }
    }

    class Characteristic : IGattCharacteristic
    {
        readonly Peripheral device;

        public Characteristic(Peripheral device, Guid uuid)
        {
            this.device = device;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public IObservable<CharacteristicGattResult> EnableNotifications(bool useIndicationsIfAvailable = false)
        {
            Subject<CharacteristicGattResult> notifications = device.notifications;
            device.Station.Attach("BLE", 20, data => Looper.MainLooper.Post(() => notifications.OnNext(new CharacteristicGattResult(data))));
            return CrossBleAdapter.Later(new CharacteristicGattResult(new byte[0]));
        }

        public IObservable<CharacteristicGattResult> WhenNotificationReceived() => device.notifications;

        /// <summary>The result comes later; a write to a station that is gone (off, or not connected) fails.</summary>
        public IObservable<CharacteristicGattResult> WriteWithoutResponse(byte[] value)
        {
            if (device.Status != ConnectionStatus.Connected || !device.Station.IsOn)
                return Observable.Throw<CharacteristicGattResult>(new Exception("GATT write failed")).ObserveOn(Looper.MainLooper);
            device.Station.Receive(value);
            return CrossBleAdapter.Later(new CharacteristicGattResult(value));
        }
    }
}
