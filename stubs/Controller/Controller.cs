// Stand-in for the controller program's messaging. The real controller is another program that finds the
// receiver's window handle in its .CBT file and sends it messages with user32's SendMessage, which can't
// cross processes here: this delivers each message in this process, straight to the target window's WndProc.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Commander_Receiver;

namespace Commander_Controller
{
    public static class Controller
    {
        private const uint WM_COPYDATA = 74u;

        private static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage")]
        private static extern uint RegisterWindowMessage(string lpString);

        /// <summary>The handle that the receiver wrote to Receiver&lt;windowType&gt;.CBT.</summary>
        public static IntPtr ReceiverHandle(int windowType)
        {
            string path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorreNia"), "Express\\Programs\\cbCommander");
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(path, string.Format("Receiver{0}.CBT", windowType)));
            return new IntPtr(Convert.ToInt32(document.SelectSingleNode("/SerializedRoot/CommanderReceiver/Members/Handle").InnerText));
        }

        /// <summary>Calls the window's WndProc with the message and answers its Result; 0 where no window has the handle.</summary>
        public static int SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            Control target = Control.FromHandle(hWnd);
            if (target == null)
            {
                return 0;
            }
            object[] arguments = { Message.Create(hWnd, (int)msg, wParam, lParam) };
            WndProc.Invoke(target, arguments);
            return ((Message)arguments[0]).Result.ToInt32();
        }

        /// <summary>Sends the registered message CB_Commander_Receiver_&lt;name&gt;.</summary>
        public static int Send(IntPtr hWnd, string name, int wParam, int lParam)
        {
            return SendMessage(hWnd, RegisterWindowMessage("CB_Commander_Receiver_" + name), new IntPtr(wParam), new IntPtr(lParam));
        }

        /// <summary>Sends the text, UTF-8 encoded, by WM_COPYDATA.</summary>
        public static int SendText(IntPtr hWnd, int wParam, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Receiver.COPYDATASTRUCT data = new Receiver.COPYDATASTRUCT { cbData = bytes.Length, lpData = Marshal.AllocHGlobal(bytes.Length) };
            IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            try
            {
                Marshal.Copy(bytes, 0, data.lpData, bytes.Length);
                Marshal.StructureToPtr(data, lParam, false);
                return SendMessage(hWnd, WM_COPYDATA, new IntPtr(wParam), lParam);
            }
            finally
            {
                Marshal.FreeHGlobal(data.lpData);
                Marshal.FreeHGlobal(lParam);
            }
        }
    }
}
