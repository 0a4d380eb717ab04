// Stand-in for the host application's items that the receiver reaches through its main window's fields:
// each has just the members that the receiver calls, and prints a line for each click, value set and
// method call. The host is a whole program that can't be had here.
using System;
using System.Collections.Generic;

namespace Host
{
    public enum BarItemVisibility { Always, Never }

    public enum DockVisibility { Visible, AutoHide, Hidden }

    internal static class Log
    {
        internal static void Print(string line)
        {
            Console.WriteLine("host: " + line);
        }
    }

    public class BarItem
    {
        private readonly string m_Name;
        private bool m_Enabled;
        private BarItemVisibility m_Visibility = BarItemVisibility.Always;
        private bool m_Down;
        private bool m_Checked;

        /// <summary>The edit value, set without a line: the host's own change.</summary>
        internal object Value;
        internal Action Clicked = () => { };
        /// <summary>What the host keeps of an edit value that is set.</summary>
        internal Func<object, object> Accept = value => value;

        public BarItem(string name, object value = null, bool enabled = true)
        {
            m_Name = name;
            Value = value;
            m_Enabled = enabled;
        }

        public void PerformClick()
        {
            Log.Print(m_Name + " clicked");
            Clicked();
        }

        public bool Enabled
        {
            get { return m_Enabled; }
            set { Log.Print(m_Name + ".Enabled = " + value); m_Enabled = value; }
        }

        public BarItemVisibility Visibility
        {
            get { return m_Visibility; }
            set { Log.Print(m_Name + ".Visibility = " + value); m_Visibility = value; }
        }

        public bool Down
        {
            get { return m_Down; }
            set { Log.Print(m_Name + ".Down = " + value); m_Down = value; }
        }

        public bool Checked
        {
            get { return m_Checked; }
            set { Log.Print(m_Name + ".Checked = " + value); m_Checked = value; }
        }

        public object EditValue
        {
            get { return Value; }
            set { Log.Print(m_Name + ".EditValue = " + value); Value = Accept(value); }
        }
    }

    public class DockPanel
    {
        private DockVisibility m_Visibility = DockVisibility.Visible;

        public DockVisibility Visibility
        {
            get { return m_Visibility; }
            set { Log.Print("dockPanelSideBar.Visibility = " + value); m_Visibility = value; }
        }
    }

    public class RibbonPage
    {
        public RibbonPage(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Ribbon
    {
        private bool m_Minimized;

        public bool Minimized
        {
            get { return m_Minimized; }
            set { Log.Print("ribbonControlMain.Minimized = " + value); m_Minimized = value; }
        }

        public RibbonPage SelectedPage { get; } = new RibbonPage("tabVrsCorrections");
    }

    public class BatchesGrid
    {
        public void Focus()
        {
            Log.Print("batchesListUI.d_Batches_List.Focus()");
        }
    }

    public class BatchesListUI
    {
        public BarItem barButtonItemShowAll = new BarItem("batchesListUI.barButtonItemShowAll");
        public BatchesGrid d_Batches_List = new BatchesGrid();
    }

    public class Batch
    {
        public Batch(string name, string state, int documentCount)
        {
            Name = name;
            State = state;
            DocumentCount = documentCount;
        }

        public string Name { get; }
        public string State { get; }
        public int DocumentCount { get; }
    }

    public class Job
    {
        public List<Batch> _batches;
        public Batch _currentBatch;

        public Job(string name, params Batch[] batches)
        {
            Name = name;
            _batches = new List<Batch>(batches);
        }

        public string Name { get; }
    }

    public class Document
    {
        private readonly Guid[] m_IndexDataIds = { Guid.NewGuid(), Guid.NewGuid() };

        public int PageCount { get { return 2; } }

        public Guid GetIndexDataId(int index)
        {
            Log.Print("CurrentDocument.GetIndexDataId(" + index + ")");
            return 0 <= index && index < m_IndexDataIds.Length ? m_IndexDataIds[index] : Guid.Empty;
        }

        public void SetIndexValue(Guid indexDataId, string value, int confidence, bool validated, bool notify)
        {
            Log.Print(string.Format("CurrentDocument.SetIndexValue(field {0}, {1}, {2}, {3}, {4})", Array.IndexOf(m_IndexDataIds, indexDataId) + 1, value, confidence, validated, notify));
        }
    }

    public class JobsManager
    {
        public List<Job> _jobs;
        public Job _currentJob;
        private readonly BarItem m_DocumentNumber;
        private readonly BarItem m_ImageNumber;

        public JobsManager(BarItem documentNumber, BarItem imageNumber, params Job[] jobs)
        {
            m_DocumentNumber = documentNumber;
            m_ImageNumber = imageNumber;
            _jobs = new List<Job>(jobs);
            _currentJob = jobs[0];
        }

        public Document CurrentDocument { get; } = new Document();

        internal Job Find(string jobName)
        {
            return _jobs.Find(job => job.Name == jobName);
        }

        public void OnCurrentIndexFieldChanged()
        {
            Log.Print("m_jobsManager.OnCurrentIndexFieldChanged()");
        }

        public void DeleteSelectedDocuments()
        {
            Log.Print("m_jobsManager.DeleteSelectedDocuments()");
        }

        public void SelectAll()
        {
            Log.Print("m_jobsManager.SelectAll()");
        }

        public void MoveToDocument(int documentNumber)
        {
            Log.Print("m_jobsManager.MoveToDocument(" + documentNumber + ")");
            m_DocumentNumber.Value = documentNumber;
        }

        public void MoveToPage(int documentNumber, int pageNumber)
        {
            Log.Print("m_jobsManager.MoveToPage(" + documentNumber + ", " + pageNumber + ")");
            m_DocumentNumber.Value = documentNumber;
            m_ImageNumber.Value = pageNumber;
        }

        public void DeleteBatch(string jobName, string batchName)
        {
            Log.Print("m_jobsManager.DeleteBatch(" + jobName + ", " + batchName + ")");
            Job job = Find(jobName);
            if (job != null)
            {
                job._batches.RemoveAll(batch => batch.Name == batchName);
                if (job._currentBatch != null && job._currentBatch.Name == batchName)
                {
                    job._currentBatch = null;
                }
            }
        }
    }

    public class BatchesListManager
    {
        private readonly JobsManager m_JobsManager;

        public BatchesListManager(JobsManager jobsManager)
        {
            m_JobsManager = jobsManager;
        }

        public void SelectBatch(string batchName, string jobName)
        {
            Log.Print("m_batchesListManager.SelectBatch(" + batchName + ", " + jobName + ")");
            Job job = m_JobsManager.Find(jobName);
            if (job != null)
            {
                job._currentBatch = job._batches.Find(batch => batch.Name == batchName) ?? job._currentBatch;
            }
        }

        public void OpenBatch(bool open)
        {
            Log.Print("m_batchesListManager.OpenBatch(" + open + ")");
        }
    }
}
