/*
 * Runs each Spicall job against the Device scanner on loopback and checks the result codes the
 * window records in Calls, in the order they were reported. xUnit builds a new instance per test,
 * so every test gets its own window and Device. The constructor sets the environment Spicall reads
 * and makes this window Current. Dispose stops the listener so the next test can bind port 23
 * again, and only tests that need a reachable scanner call Start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Scanner;
using StbImageSharp;
using StbImageWriteSharp;
using Xunit;

namespace mileMex
{
    // Each job through Spicall's public calls, against the scanner stand-in on 127.0.0.1:23.
    // The tests of one class run one at a time, so they share the port.
    public class SpicallTests : IDisposable
    {
        private readonly MainWindow window = new MainWindow();
        private readonly Device scanner = new Device();

        public SpicallTests()
        {
            // With no network name set, ChkSSID starts at 0 unless a test sets WLAN_SSID itself.
            Environment.SetEnvironmentVariable("MILEMEX_DEVICE_IP", "127.0.0.1");
            Environment.SetEnvironmentVariable("WLAN_SSID", null);
            MainWindow.Current = window;
        }

        public void Dispose()
        {
            scanner.Stop();
        }

        // By default a 1280 x 400 page: its preview is 640 x 200, its standard JPEG 640 x 200.
        private void FeedPage(int width = 1280, int height = 400)
        {
            byte[] rgb = new byte[width * height * 3];
            for (int i = 0; i < rgb.Length; i++)
            {
                // Every byte of a row holds the row number truncated to a byte. With width 1280 a
                // row is 3840 bytes, so i = 3840 gives 1, and the gradient repeats every 256 rows.
                rgb[i] = (byte)(i / (width * 3));
            }
            string path = Path.GetTempFileName();
            using (FileStream file = File.Create(path))
            {
                new ImageWriter().WritePng(rgb, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, file);
            }
            // Feed reads the file at once, so the temporary file can be deleted right after.
            scanner.Feed(path);
            File.Delete(path);
        }

        private int[] Codes(string name)
        {
            // Returns the named job's codes in report order, so a test can check a whole sequence
            // and not just the last code.
            return window.Calls.Where(c => c.Name == name).Select(c => c.Code).ToArray();
        }

        [Fact]
        public void Status_tells_a_waiting_page_from_an_empty_feeder()
        {
            scanner.Start();
            Spicall spicall = new Spicall();

            spicall.Status();
            FeedPage();
            spicall.Status();

            // An empty feeder gives 4 (No paper); after a page is fed, the result is 3 (Ready to
            // scan).
            Assert.Equal(new[] { 4, 3 }, Codes("Status"));
        }

        [Fact]
        public void Version_shows_the_firmware_text_that_DevVersion_returns()
        {
            scanner.Start();
            Spicall spicall = new Spicall();

            spicall.Version();

            Assert.Equal(new[] { 2 }, Codes("Version"));
            string text = window.Calls.Single().Text;
            Assert.StartsWith("NB", text);
            // Single also proves Version reported exactly once, and its text must equal a separate
            // DevVersion call.
            Assert.Equal(text, spicall.DevVersion());
        }

        [Fact]
        public void Clean_ends_done()
        {
            scanner.Start();

            new Spicall().Clean();

            Assert.Equal(new[] { 2 }, Codes("Clean"));
        }

        [Fact]
        public void Calibrate_shows_calibrating_then_done()
        {
            scanner.Start();

            new Spicall().Calibrate();

            Assert.Equal(new[] { 14, 2 }, Codes("Calibrate"));
        }

        [Fact]
        public void Scan_previews_then_delivers_the_jpeg_at_the_chosen_resolution()
        {
            scanner.Start();
            FeedPage();
            // Two pages are fed because each finished scan takes its page out of the feeder, and
            // the second Scan needs a page of its own.
            FeedPage();
            Spicall spicall = new Spicall();

            spicall.Scan();

            var calls = window.Calls.ToArray();
            Assert.Equal(18, calls[0].Code);
            int[] lines = calls.Where(c => c.Code == 7).Select(c => c.N).ToArray();
            // Preview reports grow: each code 7 carries more rows than the one before, and at
            // least two arrive before code 8.
            Assert.True(lines.Length >= 2 && lines.Zip(lines.Skip(1), (a, b) => a < b).All(x => x));
            // Previewing 1280 x 400 at width 640 gives 400 * 640 / 1280 = 200 rows.
            Assert.Equal(200, calls.Single(c => c.Code == 8).N);
            var jpeg = calls.Single(c => c.Code == 9);
            // Only the first N bytes are decoded, as Notify_Scan does.
            ImageResult standard = ImageResult.FromMemory(jpeg.Data.Take(jpeg.N).ToArray());
            Assert.Equal((640, 200), (standard.Width, standard.Height));

            // At 600 dpi the JPEG is full size, 1280 x 400, instead of half.
            Assert.True(spicall.SetScanDPI(600));
            spicall.Scan();

            jpeg = window.Calls.Last();
            Assert.Equal(9, jpeg.Code);
            ImageResult fine = ImageResult.FromMemory(jpeg.Data);
            Assert.Equal((1280, 400), (fine.Width, fine.Height));
        }

        [Fact]
        public void Scan_takes_a_long_page_whose_preview_nearly_fills_the_buffer()
        {
            scanner.Start();
            FeedPage(640, 4368);

            new Spicall().Scan();

            // The preview keeps width 640, so all 4368 rows arrive, which is 4368 * 1920 =
            // 8,386,560 bytes of raw RGB.
            Assert.Equal(4368, window.Calls.Single(c => c.Code == 8).N);
            Assert.Equal(9, window.Calls.Last().Code);
        }

        [Theory]
        [InlineData(true, 17)]
        [InlineData(false, 19)]
        public async Task Cancel_and_stop_end_a_scan_whose_preview_has_begun(bool cancel, int code)
        {
            scanner.Start();
            FeedPage();
            Spicall spicall = new Spicall();

            Task scan = Task.Run(spicall.Scan);
            // Waits up to 10 s for the first preview report, so that the cancel or stop lands
            // mid-preview. A timeout fails the assert instead of hanging the test.
            Assert.True(SpinWait.SpinUntil(() => Codes("Scan").Contains(7), 10000));
            if (cancel)
            {
                spicall.CancelScan();
            }
            else
            {
                spicall.StopScan();
            }
            await scan;

            Assert.Equal(code, Codes("Scan").Last());
            // No code 8 should appear, because the preview never completes once it is cancelled or
            // stopped.
            Assert.DoesNotContain(8, Codes("Scan"));
        }

        [Fact]
        public void DevCheck_is_ready_with_the_scanner_and_not_without()
        {
            Spicall spicall = new Spicall();
            // No listener has been started yet, so DevCheck gives 1; after Start it gives 2.
            Assert.Equal(1, spicall.DevCheck());

            scanner.Start();
            Assert.Equal(2, spicall.DevCheck());
        }

        [Fact]
        public void ChkSSID_tells_a_new_scanner_from_the_same_one_and_other_networks()
        {
            Assert.Equal(0, new Spicall().ChkSSID());

            Environment.SetEnvironmentVariable("WLAN_SSID", "DIRECT-a1b2c3");
            Spicall spicall = new Spicall();
            Assert.Equal(2, spicall.ChkSSID());
            // The same Spicall seeing the same name again gives 1, but a new Spicall given another
            // DIRECT- name gives 2 again.
            Assert.Equal(1, spicall.ChkSSID());

            Environment.SetEnvironmentVariable("WLAN_SSID", "DIRECT-ab");
            Assert.Equal(2, new Spicall().ChkSSID());

            Environment.SetEnvironmentVariable("WLAN_SSID", "HomeNetwork");
            Assert.Equal(0, new Spicall().ChkSSID());
        }

        [Fact]
        public void An_unreachable_scanner_shows_the_error()
        {
            // Empties MessageBox.Shown so the count below holds only this test's messages.
            while (MessageBox.Shown.TryDequeue(out _))
            {
            }

            Spicall spicall = new Spicall();
            spicall.Status();   // the first failed call also opens the runtime's own handles
            // Counts open descriptors through /proc/self/fd, which exists on Linux. The second
            // failed call must leave the count unchanged.
            int handles = Directory.GetFiles("/proc/self/fd").Length;
            spicall.Status();

            Assert.Equal(new[] { 0, 0 }, Codes("Status"));
            // Each failed call shows exactly one message box.
            Assert.Equal(2, MessageBox.Shown.Count);
            Assert.Equal(handles, Directory.GetFiles("/proc/self/fd").Length);
        }
    }
}
