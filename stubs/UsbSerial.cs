// Stand-in for UsbSerialForAndroid (Hoho.Android.UsbSerial): the prober that matches attached
// devices to drivers, the CDC-ACM driver and its port, and the I/O manager that reads the port.
// The port's bytes go to and come from the Steady ground station; reads reach the app on the
// main Looper, in USB packets of at most 64 bytes.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Hardware.Usb;
using Android.OS;
using Hoho.Android.UsbSerial.Driver;
using Steady;

namespace Hoho.Android.UsbSerial.Driver
{
    public enum StopBits
    {
        One = 1
    }

    public enum Parity
    {
        None = 0
    }

    public class ProbeTable
    {
        readonly Dictionary<(int, int), Type> products = new Dictionary<(int, int), Type>();

        /// <summary>Adds the driver's own known products: the stand-in drivers know none.</summary>
        public ProbeTable AddDriver(Type driverClass) => this;

        public ProbeTable AddProduct(int vendorId, int productId, Type driverClass)
        {
            products[(vendorId, productId)] = driverClass;
            return this;
        }

        public Type FindDriver(int vendorId, int productId) => products.TryGetValue((vendorId, productId), out Type driver) ? driver : null;
    }

    public class UsbSerialProber
    {
        readonly ProbeTable probeTable;

        public UsbSerialProber(ProbeTable probeTable)
        {
            this.probeTable = probeTable;
        }

        public static ProbeTable DefaultProbeTable => new ProbeTable();

        public IList<IUsbSerialDriver> FindAllDrivers(UsbManager usbManager)
        {
            return usbManager.DeviceList.Values
                .Select(device => (device, driver: probeTable.FindDriver(device.VendorId, device.ProductId)))
                .Where(d => d.driver != null)
                .Select(d => (IUsbSerialDriver)Activator.CreateInstance(d.driver, d.device))
                .ToList();
        }
    }

    public interface IUsbSerialDriver
    {
        IList<UsbSerialPort> Ports { get; }
    }

    public class CdcAcmSerialDriver : IUsbSerialDriver
    {
        public CdcAcmSerialDriver(UsbDevice device)
        {
            Ports = new List<UsbSerialPort> { new UsbSerialPort(device) };
        }

        public IList<UsbSerialPort> Ports { get; }
    }

    public class UsbSerialPort
    {
        public UsbSerialPort(UsbDevice device)
        {
            Device = device;
        }

        public UsbDevice Device { get; }

        public int Write(byte[] src, int timeoutMillis)
        {
            GroundStation.Current.Receive(src);
            return src.Length;
        }

        /// <summary>The stand-in station sends whatever the control lines say.</summary>
        public void SetDTR(bool value)
        {
        }

        public void SetRTS(bool value)
        {
        }

        public void Close() => GroundStation.Current.Detach("USB");
    }
}

namespace Hoho.Android.UsbSerial.Extensions
{
    public class SerialDataReceivedArgs : EventArgs
    {
        public SerialDataReceivedArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    public class SerialInputOutputManager
    {
        readonly UsbSerialPort port;

        public SerialInputOutputManager(UsbSerialPort port)
        {
            this.port = port;
        }

        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }

        public event EventHandler<SerialDataReceivedArgs> DataReceived;

        /// <summary>Opens the port (the user must have granted the device) and starts reading it.</summary>
        public void Open(UsbManager usbManager, int readBufferSize)
        {
            if (!usbManager.HasPermission(port.Device)) throw new UnauthorizedAccessException("No permission for " + port.Device.DeviceName);
            GroundStation.Current.Attach("USB", 64, data => Looper.MainLooper.Post(() => DataReceived?.Invoke(this, new SerialDataReceivedArgs(data))));
        }

        /// <summary>Stops reading, and closes the port.</summary>
        public void Close() => port.Close();
    }
}
