using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Host;
using Xunit;
using static Tests.Session<Host.MainWindow>;

namespace Tests
{
    public sealed class MainWindowJobs : IDisposable
    {
        private readonly Session<MainWindow> m_Session = new Session<MainWindow>(new MainWindow(), 0);

        public MainWindowJobs()
        {
            // The test's own call registers the host, so that its commands pass the licence check.
            Host.barButtonItemRegister.Visibility = BarItemVisibility.Never;
            // Setting the Visibility of barButtonItemRegister prints a host line. Clearing here
            // makes every test's expected lines start from empty.
            m_Session.ClearLines();
        }

        private MainWindow Host => m_Session.Window;
        private Job CurrentJob => Host.m_jobsManager._currentJob;
        /// <summary>
        /// The ?. is needed because DeleteBatch in the host sets _currentBatch to null when that
        /// batch is removed.
        /// </summary>
        private string CurrentBatch => CurrentJob._currentBatch?.Name;

        public void Dispose() => m_Session.Dispose();

        private int Send(string name, int wParam = 0, int lParam = 0) => m_Session.Send(name, wParam, lParam);

        private int Text(int wParam, string text) => m_Session.Text(wParam, text);

        private int Command(string command) => m_Session.Command(command);

        [Fact]
        public void GetWindowHandleAnswersTheHostWindow()
        {
            Assert.Equal(Host.Handle.ToInt32(), Send("GetWindowHandle"));
        }

        [Fact]
        public void ClickButtonClicksTheHostItem()
        {
            // Index 3 is expected to click barButtonItemScanOne and to answer 1.
            Assert.Equal(1, Send("ClickButton", 3));
            Assert.Equal(HostLines("barButtonItemScanOne clicked"), m_Session.Lines);
        }

        [Fact]
        public void IsEnabledAnswersAsTheHostHasTheItem()
        {
            // Index 5 is barButtonItemStopScan, which the host creates disabled. The answer
            // therefore follows the item's Enabled value, 0 and then 1.
            Assert.Equal(0, Send("IsEnabled", 5));
            Host.barButtonItemStopScan.Enabled = true;
            Assert.Equal(1, Send("IsEnabled", 5));
        }

        [Fact]
        public void GetValueCountsPagesDocumentsAndBatches()
        {
            // The 2 is Document.PageCount. The 3 is Batch1's document count. Invoices holds three
            // batches, one in each of the states Ready, Error and Export.
            Assert.Equal(2, Send("GetValue", 0));
            Assert.Equal(3, Send("GetValue", 1));
            Assert.Equal(3, Send("GetValue", 2, 1));
            Assert.Equal(1, Send("GetValue", 2, 2));
            Assert.Equal(1, Send("GetValue", 2, 3));
        }

        [Fact]
        public void CompareAndContainValues()
        {
            // Under 00 the whole value must match, and a trailing * matches as a prefix. Under 02
            // the text need only be contained in the value.
            Assert.Equal(1, Text(24, "00:Invoices"));
            Assert.Equal(0, Text(24, "00:Invoice"));
            Assert.Equal(1, Text(24, "00:Invoice*"));
            Assert.Equal(1, Text(24, "02:voice"));
            Assert.Equal(0, Text(24, "02:Orders"));
        }

        [Fact]
        public void SetValuesOfEachKind()
        {
            Assert.Equal(1, Text(27, "01:Batch9"));
            Assert.Equal("Batch9", Host.barEditItemNextBatchName.EditValue);
            Assert.Equal(1, Text(34, "01:true"));
            Assert.Equal(1, Text(34, "00:True"));
            Assert.Equal(1, Text(33, "01:AutoHide"));
            Assert.Equal(1, Text(33, "00:AutoHide"));
            Assert.Equal(1, Text(28, "01:Batch2"));
            Assert.Equal(1, Text(26, "00:Batch2"));
        }

        [Fact]
        public void WhileTheHostScansBatchWorkIsRefused()
        {
            Host.barButtonItemStopScan.Enabled = true;
            // An enabled Stop Scan stands for a running scan. The batch command is refused with
            // 13, and Batch1 stays current.
            Assert.Equal(13, Command("OBBatch2:BC1"));
            Assert.Equal("Batch1", CurrentBatch);
        }

        [Fact]
        public void AJobIsSwitchedToOrNotFound()
        {
            Assert.Equal(15, Command("OJPayroll"));
            Assert.Equal(0, Command("OJOrders"));
            Assert.Equal("Orders", CurrentJob.Name);
            // With no current job, switching by name must still work.
            Host.m_jobsManager._currentJob = null;
            Assert.Equal(0, Command("OJInvoices"));
            Assert.Equal("Invoices", CurrentJob.Name);
        }

        [Fact]
        public void OpenOrCreateABatch()
        {
            Assert.Equal(0, Command("OBBatch2:BC1"));
            Assert.Equal("Batch2", CurrentBatch);
            // Batch9 does not exist yet, so BC1 creates it through the New Batch click: 3 batches
            // plus 1 gives 4.
            Assert.Equal(0, Command("OBBatch9:BC1"));
            Assert.Equal("Batch9", CurrentBatch);
            Assert.Equal(4, CurrentJob._batches.Count);
        }

        [Fact]
        public void CreateABatchOnlyUnderANewName()
        {
            // Batch1 and Batch2 both exist, so BC2 refuses each of them, with two different codes.
            Assert.Equal(17, Command("OBBatch1:BC2"));
            Assert.Equal(16, Command("OBBatch2:BC2"));
            Assert.Equal(0, Command("OBBatch9:BC2"));
            Assert.Equal("Batch9", CurrentBatch);
        }

        [Fact]
        public void OpenAnExistingBatch()
        {
            Assert.Equal(18, Command("OBBatch9:BC3"));
            Assert.Equal(0, Command("OBBatch3:BC3"));
            Assert.Equal("Batch3", CurrentBatch);
        }

        [Fact]
        public void DeleteABatchOrAllOfThem()
        {
            Assert.Equal(0, Command("OBBatch2:BC4"));
            Assert.Equal(new[] { "Batch1", "Batch3" }, CurrentJob._batches.Select(batch => batch.Name));
            Assert.Equal(0, Command("BC5"));
            Assert.Empty(CurrentJob._batches);
        }

        [Fact]
        public void DeleteOneDocumentOrAll()
        {
            Assert.Equal(0, Command("DD2"));
            Assert.Equal(0, Command("DD-1"));
            // DD2 moves to document 2 and deletes the selection. DD-1 ends in SelectAll before the
            // delete.
            Assert.Equal(HostLines("m_jobsManager.MoveToDocument(2)", "m_jobsManager.DeleteSelectedDocuments()",
                "m_jobsManager.MoveToDocument(1)", "m_jobsManager.MoveToDocument(1)", "m_jobsManager.SelectAll()", "m_jobsManager.DeleteSelectedDocuments()"), m_Session.Lines);
        }

        [Fact]
        public void CreateADocument()
        {
            Assert.Equal(0, Command("DC1"));
            Assert.Equal(0, Command("DC2"));
            Assert.Equal(HostLines("barButtonItemNewDocument clicked"), m_Session.Lines);
            Assert.Equal(0, Command("OBBatch2:BC3:DC1"));
            // EndsWith is used because opening Batch2 adds host lines ahead of the click.
            Assert.EndsWith(HostLines("barButtonItemNewDocument clicked"), m_Session.Lines);
        }

        [Fact]
        public void GoToADocumentByNumberOrRelatively()
        {
            foreach (string number in new[] { "-3", "-4", "-3", "-2", "-1", "3" })
            {
                Assert.Equal(0, Command("DC3:OD" + number));
            }
            // MoveToDocument writes the new number back to barEditItemScanningDocument. Each
            // relative step starts from the previous result, and six commands give only five
            // moves.
            Assert.Equal(HostLines(new[] { 2, 3, 2, 1, 3 }.Select(number => "m_jobsManager.MoveToDocument(" + number + ")").ToArray()), m_Session.Lines);
        }

        [Fact]
        public void GoToAnImageRelatively()
        {
            foreach (string number in new[] { "-4", "-3", "-2", "-1" })
            {
                Assert.Equal(0, Command("IC3:OI" + number));
            }
            // Four commands give three moves. MoveToPage writes the page back to
            // barEditItemCurrentImageIndex, so each step starts from the last one.
            Assert.Equal(HostLines("m_jobsManager.MoveToPage(1, 2)", "m_jobsManager.MoveToPage(1, 1)", "m_jobsManager.MoveToPage(1, 1)"), m_Session.Lines);
        }

        [Fact]
        public void SetIndexValuesOfTheCurrentDocument()
        {
            Assert.Equal(0, Command("IV002Acme:IV003None"));
            // Field 002 asks for id 1, so field numbers count from 1. Field 003 asks for id 2,
            // which the host answers with Guid.Empty, so no value is set.
            // OnCurrentIndexFieldChanged follows once at the end.
            Assert.Equal(HostLines("CurrentDocument.GetIndexDataId(1)", "CurrentDocument.SetIndexValue(field 2, Acme, 100, True, True)",
                "CurrentDocument.GetIndexDataId(2)", "m_jobsManager.OnCurrentIndexFieldChanged()"), m_Session.Lines);
        }

        [Fact]
        public void VrsValuesAreSetWhereEnabledOnTheVrsTab()
        {
            Host.barEditItemTrackBarVRSCorrectionsThickness.Enabled = false;
            Assert.Equal(0, Command("VD3:VT4"));
            Assert.Contains(HostLines("barButtonItemVRSCorrectionsSettings clicked"), m_Session.Lines);
            Assert.Equal("3", Host.barEditItemTrackBarVRSCorrectionsDeSpeckle.EditValue);
            // Thickness is disabled, so it keeps its 0. DeSpeckle takes the text "3", not a
            // number.
            Assert.Equal(0, Host.barEditItemTrackBarVRSCorrectionsThickness.EditValue);
        }

        [Fact]
        public void AnUnknownScanProfileIsRefusedAndTheFormerStays()
        {
            Assert.Equal(0, Command("SPGray"));
            Assert.Equal(19, Command("SPSepia"));
            // The host keeps no unknown profile, so Gray still being set shows that the refusal
            // left the former value in place.
            Assert.Equal("Gray", Host.barEditItemCurrentScanProfile.EditValue);
        }

        [Fact]
        public void ExportNeedsBackgroundExport()
        {
            Assert.Equal(14, Command("EB"));
            // The refusal must happen before anything reaches the host.
            Assert.Equal("", m_Session.Lines);
            Host.barEditItemBackgroundExport.EditValue = true;
            Assert.Equal(0, Command("EB"));
            // Setting EditValue above prints a line, hence EndsWith.
            Assert.EndsWith(HostLines("barButtonItemReleaseBatch clicked"), m_Session.Lines);
        }

        [Fact]
        public void ScanCodesClickTheirItems()
        {
            Assert.Equal(0, Command("SC2"));
            Assert.Equal(0, Command("SC3"));
            Assert.Equal(0, Command("SC5"));
            Assert.Equal(HostLines("barButtonItemStopScan clicked", "barButtonItemScanOne clicked", "barButtonItemScanAll clicked"), m_Session.Lines);
        }

        /// <summary>
        /// The window state that the form was last asked for. Xvfb runs no window manager, so the state that X
        /// reports (WindowState) stays Normal; Mono's Form keeps the state asked for in its field window_state.
        /// </summary>
        private static FormWindowState RequestedState(Form form) =>
            (FormWindowState)typeof(Form).GetField("window_state", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

        [Fact]
        public void TheRibbonAndTheHostWindowAreSetWithinTheWorkingArea()
        {
            Rectangle area = Screen.FromHandle(Host.Handle).WorkingArea;
            Assert.Equal(0, Command("RB1:WV3"));
            Assert.True(Host.ribbonControlMain.Minimized);
            // RB1 minimizes the ribbon, and WV3 asks for Maximized.
            Assert.Equal(FormWindowState.Maximized, RequestedState(Host));
            Assert.Equal(0, Command("WS10,20,100,100"));
            Assert.Equal(FormWindowState.Normal, RequestedState(Host));
            // A requested size of 100 by 100 ends as 640 by 480, placed 10 and 20 in from the
            // working area's corner.
            Assert.Equal(new Rectangle(area.X + 10, area.Y + 20, 640, 480), Host.Bounds);
            Assert.Equal(0, Command("WS-10,-10,-200,-50"));
            Assert.Equal(new Rectangle(area.X, area.Y + area.Height / 10, area.Width, area.Height / 2), Host.Bounds);
        }

        [Fact]
        public void CloseWindowClicksExitAndNothingElse()
        {
            // Nothing after CW runs, so SC3 leaves no line.
            Assert.Equal(0, Command("CW:SC3"));
            Assert.Equal(HostLines("barButtonItemApplicationMenuExit clicked"), m_Session.Lines);
        }

        [Fact]
        public void CloseClosesTheReceiverWindow()
        {
            Form receiver = (Form)Control.FromHandle(m_Session.Handle);
            Assert.Equal(1, Send("Close"));
            // Close answers before the window goes away, so the test pumps messages until the
            // receiver is disposed.
            Assert.True(m_Session.Pump(() => receiver.IsDisposed));
        }
    }

    public class LicenceTests
    {
        [Fact]
        public void OnTheHostAsItStartsOnlyCommandsThatIgnoreTheLicenceRun()
        {
            // This session skips hiding barButtonItemRegister, so the host counts as unregistered.
            using var session = new Session<MainWindow>(new MainWindow(), 0);
            Assert.Equal(10, session.Command("HI0100:SC4"));
            Assert.Equal(11, session.Command("HI0010:SC4"));
            Assert.Equal(12, session.Command("HI0000:SC4"));
            // The three refused commands must leave no host line.
            Assert.Equal("", session.Lines);
            Assert.Equal(0, session.Command("HI1000:SC4"));
            Assert.Equal(HostLines("barButtonItemScanOne clicked"), session.Lines);
        }
    }

    public sealed class MessageBoxJobs : IDisposable
    {
        private readonly Session<MessageBoxWindow> m_Session = new Session<MessageBoxWindow>(new MessageBoxWindow("Save", "Save the batch?"), 1);

        public void Dispose() => m_Session.Dispose();

        [Fact]
        public void ClickTheFirstButtonAndReadCaptionAndText()
        {
            Assert.Equal(1, m_Session.Send("ClickButton", 0));
            Assert.Equal(HostLines("buttons[0] OK clicked"), m_Session.Lines);
            // Type 1 reads index 1 as the caption and index 2 as the text.
            Assert.Equal(1, m_Session.Text(1, "00:Sa*"));
            Assert.Equal(0, m_Session.Text(1, "00:Sa"));
            Assert.Equal(1, m_Session.Text(2, "02:batch"));
        }
    }
}
