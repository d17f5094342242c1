using Xamarin.Essentials;

namespace SolneTec.Scripts
{
    /// <summary>
    /// The telemetry speaker: flight states and the countdown, through the phone's text to speech.
    /// </summary>
    public class Speaker
    {
        int lastStatus = -1; //last flight state spoken, -1 for none

        public void Start()
        {
            ResetData();
        }

        public void ResetData()
        {
            lastStatus = -1;
        }

        /// <summary>
        /// Speaks when the telemetry speaker is enabled in the options, or when forced.
        /// </summary>
        public void Speak(string text, bool force)
        {
            if (OptionsPage.m.speakerEnabled || force)
                TextToSpeech.SpeakAsync(text);
        }

        public void CntdwnSpeak(int t)
        {
            Speak(t.ToString(), false);
        }

        /// <summary>
        /// Speaks each new flight state once, in the header's words; at touchdown also the peak
        /// altitude.
        /// </summary>
        public void NewPacket()
        {
            int status = (int)MainPage.m.status;
            if (status == lastStatus) return;
            lastStatus = status;

            Speak(UIHeader.statusNames[status], false);
            if (MainPage.m.status == MainPage.FlightStatus.STATUS_TOUCHDOWN)
            {
                float peak = MainPage.m.maxAltitude * (MainPage.m.useImperialUnits ? 3.28084f : 1.0f);
                Speak("Peak altitude " + peak.ToString("0") + (MainPage.m.useImperialUnits ? " feet" : " meters"), false);
            }
        }
    }
}
