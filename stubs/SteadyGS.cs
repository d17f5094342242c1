// Stand-in for the Steady ground station (a device): it answers the app's lines as the link
// protocol says, prints each line it gets, and sends the STEADY_GS_FEED lines once it has
// answered a connect. It is offered over USB and Bluetooth LE per STEADY_GS. Tests drive it
// through Feed, as the feed file does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Android.Hardware.Usb;

namespace Steady
{
    public class GroundStation : IDisposable
    {
        static GroundStation current;

        /// <summary>The station near the phone; made from the settings when first asked for.</summary>
        public static GroundStation Current
        {
            get => current ??= new GroundStation(Environment.GetEnvironmentVariable("STEADY_GS") ?? "usb,ble", Environment.GetEnvironmentVariable("STEADY_GS_FEED"));
            set
            {
                current?.Dispose();
                current = value;
            }
        }

        public readonly bool OffersUsb;
        public readonly bool OffersBle;
        public readonly string Name = "Steady-1";
        public readonly UsbDevice UsbDevice = new UsbDevice("/dev/bus/usb/001/002", 0x1969, 0x1002);
        public readonly List<string> Received = new List<string>();

        /// <summary>Raised when the station switches off while the Bluetooth link is up.</summary>
        public event Action BleLinkDropped;

        public bool IsOn { get; private set; } = true;

        readonly Queue<string> outbox = new Queue<string>();
        readonly string feedPath;
        readonly Timer pump;
        int feedLinesRead;
        bool answered;
        string link;
        int chunkSize;
        Action<byte[]> toApp;
        string fromApp = "";

        /// <param name="links">"usb,ble", "usb", "ble" or "none".</param>
        /// <param name="feedPath">A file whose lines go out one every 100 ms, or null.</param>
        public GroundStation(string links, string feedPath)
        {
            OffersUsb = links.Contains("usb");
            OffersBle = links.Contains("ble");
            this.feedPath = feedPath;
            pump = new Timer(_ => Pump(), null, 100, 100);
        }

        /// <summary>A link to the app opens ("USB" or "BLE"); what the station sends goes to toApp in chunks.</summary>
        public void Attach(string link, int chunkSize, Action<byte[]> toApp)
        {
            lock (this)
            {
                this.link = link;
                this.chunkSize = chunkSize;
                this.toApp = toApp;
            }
        }

        public void Detach(string link)
        {
            lock (this)
            {
                if (this.link != link || toApp == null) return;
                toApp = null;
                answered = false;
                Console.WriteLine("GS: " + link + " link closed");
            }
        }

        /// <summary>Bytes the app sent: each whole line is printed and answered.</summary>
        public void Receive(byte[] data)
        {
            lock (this)
            {
                if (!IsOn) return;
                fromApp += Encoding.ASCII.GetString(data);
                int end;
                while ((end = fromApp.IndexOf('\n')) >= 0)
                {
                    string line = fromApp.Substring(0, end);
                    fromApp = fromApp.Substring(end + 1);
                    Console.WriteLine("GS <- " + line);
                    Received.Add(line);
                    if (line.StartsWith("connect"))
                    {
                        answered = true;
                        Send("GS:OK");
                    }
                    else
                    {
                        Send("ACK:" + line);
                    }
                }
            }
        }

        /// <summary>Queues a line as if it stood in the feed file: OFF, ON, or a line to send.</summary>
        public void Feed(string line)
        {
            lock (this) outbox.Enqueue(line);
        }

        void Pump()
        {
            lock (this)
            {
                if (feedPath != null && File.Exists(feedPath))
                {
                    string[] lines = File.ReadAllLines(feedPath);
                    for (; feedLinesRead < lines.Length; feedLinesRead++) outbox.Enqueue(lines[feedLinesRead]);
                }
                if (outbox.Count == 0) return;
                string next = outbox.Peek();
                if (next == "OFF")
                {
                    IsOn = false;
                    answered = false;
                    if (link == "BLE" && toApp != null)
                    {
                        toApp = null;
                        BleLinkDropped?.Invoke();
                    }
                }
                else if (next == "ON")
                {
                    IsOn = true;
                }
                else if (IsOn && answered && toApp != null)
                {
                    Send(next);
                }
                else
                {
                    return;
                }
                outbox.Dequeue();
            }
        }

        void Send(string line)
        {
            if (toApp == null) return;
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            for (int i = 0; i < bytes.Length; i += chunkSize)
            {
                toApp(bytes.AsSpan(i, Math.Min(chunkSize, bytes.Length - i)).ToArray());
            }
        }

        public void Dispose() => pump.Dispose();
    }
}
