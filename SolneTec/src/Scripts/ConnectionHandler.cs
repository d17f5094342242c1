/*
 * Finds and connects to a ground station over Bluetooth LE or USB, and buffers the bytes that
 * arrive over Bluetooth. Start asks for Bluetooth permission and runs StartBluetoothSearch on a
 * repeating 2-second timer. The timer rescans and keeps the first device whose name carries the
 * ground-station prefix. Update reads the picker and, while connectingtogs is set, calls
 * TryConnectBT or TryConnectUSB; the Bluetooth path subscribes to status changes, picks up the
 * write and notify characteristics, sends a handshake and then calls ConnectGS. BT_DataReceived
 * and BT_GetData drain the receive buffer, and Disconnected resets all shared state, shows the
 * disconnect page and restarts the scan timer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Linq;
using Plugin.BluetoothLE;
using System.Reactive.Linq;

namespace SolneTec.Scripts
{
    public class ConnectionHandler
    {
        /**
         * false: USB
         * true: BLUETOOTH
         */

        //Bluetooth
        public bool gsConnTypeBT = false;
        /// <summary>
        /// Set once a scan subscription is running, so the next timer tick stops and replaces it
        /// rather than stacking a second scan.
        /// </summary>
        private bool isScanningBT = false;
        /// <summary>
        /// Only TryConnectBT reads this; while it is false, a connect request shows the "still
        /// scanning" alert instead of connecting.
        /// </summary>
        private bool btDeviceFound = false;
        private IDisposable BTScanner; 
        IDevice detectedBTDev;
        /// <summary>
        /// Accumulates across scan restarts and keeps one entry per device name; only Disconnected
        /// clears it.
        /// </summary>
        public ObservableCollection<IScanResult> scannedBTDevices { get; set; }
       
        IAdapter BTadapter;
        IGattCharacteristic BTwrite;
        IGattCharacteristic BTnotify;
        IDisposable BTstatusSubscription;
        IDisposable BTdisconnectSubscription;

        /// <summary>
        /// Notification bytes are appended here and held until BT_GetData copies them out and
        /// resets BT_receiveAvailable to zero.
        /// </summary>
        byte[] BT_receiveBuffer = new byte[1024];
        int BT_receiveAvailable = 0;

        //Global and UI
        bool hasbeendisconnected;
        DisconnectedPage disconnpage;
        public bool connectingtogs = false;

        /// <summary>
        /// Stops the handshake from running more than once per connection, because the
        /// characteristic callback fires once per characteristic and again on reconnects; only
        /// Disconnected clears it.
        /// </summary>
        private bool BTconnCmdSent = false;

        public void Start()
        {
            //Ask android for bluetooth / location auth
            MainPage.PlatformInterface.GetBluetoothAuth();
            //Start timer: bt scan
            StartBluetoothSearch();
            // The timer repeats for as long as StartBluetoothSearch returns true, so scanning
            // continues until the ground station has started.
            Device.StartTimer(TimeSpan.FromMilliseconds(2000), StartBluetoothSearch);
        }

        public void Update()
        {
            //Important! - Get selected device from picker and update global variables
            gsConnTypeBT = ConnectionPage.m.connSelection.SelectedIndex == 0;
            if (!gsConnTypeBT) ConnectionPage.m.connModeTxt.Text = "...";

            //Check if user wants to connect to gs
            //Start corresponding method.
            if (!connectingtogs) return;
            // TryConnectUSB leaves connectingtogs set when authorization is still pending, so the
            // next Update call tries again.
            if (gsConnTypeBT) TryConnectBT(); else TryConnectUSB();
        }

        public void Disconnected()
        {
            // The gsStarted guard makes repeated disconnect events do nothing after the first one
            // has run.
            if (!MainPage.m._gsHandler.gsStarted) return; //Abort if already disconnected

            //Disable some things
            MainPage.m._gsHandler.gsStarted = false;
            MainPage.m._gsHandler.update = false;
            MainPage.m._gsHandler.rssi = 0;
            MainPage.m._gsHandler.snr = 0;
            MainPage.m._gsHandler.conntrycount = 0;
            MainPage.m.connected = false;
            BTconnCmdSent = false;
            connectingtogs = false;
            isScanningBT = false;
            btDeviceFound = false;
            //End communication
            if (gsConnTypeBT)
            {
                // The Bluetooth objects are dropped so the next scan starts again from
                // CrossBleAdapter.Current and an empty device list.
                BT_ClosePort();
                BTScanner.Dispose();
                BTScanner = null;
                detectedBTDev = null;
                BTadapter = null;
                BTwrite = null;
                BTnotify = null;
                scannedBTDevices.Clear();
            }
            else
            {
                MainPage.USBInterface.USB_ClosePort();
            }

            //Go to disconnect page
            Device.BeginInvokeOnMainThread(delegate {
                // Page creation and navigation happen on the UI thread because disconnect events
                // can come from Bluetooth callbacks on other threads.
                disconnpage = new DisconnectedPage();
                Application.Current.MainPage = disconnpage;
            });
            // The scan timer stopped when gsStarted became true, so it has to be started again
            // here for reconnection.
            Device.StartTimer(TimeSpan.FromMilliseconds(2000), StartBluetoothSearch);
            hasbeendisconnected = true;
        }

        public void ConnectedToGSSuccess()
        {
            if (gsConnTypeBT)
            {
                //Toggle disconnect subscription for BT connections; the previous connection's is let go
                BTdisconnectSubscription?.Dispose();
                // The device's disconnect event is routed to Disconnected, and the handler from
                // the previous connection is disposed first so it cannot fire twice.
                BTdisconnectSubscription = detectedBTDev.WhenDisconnected().Subscribe(obj => {
                    Disconnected();
                });
            }
        }

        //
        //CONNECTING TO GS
        //

        private void TryConnectBT()
        {
            if (!btDeviceFound)
            {
                // The extra permission hint only appears until the first disconnect has happened.
                Application.Current.MainPage.DisplayAlert("Oops...", 
                    "No SteadyBluetooth ground station has been found yet. We are still scanning..." + 
                    (hasbeendisconnected ? "" : "\n\nIf an issue persists, please make sure that the application has the necessary authorizations."), 
                    "OK");
                connectingtogs = false;
                ConnectionPage.m.connectSGSButton.Text = "Connection FAILED";
                if (disconnpage != null) disconnpage.reconnectSGSButton.Text = "Connection FAILED";
                MainPage.PlatformInterface.GetBluetoothAuth();
                return;
            }

            try
            {
                // Each connect attempt replaces the previous attempt's status handler on the device.
                BTstatusSubscription?.Dispose();
                BTstatusSubscription = detectedBTDev.WhenStatusChanged().Subscribe(obj =>
                {
                    if (detectedBTDev != null)
                    {
                        // Service lookup waits for the Connected status. The handshake below runs
                        // only once both characteristics are known and no command has been sent
                        // yet.
                        if (detectedBTDev.Status == ConnectionStatus.Connected)
                        {
                            detectedBTDev.WhenConnectedGetKnownService(new Guid("0000ffe0-0000-1000-8000-00805f9b34fb"))
                            .Subscribe(service => {
                                //get characteristics
                                service.GetKnownCharacteristics(new Guid[] {
                                    new Guid("0000ffe1-0000-1000-8000-00805f9b34fb"),
                                    new Guid("0000ffe2-0000-1000-8000-00805f9b34fb") }).Subscribe(charac =>
                                    {
                                        // Characteristic ffe1 is used for writes and ffe2 for
                                        // notifications; the two can arrive in either order.
                                        if (charac.Uuid == new Guid("0000ffe1-0000-1000-8000-00805f9b34fb")) BTwrite = charac;
                                        if (charac.Uuid == new Guid("0000ffe2-0000-1000-8000-00805f9b34fb")) BTnotify = charac;

                                        if (BTwrite != null && BTnotify != null && !BTconnCmdSent)
                                        {
                                            //Enable indicate on notify port
                                            BTnotify.EnableNotifications(true).Subscribe(en =>
                                            {
                                                //Listen for # data from notify port
                                                BTnotify.WhenNotificationReceived().Subscribe(notif =>
                                                {
                                                    // The strict less-than means a notification is
                                                    // dropped whenever it would fill the buffer. For
                                                    // example, with 1000 bytes held, a 24-byte packet
                                                    // makes 1024, which is not below 1024, so the packet
                                                    // is discarded and the buffer never holds more than
                                                    // 1023 bytes.
                                                    if (notif.Data.Length + BT_receiveAvailable < BT_receiveBuffer.Length)
                                                    {
                                                        notif.Data.CopyTo(BT_receiveBuffer, BT_receiveAvailable);
                                                        BT_receiveAvailable += notif.Data.Length;
                                                    }
                                                });
                                            }, exception => {
                                                MainPage.m.ShowNotification("BLE ERROR", "Exception: " + exception.Message);
                                            });
                                            
                                            //SEND DUMMY PACKET TO BE AVAILABLE FOR NOTIFY
                                            byte[] dummy = new byte[] { (byte)'p', (byte)'p', (byte)'p', (byte)'\n' };
                                            // A four-byte "ppp\n" write opens the link for
                                            // notifications; the ground-station connection starts
                                            // only from this write's success callback.
                                            BTwrite.WriteWithoutResponse(dummy).Subscribe( r=> {
                                                // The handshake counts as sent only when the write
                                                // result carries data; an empty result or a failed
                                                // write is reported instead of calling ConnectGS.
                                                if (r.Data.Length > 0) //SUCCESS !!!
                                                {
                                                    //START CONNECTION AS USUAL:
                                                    MainPage.m._gsHandler.ConnectGS(ConnectionPage.m.channelSelection.SelectedIndex);
                                                }
                                                else MainPage.m.ShowNotification("BLE ERROR", "Exception: first dummy packet failed to send");

                                            }, exception => {
                                                    MainPage.m.ShowNotification("BLE ERROR", "Exception: write request failed");
                                            });
                                            // The flag is set as soon as the requests are issued,
                                            // not when the write succeeds, so a failed handshake
                                            // is not retried until Disconnected resets it.
                                            BTconnCmdSent = true;
                                        }
                                    });

                            });
                        }
                    }
                });
            }
            catch (Exception e)
            {
                // Only exceptions thrown while the subscription is being set up are caught here;
                // the Connect call below runs even after one.
                MainPage.m.ShowNotification("BLE ERROR", "Exception: " + e.Message);
            }
            //Actually Connect
            detectedBTDev.Connect(new ConnectionConfig { 
                AndroidConnectionPriority = ConnectionPriority.LowPower, 
                AutoConnect = true
            });

            // The flag is cleared right after the attempt starts, so Update does not call Connect
            // again on every tick while the connection forms.
            connectingtogs = false;
        }

        private void TryConnectUSB()
        {
            // A result of 1 means authorized and -1 means no device was found. Any other result
            // takes neither branch, so connectingtogs stays set and Update asks again.
            int usbresult = MainPage.USBInterface.USB_GetAuth(0);
            if (usbresult == 1)
            {
                if (MainPage.USBInterface.USB_OpenPort(0))
                {
                    MainPage.m._gsHandler.ConnectGS(ConnectionPage.m.channelSelection.SelectedIndex);
                } else
                {
                    ConnectionPage.m.DisplayAlert("USB Error", "An error occurred while opening USB communication.\nPlease make sure your ground station is at least running firmware version 1.5.", "OK");
                    ConnectionPage.m.connectSGSButton.Text = "Connect to Steady G.S.";
                }
                connectingtogs = false;
            }
            else if (usbresult == -1)
            {
                ConnectionPage.m.DisplayAlert("Oops...", "Steady ground station was not found on your device's USB port.\n\nIf an issue persists, please make sure that the application has the necessary permissions.", "OK");
                ConnectionPage.m.connectSGSButton.Text = "Connect to Steady G.S.";
                connectingtogs = false;
            }
        }

        //
        //BLUETOOTH FUNCTIONS
        //

        public bool StartBluetoothSearch()
        {
            // Returning true without a permission keeps the timer running, so scanning starts by
            // itself once permission is granted.
            if(MainPage.PlatformInterface.HasBluetoothAuth() == false)
            {
                ConnectionPage.m.connModeTxt.Text = "PERMS. DENIED!";
                return true;
            }

            //BT INIT
            if (BTadapter == null) BTadapter = CrossBleAdapter.Current;
            if (scannedBTDevices == null)
            {
                scannedBTDevices = new ObservableCollection<IScanResult>();
            }

            // When the adapter is not powered on, the method falls through to return true and the
            // check repeats on the next tick.
            if (BTadapter.Status == AdapterStatus.PoweredOn) //Verify BT status OK
            {
                //Start scanning (only if not already scanning). Check changes in case new BT devices are turned on.
                if (isScanningBT || BTadapter.IsScanning)
                {
                    BTadapter.StopScan();
                    if (BTScanner != null) BTScanner.Dispose();
                    isScanningBT = false;
                }

                BTScanner = BTadapter.Scan(null)
                    .Subscribe(scanResult => {
                        // Results without a name are ignored, and a name already in the list is
                        // not added again, so the first result seen per name is the one kept.
                        if (scanResult.Device.Name != null)
                        {
                            if (!scannedBTDevices.Any(sr => sr.Device.Name == scanResult.Device.Name))
                                scannedBTDevices.Add(scanResult);
                        }
                    });
                isScanningBT = true;

                //CHECK IF ANY NEARBY DEVICE IS A GROUND STATION
                string rescnum = "";
                int scanIndex = -1;
                for(int i = 0; i < scannedBTDevices.Count; i++)
                {
                    string btname = scannedBTDevices[i].Device.Name;
                    // The first device in list order whose name is longer than the 7-character
                    // prefix and starts with it is chosen. The rest becomes the displayed number:
                    // a 9-character match gives its last 2 characters.
                    if(btname.Length > 7 && btname.Substring(0, 7) == "Steady-")
                    {
                        scanIndex = i;
                        rescnum = btname.Substring(7);
                        break;
                    }
                }
                
                if (scanIndex != -1){
                    btDeviceFound = true;
                    detectedBTDev = scannedBTDevices[scanIndex].Device;
                    ConnectionPage.m.connModeTxt.Text = "SteadyBluetooth #" + rescnum + " found";
                }
                else
                {
                    ConnectionPage.m.connModeTxt.Text = "Scanning bluetooth...";
                    btDeviceFound = false;
                }

                //Display & update global
                return !MainPage.m._gsHandler.gsStarted;
            }

            return true;
        }

        public void BT_SendData(string data)
        {
            // Writes are skipped silently when USB is selected or before the write characteristic
            // has been found.
            if (!gsConnTypeBT || BTwrite == null) return;
            try
            {
                //Add \n terminator
                byte[] bdata = Encoding.ASCII.GetBytes(data + "\n");
                BTwrite.WriteWithoutResponse(bdata).Subscribe(r => {
                }, exception => {
                    MainPage.m.ShowNotification("BLE ERROR", "Writing to bluetooth stream failed.");
                });
            }
            catch
            {
                MainPage.m.ShowNotification("BLE ERROR", "Writing to bluetooth stream failed.");
            }

        }

        public void BT_ClosePort()
        {
            // Both calls tolerate fields that are already null, so closing the port before any
            // connection does nothing.
            detectedBTDev?.CancelConnection();
            BTadapter?.Advertiser.Stop();
        }

        public int BT_DataReceived()
        {
            // Callers check this count first and then call BT_GetData to take the bytes.
            return BT_receiveAvailable; //return private length var. Another function will copy all the data.
        }

        public byte[] BT_GetData()
        {
            // Returns null until the write characteristic is known. After that, the call returns
            // all buffered bytes, possibly an empty array, and clears the buffer so each byte is
            // handed out once.
            if(BTwrite != null)
            {
                byte[] packet = new byte[BT_receiveAvailable];
                Array.Copy(BT_receiveBuffer, packet, packet.Length);
                Array.Clear(BT_receiveBuffer, 0, BT_receiveBuffer.Length);
                BT_receiveAvailable = 0;
                return packet;
            }
            return null;
        }
    }
}
