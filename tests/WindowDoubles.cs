// Recording doubles of the WPF main window and of MessageBox (WPF cannot run here):
// Spicall.cs is compiled against them, and they keep each call it makes.
using System.Collections.Concurrent;

namespace mileMex
{
    class MainWindow
    {
        public static MainWindow Current;

        public readonly ConcurrentQueue<(string Name, int Code, int N, string Text, byte[] Data)> Calls =
            new ConcurrentQueue<(string Name, int Code, int N, string Text, byte[] Data)>();

        public void Notify_Status(int code)
        {
            Calls.Enqueue(("Status", code, 0, null, null));
        }

        public void Notify_Version(int code, string text)
        {
            Calls.Enqueue(("Version", code, 0, text, null));
        }

        public void Notify_Clean(int code, string text)
        {
            Calls.Enqueue(("Clean", code, 0, text, null));
        }

        public void Notify_Calibrate(int code, string text)
        {
            Calls.Enqueue(("Calibrate", code, 0, text, null));
        }

        public void Notify_Scan(int code, int n, byte[] data)
        {
            Calls.Enqueue(("Scan", code, n, null, data));
        }
    }
}

namespace System.Windows
{
    static class MessageBox
    {
        public static readonly ConcurrentQueue<string> Shown = new ConcurrentQueue<string>();

        public static void Show(string text)
        {
            Shown.Enqueue(text);
        }
    }
}
