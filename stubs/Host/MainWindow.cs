// Stand-in for the host application's main window (the receiver's windowType 0): its own class declares
// the fields that the receiver finds by name, filled with sample content. The host is a whole program that
// can't be had here; it reacts only where the receiver reads its own effect back.
using System;
using System.Windows.Forms;

namespace Host
{
    public class MainWindow : Form
    {
        public BarItem barButtonItemDeactivate = new BarItem("barButtonItemDeactivate");
        public BarItem barButtonItemRegister = new BarItem("barButtonItemRegister");
        public BarItem barButtonItemApplicationMenuExit = new BarItem("barButtonItemApplicationMenuExit");
        public BarItem barButtonItemScanOne = new BarItem("barButtonItemScanOne");
        public BarItem barButtonItemScanAll = new BarItem("barButtonItemScanAll");
        public BarItem barButtonItemStopScan = new BarItem("barButtonItemStopScan", enabled: false);
        public BarItem barButtonItemNewBatch = new BarItem("barButtonItemNewBatch");
        public BarItem barButtonItemReleaseBatch = new BarItem("barButtonItemReleaseBatch");
        public BarItem barButtonItemNewDocument = new BarItem("barButtonItemNewDocument");
        public BarItem barButtonItemIndexKeyfromImage = new BarItem("barButtonItemIndexKeyfromImage");
        public BarItem barButtonItemViewerModeCompactThumbnail = new BarItem("barButtonItemViewerModeCompactThumbnail");
        public BarItem barButtonItemViewerModeThumbnail = new BarItem("barButtonItemViewerModeThumbnail");
        public BarItem barButtonItemViewerModeSingleImage = new BarItem("barButtonItemViewerModeSingleImage");
        public BarItem barButtonItemZoomModePageFit = new BarItem("barButtonItemZoomModePageFit");
        public BarItem barButtonItemZoomModeHorizontalFit = new BarItem("barButtonItemZoomModeHorizontalFit");
        public BarItem barButtonItemZoomModeVerticalFit = new BarItem("barButtonItemZoomModeVerticalFit");
        public BarItem barButtonItemZoomModeFullSize = new BarItem("barButtonItemZoomModeFullSize");
        public BarItem barButtonItemVRSCorrectionsSettings = new BarItem("barButtonItemVRSCorrectionsSettings");
        public BarItem barEditItemBackgroundExport = new BarItem("barEditItemBackgroundExport", false);
        public BarItem barCheckItemOutofpaper = new BarItem("barCheckItemOutofpaper");
        public BarItem barEditItemCurrentJob = new BarItem("barEditItemCurrentJob", "Invoices");
        public BarItem barEditItemNextBatchName = new BarItem("barEditItemNextBatchName", "");
        public BarItem barEditItemScanningDocument = new BarItem("barEditItemScanningDocument", 1);
        public BarItem barEditItemCurrentScanProfile = new BarItem("barEditItemCurrentScanProfile", "Color");
        public BarItem barEditItemCurrentImageIndex = new BarItem("barEditItemCurrentImageIndex", 1);
        public BarItem barEditItemTrackBarVRSCorrectionsDeSpeckle = new BarItem("barEditItemTrackBarVRSCorrectionsDeSpeckle", 0);
        public BarItem barEditItemTrackBarVRSCorrectionsThickness = new BarItem("barEditItemTrackBarVRSCorrectionsThickness", 0);
        public BatchesListUI batchesListUI = new BatchesListUI();
        public DockPanel dockPanelSideBar = new DockPanel();
        public Ribbon ribbonControlMain = new Ribbon();
        public JobsManager m_jobsManager;
        public BatchesListManager m_batchesListManager;

        private static readonly string[] ScanProfiles = { "Color", "Gray" };

        public MainWindow()
        {
            Text = "Host";
            Job invoices = new Job("Invoices", new Batch("Batch1", "Ready", 3), new Batch("Batch2", "Error", 0), new Batch("Batch3", "Export", 0));
            invoices._currentBatch = invoices._batches[0];
            m_jobsManager = new JobsManager(barEditItemScanningDocument, barEditItemCurrentImageIndex, invoices, new Job("Orders", new Batch("Batch4", "Ready", 0)));
            m_batchesListManager = new BatchesListManager(m_jobsManager);

            barEditItemCurrentJob.Accept = value =>
            {
                m_jobsManager._currentJob = m_jobsManager.Find(value.ToString()) ?? m_jobsManager._currentJob;
                return value;
            };
            barButtonItemNewBatch.Clicked = () =>
            {
                Job job = m_jobsManager._currentJob;
                job._currentBatch = new Batch(barEditItemNextBatchName.Value.ToString(), "Ready", 0);
                job._batches.Add(job._currentBatch);
            };
            barEditItemCurrentScanProfile.Accept = value => Array.IndexOf(ScanProfiles, value) < 0 ? "" : value;
        }
    }
}
