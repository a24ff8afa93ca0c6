// Stand-in for Plugin.BLE: a simulated radio whose peripherals (the vending machines' readers) are registered by the
// stand-ins (Radio.AddPeripheral), found by name in a scan or by MAC as 00000000-0000-0000-0000-<MAC>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    // A simulated peripheral on the radio (not part of Plugin.BLE).
    public interface IPeripheral
    {
        string Name { get; }

        // 12 hex digits (colons or dashes allowed), e.g. "001122AABBCC".
        string Mac { get; }

        // The app connected; notify(bytes) sends bytes to the app through ValueUpdated of the characteristics it listens on.
        void OnConnected(Action<byte[]> notify);

        // The app started updates (notifications) on a characteristic of this peripheral.
        void OnNotificationsStarted();

        // The app wrote bytes to a characteristic (one write, as the app chunked it).
        void OnWrite(byte[] data);

        // The connection ended (app disconnected, or Bluetooth turned off).
        void OnDisconnected();
    }

    // The phone's Bluetooth radio and what is in range (not part of Plugin.BLE).
    public static class Radio
    {
        private static readonly object gate = new object();
        private static readonly List<IPeripheral> peripherals = new List<IPeripheral>();
        private static bool isOn = true;

        public static void AddPeripheral(IPeripheral peripheral)
        {
            lock (gate)
            {
                peripherals.Add(peripheral);
            }
        }

        public static IReadOnlyList<IPeripheral> Peripherals
        {
            get
            {
                lock (gate)
                {
                    return peripherals.ToArray();
                }
            }
        }

        // Bluetooth on or off (console: `bluetooth on|off`); off drops open connections.
        public static bool IsOn
        {
            get => isOn;
            set
            {
                if (isOn == value)
                {
                    return;
                }
                isOn = value;
                CrossBluetoothLE.Impl.SetOn(value);
            }
        }

        public static Guid IdOf(string mac)
        {
            string hex = (mac ?? "").Replace(":", "").Replace("-", "").ToUpperInvariant();
            return Guid.TryParse("00000000-0000-0000-0000-" + hex, out Guid id) ? id : Guid.Empty;
        }

        internal static IPeripheral Find(Guid id)
        {
            return id == Guid.Empty ? null : Peripherals.FirstOrDefault(p => IdOf(p.Mac) == id);
        }

        internal static void RegisterCommands()
        {
            Xamarin.Forms.ConsoleScreen.RegisterCommand("bluetooth", args =>
            {
                string arg = args.Length > 0 ? args[0].ToLowerInvariant() : "";
                if (arg == "on" || arg == "off")
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => IsOn = arg == "on");
                }
                Xamarin.Forms.ConsoleScreen.Print("Bluetooth is " + (arg == "on" || arg == "off" ? arg : IsOn ? "on" : "off"));
                return Task.CompletedTask;
            });
        }
    }

    public static class CrossBluetoothLE
    {
        internal static readonly BluetoothLE Impl = new BluetoothLE();

        public static IBluetoothLE Current => Impl;
    }

    internal sealed class BluetoothLE : IBluetoothLE
    {
        private readonly SimAdapter adapter = new SimAdapter();

        public bool IsOn => Radio.IsOn;

        public IAdapter Adapter => adapter;

        internal void SetOn(bool on)
        {
            if (!on)
            {
                adapter.LoseAll();
            }
        }
    }

    internal sealed class SimAdapter : IAdapter
    {
        private readonly Dictionary<IPeripheral, SimDevice> devices = new Dictionary<IPeripheral, SimDevice>();
        private readonly List<IDevice> connected = new List<IDevice>();
        private CancellationTokenSource scanCts;

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        public event EventHandler ScanTimeoutElapsed;

        public bool IsScanning { get; private set; }

        public int ScanTimeout { get; set; } = 10000;

        public ScanMode ScanMode { get; set; } = ScanMode.LowPower;

        public IReadOnlyList<IDevice> ConnectedDevices => connected.ToArray();

        private SimDevice DeviceOf(IPeripheral p)
        {
            lock (devices)
            {
                if (!devices.TryGetValue(p, out SimDevice d))
                {
                    d = new SimDevice(p);
                    devices[p] = d;
                }
                return d;
            }
        }

        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null,
            bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            if (IsScanning)
            {
                return;
            }
            IsScanning = true;
            scanCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            CancellationToken token = scanCts.Token;
            try
            {
                // This scan ignores serviceUuids, allowDuplicatesKey and ScanMode, reports each
                // registered peripheral once after 50 ms, then just waits out ScanTimeout;
                // Plugin.BLE hands the UUIDs and mode to the Android scanner and reports
                // advertisements as they arrive.
                await Task.Delay(50);
                foreach (IPeripheral p in Radio.IsOn ? Radio.Peripherals : new IPeripheral[0])
                {
                    SimDevice d = DeviceOf(p);
                    if (token.IsCancellationRequested || (deviceFilter != null && !deviceFilter(d)))
                    {
                        continue;
                    }
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = d });
                }
                await Task.Delay(ScanTimeout, token);
                ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                IsScanning = false;
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            scanCts?.Cancel();
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default,
            CancellationToken cancellationToken = default)
        {
            var d = device as SimDevice ?? throw new ArgumentNullException(nameof(device));
            await Connect(d, cancellationToken);
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default,
            CancellationToken cancellationToken = default)
        {
            IPeripheral p = Radio.Find(deviceGuid);
            if (p == null)
            {
                // Nothing answers at that address: Android waits; the stand-in gives up after a short while.
                await Task.Delay(2000, cancellationToken);
                throw new DeviceConnectionException(deviceGuid, null, "Could not connect to " + deviceGuid);
            }
            SimDevice d = DeviceOf(p);
            await Connect(d, cancellationToken);
            return d;
        }

        private async Task Connect(SimDevice d, CancellationToken cancellationToken)
        {
            await Task.Delay(50, cancellationToken);
            // In place of a real connection attempt, this fails after about a second when the
            // peripheral is not registered or the radio is off.
            if (!Radio.IsOn || !Radio.Peripherals.Contains(d.Peripheral))
            {
                await Task.Delay(1000, cancellationToken);
                throw new DeviceConnectionException(d.Id, d.Name, "Could not connect to " + d.Name);
            }
            if (d.State == DeviceState.Connected)
            {
                return;
            }
            d.Open();
            connected.Add(d);
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = d });
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            var d = device as SimDevice ?? throw new ArgumentNullException(nameof(device));
            if (connected.Remove(d))
            {
                d.Close();
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = d });
            }
            return Task.CompletedTask;
        }

        internal void LoseAll()
        {
            foreach (SimDevice d in connected.Cast<SimDevice>().ToArray())
            {
                connected.Remove(d);
                d.Close();
                DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = d, ErrorMessage = "Bluetooth off" });
            }
        }
    }

    internal sealed class SimDevice : IDevice
    {
        private readonly Dictionary<Guid, SimService> services = new Dictionary<Guid, SimService>();

        public SimDevice(IPeripheral peripheral)
        {
            Peripheral = peripheral;
        }

        public IPeripheral Peripheral { get; }

        public Guid Id => Radio.IdOf(Peripheral.Mac);

        public string Name => Peripheral.Name;

        /// <summary>
        /// Fixed at -60 in this stub; Plugin.BLE reports the signal strength measured for the
        /// device.
        /// </summary>
        public int Rssi => -60;

        public DeviceState State { get; private set; } = DeviceState.Disconnected;

        internal void Open()
        {
            State = DeviceState.Connected;
            services.Clear();
            Peripheral.OnConnected(Notify);
        }

        internal void Close()
        {
            if (State == DeviceState.Connected)
            {
                State = DeviceState.Disconnected;
                Peripheral.OnDisconnected();
            }
        }

        // Notifications reach the app on the main loop, through every characteristic that has updates started.
        private void Notify(byte[] data)
        {
            byte[] copy = (byte[])data.Clone();
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                if (State != DeviceState.Connected)
                {
                    return;
                }
                foreach (SimCharacteristic c in services.Values.SelectMany(s => s.All).Where(c => c.Updating).ToArray())
                {
                    c.Raise(copy);
                }
            });
        }

        internal void CheckConnected()
        {
            if (State != DeviceState.Connected)
            {
                throw new DeviceConnectionException(Id, Name, "Not connected to " + Name);
            }
        }

        /// <summary>
        /// Lists only the services the app has already asked for through GetServiceAsync since this
        /// connection opened, not services discovered on the peripheral as Plugin.BLE does.
        /// </summary>
        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
        {
            CheckConnected();
            return Task.FromResult<IReadOnlyList<IService>>(services.Values.ToArray());
        }

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            CheckConnected();
            // Any UUID gets a new empty service here; Plugin.BLE returns null when the device has
            // no service with that id.
            if (!services.TryGetValue(id, out SimService s))
            {
                s = new SimService(this, id);
                services[id] = s;
            }
            return Task.FromResult<IService>(s);
        }

        public bool UpdateConnectionInterval(ConnectionInterval interval)
        {
            return State == DeviceState.Connected;
        }

        public void Dispose()
        {
        }

        public override string ToString()
        {
            return Name;
        }
    }

    internal sealed class SimService : IService
    {
        private readonly Dictionary<Guid, SimCharacteristic> characteristics = new Dictionary<Guid, SimCharacteristic>();

        public SimService(SimDevice device, Guid id)
        {
            Owner = device;
            Id = id;
        }

        internal SimDevice Owner { get; }

        internal IEnumerable<SimCharacteristic> All => characteristics.Values;

        public Guid Id { get; }

        public IDevice Device => Owner;

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id, CancellationToken cancellationToken = default)
        {
            Owner.CheckConnected();
            // Likewise any UUID gets a characteristic here, where Plugin.BLE returns null for one
            // the service lacks.
            if (!characteristics.TryGetValue(id, out SimCharacteristic c))
            {
                c = new SimCharacteristic(this, id);
                characteristics[id] = c;
            }
            return Task.FromResult<ICharacteristic>(c);
        }

        public void Dispose()
        {
        }
    }

    // Every characteristic of a simulated peripheral can be written (bytes go to the peripheral) and notify.
    internal sealed class SimCharacteristic : ICharacteristic
    {
        private readonly SimService service;

        public SimCharacteristic(SimService service, Guid id)
        {
            this.service = service;
            Id = id;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        internal bool Updating { get; private set; }

        public Guid Id { get; }

        public byte[] Value { get; private set; } = new byte[0];

        /// <summary>
        /// WriteAsync never reads this, and CanWrite is always true here; in Plugin.BLE the write
        /// type chooses a write with or without response, and CanWrite follows the characteristic's
        /// properties.
        /// </summary>
        public CharacteristicWriteType WriteType { get; set; } = CharacteristicWriteType.Default;

        public bool CanWrite => true;

        public IService Service => service;

        internal void Raise(byte[] data)
        {
            Value = data;
            ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
        }

        public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            service.Owner.CheckConnected();
            // Every write reports true at once, and a copy of the bytes goes to the peripheral
            // whatever its length.
            service.Owner.Peripheral.OnWrite((byte[])data.Clone());
            return Task.FromResult(true);
        }

        public Task StartUpdatesAsync(CancellationToken cancellationToken = default)
        {
            service.Owner.CheckConnected();
            // Updates start without writing a client configuration descriptor to any device; the
            // flag alone makes Notify raise ValueUpdated on this characteristic.
            Updating = true;
            service.Owner.Peripheral.OnNotificationsStarted();
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected,
        Limited
    }

    public enum ScanMode
    {
        Passive,
        LowPower,
        Balanced,
        LowLatency
    }

    public enum ConnectionInterval
    {
        Normal,
        High,
        Low
    }

    public enum CharacteristicWriteType
    {
        Default,
        WithResponse,
        WithoutResponse
    }

    public struct ConnectParameters
    {
        /// <summary>
        /// Both arguments are dropped in this stub; Plugin.BLE keeps them as AutoConnect and
        /// ForceBleTransport.
        /// </summary>
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false)
        {
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        bool IsOn { get; }

        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        event EventHandler ScanTimeoutElapsed;

        bool IsScanning { get; }

        int ScanTimeout { get; set; }

        ScanMode ScanMode { get; set; }

        IReadOnlyList<IDevice> ConnectedDevices { get; }

        Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null,
            bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);

        Task StopScanningForDevicesAsync();

        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);

        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);

        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice : IDisposable
    {
        Guid Id { get; }

        string Name { get; }

        int Rssi { get; }

        DeviceState State { get; }

        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default);

        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);

        bool UpdateConnectionInterval(ConnectionInterval interval);
    }

    public interface IService : IDisposable
    {
        Guid Id { get; }

        IDevice Device { get; }


        Task<ICharacteristic> GetCharacteristicAsync(Guid id, CancellationToken cancellationToken = default);
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        Guid Id { get; }

        byte[] Value { get; }

        CharacteristicWriteType WriteType { get; set; }

        bool CanWrite { get; }

        IService Service { get; }

        Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default);

        Task StartUpdatesAsync(CancellationToken cancellationToken = default);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string ErrorMessage { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; set; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        /// <summary>
        /// The device id and name are dropped in this stub; Plugin.BLE exposes them as DeviceId and
        /// DeviceName.
        /// </summary>
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
        }
    }
}
