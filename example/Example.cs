// The start: does the host's loading of the receiver on a stand-in host window, then the controller's messaging.
//   Example.exe main [hidden] MESSAGE...
//   Example.exe message CAPTION TEXT [hidden] MESSAGE...
// MESSAGE is NAME[:WPARAM[:LPARAM]] for CB_Commander_Receiver_NAME, or Copy:WPARAM:TEXT for WM_COPYDATA.
using System;
using System.Threading;
using System.Windows.Forms;
using Commander_Controller;
using Commander_Receiver;
using Host;

internal static class Example
{
    [STAThread]
    private static int Main(string[] args)
    {
        int windowType = 0 < args.Length && "message" == args[0] ? 1 : 0;
        int next = windowType == 0 ? 1 : 3;
        if (args.Length < next || ("main" != args[0] && windowType == 0))
        {
            Console.Error.WriteLine("usage: Example.exe main [hidden] MESSAGE...\n       Example.exe message CAPTION TEXT [hidden] MESSAGE...");
            return 2;
        }
        bool hidden = next < args.Length && "hidden" == args[next];
        if (hidden)
        {
            next++;
        }

        Form window = windowType == 0 ? new MainWindow() : new MessageBoxWindow(args[1], args[2]);
        window.Show();
        Receiver.CreateInstance(!hidden, window.Handle, windowType);
        IntPtr receiver = Controller.ReceiverHandle(windowType);
        Console.WriteLine("receiver handle: " + receiver);
        if (Control.FromHandle(receiver) is Form receiverWindow)
        {
            receiverWindow.FormClosed += (sender, e) => Console.WriteLine("receiver window closed");
        }

        for (; next < args.Length; next++)
        {
            string[] parts = args[next].Split(new[] { ':' }, 3);
            int answer = "Copy" == parts[0]
                ? Controller.SendText(receiver, Convert.ToInt32(parts[1]), parts[2])
                : Controller.Send(receiver, parts[0], 1 < parts.Length ? Convert.ToInt32(parts[1]) : 0, 2 < parts.Length ? Convert.ToInt32(parts[2]) : 0);
            Console.WriteLine(args[next] + " -> " + answer);
        }

        // Lets what the messages started run, such as the receiver's close timer.
        for (DateTime end = DateTime.Now.AddSeconds(0.5); DateTime.Now < end; Thread.Sleep(10))
        {
            Application.DoEvents();
        }
        window.Close();
        return 0;
    }
}
