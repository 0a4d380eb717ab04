using System;
using System.Windows.Forms;
using Commander_Receiver;
using Host;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void OnTheHostMainWindowWritesItsHandleToReceiver0()
        {
            using var session = new Session<MainWindow>(new MainWindow(), 0);
            Assert.NotEqual(IntPtr.Zero, session.Handle);
            Assert.IsType<Receiver>(Control.FromHandle(session.Handle));

            // A host with no current job must still get its own receiver, with a handle distinct
            // from the first session's.
            MainWindow noJob = new MainWindow();
            noJob.m_jobsManager._currentJob = null;
            using var noJobSession = new Session<MainWindow>(noJob, 0);
            Assert.NotEqual(session.Handle, noJobSession.Handle);
            Assert.IsType<Receiver>(Control.FromHandle(noJobSession.Handle));
        }

        [Fact]
        public void OnAHostMessageBoxWritesItsHandleToReceiver1()
        {
            // A message box goes to slot 1, unlike the main window's slot 0.
            using var session = new Session<MessageBoxWindow>(new MessageBoxWindow("Save", "Save the batch?"), 1);
            Assert.NotEqual(IntPtr.Zero, session.Handle);
            Assert.IsType<Receiver>(Control.FromHandle(session.Handle));
        }
    }
}
