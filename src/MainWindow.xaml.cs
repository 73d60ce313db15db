/*
 * Runs the scanner from a WPF window. Button handlers and a link watch every five seconds hand
 * Spicall calls to RunDeviceCall, which runs at most one at a time on a thread-pool thread and
 * drops any call that arrives while another runs. Results come back through the public Notify_*
 * methods into ShowCode, which moves each screen update onto the UI thread because the calls
 * finish on worker threads. Scan results also carry pictures: preview rows become a raw RGB
 * bitmap, and the finished JPEG is shown and saved under the user's Pictures folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace mileMex
{
    /// <summary>
    /// MainWindow: the buttons and the link watch run Spicall's calls, the Notify_* calls show their results.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The constructor sets this to the newest window, so code without a reference can reach
        /// it; the tests overwrite it with the window they inspect.
        /// </summary>
        public static MainWindow Current;

        private Spicall spicall;

        private Timer linkTimer;    // held, so that the link watch keeps running

        private int isDeviceBusy;   // 1 while a device call runs: Spicall keeps one socket.

        public MainWindow()
        {
            InitializeComponent();
            Current = this;
            this.spicall = new Spicall();
            // A due time of 0 runs WatchLink at once, then every 5000 ms, always on a pool thread
            // and not the UI thread.
            this.linkTimer = new Timer(WatchLink, null, 0, 5000);
        }

        private void RunDeviceCall(Action call)
        {
            // Atomically moves the flag from 0 to 1. If it was already 1, the call is dropped
            // rather than queued, so a click during a scan does nothing and a timer tick during a
            // scan is skipped.
            if (Interlocked.CompareExchange(ref isDeviceBusy, 1, 0) != 0)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    call();
                }
                finally
                {
                    // This sits in finally so that a call that throws still frees the flag.
                    isDeviceBusy = 0;
                }
            });
        }

        /// <summary>
        /// Each step depends on the last: a link result of 0 skips DevCheck and shows "No scanner
        /// connected", 2 also fetches the version, and 1 only checks the device. The tests show
        /// that ChkSSID gives 2 only for a newly seen scanner network, so the title changes only
        /// then.
        /// </summary>
        private void WatchLink(object state)
        {
            RunDeviceCall(delegate
            {
                int link = spicall.ChkSSID();
                string version = (link == 2) ? spicall.DevVersion() : null;
                int dev = (link == 0) ? 0 : spicall.DevCheck();

                Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (version != null)
                    {
                        Title = "mileMex - " + version;
                    }
                    if (dev == 2)
                    {
                        linkText.Text = "Scanner ready";
                    }
                    else if (dev == 1)
                    {
                        linkText.Text = "Scanner not ready";
                    }
                    else if (dev == 10)
                    {
                        linkText.Text = "Scanner busy";
                    }
                    else
                    {
                        linkText.Text = "No scanner connected";
                    }
                }));
            });
        }

        /// <summary>
        /// Unlisted codes, such as 13 or 21, fall to the default and show as "Code 13".
        /// </summary>
        private static string CodeMessage(int code)
        {
            switch (code)
            {
                case 0:  return "No connection or error";
                case 1:  return "Unknown reply";
                case 2:  return "Done, ready";
                case 3:  return "Ready to scan";
                case 4:  return "No paper";
                case 5:  return "Device busy";
                case 6:  return "Battery low";
                case 7:  return "Previewing";
                case 8:  return "Preview done";
                case 9:  return "Scan done";
                case 10: return "No reply";
                case 11: return "Scan begins";
                case 12: return "Cleaning";
                case 14: return "Calibrating";
                case 17: return "Cancelled";
                case 18: return "Scan started";
                case 19: return "Stopped, or no data";
                case 20: return "Powered off";
                default: return "Code " + code;
            }
        }

        /// <summary>
        /// Can be called from worker threads, because the update is queued to the UI thread. For
        /// example, code 2 with "600 dpi" gives "Done, ready: 600 dpi". A null picture leaves the
        /// last image on screen.
        /// </summary>
        private void ShowCode(int code, string text, ImageSource picture)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                messageText.Text = String.IsNullOrEmpty(text) ? CodeMessage(code) : CodeMessage(code) + ": " + text;
                if (picture != null)
                {
                    scanImage.Source = picture;
                }
            }));
        }

        public void Notify_Status(int code)
        {
            ShowCode(code, null, null);
        }

        public void Notify_Version(int code, string text)
        {
            ShowCode(code, text, null);
        }

        public void Notify_Clean(int code, string text)
        {
            ShowCode(code, text, null);
        }

        public void Notify_Calibrate(int code, string text)
        {
            ShowCode(code, text, null);
        }

        /// <summary>
        /// Preview codes 7 and 8 carry n rows of raw RGB, 640 pixels at 3 bytes each, which is why
        /// the stride is 1920; data must therefore hold at least n * 1920 bytes. Code 9 carries a
        /// JPEG in its first n bytes. Any other code, or an n of 0, shows only the message.
        /// </summary>
        public void Notify_Scan(int code, int n, byte[] data)
        {
            BitmapSource picture = null;
            string path = null;

            if ((code == 7 || code == 8) && n > 0)
            {
                // The preview buffer keeps filling: copy its n lines now.
                picture = BitmapSource.Create(640, n, 96, 96, PixelFormats.Rgb24, null, data, 1920);
            }
            else if (code == 9 && n > 0)
            {
                picture = BitmapFrame.Create(new MemoryStream(data, 0, n), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                                    "mileMex_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg");
                File.WriteAllBytes(path, data);
            }

            if (picture != null)
            {
                // Freezing lets the UI thread use a bitmap built on this worker thread; without
                // it, WPF throws on the cross-thread access.
                picture.Freeze();
            }
            ShowCode(code, path, picture);
        }

        private void Status_Click(object sender, RoutedEventArgs e)
        {
            RunDeviceCall(spicall.Status);
        }

        private void Version_Click(object sender, RoutedEventArgs e)
        {
            RunDeviceCall(spicall.Version);
        }

        private void Clean_Click(object sender, RoutedEventArgs e)
        {
            RunDeviceCall(spicall.Clean);
        }

        private void Calibrate_Click(object sender, RoutedEventArgs e)
        {
            RunDeviceCall(spicall.Calibrate);
        }

        private void Dpi_Checked(object sender, RoutedEventArgs e)
        {
            // The Tag holds the resolution as text, such as "600". It is read here on the UI
            // thread, which owns sender, before the worker starts. A non-integer Tag throws
            // FormatException.
            int dpi = int.Parse((string)((FrameworkElement)sender).Tag);
            RunDeviceCall(delegate
            {
                ShowCode(spicall.SetScanDPI(dpi) ? 2 : 0, dpi + " dpi", null);
            });
        }

        private void Scan_Click(object sender, RoutedEventArgs e)
        {
            RunDeviceCall(spicall.Scan);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // This is called directly, not through RunDeviceCall, because Scan holds the busy flag
            // while it runs and the cancel would be dropped. The tests show it ends a running scan
            // with code 17, and StopScan with 19.
            spicall.CancelScan();
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            spicall.StopScan();
        }
    }
}
