using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Xamarin.Forms;

namespace SolneTec.Scripts
{
    /// <summary>
    /// The link to the Steady ground station: ASCII lines ending in "\n" both ways, over USB or
    /// Bluetooth as ConnectionHandler.gsConnTypeBT says.
    /// </summary>
    public class GSHandler
    {
        // Radio channel N is named by the N-th word of the ICAO alphabet.
        public string[] internationalAlphabet = new string[] { "ALPHA", "BRAVO", "CHARLIE", "DELTA", "ECHO", "FOXTROT", "GOLF", "HOTEL", "INDIA", "JULIETT", "KILO", "LIMA", "MIKE",
            "NOVEMBER", "OSCAR", "PAPA", "QUEBEC", "ROMEO", "SIERRA", "TANGO", "UNIFORM", "VICTOR", "WHISKEY", "XRAY", "YANKEE", "ZULU" };

        public string channelSTR = "";
        public int rxCount = 0;
        public int rssi = 0;
        public float snr = 0;
        public int conntrycount = 0;
        public bool gsStarted = false; //the GS has answered connect
        public bool update = false; //packets are handed to MainPage
        public Stopwatch elapse = new Stopwatch(); //time since the last packet, or the last connect sent
        public List<string> index = new List<string>(); //keys of the last packet, in packet order

        Dictionary<string, string> values = new Dictionary<string, string>();
        string received = "";
        int channel;
        List<PendingCommand> pendingCommands = new List<PendingCommand>();
        string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SolneTec", "radiolog.txt");

        class PendingCommand
        {
            public string cmd;
            public Button button;
            public string text;
        }

        public void Start()
        {
            elapse.Start();
        }

        public void ConnectGS(int channel)
        {
            this.channel = channel;
            // A channel outside 0 to 25 throws here, before the log is reset or a connect is sent.
            channelSTR = internationalAlphabet[channel];
            update = true;
            rxCount = 0;
            conntrycount = 0;

            //new radio session log
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            // Truncating also creates the file. Log writes only to an existing file, so nothing is
            // logged before the first ConnectGS.
            File.WriteAllText(logPath, "");

            SendConnect();
        }

        void SendConnect()
        {
            // Channel 3, for example, sends "connect3". No button is given, so nothing waits for
            // an ACK.
            SendString("connect" + channel, null);
            conntrycount++;
            elapse.Restart();
        }

        public bool COMMHandling()
        {
            byte[] data = null;
            if (MainPage.m._connectionHandler.gsConnTypeBT)
            {
                if (MainPage.m._connectionHandler.BT_DataReceived() > 0) data = MainPage.m._connectionHandler.BT_GetData();
            }
            else if (MainPage.USBInterface.USB_DataReceived() > 0)
            {
                data = MainPage.USBInterface.USB_GetData();
            }
            // Each call takes at most one read. Bytes above 127 decode as "?".
            if (data != null) received += Encoding.ASCII.GetString(data);

            // A line may arrive in several reads; the rest waits for its "\n".
            int end;
            while ((end = received.IndexOf('\n')) >= 0)
            {
                string line = received.Substring(0, end).TrimEnd('\r');
                received = received.Substring(end + 1);
                HandleLine(line);
            }

            // Unanswered connects are resent each second, 5 tries in all.
            if (update && !gsStarted && elapse.ElapsedMilliseconds > 1000)
            {
                // The count includes the connect sent by ConnectGS, so at most five go out, a
                // second apart. Once the fifth is over a second old, update stays false, and later
                // packets are parsed but not handed to MainPage.
                if (conntrycount < 5)
                {
                    SendConnect();
                }
                else
                {
                    update = false;
                    ConnectionPage.m.connectSGSButton.Text = "Connection FAILED";
                }
            }

            if (gsStarted)
            {
                MainPage.m.AnimHndls();

                // 5 s without a packet: the headers show the link as timed out, once.
                if (MainPage.m.connected && update && elapse.ElapsedMilliseconds > 5000)
                {
                    // Only a packet sets connected, so this needs one packet first, and once it is
                    // cleared here it fires again only after the next packet.
                    MainPage.m.connected = false;
                    MainPage.m.NewPacketReceived(false);
                }
            }
            return true;
        }

        void HandleLine(string line)
        {
            Log("< " + line);
            if (line == "GS:OK")
            {
                gsStarted = true;
                MainPage.m._connectionHandler.ConnectedToGSSuccess();
                MainPage.m.GSConnected();
            }
            else if (line.StartsWith("ACK:"))
            {
                // An ACK must repeat the command exactly. With the same command pending twice, the
                // earliest is resolved. An ACK matching none is ignored.
                PendingCommand pending = pendingCommands.Find(p => p.cmd == line.Substring(4));
                if (pending != null) ShowResult(pending, "OK");
            }
            else if (line.StartsWith("RX;"))
            {
                // RX;<rssi>;<snr>;key=value;key=value;...
                string[] fields = line.Split(';');
                // Example: "RX;-87;7.5;alt=120;uid=42" gives rssi -87, snr 7.5 and index [alt,
                // uid]. Fewer than three fields, or a number that does not parse, throws out of
                // COMMHandling. This line is already off the buffer, so any later lines wait for
                // the next call.
                rssi = int.Parse(fields[1], CultureInfo.InvariantCulture);
                snr = float.Parse(fields[2], CultureInfo.InvariantCulture);
                // values is never cleared, so GetValue still returns keys absent from the latest
                // packet. A key given twice in one packet appears twice in index and keeps its
                // last value.
                index.Clear();
                for (int i = 3; i < fields.Length; i++)
                {
                    int eq = fields[i].IndexOf('=');
                    if (eq < 0) continue;
                    string key = fields[i].Substring(0, eq);
                    // The split is at the first "=", so a value may itself contain "=".
                    values[key] = fields[i].Substring(eq + 1);
                    index.Add(key);
                }
                rxCount++;
                elapse.Restart();
                MainPage.m.connected = true;
                if (update) MainPage.m.NewPacketReceived(true);
            }
        }

        /// <summary>
        /// The latest value received for key, "" if none has come.
        /// </summary>
        public string GetValue(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : "";
        }

        /// <summary>
        /// Sends a command line to the GS. A given button reads "..." until the GS acknowledges the
        /// command (OK) or 3 s pass (FAILED), and its own text again 2 s later.
        /// </summary>
        public void SendString(string cmd, Button button)
        {
            if (MainPage.m._connectionHandler.gsConnTypeBT)
                MainPage.m._connectionHandler.BT_SendData(cmd);
            else
                MainPage.USBInterface.USB_SendData(cmd + "\n");
            Log("> " + cmd);

            if (cmd.StartsWith("rc_"))
                ControlsPage.m.rcLastCmd.Text = "Last command sent: " + cmd;

            if (button == null) return;
            // If this button still waits on an earlier command, its Text is already "...". The
            // label saved by that command is reused so the restore does not bring back "...".
            PendingCommand pending = new PendingCommand { cmd = cmd, button = button, text = pendingCommands.Find(p => p.button == button)?.text ?? button.Text };
            pendingCommands.Add(pending);
            button.Text = "...";
            Device.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                // An ACK within 3 s has already removed the entry, so only an unanswered command
                // shows FAILED. Returning false runs the timer once.
                if (pendingCommands.Contains(pending)) ShowResult(pending, "FAILED");
                return false;
            });
        }

        void ShowResult(PendingCommand pending, string result)
        {
            pendingCommands.Remove(pending);
            pending.button.Text = result;
            Device.StartTimer(TimeSpan.FromSeconds(2), () =>
            {
                pending.button.Text = pending.text;
                return false;
            });
        }

        void Log(string line)
        {
            if (File.Exists(logPath))
                File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + "\n");
        }

        /// <summary>
        /// A frame showing the last radio session's log: each line sent (>) and received (&lt;).
        /// </summary>
        public View CreateLogsFrame()
        {
            return new Frame
            {
                BackgroundColor = Color.FromHex("#303030"),
                BorderColor = Color.FromHex("#505050"),
                CornerRadius = 10,
                HasShadow = false,
                Margin = new Thickness(20, 10),
                Content = new ScrollView
                {
                    HeightRequest = 200,
                    Content = new Label
                    {
                        Text = File.Exists(logPath) ? File.ReadAllText(logPath) : "No radio session has been logged yet.",
                        TextColor = Color.White,
                        FontSize = 11
                    }
                }
            };
        }
    }
}
