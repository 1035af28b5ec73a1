// Stand-in for Windows Media Player's COM object (ProgID WMPlayer.OCX), which is not on
// machines without Windows. It plays nothing: it keeps what it is given and prints one line
// for each call that changes its state, so a run can be followed.
using System;

namespace WMPlayer
{
    public class OCX
    {
        private string url = "";

        public string URL
        {
            get { return url; }
            set { url = value; Console.WriteLine("URL=" + value); }
        }

        public Settings settings { get; } = new Settings();
        public Controls controls { get; } = new Controls();

        public void close()
        {
            Console.WriteLine("close");
        }
    }

    public class Settings
    {
        private int vol;

        public bool autoStart { get; set; }

        public int volume
        {
            get { return vol; }
            set { vol = value; Console.WriteLine("volume=" + value); }
        }
    }

    public class Controls
    {
        public void play()
        {
            Console.WriteLine("play");
        }

        public void stop()
        {
            Console.WriteLine("stop");
        }
    }
}
