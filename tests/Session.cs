using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Commander_Controller;
using Commander_Receiver;

namespace Tests
{
    /// <summary>A host window with a hidden receiver created on it as the host's loader does, and the host's printed lines.</summary>
    internal sealed class Session<TWindow> : IDisposable where TWindow : Form
    {
        private readonly TextWriter m_Console = Console.Out;
        private readonly StringWriter m_Lines = new StringWriter();

        public Session(TWindow window, int windowType)
        {
            Console.SetOut(m_Lines);
            Window = window;
            Window.Show();
            Receiver.CreateInstance(false, Window.Handle, windowType);
            Handle = Controller.ReceiverHandle(windowType);
        }

        public TWindow Window { get; }
        public IntPtr Handle { get; }
        public string Lines => m_Lines.ToString();

        public int Send(string name, int wParam = 0, int lParam = 0) => Controller.Send(Handle, name, wParam, lParam);

        public int Text(int wParam, string text) => Controller.SendText(Handle, wParam, text);

        /// <summary>The lines that the host prints, each behind "host: ".</summary>
        public static string HostLines(params string[] lines)
        {
            StringBuilder text = new StringBuilder();
            foreach (string line in lines)
            {
                text.AppendLine("host: " + line);
            }
            return text.ToString();
        }

        /// <summary>Sends the controller's full command: `03` with wParam 100.</summary>
        public int Command(string command) => Text(100, "03:" + command);

        public void ClearLines() => m_Lines.GetStringBuilder().Clear();

        /// <summary>Runs the window messages and timers that are due until the condition holds, for 5 seconds at most.</summary>
        public bool Pump(Func<bool> condition)
        {
            for (DateTime end = DateTime.Now.AddSeconds(5); !condition() && DateTime.Now < end; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
            return condition();
        }

        public void Dispose()
        {
            Console.SetOut(m_Console);
            (Control.FromHandle(Handle) as Form)?.Close();
            Window.Close();
        }
    }
}
