/*
 * The app's main tabbed page and the hub that links the ground station handler, speaker,
 * connection handler and tab pages. The constructor installs a fresh UIHeader in four tab pages.
 * Start loads preferences and starts two repeating timers: one runs _gsHandler.COMMHandling every
 * 50 ms and one runs Update every 100 ms. NewPacketReceived checks the firmware version, parses
 * status, time, warnings and peak values from each packet, then refreshes the pages and the
 * speaker. Between packets, FlightTimeInter advances flightTime for the T± display and the spoken
 * countdown.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SolneTec.Scripts;
using System.Collections.Generic;
namespace SolneTec
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : TabbedPage
    {
        /// <summary>
        /// MAJOR and MINOR are joined in Start to build FTversion_str, giving "1.8".
        /// </summary>
        const int MAJOR = 1;
        const int MINOR = 8;

        public string FTversion_str; //for all FT displays, ex: "1.8"

        public string BUILDN = "";
        /// <summary>
        /// Packs major in the high byte and minor in the low byte. NewPacketReceived compares the
        /// packet's "fw" value to it for exact equality.
        /// </summary>
        public int FTversion = 0x108;
        public int FWminimumversion_steady = 0x105; //minimum supported FW version
        /// <summary>
        /// When true, NewPacketReceived ignores a firmware mismatch and keeps processing packets.
        /// </summary>
        public bool SKIPVERSVERIF = false;

        /// <summary>
        /// Set in the constructor so other pages and handlers can reach this single instance.
        /// </summary>
        public static MainPage m;

        public bool connected = false;

        public bool flightEngaged = false;

        public float flightTime = 0.0f;

        public enum FlightStatus : int
        {
            STATUS_IDLE = 0x00,
            STATUS_ARMED = 0x01,
            STATUS_ENGAGED_COUNTDOWN = 0x02,
            STATUS_WAITING_FOR_LAUNCH = 0x03,
            STATUS_ASCENT = 0x04,
            STATUS_DESCENT = 0x05,
            STATUS_TOUCHDOWN = 0x06
        }

        /// <summary>
        /// NewPacketReceived decodes six bits from this value, including bit 4 for config and bit 5
        /// for continuity. For example, 0x05 sets warn_batt and warn_env.
        /// </summary>
        public int warnCode = 0;//&0x01 => warn_batt, &0x02 => warn_gps, &0x04 => warn_env, &0x08 => warn_orientunavlb

        //Process flags in packet
        public bool warn_batt = false;
        public bool warn_gps = false;
        public bool warn_env = false;
        public bool warn_orientunavlb = false; //orientation unavailable => data unreliable
        public bool warn_config = false;
        public bool warn_continuity = false;

        public bool useImperialUnits = false;
        public float maxAltitude = 0;
        public float maxSpeed = 0;
        public float maxAccel = 0;

        public FlightStatus status = FlightStatus.STATUS_IDLE;
        /// <summary>
        /// Holds the previous packet's timeMPU. A smaller new value makes the speaker reset its
        /// data.
        /// </summary>
        int lastmputime = 0;
        /// <summary>
        /// Last countdown second spoken, so each second is announced only once.
        /// </summary>
        int lastspeakedT = 0;

        public GSHandler _gsHandler = new GSHandler();
        public Speaker _speaker = new Speaker();
        public ConnectionHandler _connectionHandler = new ConnectionHandler();

        /// <summary>
        /// Filled in the constructor in tab order: overview, locate, options, controls.
        /// </summary>
        List<UIHeader> uiHeaders = new List<UIHeader>(); //contains all the UI "references" = content of Headers

        //cross-platform/ platform dependant input references:
        public static IUSBInterface USBInterface { get; set; }

        public static IPlatformInterface PlatformInterface { get; set; }

        public MainPage()
        {
            InitializeComponent();
            m = this;

            // Needs each page's static m to exist already. The assignment returns the new
            // UIHeader, which is cast and stored.
            uiHeaders.Add((UIHeader)(OverviewPage.m.header.Content = new UIHeader()));
            uiHeaders.Add((UIHeader)(LocatePage.m.header.Content = new UIHeader()));
            uiHeaders.Add((UIHeader)(OptionsPage.m.header.Content = new UIHeader()));
            uiHeaders.Add((UIHeader)(ControlsPage.m.header.Content = new UIHeader()));



        }

        public void Start()
        {
            FTversion_str = MAJOR.ToString("0") + "." + MINOR.ToString("0");

            _gsHandler.Start();
            _speaker.Start();

            OptionsPage.m.LoadPrefs();

            // Device.StartTimer repeats a callback while it returns true. Update always returns
            // true, so this timer never stops.
            Device.StartTimer(TimeSpan.FromMilliseconds(50),_gsHandler.COMMHandling);
            Device.StartTimer(TimeSpan.FromMilliseconds(100),Update);
            _connectionHandler.Start();

        }
        public bool Update()
        {
            _connectionHandler.Update();
            FlightTimeInter();
            return true;
        }

        /// <summary>
        /// Colours each header's receive bar by the connected flag and passes the ground station
        /// stopwatch's elapsed milliseconds.
        /// </summary>
        public void AnimHndls()
        {
            OverviewPage.m.Animator();

            foreach (UIHeader uiH in uiHeaders)
            {

                uiH.UpdateRxBar(
                    _gsHandler.elapse.ElapsedMilliseconds,
                    connected ? Color.MediumSpringGreen : Color.Tomato
                    );

            }
        }

        /// <summary>
        /// The alert is awaited before the ports close. Killing the process ends the app, so
        /// nothing runs after it.
        /// </summary>
        public async void Restart(bool showinfo, string info)
        {
            if (showinfo)
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Something went wrong...", "info: " + info + "\nPlease restart the app.", "OK");
            }
            USBInterface.USB_ClosePort();
            _connectionHandler.BT_ClosePort();
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// The platform specific code will call this function to provide the platform specific code reference
        /// to the MainPage (using interfaces).
        /// </summary>
        /// <param name="usb">USB.</param>
        /// <param name="pf">Pf.</param>
        public static void InitInterfaces(IUSBInterface usb, IPlatformInterface pf)
        {
            USBInterface = usb;

            PlatformInterface = pf;
        }


        /// <summary>
        /// Only sets a flag and updates the button text. The connection handler acts on the flag
        /// during its periodic Update.
        /// </summary>
        public void ConnectGS()
        {
            _connectionHandler.connectingtogs = true;
            ConnectionPage.m.connectSGSButton.Text = "Connecting...";
        }

        public void GSConnected()
        {
            ((App)Application.Current).GSConnected();
            foreach (UIHeader uiH in uiHeaders)
            {
                uiH.UpdateData();
            }


        }

        /// <summary>
        /// Restart is called with showinfo false, so only this version alert appears.
        /// </summary>
        async void galvobexversmismatch(string fwstr)
        {
            await DisplayAlert("Galvobex version mismatch !", "update on evbera.example\nFT version: " + FTversion_str + "\nGalvobex fw version: " + fwstr, "OK");
            Restart(false, "");
        }

        public void NewPacketReceived(bool newdata) //called when new data is received from packet in timely fashion
        {

            // The "fw" value is split into bytes, so 264 (0x108) becomes "1.8".
            string fwstr = (((int.Parse(_gsHandler.GetValue("fw"))) >> 8) & 0xFF).ToString("0") + "." + ((int.Parse(_gsHandler.GetValue("fw"))) & 0xFF).ToString("0");

            // On a mismatch, setting update to false stops further updates, and the return skips
            // all packet processing.
            if ((int.Parse(_gsHandler.GetValue("fw")) != FTversion) && !SKIPVERSVERIF)
            {
                //display message, close port & connection
                galvobexversmismatch(fwstr);

                _gsHandler.update = false; //disable updates
                return;
            }

            foreach (UIHeader uiH in uiHeaders)
            {
                uiH.UpdateData();
            }


            // Headers are refreshed even for stale packets, but the fields below change only when
            // newdata is true.
            if (!newdata)
                return; // remaining : only process data if valid

            //Display values in options tab
            OptionsPage.m.packetDataContent = "";
            foreach (string idx in _gsHandler.index)
            {

                string idxval = _gsHandler.GetValue(idx);
                OptionsPage.m.packetDataContent += (string.Concat(idx, " : ", idxval, "\n"));


            }


            status = (FlightStatus)int.Parse(_gsHandler.GetValue("status"));
            flightTime = float.Parse(_gsHandler.GetValue("time"));

            int mputime = int.Parse(_gsHandler.GetValue("timeMPU"));

            // timeMPU going backwards is taken as a new session, so the speaker data is reset.
            if (mputime < lastmputime)
                _speaker.ResetData();

            lastmputime = mputime;



            // If parsing fails, TryParse sets warnCode to 0, which clears every warning flag
            // below.
            int.TryParse(_gsHandler.GetValue("warnCode"), out warnCode);

            string message = _gsHandler.GetValue("message");
            // The first character tags which peak the number updates. For example, "S45.2" sets
            // maxSpeed to 45.2, and other letters change nothing.
            float num = float.Parse((message.Substring(1)));

            if (message[0] == 'A')
                maxAltitude = num;

            if (message[0] == 'S')
                 maxSpeed = num;

            if (message[0] == 'G')
                maxAccel = num;

            warn_batt           = ((warnCode >> 0) & 1) == 0x01;
            warn_gps            = ((warnCode >> 1) & 1) == 0x01;
            warn_env            = ((warnCode >> 2) & 1) == 0x01;
            warn_orientunavlb   = ((warnCode >> 3) & 1) == 0x01;
            warn_config         = ((warnCode >> 4) & 1) == 0x01;
            warn_continuity     = ((warnCode >> 5) & 1) == 0x01;



            OverviewPage.m.Update();
            ControlsPage.m.Update();
            LocatePage.m.Update();

            _speaker.NewPacket();
        }


        public void FlightTimeInter() //interpolates the value of flightTime, used for T+0.0 display
        {
            // Runs only while connected and in countdown, waiting, ascent, descent or touchdown.
            if ((status >= FlightStatus.STATUS_ENGAGED_COUNTDOWN) && connected)
            {
                if (status == FlightStatus.STATUS_ENGAGED_COUNTDOWN ||
                    status >= FlightStatus.STATUS_ASCENT)
                {
                    // Adds 0.1 s per Update tick. Each new packet overwrites flightTime with the
                    // sent value.
                    flightTime += 100 * 0.001f; //assumption: 100ms per packet

                    // During countdown, the clock stops at zero, so it never shows T+ before
                    // launch.
                    if (flightTime > 0 && (status == FlightStatus.STATUS_ENGAGED_COUNTDOWN))
                        flightTime = 0;


                    string sgn = flightTime > 0 ? "+" : "-";
                    OverviewPage.m.flightimeTxt.Text = "T " + sgn + Math.Abs(flightTime).ToString("0.0");

                    if (status == FlightStatus.STATUS_ENGAGED_COUNTDOWN)
                    { //do speak
                        // The cast truncates toward zero. For example, flightTime -3.4 gives 3 and
                        // -0.4 gives 0, so seconds 5 down to 0 are each spoken once.
                        int _t = (int)(-flightTime);
                        if ((_t >= 0 && _t <= 5) && (lastspeakedT != _t))
                        {
                            _speaker.CntdwnSpeak(_t);
                            lastspeakedT = _t;
                        }
                    }
                }
                else
                {
                    // Reached only in STATUS_WAITING_FOR_LAUNCH, which holds the display at T 0.0.
                    flightTime = 0.0f;
                    OverviewPage.m.flightimeTxt.Text = "T 0.0";
                }
            }

        }

        public void ShowNotification(string title, string message)
        {
            // The alert is not awaited, so this returns before the user taps OK.
            base.DisplayAlert(title, message, "OK");
        }
    }

}
