using System.Linq;
using System.Threading;
using Android.OS;
using Xunit;
using static SolneTec.Tests.Phone;

namespace SolneTec.Tests
{
    /// <summary>One test for each job of the app, driven as a user drives it.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_ShowsVersionLinksChannelsAndTheScannedStation()
        {
            using (var phone = new Phone())
            {
                string screen = phone.WaitFor("SteadyBluetooth #1 found");
                Assert.Contains("1.8", screen);
                Assert.Contains("< Bluetooth >  (connSelection)", screen);
                Assert.Contains("< ALPHA >  (channelSelection)", screen);
                // 26 is the full channel list; the EU band test below expects 2 once its box is
                // checked.
                Assert.Equal(26, phone.Run(() => ConnectionPage.m.channelSelection.Items.Count));
            }

            // Android 11 has no Bluetooth scan and connect permissions: the others let it scan.
            Build.VERSION.SdkInt = BuildVersionCodes.R;
            try
            {
                using var android11 = new Phone(links: "ble");
                android11.WaitFor("SteadyBluetooth #1 found");
            }
            finally
            {
                // SdkInt is static and shared by every test, so it is set back to S even when the
                // Android 11 phone fails to find the station.
                Build.VERSION.SdkInt = BuildVersionCodes.S;
            }
        }

        [Fact]
        public void ConnectionChoices_EuBandAndSavedForTheNextStart()
        {
            string folder;
            using (var phone = new Phone(links: "none"))
            {
                folder = phone.DataFolder;
                // Index 1 of the connection picker is USB, as the second start shows, and index 5
                // is a channel the EU band cannot hold.
                phone.Do("pick connSelection 1");
                phone.Do("pick channelSelection 5");
                phone.Do("tap connectSGSButton");
                phone.WaitForOutput("ALERT Oops...");
                // yes completes the oldest queued alert with true, closing the Oops alert before
                // the band is changed.
                phone.Do("yes");

                // The saved index 5 is out of the EU band's two channels: it becomes BRAVO.
                Assert.Contains("< BRAVO >", phone.Do("check europeband"));
                Assert.Equal(2, phone.Run(() => ConnectionPage.m.channelSelection.Items.Count));
                Assert.Contains("< ALPHA >", phone.Do("check europeband"));
                // Unchecking gives back 26 channels and ALPHA, not the saved index 5.
                Assert.Equal(26, phone.Run(() => ConnectionPage.m.channelSelection.Items.Count));
                // Checked a third time, the box ends checked with BRAVO selected, and connect is
                // tapped again; the second start below expects exactly this state.
                phone.Do("check europeband");
                phone.Do("tap connectSGSButton");
            }
            using (var phone = new Phone(links: "none", dataFolder: folder))
            {
                string screen = phone.Screen;
                Assert.Contains("< USB >", screen);
                Assert.Contains("[x]  (europeband)", screen);
                Assert.Contains("< BRAVO >", screen);
            }
        }

        [Fact]
        public void ConnectOverUsb_HandshakeShowsTheTabs()
        {
            using var phone = new Phone(links: "usb");
            phone.Do("pick connSelection 1");
            // The screen returned by the tap itself already reads Connecting...; the tabs come
            // only once the station has answered connect0 with GS:OK.
            Assert.Contains("[ Connecting... ]", phone.Do("tap connectSGSButton"));
            string screen = phone.WaitFor("TABS: [Overview] | Controls | Locate | Options");
            Assert.Contains("PERMISSION granted: USB", phone.Output);
            // Over USB the handshake is the single connect0 line; the Bluetooth test expects ppp
            // before it.
            Assert.Equal(new[] { "connect0" }, phone.GS.Received);
            Assert.Contains("Awaiting...", screen);
        }

        [Fact]
        public void ConnectOverBluetooth_HandshakeShowsTheTabs()
        {
            using (var phone = new Phone(links: "ble"))
            {
                phone.ConnectBle();
                Assert.Equal(new[] { "ppp", "connect0" }, phone.GS.Received);
                phone.Send(Packet()); // in 20-byte notifications
                phone.WaitFor("RSSI -50dBm");
            }

            // The station switches off as the phone connects: the handshake's write fails, and the app goes on.
            using (var phone = new Phone(links: "ble"))
            {
                phone.WaitFor("SteadyBluetooth #1 found");
                // Run holds the app's main thread for the whole block, so the connect and the
                // handler update are started, and the station is seen off, before the app can
                // handle anything that follows them.
                phone.Run(() =>
                {
                    MainPage.m.ConnectGS();
                    MainPage.m._connectionHandler.Update();
                    phone.GS.Feed("OFF");
                    // IsOn is read under the station's lock, the same lock Pump takes on its 100
                    // ms timer thread when it turns OFF into IsOn = false.
                    return SpinWait.SpinUntil(() => { lock (phone.GS) return !phone.GS.IsOn; }, 2000);
                });
                // Half a second lets the app run the work queued behind the held thread before the
                // screen and output are checked.
                Thread.Sleep(500);
                Assert.Contains("[ Connecting... ]", phone.Screen);
                Assert.DoesNotContain("FATAL EXCEPTION", phone.Output);
            }
        }

        [Fact]
        public void Telemetry_UpdatesHeadersAndEveryTab()
        {
            using var phone = new Phone();
            // Channel index 2 is CHARLIE, after ALPHA and BRAVO, and the overview shows it with a
            // bullet.
            phone.Do("pick channelSelection 2");
            phone.ConnectUsb();
            phone.Send(Packet("status=1", "altitude=120", "speedVert=15", "accel=19.62", "message=A300", "battVoltage=7900", "angle=12",
                "pyroStates=1", "gpsState=23", "gpsLat=46.123456", "gpsLng=6.654321"));
            // battVoltage 7900 is expected as 7.90V, and message A300 as MAX: 300 m.
            string overview = phone.WaitFor("7.90V");
            Assert.Contains("RSSI -50dBm", overview);
            Assert.Contains("• CHARLIE", overview);
            Assert.Contains("MAX: 300 m", overview);
            Assert.Contains("FIXED", overview);
            Assert.Contains("[ ARM FOR FLIGHT ]", overview); // pyro unlocked is not armed for flight
            Assert.Contains("ANGLE\n12", overview);
            phone.WaitFor("120 m");
            phone.WaitFor("Galvobex #12");
            phone.WaitFor("PYRO UNLOCKED");

            // pyroStates=1 appears on Controls as PYRO 1 CONNECTED.
            string controls = phone.Do("tab Controls");
            Assert.Contains("PYRO 1\nCONNECTED", controls);
            Assert.Contains("NOT READY FOR FLIGHT", controls);
            string locate = phone.Do("tab Locate");
            Assert.Contains("Latitude: 46.123456", locate);
            Assert.Contains("Sats locked: 7", locate);
            phone.Do("tab Options");
            phone.Do("tap showpacketButton");
            phone.WaitForOutput("altitude : 120");
        }

        [Fact]
        public void FirmwareCheck_MismatchAlertsAndShowsNothing()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            // The packet with a mismatched fw is dropped whole: its 500 m altitude and status 4
            // never reach the screen, which still reads Awaiting... and offers ARM FOR FLIGHT.
            phone.Send(Packet("fw=263", "altitude=500", "status=4"));
            phone.WaitForOutput("ALERT Galvobex version mismatch !");
            string screen = phone.Screen;
            Assert.Contains("Galvobex fw version: 1.7", phone.Output);
            Assert.Contains("Awaiting...", screen);
            Assert.Contains("[ ARM FOR FLIGHT ]", screen);
            Assert.DoesNotContain("500 m", phone.Screen);
        }

        [Fact]
        public void Flight_ArmStartsCountdownWhichCanBeAbortedAndIsSpoken()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            phone.Send(Packet());
            phone.WaitFor("Galvobex #12");
            // The button is found by its text, as Find also matches a button's Text when no x:Name
            // fits.
            phone.Do("tap ARM FOR FLIGHT");
            phone.WaitForOutput("ALERT Go to flight mode");
            phone.Do("yes");
            phone.WaitForGS("startf");

            phone.Send(Packet("status=2", "time=-9.0", "timeMPU=2000"));
            phone.WaitFor("ABORT COUNTDOWN");
            phone.WaitFor("T -8.");
            phone.Do("tap ABORT COUNTDOWN");
            phone.WaitForGS("reset");

            // From T -6 to 0 in half seconds: each second is spoken once, from 5 to 0.
            for (int i = 12; i >= 0; i--) phone.Send(Packet("status=2", "time=-" + (i / 2.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), "timeMPU=" + (3000 - i)));
            // The loop sent i = 12 down to 0 as time -6.0, -5.5, ... -0.0, formatted in the
            // invariant culture so the decimal mark is a point, with timeMPU rising from 2988 to
            // 3000.
            phone.WaitForOutput("SPEAK: 0");
            // COUNTDOWN is spoken once although status 2 came both before the abort and all
            // through the loop, and the half-second steps give each whole second only once.
            Assert.Equal(new[] { "IDLE DISARMED", "COUNTDOWN", "5", "4", "3", "2", "1", "0" }, phone.Spoken);
        }

        [Fact]
        public void Pyros_UnlockFireAndDisarm()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            phone.Send(Packet());
            phone.WaitFor("Galvobex #12");
            phone.Do("tab Controls");

            phone.Do("tap FIRE");
            phone.WaitForOutput("ALERT You need to arm first !");
            phone.Do("yes");
            phone.Do("tap UNLOCK PYRO");
            phone.WaitForOutput("ALERT Are you sure you ONLY want to unlock pyro outputs");
            phone.Do("yes");
            phone.WaitForGS("arm");

            phone.Send(Packet("status=1"));
            phone.WaitFor("[ DISARM ]");
            phone.Do("tap FIRE");
            phone.WaitForOutput("ALERT Are you sure you want to fire: pyro 1 ?");
            phone.Do("yes");
            phone.WaitForGS("pyro1");
            // The arm button now reads DISARM, so it is tapped by its x:Name rather than by a text
            // that has changed.
            phone.Do("tap armButton");
            phone.WaitForOutput("ALERT Are you sure you want to DISARM");
            phone.Do("yes");
            phone.WaitForGS("reset");
        }

        [Fact]
        public void RuleCommandAndRunCam_SendTheirCommands()
        {
            using var phone = new Phone(links: "ble");
            phone.ConnectBle();
            phone.Do("tab Controls");
            // Index 2 of cmdValPicker goes out as cmd_3, one above the index, whereas channel
            // index 3 in the options test goes out unchanged as chnl3.
            phone.Do("pick cmdValPicker 2");
            phone.Do("tap SEND");
            phone.WaitForGS("cmd_3");
            phone.Do("tap START Rec");
            phone.WaitForGS("rc_start");
            phone.Do("tap STOP Rec");
            phone.WaitForGS("rc_stop");
            phone.Do("tap Pwr. Sim.");
            phone.WaitForGS("rc_pwemu");
            Assert.Contains("Last command sent: rc_pwemu", phone.Screen);
        }

        [Fact]
        public void CommandResult_ButtonReadsDotsThenOkThenItsText()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            phone.Do("tab Options");
            // The tap's own screen shows the button as ... while the ping is out; the station
            // answers every line but connect with ACK: and the line.
            Assert.Contains("[ ... ]  (pingButton)", phone.Do("tap pingButton"));
            phone.WaitFor("[ OK ]  (pingButton)");
            phone.WaitFor("[ Radio Ping test ]  (pingButton)", 3);
        }

        [Fact]
        public void Locate_MapPinDistanceMyPositionAndCopy()
        {
            using var phone = new Phone(links: "usb", location: "46.51,6.6");
            phone.ConnectUsb();
            phone.Do("tab Locate");
            phone.Send(Packet("gpsState=23"));
            phone.WaitFor("MAP centre 46.500000, 6.600000");
            phone.Send(Packet("gpsState=23", "gpsLat=46.502"), Packet("gpsState=23", "gpsLat=46.502"));
            // The phone at 46.51 and the rocket at 46.502, with the same longitude, are 0.008
            // degrees of latitude apart: 0.008 × about 111.2 km per degree ≈ 890 m.
            string screen = phone.WaitFor("Distance: 890m");
            Assert.Contains("PIN Galvobex 46.502000, 6.600000", screen);

            // The Bluetooth permissions asked at start hold the location ones.
            Assert.Contains("[ Show my pos. ]", phone.Do("tap showmeButton"));
            phone.WaitFor("MAP centre 46.502000, 6.600000");
            Assert.Contains("[ Copied ! ]", phone.Do("tap copyCoordinatesButton"));
            // The copied text is both coordinates to six decimals, separated by a semicolon.
            phone.WaitForOutput("CLIPBOARD: 46.502000; 6.600000");
        }

        [Fact]
        public void Options_SettingsAndCommands()
        {
            string folder;
            using (var phone = new Phone(links: "usb"))
            {
                folder = phone.DataFolder;
                phone.ConnectUsb();
                phone.Do("tab Options");
                // Each check toggles its box, turning imperial units on and the telemetry speaker
                // off, which the second start reads back as useImperialUnits true and
                // speakerEnabled false.
                phone.Do("check enimpunitsCheckbox");
                phone.Do("check entelemspeakCheckbox");
                phone.Send(Packet("altitude=100"));
                phone.Do("tab Overview");
                // 100 m in imperial units is 100 / 0.3048 = 328.08, shown as 328 ft.
                phone.WaitFor("328 ft");
                phone.Do("tab Options");

                phone.Do("pick channelSelection 3");
                phone.Do("tap sendcfgButton");
                phone.WaitForGS("chnl3");
                phone.Do("tap testspeakButton");
                phone.WaitForOutput("SPEAK: This is a SolneTec speaker test.");
                phone.Do("tap pingButton");
                phone.WaitForGS("ping");
                phone.Do("tap erasecfgButton");
                phone.WaitForOutput("ALERT Erasing config");
                phone.Do("yes");
                phone.WaitForGS("eraseconfig");
                phone.Do("tap rebootGalvobexButton");
                phone.WaitForGS("reset");
                phone.Do("tap showpacketButton");
                phone.WaitForOutput("ALERT Packet data: uid : 12");
            }
            using (var phone = new Phone(links: "usb", dataFolder: folder))
            {
                Assert.True(phone.Run(() => MainPage.m.useImperialUnits));
                Assert.False(phone.Run(() => OptionsPage.m.speakerEnabled));
            }
        }

        [Fact]
        public void RadioSessionLogs_ShowTheLastSession()
        {
            string folder;
            using (var phone = new Phone(links: "usb"))
            {
                folder = phone.DataFolder;
                Assert.Contains("No radio session has been logged yet.", phone.Do("tap getlogsButton"));
                phone.ConnectUsb();
                phone.Send(Packet());
                phone.WaitFor("Galvobex #12");
            }
            using (var phone = new Phone(links: "usb", dataFolder: folder))
            {
                string screen = phone.Do("tap getlogsButton");
                // The second start, on the same data folder, shows the first start's session: each
                // line timed to the millisecond, > for a line the app sent and < for one it got,
                // with the station's GS:OK and the bare packet RX;-50;9.5;uid=12 among them.
                Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3} > connect0\n.* < GS:OK\n.* < RX;-50;9.5;uid=12", screen);
                Assert.DoesNotContain("(getlogsButton)", screen);
            }
        }

        [Fact]
        public void LinkLossOverBluetooth_DisconnectedPageThenReconnect()
        {
            using var phone = new Phone(links: "ble");
            phone.ConnectBle();
            // A command goes out as the station switches off: its write fails, and says so.
            phone.Run(() =>
            {
                // While Run holds the app's thread, the station goes off, which drops the
                // Bluetooth link and raises BleLinkDropped, and only then is ping written.
                phone.GS.Feed("OFF");
                SpinWait.SpinUntil(() => { lock (phone.GS) return !phone.GS.IsOn; }, 2000);
                MainPage.m._gsHandler.SendString("ping", null);
                return true;
            });
            phone.WaitForOutput("ALERT BLE ERROR: Writing to bluetooth stream failed.");
            string screen = phone.WaitFor("Oops... We lost connection");
            Assert.Contains("(restartappButton)", screen);
            // ON puts the station back on, so the new scan can find it.
            phone.Send("ON");
            // The scan starts over: the station is found again on its second pass.
            phone.WaitUntil(() => phone.Run(() => ConnectionPage.m.connModeTxt.Text) == "Scanning bluetooth...", "a new scan");
            phone.WaitUntil(() => phone.Run(() => ConnectionPage.m.connModeTxt.Text) == "SteadyBluetooth #1 found", "the station found again");
            phone.Do("tap reconnectSGSButton");
            phone.WaitFor("TABS:");
            // Receive ignores bytes while the station is off, so the failed ping is missing and
            // only the two handshakes, each ppp then connect0, were taken.
            Assert.Equal(new[] { "ppp", "connect0", "ppp", "connect0" }, phone.GS.Received);
        }

        [Fact]
        public void TelemetrySpeaker_SpeaksEachStateOnceAndAgainAfterARestart()
        {
            using var phone = new Phone(links: "usb");
            phone.ConnectUsb();
            phone.Send(Packet("timeMPU=100"), Packet("timeMPU=200"), Packet("status=4", "timeMPU=300"), Packet("status=4", "timeMPU=400"),
                Packet("status=5", "timeMPU=500"), Packet("status=6", "timeMPU=600", "message=A152.4"), Packet("status=6", "timeMPU=700", "message=A152.4"),
                Packet("status=6", "timeMPU=50", "message=A152.4"));
            // No text on screen marks the last packet, so its timeMPU of 50, read through the
            // handler, shows that it was taken.
            phone.WaitUntil(() => phone.Run(() => MainPage.m._gsHandler.GetValue("timeMPU")) == "50", "the last packet");
            // Each status is spoken when it changes, status 6 with its peak from A152.4 given as
            // 152; when timeMPU drops from 700 to 50, TOUCHDOWN and the peak are spoken again.
            string[] spoken = { "IDLE DISARMED", "ASCENT", "DESCENT", "TOUCHDOWN", "Peak altitude 152 meters", "TOUCHDOWN", "Peak altitude 152 meters" };
            Assert.Equal(spoken, phone.Spoken);

            phone.Do("tab Options");
            // Toggling the box turns the speaker off, so the status 0 packet at timeMPU 10 adds
            // nothing to what was spoken.
            phone.Do("check entelemspeakCheckbox");
            phone.Send(Packet("status=0", "timeMPU=10"));
            phone.WaitUntil(() => phone.Run(() => MainPage.m._gsHandler.GetValue("timeMPU")) == "10", "the packet after");
            Assert.Equal(spoken, phone.Spoken);
        }
    }
}
