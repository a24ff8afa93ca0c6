/*
 * Acts as a Bluetooth LE client for a vending unit. It finds the device by a name scan or, on
 * Android with an address, connects to it directly, then subscribes to its notify characteristic
 * and answers the frames it sends. Incoming bytes flow from Characteristic_ValueUpdated into the
 * EvisFrameProtocol instance, whose FrameDetected event drives Fp_FrameDetected; replies are built
 * by BuildEncryptedFrame and written by SendBytesRaw. All state is static and shared: the chained
 * IV in StaticValues.LastIV, the virtual card vc, the appDataSent flag, and two timers that can
 * end the session on silence or idle time. Each ConnectToMaxiPlate must be followed by
 * DisconnectMaxiPlate before the next connect, since every connect adds handlers that only the
 * disconnect removes.
 */
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using static Plugin.BLE.Abstractions.Contracts.ICharacteristic;

namespace meldaTo.Classes
{
    public static class BLE
    {
        /// <summary>
        /// Number of 100 ms ticks of checkConnectionTimer allowed without a detected frame before
        /// the link counts as lost: 200 × 100 ms is about 20 seconds.
        /// </summary>
        private const int detectConnectionLostTreshold = 200;

        /// <summary>
        /// Remaining idle seconds, counted down by connectionIdleTimer. The default is replaced by
        /// the connectionIdleTime argument on each connect and is not restored after a sale.
        /// </summary>
        private static int connectionIdleTicks = 90;
        private static IBluetoothLE ble = CrossBluetoothLE.Current;
        private static IAdapter adapter = CrossBluetoothLE.Current.Adapter;
        /// <summary>
        /// Sent to the device in byte 2 of each Status answer, as 0x06 when true and 0x00 when
        /// false. It is set on connect, after the card data reply and after the training delay. It
        /// is cleared after each sale, load and 0x5602 reply, and on disconnect.
        /// </summary>
        private static bool appDataSent = false;

        /// <summary>
        /// Set by DisconnectMaxiPlate so that SendBytesRaw, including its retry path, stops
        /// writing; it is cleared again at each connect.
        /// </summary>
        private static bool stopSending = false;
        /// <summary>
        /// Ticks since the last detected frame. It is reset by Fp_FrameDetected and at connect, and
        /// incremented by CheckConnectionTimer_Elapsed.
        /// </summary>
        private static int timerTreshold = 0;

        //payment values
        private static ushort lastSelection = 0;
        /// <summary>
        /// Together with lastSelection and lastFingerprint, this is filled by ReadSaleValues from
        /// the last sale or load frame and read when the event arguments are built on the main
        /// thread; amount and selection are then reset to 0.
        /// </summary>
        private static uint lastAmount = 0;
        private static uint lastFingerprint = 0;

        /// <summary>
        /// Training mode fixes the balance at 9999 and leaves it unchanged on sales. It raises
        /// TrainingProductSelected instead of SaleComplete and stops the idle countdown from
        /// disconnecting.
        /// </summary>
        private static bool isTraining = false;

        /// <summary>
        /// These events are invoked without a null check in several places, so subscribers must be
        /// attached before connecting or scanning.
        /// </summary>
        public static event EventHandler<ScanCompleteEventArgs> ScanComplete;
        public static event EventHandler<VendingConnectionStateEventArgs> VendingConnectionStateChanged;
        public static event EventHandler<SaleCompleteEventArgs> SaleComplete;
        public static event EventHandler<SaleCompleteEventArgs> TrainingProductSelected;
        
        /// <summary>
        /// Shared parser and builder of frames. It holds randomA and randomB for the authentication
        /// step and raises FrameDetected for the frames fed to DetectFrame.
        /// </summary>
        private static EvisFrameProtocol fp = new EvisFrameProtocol();
        private static EvisCrypt ec = new EvisCrypt();

        /// <summary>
        /// Polled every 100 ms to detect a silent link, as set out for
        /// detectConnectionLostTreshold.
        /// </summary>
        private static System.Timers.Timer checkConnectionTimer = new System.Timers.Timer(100);
        /// <summary>
        /// Ticks once per second after the card data has been sent, counting down
        /// connectionIdleTicks.
        /// </summary>
        private static System.Timers.Timer connectionIdleTimer = new System.Timers.Timer(1000);

        /// <summary>
        /// Virtual card whose fields are sent in the 0x6700 reply. Its balance is recomputed at
        /// each connect and then adjusted by sales and loads.
        /// </summary>
        public static VirtualRFIDCardMockUp vc = new VirtualRFIDCardMockUp
        {
            uid = 1234567890,
            balance = 999,
            maxBalance = uint.MaxValue,
            transactionCounter = 0,
            priceList = 0,
            userGroup = 0,
        };

        /// <summary>
        /// Devices seen by the latest scan. The list is replaced at each scan and on disconnect.
        /// </summary>
        private static List<IDevice> deviceList = new List<IDevice>();
        /// <summary>
        /// Device of the current session. It is set once the connection succeeds and supplies the
        /// name for state events and the target for disconnecting.
        /// </summary>
        private static IDevice maxiPlate;
        /// <summary>
        /// Notify characteristic that delivers incoming bytes; its CanWrite flag gates every send.
        /// </summary>
        private static ICharacteristic characteristic;
        /// <summary>
        /// Characteristic that all outgoing bytes are written to.
        /// </summary>
        private static ICharacteristic writeCharacteristic;
        /// <summary>
        /// These handlers are kept in fields so DisconnectMaxiPlate can remove exactly the lambdas
        /// that the connect added.
        /// </summary>
        private static EventHandler<DeviceEventArgs> deviceConnected;
        private static EventHandler<DeviceEventArgs> deviceDisconnected;
        private static EventHandler<DeviceErrorEventArgs> deviceConnectionLost;


        //Bluetooth Communications

        public static async void ConnectToMaxiPlate(string deviceName, string BleMacAddress, string communicationKey, int connectionIdleTime, bool trainingMode = false)
        {
            // A null address becomes empty, so the later checks treat it as no address, which
            // forces a name scan.
            if (BleMacAddress == null)
            {
                BleMacAddress = string.Empty;
            }

            isTraining = trainingMode;

            // CONNECTING is raised before the key is checked, so a malformed key throws after
            // listeners have already seen this state.
            VendingConnectionStateChanged(null, new VendingConnectionStateEventArgs { DeviceName = deviceName, VendingConnectionState = VendingConnectionStateEnum.CONNECTING });
            connectionIdleTicks = connectionIdleTime;

            // The key must consist of 16 hyphen-separated hex byte values, each parsed in base 16;
            // for example, "FF" becomes 255.
            string[] CommunicationKeySplitted = communicationKey.Split('-');

            if (CommunicationKeySplitted.Length != 16)
            {
                throw new Exception("Evis Communication Key wrong length! Expected 16, got " + CommunicationKeySplitted.Length);
            }

            byte[] CommunicationKey = new byte[16];

            for (int i = 0; i < CommunicationKeySplitted.Length; i++)
            {
                // The byte cast keeps only the low 8 bits, so a part longer than two hex digits
                // keeps just its low byte.
                CommunicationKey[i] = (byte)Convert.ToInt32(CommunicationKeySplitted[i], 16);
            }

            // Stored globally because BuildEncryptedFrame and the authentication step read the key
            // from StaticValues.
            StaticValues.EvisCommunicationKey = CommunicationKey;

            if (isTraining)
            {
                vc.balance = 9999;
            }
            else
            {
                // With a credit limit, the card shows balance plus limit. Either way the value is
                // capped at 65000; for example, a limit of 500 and a balance of 64800 give 65300,
                // which is sent as 65000.
                if (App.MemoryObjects.currentPurse.CreditLimit > 0)
                {
                    long balanceCheck =  App.MemoryObjects.currentPurse.CreditLimit + App.MemoryObjects.currentPurse.Balance;
                    if (balanceCheck > 65000)
                    {
                        balanceCheck = 65000;
                    }
                    vc.balance = (uint)balanceCheck;
                }
                else
                {
                    long balanceCheck = App.MemoryObjects.currentPurse.Balance;
                    if (balanceCheck > 65000)
                    {
                        balanceCheck = 65000;
                    }
                    vc.balance = (uint)balanceCheck;
                }
            }


            // Only the low byte of each id is kept, matching the single byte each one occupies in
            // the card reply.
            vc.userGroup = (byte)App.MemoryObjects.currentPurse.UserGroupId;
            vc.priceList = (byte)App.MemoryObjects.currentPurse.PriceListId;

            LogBLEConsole("Start connecting to " + deviceName);

            stopSending = false;

            // This subscription is added on every connect and removed once by DisconnectMaxiPlate,
            // so two connects without a disconnect in between would run Fp_FrameDetected twice per
            // frame.
            fp.FrameDetected += Fp_FrameDetected;

            IDevice myDevice = null;
            // iOS always finds the device by name, and Android does so only when there is no
            // address. Up to three scans are tried, of 40, 10 and 10 seconds, stopping at the
            // first hit.
            if (Device.RuntimePlatform == Device.iOS || BleMacAddress == string.Empty)
            {
                LogBLEConsole("Start scanning for " + deviceName + " (scan duration: 40 Sek)");
                myDevice = await GetDeviceByName(deviceName, 40);
                if(myDevice == null)
                {
                    LogBLEConsole("Start scanning for " + deviceName + " (scan duration: 10 Sek)");
                    myDevice = await GetDeviceByName(deviceName, 10);
                }
                if (myDevice == null)
                {
                    LogBLEConsole("Start scanning for " + deviceName + " (scan duration: 10 Sek)");
                    myDevice = await GetDeviceByName(deviceName, 10);
                }
            }

            // Proceeds when a scan found the device, or on Android with an address, where the
            // device is reached directly without any scan.
            if (myDevice != null || (Device.RuntimePlatform == Device.Android && BleMacAddress != string.Empty))
            {
                try
                {
                    // The connected handler marks app data as pending through appDataSent and
                    // raises CONNECTED on the main thread; exceptions thrown by listeners are
                    // swallowed there.
                    adapter.DeviceConnected += deviceConnected = async (object s, DeviceEventArgs e) =>
                    {
                        LogBLEConsole("DEVICE CONNECTED EVENT: Device = " + e.Device.Name);

                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            try
                            {
                                VendingConnectionStateChanged(null, new VendingConnectionStateEventArgs { DeviceName = deviceName, VendingConnectionState = VendingConnectionStateEnum.CONNECTED });
                            }
                            catch (Exception)
                            {
                            }
                        });

                        appDataSent = true;
                    };

                    adapter.DeviceDisconnected += deviceDisconnected = (object s, DeviceEventArgs e) =>
                    {
                        LogBLEConsole("DEVICE DISCONNECTED EVENT: Device = " + e.Device.Name);
                    };

                    adapter.DeviceConnectionLost += deviceConnectionLost = (object s, DeviceErrorEventArgs e) =>
                    {
                        LogBLEConsole("DEVICE CONNECTION_LOST EVENT: Device = " + e.Device.Name);
                    };

                    var connectOptions = new Plugin.BLE.Abstractions.ConnectParameters(true, true);

                    if (Device.RuntimePlatform == Device.Android && BleMacAddress != string.Empty)
                    {
                        try
                        {
                            // A background task cancels this token after 60 seconds, which bounds
                            // the wait of the known-device connect. Any exception here, including
                            // that cancellation, ends with CONNECT_FAILED.
                            var cts = new System.Threading.CancellationTokenSource();

                            var thread = new Task(() =>
                            {
                                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(60));
                                cts.Cancel();
                            });

                            thread.Start();

                            // The address must be 12 hex digits without separators to form the
                            // last Guid group; for example, "0123456789AB" gives
                            // 00000000-0000-0000-0000-0123456789AB. Any other form makes
                            // Guid.Parse throw, which also ends in CONNECT_FAILED.
                            var deviceId = Guid.Parse("00000000-0000-0000-0000-" + BleMacAddress);
                            maxiPlate = await adapter.ConnectToKnownDeviceAsync(deviceId, connectOptions, cts.Token);
                            maxiPlate.UpdateConnectionInterval(ConnectionInterval.High);
                        }
                        catch (Exception ex)
                        {
                            VendingConnectionStateChanged(null, new VendingConnectionStateEventArgs { DeviceName = deviceName, VendingConnectionState = VendingConnectionStateEnum.CONNECT_FAILED });

                            return;
                        }
                    }
                    else
                    {
                        // Scanning is stopped before connecting to the device that was found by
                        // name.
                        await adapter.StopScanningForDevicesAsync();
                        LogBLEConsole("Found device " + deviceName + " deviceId: " + myDevice.Id.ToString() + " RSSI: " + myDevice.Rssi.ToString());
                        LogBLEConsole("Connect to " + deviceName + " ...");
                        await adapter.ConnectToDeviceAsync(myDevice, connectOptions, default(System.Threading.CancellationToken));
                        maxiPlate = myDevice;
                        maxiPlate.UpdateConnectionInterval(ConnectionInterval.High);
                    }

                    LogBLEConsole("Connect to " + deviceName + " [DONE]");

                    // On iOS the full service list is requested first; its result is discarded and
                    // failures are only logged.
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        try
                        {
                            IReadOnlyList<IService> iOSServices = await maxiPlate.GetServicesAsync(default(System.Threading.CancellationToken));
                        }
                        catch (System.Exception ex)
                        {
                            LogBLEConsole("Exception on GetServicesAsync() " + ex.ToString());
                        }
                    }

                    LogBLEConsole("Get Service 49535343-fe7d-4ae5-8fa9-9fafd205e455 from " + deviceName + " ...");
                    IService service = await maxiPlate.GetServiceAsync(Guid.Parse("49535343-fe7d-4ae5-8fa9-9fafd205e455"));
                    LogBLEConsole("Get Service 49535343-fe7d-4ae5-8fa9-9fafd205e455 from " + deviceName + " [DONE]");

                    LogBLEConsole("Get READ, NOTIFY Characteristic 49535343-1e4d-4bd9-ba61-23c647249616 from " + deviceName + " ...");
                    characteristic = await service.GetCharacteristicAsync(Guid.Parse("49535343-1e4d-4bd9-ba61-23c647249616"));
                    characteristic.WriteType = CharacteristicWriteType.WithoutResponse;
                    LogBLEConsole("Get READ, NOTIFY Characteristic 49535343-1e4d-4bd9-ba61-23c647249616 from " + deviceName + " [DONE]");

                    LogBLEConsole("Get WRITE Characteristic 49535343-8841-43F4-A8D4-ECBE34729BB3 from " + deviceName + " ...");
                    writeCharacteristic = await service.GetCharacteristicAsync(Guid.Parse("49535343-8841-43F4-A8D4-ECBE34729BB3"));
                    writeCharacteristic.WriteType = CharacteristicWriteType.WithoutResponse;
                    LogBLEConsole("Get WRITE Characteristic 49535343-8841-43F4-A8D4-ECBE34729BB3 from " + deviceName + " [DONE]");

                    // The silence counter starts at zero and the timer is running before
                    // notifications are enabled, so the device has about 20 seconds to send its
                    // first frame.
                    timerTreshold = 0;
                    checkConnectionTimer.Elapsed += CheckConnectionTimer_Elapsed;
                    checkConnectionTimer.Start();

                    // From here on, notifications are fed to the frame parser, and the rest of the
                    // session is driven by the frames it detects.
                    characteristic.ValueUpdated += Characteristic_ValueUpdated;
                    await characteristic.StartUpdatesAsync();
                }
                catch (DeviceConnectionException)
                {
                    // Only connection exceptions are turned into CONNECT_FAILED here.
                    VendingConnectionStateChanged(null, new VendingConnectionStateEventArgs { DeviceName = deviceName, VendingConnectionState = VendingConnectionStateEnum.CONNECT_FAILED });
                }
            }
            else
            {
                // When no device was found by name, the attempt ends without a connect call.
                VendingConnectionStateChanged(null, new VendingConnectionStateEventArgs { DeviceName = deviceName, VendingConnectionState = VendingConnectionStateEnum.CONNECT_FAILED });
            }
        }

        /// <summary>
        /// Tears the session down in a fixed order: it first blocks sends and retries, then removes
        /// timers and handlers, then drops the link, and only then reports DISCONNECTED.
        /// </summary>
        public static async Task DisconnectMaxiPlate()
        {
            stopSending = true;
            appDataSent = false;

            // This is a blocking 100 ms sleep on the calling thread, not an await.
            System.Threading.Thread.Sleep(100);

            checkConnectionTimer.Elapsed -= CheckConnectionTimer_Elapsed;
            checkConnectionTimer.Stop();

            connectionIdleTimer.Elapsed -= ConnectionIdleTimer_Elapsed;
            connectionIdleTimer.Stop();

            adapter.DeviceConnected -= deviceConnected;
            adapter.DeviceDisconnected -= deviceDisconnected;
            adapter.DeviceConnectionLost -= deviceConnectionLost;

            // Wrapped because characteristic is still null when a connect never reached the
            // characteristic lookup; the exception is swallowed so the teardown continues.
            try
            {
                fp.FrameDetected -= Fp_FrameDetected;
                characteristic.ValueUpdated -= Characteristic_ValueUpdated;
            }
            catch (Exception ex)
            {

            }

            string deviceName = "unknown";

            if(maxiPlate != null && maxiPlate.Name != null)
            {
                deviceName = maxiPlate.Name;
            }

            LogBLEConsole($"Disconnect device {deviceName}...");

            try
            {
                // With Bluetooth off, the disconnect call is started but not awaited.
                if (!CrossBluetoothLE.Current.IsOn)
                {
                    adapter.DisconnectDeviceAsync(maxiPlate);
                }
                else
                {
                    await adapter.DisconnectDeviceAsync(maxiPlate);
                }

                LogBLEConsole($"DisconnectMaxiPlate => ConnectedDevice: {adapter.ConnectedDevices.Count}");
            }
            catch (Exception ex)
            {

            }
            deviceList = new List<IDevice>();

            LogBLEConsole($"Disconnect ThreadId: {System.Threading.Thread.CurrentThread.ManagedThreadId}");
            LogBLEConsole(deviceName + " successfully disconnected!");

            // Unlike the other raises, this one checks for listeners, so a disconnect also works
            // without subscribers.
            if (VendingConnectionStateChanged != null)
            {
                VendingConnectionStateChanged(null, new VendingConnectionStateEventArgs { DeviceName = deviceName, VendingConnectionState = VendingConnectionStateEnum.DISCONNECTED });
            }
        }

        /// <summary>
        /// Called after the card data reply: it (re)starts the idle countdown and reports
        /// SALDO_SENT. Removing the handler before adding it keeps exactly one Elapsed handler,
        /// even when card data is requested more than once.
        /// </summary>
        private static void ConnectedSuccessfully()
        {
            connectionIdleTimer.Elapsed -= ConnectionIdleTimer_Elapsed;
            connectionIdleTimer.Elapsed += ConnectionIdleTimer_Elapsed;
            connectionIdleTimer.Start();

            VendingConnectionStateChanged(null, new VendingConnectionStateEventArgs { DeviceName = maxiPlate.Name, VendingConnectionState = VendingConnectionStateEnum.SALDO_SENT });
        }

        /// <summary>
        /// Collects every device seen during scanTimeout seconds and reports them through
        /// ScanComplete; for example, 30 becomes a ScanTimeout of 30000 ms. The scan ends when the
        /// awaited StartScanningForDevicesAsync returns.
        /// </summary>
        public static async void Scan(int scanTimeout = 30)
        {
            deviceList = new List<IDevice>();
            adapter.ScanTimeout = scanTimeout * 1000;
            EventHandler<DeviceEventArgs> discovered = (s, a) =>
            {
                deviceList.Add(a.Device);
            };
            adapter.DeviceDiscovered += discovered;
            await adapter.StartScanningForDevicesAsync();
            adapter.DeviceDiscovered -= discovered;
            ScanComplete(null, new ScanCompleteEventArgs { FoundDeviceCount = deviceList.Count, Devices = deviceList });
        }

        /// <summary>
        /// Runs every 100 ms. Once 200 ticks pass without a detected frame, it stops itself,
        /// reports CONNECT_FAILED and disconnects, and the disconnect also removes this handler.
        /// </summary>
        async static void CheckConnectionTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (timerTreshold >= detectConnectionLostTreshold)
            {
                checkConnectionTimer.Stop();
                VendingConnectionStateChanged(null, new VendingConnectionStateEventArgs { DeviceName = maxiPlate.Name, VendingConnectionState = VendingConnectionStateEnum.CONNECT_FAILED });
                await DisconnectMaxiPlate();
            }

            timerTreshold++;
        }

        private static void LogBLEConsole(string message)
        {
        }

        /// <summary>
        /// Writes one complete frame. On Android it is split into 16-byte chunks written in turn on
        /// the main thread, so 40 bytes go out as 16, 16 and 8; on iOS the whole frame is written
        /// at once.
        /// </summary>
        private async static void SendBytesRaw(byte[] payload)
        {
            if (stopSending == true) return;

            LogBLEConsole($" => CanWrite[Thread:{System.Threading.Thread.CurrentThread.ManagedThreadId}]: {characteristic.CanWrite}");

            if (characteristic.CanWrite)
            {
                try
                {

                    bool Result = false;

                    if (Device.RuntimePlatform == Device.Android)
                    {
                        //android can't handle more than 20 byte

                        LogBLEConsole("SEND => " + System.BitConverter.ToString(payload));

                        for (int i = 0; i < payload.Length; i += 16)
                        {
                            int chunkSize = Math.Min(16, payload.Length - i);
                            byte[] chunk = new byte[chunkSize];
                            Array.Copy(payload, i, chunk, 0, chunkSize);


                            // Result holds only the outcome of the last chunk's write.
                            Result = await MainThread.InvokeOnMainThreadAsync( async () =>
                            {
                                return await writeCharacteristic.WriteAsync(chunk);
                            });
                        }

                        LogBLEConsole($"SEND => SUCCESS == {Result}");
                    }

                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        LogBLEConsole($"SEND[Thread:{System.Threading.Thread.CurrentThread.ManagedThreadId}] => " + System.BitConverter.ToString(payload));
                        Result = await writeCharacteristic.WriteAsync(payload);
                        LogBLEConsole($"SEND[Thread:{System.Threading.Thread.CurrentThread.ManagedThreadId}] => SUCCESS == {Result}");
                    }
                }
                catch (DeviceConnectionException exception)
                {
                    // A connection error ends the session instead of retrying.
                    LogBLEConsole("DeviceConnectionException: " + exception.ToString());
                    await DisconnectMaxiPlate();
                }
                catch (Exception e)
                {
                    // Any other failure retries the whole frame after 100 ms, and keeps doing so
                    // while failures continue and stopSending is not set. On Android each retry
                    // resends the chunks from the first one.
                    if (stopSending == true) return;
                    System.Threading.Thread.Sleep(100);
                    LogBLEConsole("WRITE FAILED! => Retry... Exception: " + e.Message);
                    SendBytesRaw(payload);
                }
            }
            else
            {
                LogBLEConsole("SEND => NOT SENT, because canWrite == false");
            }
        }

        /// <summary>
        /// Scans for up to scanDurationInSeconds and returns the first device with exactly this
        /// name, or null when there is none. The scan stops early as soon as the name is seen.
        /// Duplicates are allowed, so one device can be added to deviceList more than once, and
        /// FirstOrDefault picks the earliest entry.
        /// </summary>
        private async static Task<IDevice> GetDeviceByName(string deviceName, int scanDurationInSeconds = 10)
        {
            adapter.ScanTimeout = scanDurationInSeconds * 1000;
            adapter.ScanMode = ScanMode.LowLatency;
            deviceList = new List<IDevice>();

            EventHandler<DeviceEventArgs> discovered = async (s, a) =>
            {
                deviceList.Add(a.Device);
                if (a.Device.Name == deviceName)
                {
                    await adapter.StopScanningForDevicesAsync();
                }
            };
            adapter.DeviceDiscovered += discovered;

            // This handler is added on each call and only writes a log line.
            adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;

            await adapter.StartScanningForDevicesAsync(allowDuplicatesKey: true);
            adapter.DeviceDiscovered -= discovered;

            return deviceList.Where(x => x.Name == deviceName).FirstOrDefault();
        }

        private static void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {
            LogBLEConsole("ScanTimeout Reached");
        }

        //DataDetection Methods
        private static void Characteristic_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            // The bytes of each notification are passed on unchanged; framing and decryption
            // happen in the parser, which reports its results through FrameDetected.
            byte[] response = e.Characteristic.Value;

            fp.DetectFrame(response);
        }

        private static void Fp_FrameDetected(object sender, FrameProtocolDetectdEventArgs e)
        {
            // Handles every frame from the device. Encrypted commands, those with a
            // decryptedPayload, are answered first; then the CRC is checked for logging; then the
            // plain SyncCrypt handshake frames are answered. The checks are separate ifs rather
            // than a chain, so each one is tested for every frame.
            LogBLEConsole("FRAMEDETECTED => " + System.BitConverter.ToString(e.detectedFrame));

            timerTreshold = 0; //valid frame received, so we can reset our connection timeout

            if (e.decryptedPayload != null)
            {
                // Byte 1 is the command, byte 2 the subcommand and byte 3 a status. The sale
                // branches also read bytes 4 to 12, so those frames need at least 13 decrypted
                // bytes.
                byte command = e.decryptedPayload[1];
                byte subCommand = e.decryptedPayload[2];
                byte status = e.decryptedPayload[3];

                LogBLEConsole("DECRYPTED Payload => " + System.BitConverter.ToString(e.decryptedPayload));

                if (command == (byte)FP_Command.Status)
                {
                    // Here and in AcceptAnswerFrame the received ciphertext becomes the IV for the
                    // reply, and BuildEncryptedFrame then replaces it with the ciphertext of the
                    // reply.
                    StaticValues.LastIV = e.encryptedPayload;

                    byte[] answer = new byte[16];
                    answer[0] = 0x0C;
                    answer[1] = command;
                    answer[2] = appDataSent ? (byte)0x06 : (byte)0x00;
                    answer[3] = 0x00;

                    SendBytesRaw(BuildEncryptedFrame(answer, null));
                }

                // Card data request: the reply carries the virtual card fields in big-endian order
                // on a little-endian host, and afterwards the session counts as connected.
                if (command == 0x67 && subCommand == 0x00)
                {
                    AcceptAnswerFrame("0x6700", e);

                    byte[] answer = new byte[32];
                    answer[0] = 0x0F;
                    answer[1] = command;
                    answer[2] = 0x00;

                    byte[] uidBytes = BitConverter.GetBytes(vc.uid);
                    Array.Reverse(uidBytes);
                    Array.Copy(uidBytes, 0, answer, 3, 4);

                    // Only the low three bytes of the balance are sent. For example, 999 reads 00
                    // 00 03 E7 after the reverse, and copying from index 1 puts 00 03 E7 at
                    // offsets 7 to 9; the 65000 cap at connect keeps balances within that range.
                    byte[] balanceBytes = BitConverter.GetBytes(vc.balance);
                    Array.Reverse(balanceBytes);
                    Array.Copy(balanceBytes, 1, answer, 7, 3);

                    // uint.MaxValue is sent as FF FF FF, again dropping the top byte.
                    byte[] maxBalanceBytes = BitConverter.GetBytes(vc.maxBalance);
                    Array.Reverse(maxBalanceBytes);
                    Array.Copy(maxBalanceBytes, 1, answer, 10, 3);

                    // The first two bytes of the reversed counter go to offsets 13 and 14.
                    byte[] transactionCounterBytes = BitConverter.GetBytes(vc.transactionCounter);
                    Array.Reverse(transactionCounterBytes);
                    Array.Copy(transactionCounterBytes, 0, answer, 13, 2);

                    answer[15] = vc.priceList;
                    answer[16] = vc.userGroup;

                    // The frame is built and sent before appDataSent is set and the idle timer is
                    // started.
                    SendBytesRaw(BuildEncryptedFrame(answer, "0x67"));
                    appDataSent = true;
                    ConnectedSuccessfully();
                }

                // For a sale, the reply echoes payload bytes 4 to 6, which hold the amount. The
                // frame is built first and sent only after the balance has been updated.
                if (command == 0x67 && subCommand == 0x01 && status == 0x00) //sale
                {
                    AcceptAnswerFrame("0x670100", e);

                    byte[] answer = new byte[16];
                    answer[0] = isTraining ? (byte)0x0C : (byte)0x0A;
                    answer[1] = command;
                    answer[2] = 0x01;
                    answer[3] = e.decryptedPayload[4];
                    answer[4] = e.decryptedPayload[5];
                    answer[5] = e.decryptedPayload[6];

                    byte[] preparedFrame = BuildEncryptedFrame(answer, "0x6701");

                    ReadSaleValues(e.decryptedPayload);
                    if (!isTraining)
                    {
                        // For example, a balance of 999 and an amount of 250 leave 749; training
                        // keeps the balance unchanged.
                        vc.balance -= lastAmount;
                    }

                    SendBytesRaw(preparedFrame);
                    appDataSent = false;

                    NotifySaleOnMainThread(() => new SaleCompleteEventArgs { SaleAmount = lastAmount, Selection = lastSelection, isLoading = false, Fingerprint = lastFingerprint });
                }

                // For a load, the reply has the same layout as for a sale, but the amount is added
                // to the balance (also in training mode) and the event is marked isLoading.
                if (command == 0x67 && subCommand == 0x01 && (status == 0x02 || status == 0x01)) //loading
                {
                    AcceptAnswerFrame("0x670101", e);

                    byte[] answer = new byte[16];
                    answer[0] = 0x0A;
                    answer[1] = command;
                    answer[2] = 0x01;
                    answer[3] = e.decryptedPayload[4];
                    answer[4] = e.decryptedPayload[5];
                    answer[5] = e.decryptedPayload[6];

                    byte[] preparedFrame = BuildEncryptedFrame(answer, "0x6701");

                    ReadSaleValues(e.decryptedPayload);
                    vc.balance += lastAmount;

                    SendBytesRaw(preparedFrame);
                    appDataSent = false;

                    NotifySaleOnMainThread(() => new SaleCompleteEventArgs { SaleAmount = lastAmount, Selection = lastSelection, isLoading = true, Fingerprint = lastFingerprint });
                }

                // The reply sets only two bytes. The event is built from lastAmount and
                // lastSelection as they stand when it runs on the main thread, and isLoading keeps
                // its default.
                if (command == 0x56 && subCommand == 0x02)
                {
                    AcceptAnswerFrame("0x5602", e);

                    byte[] answer = new byte[16];
                    answer[0] = 0x0C;
                    answer[1] = command;

                    SendBytesRaw(BuildEncryptedFrame(answer, "0x5602"));
                    appDataSent = false;

                    NotifySaleOnMainThread(() => new SaleCompleteEventArgs { SaleAmount = lastAmount, Selection = lastSelection });
                }
            }

            // The CRC result is only logged; it does not gate the answers above or the handshake
            // below.
            bool valid = fp.HasValidCRC(e.detectedFrame, out string crcFromFrame, out string crcCalculated);

            if (valid == false)
            {
                LogBLEConsole("CRC wrong! => " + System.BitConverter.ToString(e.detectedFrame));
                LogBLEConsole("CRC from Frame! => " + crcFromFrame);
                LogBLEConsole("CRC calculated! => " + crcCalculated);
            }


            // SyncCrypt with byte1 0x00 is answered with a fixed unencrypted frame, which only
            // gets a CRC and character stuffing.
            if (e.command == FP_Command.SyncCrypt && e.byte1 == 0x00)
            {
                byte[] filler = new byte[] { 0x11, 0x00, 0x00, 0x48, 0x00, 0x00, 0x00, 0x12 };
                byte[] filler_with_crc = fp.AddCRCtoFrame(filler, Crc16Ccitt.Endianess.LittleEndian);
                byte[] filler_with_stuffing = fp.AddCharacterStuffingToFrame(filler_with_crc);
                SendBytesRaw(filler_with_stuffing);
            }

            if (e.command == FP_Command.SyncCrypt && e.byte1 == 0x01) //Auth
            {
                //generate new random A with each auth
                fp.randomA = fp.GetRandomA(e.detectedFrame);

                // The CMAC over randomB followed by randomA (32 bytes) is passed to AESEncrypt in
                // the argument where BuildEncryptedFrame passes the IV, to encrypt randomA. The
                // reply carries randomB followed by that ciphertext.
                byte[] randomBA = new byte[32];
                Array.Copy(fp.randomB, 0, randomBA, 0, 16);
                Array.Copy(fp.randomA, 0, randomBA, 16, 16);

                //evisCrypt
                byte[] C = ec.AESCMAC(StaticValues.EvisCommunicationKey, randomBA, EvisCrypt.CMAC_Length.Length_16);
                byte[] E = ec.AESEncrypt(StaticValues.EvisCommunicationKey, C, fp.randomA);
                // This ciphertext seeds the IV chain that the first encrypted exchange continues
                // from.
                StaticValues.LastIV = E;

                byte[] CRYPTO = new byte[32];
                Array.Copy(fp.randomB, 0, CRYPTO, 0, 16);
                Array.Copy(E, 0, CRYPTO, 16, 16);

                byte[] frame = fp.BuildFrame(FP_Command.SyncCrypt, 0x01, CRYPTO);
                byte[] frameWithCRC = fp.AddCRCtoFrame(frame, Crc16Ccitt.Endianess.LittleEndian);
                byte[] preparedFrame = fp.AddCharacterStuffingToFrame(frameWithCRC);

                SendBytesRaw(preparedFrame); //Send Bytes to Device

            }
        }

        /// <summary>
        /// Logs the exchange and then moves the IV chain forward by storing the received ciphertext
        /// as LastIV. It has to run before the reply is built, because BuildEncryptedFrame encrypts
        /// with LastIV.
        /// </summary>
        private static void AcceptAnswerFrame(string statusName, FrameProtocolDetectdEventArgs e)
        {
            LogBLEConsole("");
            LogBLEConsole("=== Answer on " + statusName + " Status ===");
            LogBLEConsole("------------------------------------------------------");
            LogBLEConsole("Received ENCRYPTED Payload => " + System.BitConverter.ToString(e.encryptedPayload));
            LogBLEConsole("Received DECRYPTED Payload => " + System.BitConverter.ToString(e.decryptedPayload));
            LogBLEConsole("Last IV => " + System.BitConverter.ToString(StaticValues.LastIV));
            StaticValues.LastIV = e.encryptedPayload;
            LogBLEConsole("New IV => " + System.BitConverter.ToString(StaticValues.LastIV));
        }

        /// <summary>
        /// Encrypts a reply under the communication key with LastIV and stores the ciphertext as
        /// the next IV, so each call advances LastIV. It then wraps the result as 0x11 0x00 0x01,
        /// the ciphertext, an 8-byte CMAC of the plaintext and 0x00 0x00 0x12, followed by a
        /// little-endian CRC and character stuffing.
        /// </summary>
        private static byte[] BuildEncryptedFrame(byte[] payload, string logPrefix)
        {
            byte[] encryptedPayload = new EvisCrypt().AESEncrypt(StaticValues.EvisCommunicationKey, StaticValues.LastIV, payload);
            StaticValues.LastIV = encryptedPayload;
            byte[] payloadCmac = new EvisCrypt().AESCMAC(StaticValues.EvisCommunicationKey, payload, EvisCrypt.CMAC_Length.Length_8);

            List<byte> frameBytes = new List<byte> { 0x11, 0x00, 0x01 };
            frameBytes.AddRange(encryptedPayload);
            frameBytes.AddRange(payloadCmac);
            frameBytes.Add(0x00);
            frameBytes.Add(0x00);
            frameBytes.Add(0x12);

            byte[] toSend = frameBytes.ToArray();
            byte[] toSendWithCRC = fp.AddCRCtoFrame(toSend, Crc16Ccitt.Endianess.LittleEndian);
            byte[] toSendStuffed = fp.AddCharacterStuffingToFrame(toSendWithCRC);

            if (logPrefix != null)
            {
                LogBLEConsole("");
                LogBLEConsole(logPrefix + " SEND => payload: " + System.BitConverter.ToString(payload));
                LogBLEConsole(logPrefix + " SEND => payload encrypted: " + System.BitConverter.ToString(encryptedPayload));
                LogBLEConsole(logPrefix + " SEND => payload_cmac: " + System.BitConverter.ToString(payloadCmac));
                LogBLEConsole(logPrefix + " SEND => toSend: " + System.BitConverter.ToString(toSend));
                LogBLEConsole(logPrefix + " SEND => toSendWithCRC: " + System.BitConverter.ToString(toSendWithCRC));
                LogBLEConsole(logPrefix + " SEND => toSendStuffed: " + System.BitConverter.ToString(toSendStuffed));
                LogBLEConsole("------------------------------------------------------");
            }

            return toSendStuffed;
        }

        /// <summary>
        /// Parses the sale fields in big-endian order on a little-endian host: a 3-byte amount at 4
        /// to 6, a 2-byte selection at 7 and 8, and a 4-byte fingerprint at 9 to 12. The amount is
        /// copied into bytes 1 to 3 of a 4-byte buffer with a zero high byte, so 00 01 F4 becomes
        /// 500 after the reverse, and a selection of 00 0C becomes 12.
        /// </summary>
        private static void ReadSaleValues(byte[] decryptedPayload)
        {
            byte[] amountBytes = new byte[4];
            Array.Copy(decryptedPayload, 4, amountBytes, 1, 3);
            Array.Reverse(amountBytes);
            lastAmount = BitConverter.ToUInt32(amountBytes, 0);

            byte[] selectionBytes = new byte[2];
            Array.Copy(decryptedPayload, 7, selectionBytes, 0, 2);
            Array.Reverse(selectionBytes);
            lastSelection = BitConverter.ToUInt16(selectionBytes, 0);

            byte[] fingerprintBytes = new byte[4];
            Array.Copy(decryptedPayload, 9, fingerprintBytes, 0, 4);
            Array.Reverse(fingerprintBytes);
            lastFingerprint = BitConverter.ToUInt32(fingerprintBytes, 0);
        }

        /// <summary>
        /// Raises the sale event on the main thread. The factory runs there, so the arguments read
        /// lastAmount and lastSelection at that moment, just before both are reset to 0.
        /// </summary>
        private static void NotifySaleOnMainThread(Func<SaleCompleteEventArgs> createEventArgs)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(new Action(() =>
            {
                if (isTraining)
                {
                    // In training mode nothing happens without a TrainingProductSelected
                    // subscriber. With one, a one-shot timer sets appDataSent again 2 seconds
                    // later, so the next Status answer reports 0x06.
                    if (TrainingProductSelected != null)
                    {
                        TrainingProductSelected(null, createEventArgs());
                        lastAmount = 0;
                        lastSelection = 0;

                        System.Timers.Timer reconnect = new System.Timers.Timer(2000);
                        reconnect.Elapsed += (s, args) =>
                        {
                            appDataSent = true;
                            reconnect.Stop();
                            reconnect = null;
                        };
                        reconnect.Start();
                    }
                }
                else
                {
                    // SaleComplete is invoked directly, so a subscriber is needed whenever a real
                    // sale or load arrives.
                    SaleComplete(null, createEventArgs());
                    lastAmount = 0;
                    lastSelection = 0;
                }
            }));
        }


        /// <summary>
        /// Counts one idle second per tick outside training mode. With 90, the ticks see 90 down to
        /// 0, and the 91st tick disconnects. After that, the count is only set again by the next
        /// connect.
        /// </summary>
        async static void ConnectionIdleTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!isTraining)
            {
                if (connectionIdleTicks <= 0)
                {
                    await DisconnectMaxiPlate();

                }

                connectionIdleTicks -= 1;
            }
        }
    }
}
