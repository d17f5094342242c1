/*
 * Hosts the Xamarin.Forms app on Android and gives the shared code this activity as both its USB
 * and its platform interface. Location and Bluetooth permissions are requested through
 * Xamarin.Essentials, and the system's answers are routed back to it. For USB serial, the caller
 * polls USB_GetAuth until it returns 1, then calls USB_OpenPort, then uses USB_SendData and
 * USB_GetData, and ends with USB_ClosePort. Incoming bytes are appended by the serial I/O
 * manager's callback into a fixed 1024-byte buffer, which USB_GetData drains under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

using Android.Hardware.Usb;
using Android;
using Android.Content;
using Android.Views;

using Hoho.Android.UsbSerial.Driver;
using Hoho.Android.UsbSerial.Extensions;
using Xamarin.Essentials;
using Permission = Android.Content.PM.Permission;
using Android.Graphics;
using System.Diagnostics;

namespace SolneTec.Droid
{
    [Activity(Label = "SolneTec", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize, ScreenOrientation = ScreenOrientation.Portrait)]
    [IntentFilter(new[] { "android.hardware.usb.action.USB_DEVICE_ATTACHED" })]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity, IUSBInterface, IPlatformInterface
    {
        private static readonly string TAG = typeof(MainActivity).Name;
        // Action of the broadcast PendingIntent that goes with each USB permission request.
        private static string ACTION_USB_PERMISSION = "com.evbera.solnetec.USB_PERMISSION";

        SerialInputOutputManager serialIoManager;
        UsbSerialPort serialPort = null;
        UsbDevice[] connectedUsbDevices = null;
        UsbManager usbManager = null;
        // True while a permission request has been sent and not yet granted, so polling
        // USB_GetAuth does not resend it each time.
        bool askingAuth = false;
        // Holds the bytes received since the last USB_GetData, and also serves as the lock shared
        // by the receive callback and the reader; bytes past its 1024 capacity are dropped.
        byte[] USB_receiveBuffer = new byte[1024];
        // Count of valid bytes at the start of USB_receiveBuffer.
        int USB_receiveAvailable = 0;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Essentials needs the activity before any permission request it makes.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());

            AppCenter.Start("APPCENTER_APP_SECRET",
                  typeof(Analytics), typeof(Crashes));

            MainPage.InitInterfaces(this, this);
            // Every USB_ method dereferences usbManager, so it must be set before the shared code
            // calls them.
            usbhandlinginit();
            
            Start();
        }

        private void Start()
        {
            this.Window.SetStatusBarColor(Color.ParseColor("#000000"));
        }
        #region Location Authorization
        public async Task GetLocationAuth()
        {
            await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
        }
        #endregion
        #region Bluetooth Authorization
        public async Task GetBluetoothAuth()
        {
            await Xamarin.Essentials.Permissions.RequestAsync<BLEPermission>();
        }
        public bool HasBluetoothAuth()
        {
            // Blocks the calling thread on the asynchronous check; true only for Granted.
            return Xamarin.Essentials.Permissions.CheckStatusAsync<BLEPermission>().Result == PermissionStatus.Granted;
        }
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Forwarding lets Essentials complete the RequestAsync tasks awaited above.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
        #endregion
        #region USB management
        private void usbhandlinginit()
        {
            usbManager = (UsbManager)this.GetSystemService(UsbService);
        }

        // Refreshes connectedUsbDevices, which USB_GetAuth indexes, and returns each name followed
        // by ", " (two devices give "a, b, "); with no devices it returns an empty string.
        public string USB_GetDeviceNames()
        {
            connectedUsbDevices = new UsbDevice[usbManager.DeviceList.Count];
            usbManager.DeviceList.Values.CopyTo(connectedUsbDevices, 0);
            string s = "";
            foreach (UsbDevice usb in connectedUsbDevices)
            {
                s += usb.DeviceName + ", ";
            }
            return s;
        }
        public int USB_GetAuth(int device)
        {
            // Each call reads the device list again, so an unplugged device gives -1 and a
            // replugged one is polled, not a stale one. A request is sent when none is waiting; a
            // grant, or the device going away, ends the wait, so the next connection asks again.
            USB_GetDeviceNames();
            if (connectedUsbDevices.Length == 0)
            {
                askingAuth = false;
                return -1;
            }
            if (!askingAuth)
            {
                PendingIntent pi = PendingIntent.GetBroadcast(this, 0, new Intent(ACTION_USB_PERMISSION), PendingIntentFlags.Immutable);
                // device must be a valid index into the freshly read list.
                usbManager.RequestPermission(connectedUsbDevices[device], pi);
                askingAuth = true;
            }
            // Example: the first call sends the request and returns 0 while askingAuth stays true;
            // after the user grants, the next call returns 1 and clears askingAuth.
            var auth = usbManager.HasPermission(connectedUsbDevices[device]);
            askingAuth = !auth;
            return auth ? 1 : 0;
        }
        public bool USB_OpenPort(int device)
        {
            // Registers the CDC-ACM driver and maps vendor 0x1969, product 0x1002 to it so that
            // device is recognised by the prober.
            ProbeTable customTable = UsbSerialProber.DefaultProbeTable;

            customTable.AddDriver(typeof(CdcAcmSerialDriver));
            customTable.AddProduct(0x1969, 0x1002, typeof(CdcAcmSerialDriver));

            var prober = new UsbSerialProber(customTable);

            var drivers = prober.FindAllDrivers(usbManager);

            // device indexes the drivers found here; only an empty result is checked.
            if (drivers.Count == 0) return false;

            serialPort = drivers[device].Ports[0]; // Most devices have just one port (port 0)

            // Line settings are 9600 baud, 8 data bits, no parity, one stop bit.
            serialIoManager = new SerialInputOutputManager(serialPort) { BaudRate = 9600, DataBits = 8, StopBits = StopBits.One, Parity = Parity.None };
            serialIoManager.DataReceived += (object sender, SerialDataReceivedArgs e) =>
            {
                // Runs on each read by the I/O manager and fills the shared buffer that
                // USB_GetData drains.
                UpdateReceivedData(e.Data);
            };
            try
            {
                serialIoManager.Open(usbManager, 4096);
                // DTR and RTS can only be raised on an open port. Any exception from opening
                // reports failure and leaves no port to send to.
                serialPort.SetDTR(true);
                serialPort.SetRTS(true);
            }
            catch (Exception)
            {
                serialPort = null;
                return false;
            }
            // Reaching here means opening succeeded, so this is true.
            return serialPort!=null;
        }

        #region Send data

        
        // Characters outside ASCII are encoded as '?'. Returns the library's Write result with a
        // 1000 ms timeout, or -100 when no port is open.
        public int USB_SendData(string str)
        {
            if (serialPort != null)
            {
                byte[] data = Encoding.ASCII.GetBytes(str);
                return serialPort.Write(data, 1000);
            }
            return -100;
        }
        #endregion

        #region Get Data

        // Returns the bytes received since the last call and empties the buffer; an empty array
        // when nothing arrived, null when no port is open. Holding the lock keeps the callback
        // from appending between the copy and the reset.
        public byte[] USB_GetData()
        {
            if (serialPort != null)
            {
                lock (USB_receiveBuffer)
                {
                    byte[] received = new byte[USB_receiveAvailable];
                    Array.Copy(USB_receiveBuffer, received, received.Length);
                    Array.Clear(USB_receiveBuffer, 0, USB_receiveBuffer.Length);
                    USB_receiveAvailable = 0;
                    return received;
                }
            }
            return null;
        }
        public int USB_DataReceived()
        {
            // Read without the lock, so the value can grow right after it is returned.
            return USB_receiveAvailable;
        }

        private void UpdateReceivedData(byte[] data)
        {
            if (data == null)
                return;
            lock (USB_receiveBuffer)
            {
                // Example: with 1000 bytes held and 50 arriving, count is 24 and the other 26 are
                // dropped; a full buffer gives 0 and drops everything.
                int count = Math.Min(data.Length, USB_receiveBuffer.Length - USB_receiveAvailable);
                if (count <= 0)
                    return;
                Array.Copy(data, 0, USB_receiveBuffer, USB_receiveAvailable, count);
                USB_receiveAvailable += count;
            }
        }
        #endregion
        public void USB_ClosePort()
        {
            // Closing with no open port does nothing.
            if (serialPort == null)
                return;
            // The I/O manager stops reading and closes the port; with no port left, sends return -100.
            serialIoManager.Close();
            serialPort = null;
        }
        #endregion
    }
}
