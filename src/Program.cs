/*
 * Plays an internet audio stream through the Windows Media Player COM object, steered by a
 * key=value command file whose path is the first argument. A named mutex allows one running copy.
 * A hidden form's message loop drives a 250 ms timer that rereads the command file whenever its
 * write time changes and applies volume, URL and play or stop. The timer ends the loop once no
 * "otclient" process has been seen for about five seconds. Each state change or error overwrites a
 * status file in the command file's folder, so that file holds only the latest line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace FensaNex
{
    static class Program
    {
        /// <summary>
        /// The WinForms message loop and the COM player both need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 1) return; // No live stream command file provided
            
            // Surrounding whitespace goes first, then quotes, so an argument such as
            // "C:\r\cmd.txt"  becomes C:\r\cmd.txt.
            string cmdPath = args[0].Trim().Trim('\"');
            // GetDirectoryName gives null for a root path, and the status file then lands in the
            // working directory.
            string statusPath = Path.Combine(Path.GetDirectoryName(cmdPath) ?? ".", "radio_status.txt");
            // This is written before the mutex check, so a second copy briefly reports booted and
            // then overwrites it with already_running.
            WriteStatus(statusPath, "state=booted");

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            // Single global instance lock for the radio.
            bool created;
            // Created is false when another process already holds this name, and this copy exits
            // without touching the player.
            using (Mutex globalMutex = new Mutex(true, "WelvotroGlobalRadioPlayer_Mutex_v1", out created))
            {
                if (!created)
                {
                    WriteStatus(statusPath, "state=already_running");
                    return; 
                }

                // Initialize Windows Media Player COM Object
                object player = null;
                object settings = null;
                object controls = null;
                
                try
                {
                    // The stand-in assembly WMPlayer, where it lies beside the exe or on MONO_PATH,
                    // takes the player's place on machines without its COM object.
                    Type wmpType = Type.GetType("WMPlayer.OCX, WMPlayer") ?? Type.GetTypeFromProgID("WMPlayer.OCX.7") ?? Type.GetTypeFromProgID("WMPlayer.OCX");
                    if (wmpType != null)
                    {
                        // Every player call is late-bound through InvokeMember, so a missing
                        // member fails only at run time and lands in the nearest catch.
                        player = Activator.CreateInstance(wmpType);
                        settings = wmpType.InvokeMember("settings", System.Reflection.BindingFlags.GetProperty, null, player, null);
                        controls = wmpType.InvokeMember("controls", System.Reflection.BindingFlags.GetProperty, null, player, null);
                        
                        // With autoStart on, setting URL alone would begin loading the stream, and
                        // the tick still calls play after it.
                        settings.GetType().InvokeMember("autoStart", System.Reflection.BindingFlags.SetProperty, null, settings, new object[] { true });
                        // This starting volume matches currentVol below, so a file saying
                        // volume=20 causes no redundant set.
                        settings.GetType().InvokeMember("volume", System.Reflection.BindingFlags.SetProperty, null, settings, new object[] { 20 });
                    }
                }
                catch (Exception ex)
                {
                    WriteStatus(statusPath, "error=init:" + ex.Message);
                    return;
                }

                if (player == null)
                {
                    WriteStatus(statusPath, "error=no_wmp");
                    return;
                }

                WriteStatus(statusPath, "state=ready");

                // State
                string currentUrl = "";
                bool currentPlay = false;
                int currentVol = 20;
                // MinValue differs from any real file time, so the first tick that finds the file
                // always reads it.
                DateTime lastWrite = DateTime.MinValue;
                int noClientTicks = 0;

                // Run hidden dummy window to keep the message loop & Timer alive
                Form f = new Form();
                f.ShowInTaskbar = false;
                f.FormBorderStyle = FormBorderStyle.None;
                f.Size = new Size(1, 1);
                f.Location = new Point(-32000, -32000);
                f.Opacity = 0;

                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 250; // Fast polling for file mtime check
                timer.Tick += delegate
                {
                    try
                    {
                        // Is Tibia open?
                        if (Process.GetProcessesByName("otclient").Length == 0)
                        {
                            noClientTicks++;
                            // Twenty ticks of 250 ms give five seconds, so exit comes on the 21st
                            // missed check in a row. Any sighting resets the count.
                            if (noClientTicks > 20) // 5 seconds grace
                            {
                                try { controls.GetType().InvokeMember("stop", System.Reflection.BindingFlags.InvokeMethod, null, controls, null); } catch { }
                                // ExitThread ends Application.Run, and control then falls through
                                // to the cleanup after it.
                                Application.ExitThread();
                                return;
                            }
                        }
                        else
                        {
                            noClientTicks = 0;
                        }

                        // A missing file changes nothing, and the player keeps its current state.
                        if (!File.Exists(cmdPath)) return;
                        
                        DateTime m = File.GetLastWriteTimeUtc(cmdPath);
                        if (m == lastWrite) return;

                        // Enabled defaults to on and playing to off, so a file without a playing
                        // line stops the stream. Volume and URL keep their current values when
                        // their keys are absent.
                        bool enabled = true;
                        bool playing = false;
                        int vol = currentVol;
                        string urlVal = currentUrl;

                        string[] lines = File.ReadAllLines(cmdPath);
                        // Recorded only after a good read, so a file still held by its writer is
                        // read again on the next tick.
                        lastWrite = m;
                        for (int i = 0; i < lines.Length; i++)
                        {
                            string line = lines[i].Trim();
                            int eq = line.IndexOf('=');
                            // Lines without '=' or starting with '=' are skipped. Keys ignore case
                            // but values do not, so playing=True counts as off. A later duplicate
                            // key overrides an earlier one.
                            if (eq <= 0) continue;
                            string k = line.Substring(0, eq).Trim().ToLowerInvariant();
                            string v = line.Substring(eq + 1).Trim();
                            if (k == "enabled") enabled = (v == "1" || v == "true");
                            else if (k == "playing") playing = (v == "1" || v == "true");
                            else if (k == "volume") { int n; if (int.TryParse(v, out n)) vol = Math.Max(0, Math.Min(100, n)); }
                            else if (k == "url") urlVal = v;
                        }

                        // Playback needs all three conditions, so url= with an empty value stops
                        // the stream even when playing=1.
                        bool should = enabled && playing && !String.IsNullOrEmpty(urlVal);

                        // Volume is applied before the play or stop decision, so it changes even
                        // while stopped. For example volume=150 clamps to 100, and volume=abc
                        // keeps the old value.
                        if (vol != currentVol)
                        {
                            currentVol = vol;
                            settings.GetType().InvokeMember("volume", System.Reflection.BindingFlags.SetProperty, null, settings, new object[] { currentVol });
                        }

                        if (!should)
                        {
                            if (currentPlay)
                            {
                                controls.GetType().InvokeMember("stop", System.Reflection.BindingFlags.InvokeMethod, null, controls, null);
                                currentPlay = false;
                                WriteStatus(statusPath, "state=stopped");
                            }
                        }
                        else
                        {
                            // A rewrite with the same URL while already playing does nothing. A
                            // new URL, or any URL after a stop, restarts the stream.
                            if (urlVal != currentUrl || !currentPlay)
                            {
                                currentUrl = urlVal;
                                currentPlay = true;
                                player.GetType().InvokeMember("URL", System.Reflection.BindingFlags.SetProperty, null, player, new object[] { currentUrl });
                                controls.GetType().InvokeMember("play", System.Reflection.BindingFlags.InvokeMethod, null, controls, null);
                                WriteStatus(statusPath, "state=playing|url=" + currentUrl);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Line breaks become spaces so the status file stays a single line.
                        WriteStatus(statusPath, "error=" + ex.Message.Replace("\r", " ").Replace("\n", " "));
                    }
                };

                f.Load += delegate { timer.Start(); };

                // Run the application loop
                Application.Run(f);

                // Clean stop on exit
                try { controls.GetType().InvokeMember("stop", System.Reflection.BindingFlags.InvokeMethod, null, controls, null); } catch { }
                // Close runs after stop to release the stream, and a failure in either is ignored.
                try { player.GetType().InvokeMember("close", System.Reflection.BindingFlags.InvokeMethod, null, player, null); } catch { }
            }
        }

        private static void WriteStatus(string path, string text)
        {
            // Write failures are swallowed, so status reporting can never end the program.
            try { File.WriteAllText(path, text); } catch { }
        }
    }
}
