/*
 * Refreshes a flight-control page from the shared MainPage instance and sends commands through
 * that page's ground-station handler. Update reads the flight status, the log status, the pyro
 * states and the warning flags, then sets the arm button text, the continuity labels and the
 * readiness panel. The button handlers confirm risky actions with alerts, then send a command
 * string together with the pressed button. The constructor stores the page in the static m.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolneTec
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ControlsPage : ContentPage
	{
		/// <summary>
		/// Holds the most recently constructed page, which is set in the constructor.
		/// </summary>
		public static ControlsPage m;
		public bool isLogging;

		public ControlsPage()
		{
			InitializeComponent();
			m = this;

			// Adds ten entries, so picker index 0 shows "Command val: 1"; sendRuleCmd adds 1 to
			// the index to match.
			for (int i=0; i<10; i++)
			{
				cmdValPicker.Items.Add("Command val: " + (i+1));
			}
		}

		public void Update()
		{
			if (MainPage.m.status >= MainPage.FlightStatus.STATUS_ARMED)
				armButton.Text = "DISARM";
			else
				armButton.Text = "UNLOCK PYRO";

			int logStatus;
			// If parsing fails, logStatus stays 0, so only the value 101 means not logging.
			int.TryParse(MainPage.m._gsHandler.GetValue("logStatus"), out logStatus);

			if (logStatus == 101)
				isLogging = false;
			else
				isLogging = true;

            Label[] p_labels = {p1contTxt, p2contTxt, p3contTxt};
			// int.Parse throws if pyroStates is not an integer, and the byte cast keeps only the
			// low 8 bits.
			byte pnum = (byte)int.Parse(MainPage.m._gsHandler.GetValue("pyroStates"));
			for (int i=0; i<3; i++)
			{
				// Each pyro has two bits, and only the value 1 counts as connected; for example,
				// 17 (binary 10001) gives pyro 1 = 1, pyro 2 = (17>>2)&3 = 0 and pyro 3 = 1.
				bool conn_state = ((pnum >> i * 2) & 3) == 1;
				p_labels[i].Text = conn_state ? "CONNECTED" : "NOT CONN.";
				p_labels[i].TextColor = conn_state ? Color.Green : Color.Black;
			}

            //check for flight readiness. There are 4 common reasons that'll keep Galvobex from being flight-ready  : continuity issue,
            //configuration issues, low battery, or just not armed.


            bool everything_ok = !MainPage.m.warn_continuity &
                                 !MainPage.m.warn_config &
                                 !MainPage.m.warn_batt &
                                 MainPage.m.status >= MainPage.FlightStatus.STATUS_ENGAGED_COUNTDOWN;

            string str = "";

            if (!everything_ok)
            {
                // When the status is countdown or later, the failure comes only from warnings, so
                // the heading says WARNING rather than not ready.
                str += MainPage.m.status >= MainPage.FlightStatus.STATUS_ENGAGED_COUNTDOWN ? "WARNING\n\nArming OK\n" : "NOT READY FOR FLIGHT\n\nNot armed\n";
               flightReadinessPanel.BackgroundColor = Color.Red;
            }
            else
            {
                str += "READY FOR FLIGHT\n\nArming OK\n";
               flightReadinessPanel.BackgroundColor = Color.Green;
            }

            str += MainPage.m.warn_batt ? "Low battery voltage\n" : "Battery voltage OK\n";
            str += MainPage.m.warn_config ? "No flight config\n" : "Config OK\n";
            str += MainPage.m.warn_continuity ? "Continuity anomaly\n" : "Continuity OK\n";
            flightReadinessText.Text = str;

            // The panel stays enabled only before the ascent status.
            flightReadinessPanel.IsEnabled = MainPage.m.status < MainPage.FlightStatus.STATUS_ASCENT;
        }
       

        //BUTTON ACTIONS ============================================================

        void bboxButton_Clicked(object sender, EventArgs e)
		{
		}

		async void armButton_Clicked(object sender, EventArgs e)
		{
			// At ARMED or any later status, the button disarms by sending "reset".
			if (MainPage.m.status >= MainPage.FlightStatus.STATUS_ARMED)
			{
				// ask for confirmation first
				if (await MainPage.m.DisplayAlert("Are you sure you want to DISARM your Galvobex ?", "", "DISARM", "Cancel"))
					MainPage.m._gsHandler.SendString("reset", armButton);
			} else
			{
				if ( await MainPage.m.DisplayAlert("Are you sure you ONLY want to unlock pyro outputs for testing ?", "Unlocking pyro outputs does NOT make Galvobex flight-ready! Before launch, Galvobex MUST have its flight sequencer triggered.\n" +
						"If you're looking to prepare Galvobex for flight, simply click on the button at the bottom right of the Overview tab.",  "UNLOCK", "Cancel"))
					MainPage.m._gsHandler.SendString("arm", armButton);
			}
		}

		async void FirePyro(int p, object sender)
		{
			// Firing is refused below ARMED; otherwise it sends "pyro" plus the number, such as
			// "pyro2".
			if (MainPage.m.status < MainPage.FlightStatus.STATUS_ARMED)
			{
				await MainPage.m.DisplayAlert("You need to arm first !", "", "OK");
				return;
			}
			if (await MainPage.m.DisplayAlert("Are you sure you want to fire", "pyro " + p + " ?", "YES", "Cancel"))
				MainPage.m._gsHandler.SendString("pyro" + p, (Button)sender);
		}

		void fireP1(object sender, EventArgs e)
		{
			FirePyro(1, sender);
		}

		void fireP2(object sender, EventArgs e)
		{
			FirePyro(2, sender);
		}

		void fireP3(object sender, EventArgs e)
		{
			FirePyro(3, sender);
		}
		
		public void sendRuleCmd(object sender, EventArgs e){
			// SelectedIndex is -1 when nothing is picked, which makes val 0 and sends "cmd_0".
			int val = cmdValPicker.SelectedIndex + 1;
			MainPage.m._gsHandler.SendString("cmd_" + val, (Button)sender);
		}

		/// <summary>
		/// These three handlers send one fixed command each, with no status check or confirmation,
		/// unlike the arm and pyro buttons.
		/// </summary>
		public void rc_start(System.Object sender, System.EventArgs e)
		{
			MainPage.m._gsHandler.SendString("rc_start", (Button)sender);
		}

		public void rc_stop(System.Object sender, System.EventArgs e)
		{
			MainPage.m._gsHandler.SendString("rc_stop", (Button)sender);
		}

		public void rc_emupow(System.Object sender, System.EventArgs e)
		{
			MainPage.m._gsHandler.SendString("rc_pwemu", (Button)sender);
		}
	}
}
