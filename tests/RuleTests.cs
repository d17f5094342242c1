/*
 * Holds end-to-end tests of the ground station link, how telemetry reads on the app's pages, and
 * restarts. The in-process tests each build a Phone, connect it, feed RX lines or control lines,
 * and then wait for screen text or printed output. Some also read the app's link handler through
 * Run. Restarts end the process, so those tests start the launcher as a child process instead.
 * They script it through stdin and feed it from a file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;
using static SolneTec.Tests.Phone;

namespace SolneTec.Tests
{
    /// <summary>The rules of the ground station link that the jobs rest on, and their error paths.</summary>
    public class LinkRules
    {
        [Fact]
        public void UnknownLineIsOnlyLogged_AbsentKeyReadsEmpty()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            // The unknown line is sent ahead of a valid packet, so once that packet's RSSI shows,
            // the unknown line has already been handled.
            phone.Send("HELLO;x=1", Packet());
            phone.WaitFor("RSSI -50dBm");
            Assert.Equal("", phone.Run(() => MainPage.m._gsHandler.GetValue("nokey")));
            // A count of 1 shows that only the RX line was counted as a packet.
            Assert.Equal(1, phone.Run(() => MainPage.m._gsHandler.rxCount));
            phone.Do("tab Options");
            phone.Do("tap showpacketButton");
            // gpsState is the last default field, so once it prints, the whole packet dump is out;
            // x from the HELLO line must be absent from it.
            phone.WaitForOutput("gpsState : 255");
            Assert.DoesNotContain("x : 1", phone.Output);
        }

        [Fact]
        public void UnansweredConnectIsTriedFiveTimesThenFails()
        {
            using var phone = new Phone(links: "usb");
            // "OFF" makes the station stop answering, checked through IsOn before connecting, so
            // every connect attempt goes unanswered.
            phone.Send("OFF");
            phone.WaitUntil(() => !phone.GS.IsOn, "the station off");
            phone.Do("pick connSelection 1");
            phone.Do("tap connectSGSButton");
            phone.WaitFor("[ Connection FAILED ]  (connectSGSButton)");
            // The retry counter must stop at exactly five attempts.
            Assert.Equal(5, phone.Run(() => MainPage.m._gsHandler.conntrycount));
        }

        [Fact]
        public void SilenceOfFiveSecondsShowsTimedOut()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            phone.Send(Packet());
            phone.WaitFor("RSSI -50dBm");
            // The clock starts only after the packet is shown, so the window of 4 to 6 seconds
            // brackets the five seconds of silence.
            var clock = Stopwatch.StartNew();
            phone.WaitFor("Timed out...");
            Assert.InRange(clock.Elapsed.TotalSeconds, 4, 6);
        }

        [Fact]
        public void UnacknowledgedCommandReadsFailed()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            phone.Send("OFF");
            phone.WaitUntil(() => !phone.GS.IsOn, "the station off");
            phone.Do("tab Options");
            phone.Do("tap pingButton");
            // The shorter 4-second bound requires the failure to show well before the default wait
            // would run out.
            phone.WaitFor("[ FAILED ]  (pingButton)", 4);
        }

        [Fact]
        public void NoUsbStation_OopsAndTheButtonBack()
        {
            // "none" offers neither USB nor BLE, so picking USB finds no station.
            using var phone = new Phone(links: "none");
            phone.Do("pick connSelection 1");
            phone.Do("tap connectSGSButton");
            phone.WaitForOutput("ALERT Oops...: Steady ground station was not found on your device's USB port.");
            Assert.Contains("[ Connect to Steady G.S. ]", phone.Screen);
        }

        [Fact]
        public void NoBluetoothStation_OopsAndConnectionFailed()
        {
            using var phone = new Phone(links: "usb");
            // Scanning starts, but with only "usb" in links no BLE station ever appears, so the
            // tap has nothing to connect to.
            phone.WaitFor("Scanning bluetooth...");
            phone.Do("tap connectSGSButton");
            phone.WaitForOutput("ALERT Oops...: No SteadyBluetooth ground station has been found yet.");
            Assert.Contains("[ Connection FAILED ]", phone.Screen);
        }
    }

    /// <summary>How telemetry values read on the pages.</summary>
    public class TelemetryRules
    {
        [Fact]
        public void WarnCodeBitsAndArmingDriveTheReadiness()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            phone.Do("tab Controls");
            // Status 2 with the default warnCode of 0 must read fully ready.
            phone.Send(Packet("status=2"));
            phone.WaitFor("READY FOR FLIGHT\n\nArming OK\nBattery voltage OK\nConfig OK\nContinuity OK");
            // Keeping status 2 but setting a warnCode must turn the heading to WARNING and flip
            // three of the four check lines.
            phone.Send(Packet("status=2", "warnCode=49"));
            phone.WaitFor("WARNING\n\nArming OK\nLow battery voltage\nNo flight config\nContinuity anomaly");
            // Status 1 must show not armed, and with warnCode 2 the other three lines still read
            // OK.
            phone.Send(Packet("status=1", "warnCode=2"));
            phone.WaitFor("NOT READY FOR FLIGHT\n\nNot armed\nBattery voltage OK\nConfig OK\nContinuity OK");
        }

        [Fact]
        public void PyroStatesFieldsOnlyOneIsConnected()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            phone.Do("tab Controls");
            phone.Send(Packet("pyroStates=17"));
            // WaitFor matches a substring, so the expected text can stop at PYRO 3's state without
            // its button.
            phone.WaitFor("PYRO 1\nCONNECTED\n[ FIRE ]\nPYRO 2\nNOT CONN.\n[ FIRE ]\nPYRO 3\nCONNECTED");
            phone.Send(Packet("pyroStates=46"));
            phone.WaitFor("PYRO 1\nNOT CONN.\n[ FIRE ]\nPYRO 2\nNOT CONN.\n[ FIRE ]\nPYRO 3\nNOT CONN.");
        }

        [Fact]
        public void GpsStateNoneAndNotFixed()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            phone.Do("tab Locate");
            phone.Send(Packet("gpsState=255"));
            // With gpsState 255, the locked satellite count reads -1.
            phone.WaitFor("GPS status: NO FIX\nSats locked: -1");
            phone.Send(Packet("gpsState=7"));
            // With gpsState 7, the count shows 7 while the status still reads NO FIX.
            string screen = phone.WaitFor("GPS status: NO FIX\nSats locked: 7");
            Assert.Contains("Awaiting GPS fix...", screen);
        }

        [Fact]
        public void MessageTagsSetTheirPeaks_UnknownTagNone()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            // Each tagged message sets one peak; only the last packet changes the battery voltage,
            // so "7.00V" means all four have been handled.
            phone.Send(Packet("message=A300"), Packet("message=S80"), Packet("message=G58.86"), Packet("message=X999", "battVoltage=7000"));
            string screen = phone.WaitFor("7.00V");
            Assert.Contains("MAX: 300 m", screen);
            Assert.Contains("MAX: 80 m/s", screen);
            // The G-tagged value 58.86 must read as 6.0 G, and the X-tagged message must leave the
            // three earlier peaks as they were.
            Assert.Contains("MAX: 6.0 G", screen);
        }

        [Fact]
        public void FlightClockSignsAndHolds()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            phone.Send(Packet("status=2", "time=-0.05"));
            phone.WaitFor("T -0.0");
            // The pause checks that the pre-launch clock stays at -0.0 instead of counting on
            // between packets.
            Thread.Sleep(300);
            Assert.Contains("T -0.0", phone.Screen);
            phone.Send(Packet("status=3", "time=1"));
            phone.WaitFor("T 0.0");
            phone.Send(Packet("status=4", "time=3"));
            phone.WaitFor("T +3.");
        }

        [Fact]
        public void WithoutPhoneLocationDistanceIsUnavailable()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            phone.Do("tab Locate");
            phone.Send(Packet("gpsState=23"), Packet("gpsState=23"), Packet("gpsState=23"));
            // Waiting for three received packets, then 200 ms more, gives the Locate page time to
            // redraw before the check.
            phone.WaitUntil(() => phone.Run(() => MainPage.m._gsHandler.rxCount) == 3, "three packets");
            Thread.Sleep(200);
            // The Phone was built without a location, so with no phone position the distance has
            // nothing to compute from.
            Assert.Contains("Distance: unavailable", phone.Screen);
        }
    }

    /// <summary>Restart ends the process, so it runs in a launcher of its own.</summary>
    public class RestartTests
    {
        /// <summary>Runs the launcher; for each step, shows the screen until it holds the text, then types the command.</summary>
        static (string output, int exitCode) Launch(string links, string feed, params (string text, string command)[] steps)
        {
            string folder = Directory.CreateTempSubdirectory("solnetec").FullName;
            File.WriteAllText(Path.Combine(folder, "feed"), feed);
            // Stdin and stdout are redirected so the test can type commands and read everything
            // the launcher prints.
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Launcher.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.Environment["STEADY_GS"] = links;
            // The launcher is handed the path of the feed file, which holds the lines it will
            // receive.
            info.Environment["STEADY_GS_FEED"] = Path.Combine(folder, "feed");
            info.Environment["XDG_DATA_HOME"] = folder;
            using Process launcher = Process.Start(info);
            var output = new StringBuilder();
            launcher.OutputDataReceived += (sender, e) =>
            {
                lock (output) output.AppendLine(e.Data);
            };
            launcher.BeginOutputReadLine();
            foreach ((string text, string command) in steps)
            {
                var clock = Stopwatch.StartNew();
                // Sends "show" every 300 ms so the screen is printed again; after 15 s without the
                // text, the command is sent anyway.
                while (!output.ToString().Contains(text) && clock.Elapsed.TotalSeconds < 15)
                {
                    launcher.StandardInput.WriteLine("show");
                    Thread.Sleep(300);
                }
                launcher.StandardInput.WriteLine(command);
            }
            // A launcher that is still running 10 s after the last command is killed, and the test
            // fails with everything it printed.
            if (!launcher.WaitForExit(10000))
            {
                launcher.Kill();
                Assert.Fail("The launcher is still running:\n" + output);
            }
            return (output.ToString(), launcher.ExitCode);
        }

        [Fact]
        public void RestartTheAppOnTheDisconnectedPageEndsTheProcess()
        {
            // The feed holds one packet followed by OFF, which leads to the lost-connection page
            // where restart is tapped.
            var (output, exitCode) = Launch("ble", Packet() + "\nOFF\n",
                ("SteadyBluetooth #1 found", "tap connectSGSButton"),
                ("Oops... We lost connection", "tap restartappButton"));
            Assert.DoesNotContain("Exception", output);
            Assert.NotEqual(0, exitCode);
        }

        [Fact]
        public void VersionMismatchRestartClosesTheUsbPort()
        {
            // fw=263 differs from the default 264, which brings up the version mismatch alert;
            // answering yes must close the USB port and end the process with a nonzero code.
            var (output, exitCode) = Launch("usb", Packet("fw=263") + "\n",
                ("Connect to Steady G.S.", "pick connSelection 1"),
                ("USB", "tap connectSGSButton"),
                ("ALERT Galvobex version mismatch !", "yes"));
            Assert.Contains("GS: USB link closed", output);
            Assert.DoesNotContain("Exception", output);
            Assert.NotEqual(0, exitCode);
        }
    }
}
