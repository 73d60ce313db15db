// Stand-in for the Wi-Fi sheet scanner (a device that these machines lack): it answers
// Spicall's protocol on 127.0.0.1 port 23 from a feeder of page images.
// Run: dotnet run --project stubs/Scanner -- page1.png page2.jpg
// Each line typed on its standard input is another page image's path, fed to the scanner.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using StbImageSharp;
using StbImageWriteSharp;

namespace Scanner
{
    /// <summary>
    /// Serves a scanner's command protocol on loopback port 23 from a queue of decoded RGB page
    /// images: Main loads the pages named as arguments, starts a background accept loop, then feeds
    /// each path read from standard input. Each connection runs Serve on its own background thread,
    /// which reads 4-byte commands and answers with ASCII replies, scaled previews or a JPEG,
    /// sending "scango" first if no command arrives within a second and a page is queued. The head
    /// page is only peeked for preview and encoding and is dequeued after its JPEG is sent; the
    /// resolution flag persists across connections.
    /// </summary>
    public class Device
    {
        private readonly ConcurrentQueue<ImageResult> feeder = new ConcurrentQueue<ImageResult>();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 23);
        private volatile bool isFine;   // the resolution outlives a connection: standard at start

        public static void Main(string[] args)
        {
            Device device = new Device();
            foreach (string page in args)
            {
                device.Feed(page);
            }
            device.Start();
            Console.WriteLine("Scanner stand-in on 127.0.0.1:23, {0} page(s) in the feeder.", args.Length);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                device.Feed(line.Trim());
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public void Feed(string path)
        {
            feeder.Enqueue(ImageResult.FromMemory(File.ReadAllBytes(path), StbImageSharp.ColorComponents.RedGreenBlue));
        }

        public void Start()
        {
            listener.Start();
            new Thread(delegate ()
            {
                try
                {
                    while (true)
                    {
                        Socket client = listener.AcceptSocket();
                        new Thread(delegate () { Serve(client); }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Stop() closed the listener.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve(Socket client)
        {
            byte[] cmd = new byte[4];
            byte[] jpeg = new byte[0];
            ImageResult page;

            try
            {
                if (!client.Poll(1000000, SelectMode.SelectRead))
                {
                    // No command within a second: the client waits for a page to scan.
                    while (feeder.IsEmpty && !client.Poll(100000, SelectMode.SelectRead))
                    {
                    }
                    Reply(client, "scango");
                }

                while (client.Receive(cmd) == 4)
                {
                    switch (BitConverter.ToUInt32(cmd, 0))
                    {
                        case 1342201856u:
                            Reply(client, feeder.IsEmpty ? "nopaper" : "scanready");
                            break;
                        case 538980400u:
                            Reply(client, "NB1.0-standin");
                            break;
                        case 1886421120u:
                            Reply(client, "cleango");
                            Thread.Sleep(1000);
                            Reply(client, "cleanend");
                            break;
                        case 2684399616u:
                            Reply(client, "calgo");
                            Thread.Sleep(1000);
                            Reply(client, "calibrate");
                            break;
                        case 1348497536u:
                            isFine = true;
                            Reply(client, "dpifine");
                            break;
                        case 270544960u:
                            isFine = false;
                            Reply(client, "dpistd");
                            break;
                        case 808468544u:
                            if (feeder.TryPeek(out page))
                            {
                                client.Send(Scale(page, 640, page.Height * 640 / page.Width));
                                Reply(client, "previewend\0");
                            }
                            else
                            {
                                Reply(client, "nodatasend\0");
                            }
                            break;
                        case 3221278720u:
                            jpeg = new byte[0];
                            if (feeder.TryPeek(out page))
                            {
                                int div = isFine ? 1 : 2;
                                MemoryStream stream = new MemoryStream();
                                new ImageWriter().WriteJpg(Scale(page, page.Width / div, page.Height / div), page.Width / div, page.Height / div,
                                                           StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, 90);
                                jpeg = stream.ToArray();
                            }
                            client.Send(Encoding.ASCII.GetBytes("jpegsize").Concat(BitConverter.GetBytes(jpeg.Length)).ToArray());
                            break;
                        case 3758157824u:
                            client.Send(jpeg);
                            feeder.TryDequeue(out page);
                            break;
                    }
                }
            }
            catch (SocketException)
            {
                // The client closed the connection.
            }
            finally
            {
                client.Close();
            }
        }

        private static void Reply(Socket client, string reply)
        {
            client.Send(Encoding.ASCII.GetBytes(reply));
        }

        // Nearest-neighbour scaling of an RGB page.
        private static byte[] Scale(ImageResult page, int width, int height)
        {
            byte[] rgb = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Array.Copy(page.Data, ((y * page.Height / height) * page.Width + x * page.Width / width) * 3, rgb, (y * width + x) * 3, 3);
                }
            }
            return rgb;
        }
    }
}
