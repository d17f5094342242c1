/*
 * Runs the app in-process through the launcher's Host for one test, with a simulated ground
 * station and a data folder of its own. The constructor sets process-wide state: environment
 * variables, the static GroundStation.Current and Console.Out. Dispose undoes the console part,
 * and that shared state is why test parallelization is turned off. Tests build RX lines with
 * Packet, push them with Send, and poll the screen or the captured output through the WaitFor
 * helpers until a condition holds or a timeout fails the test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Launcher;
using Steady;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolneTec.Tests
{
    /// <summary>
    /// The app started through the launcher's host code, with its own data folder and a stand-in
    /// ground station; it captures what the app prints.
    /// </summary>
    sealed class Phone : IDisposable
    {
        /// <summary>
        /// Packet can only override keys listed here, because it replaces fields by index; a key
        /// missing from this list gives index -1, and the list indexer then throws.
        /// </summary>
        const string Defaults = "uid=12;fw=264;status=0;time=0;timeMPU=1000;warnCode=0;message=A0;altitude=0;speedVert=0;accel=9.81;" +
            "battVoltage=8000;angle=0;logStatus=101;pyroStates=0;gpsLat=46.5;gpsLng=6.6;gpsState=255";

        /// <summary>
        /// Captured when the type initializes, before any Phone redirects the console, so Dispose
        /// restores the real stdout.
        /// </summary>
        static readonly TextWriter console = Console.Out;
        readonly StringWriter output = new StringWriter();
        readonly Host host = new Host();
        public readonly GroundStation GS;
        public readonly string DataFolder;

        public Phone(string links = "usb,ble", string dataFolder = null, string location = null)
        {
            // With no folder given, each Phone gets a fresh temporary directory, so app data never
            // carries over between tests.
            DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("solnetec").FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            // A null location removes the variable, so by default the app runs without a phone
            // position.
            Environment.SetEnvironmentVariable("PHONE_LOCATION", location);
            // Assigned before host.Start so the station is already in place when the app starts.
            GroundStation.Current = GS = new GroundStation(links, null);
            // Synchronized because the app prints from its own threads while tests read Output.
            Console.SetOut(TextWriter.Synchronized(output));
            host.Start();
        }

        /// <summary>An RX line: the default telemetry with the given key=value changes.</summary>
        public static string Packet(params string[] changes)
        {
            List<string> fields = Defaults.Split(';').ToList();
            foreach (string change in changes)
            {
                // The key is matched with its "=" so that "time=1" replaces time and leaves
                // timeMPU=1000 alone.
                fields[fields.FindIndex(f => f.StartsWith(change.Split('=')[0] + "="))] = change;
            }
            // Packet("status=2") yields "RX;-50;9.5;uid=12;fw=264;status=2;..." with every other
            // default unchanged; the -50 is what the tests see as "RSSI -50dBm".
            return "RX;-50;9.5;" + string.Join(";", fields);
        }

        public string Output => output.ToString();

        public string Screen => host.Screen();

        public string Do(string command) => host.Do(command);

        public T Run<T>(Func<T> work) => host.Run(work);

        public void Send(params string[] lines)
        {
            foreach (string line in lines) GS.Feed(line);
        }

        public void WaitUntil(Func<bool> condition, string what, double seconds = 8)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // On timeout the failure message carries both the screen and the output, so a
                // stuck wait shows what the app was displaying.
                if (clock.Elapsed.TotalSeconds > seconds) Assert.Fail("Waited for " + what + "; screen:\n" + Screen + "\noutput:\n" + Output);
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits until the screen shows text; returns the screen.</summary>
        public string WaitFor(string text, double seconds = 8)
        {
            WaitUntil(() => Screen.Contains(text), "\"" + text + "\" on screen", seconds);
            return Screen;
        }

        public void WaitForOutput(string text) => WaitUntil(() => Output.Contains(text), "\"" + text + "\" printed");

        /// <summary>Waits until line is the last one the ground station has got.</summary>
        public void WaitForGS(string line)
        {
            WaitUntil(() =>
            {
                // Only the latest line counts: if the line arrived but others followed it, the
                // wait keeps polling until it times out.
                lock (GS) return GS.Received.LastOrDefault() == line;
            }, "GS <- " + line);
        }

        /// <summary>What the app has spoken.</summary>
        public string[] Spoken => Output.Split('\n').Where(l => l.StartsWith("SPEAK: ")).Select(l => l.Substring(7)).ToArray();

        public void ConnectUsb()
        {
            Do("pick connSelection 1");
            Do("tap connectSGSButton");
            // "TABS:" on screen is taken as proof that the connection finished.
            WaitFor("TABS:");
        }

        public void ConnectBle()
        {
            // BLE needs the scan to list the station before connectSGSButton can use it.
            WaitFor("SteadyBluetooth #1 found");
            Do("tap connectSGSButton");
            WaitFor("TABS:");
        }

        public void Dispose()
        {
            // The host stops before the station is disposed, and the console is restored last, so
            // shutdown prints still land in output.
            host.Stop();
            GS.Dispose();
            Console.SetOut(console);
        }
    }
}
