using System.IO;
using System.Linq;
using System.Windows.Forms;
using Commander_Controller;
using Commander_Receiver;
using Xunit;

namespace Tests
{
    public class ReceiverTests
    {
        [Fact]
        public void OnAPlainWindowWritesHandleZeroAndAnswersAck()
        {
            using Form window = new Form();
            window.Show();
            Receiver.CreateInstance(false, window.Handle, 0);
            using Receiver receiver = Application.OpenForms.OfType<Receiver>().Last();

            // A plain Form is no host window, so receiver slot 0 is expected to hold IntPtr.Zero.
            // The receiver still answers Ack.
            Assert.Equal(System.IntPtr.Zero, Controller.ReceiverHandle(0));
            Assert.Equal(314, Controller.Send(receiver.Handle, "Ack", 0, 556));
            Assert.Equal(0, Controller.Send(receiver.Handle, "Ack", 0, 555));
        }
    }
}
