/*
 * Runs a window that takes registered window messages and WM_COPYDATA strings from a sender and
 * turns them into reflection calls on objects reachable from the target window's handle. Those
 * calls click entries, read and write their properties, and run a colon-separated command script.
 * Each entry of the active path table names a dot-separated chain of fields and collections and,
 * usually, a member to use at its end. MapButtons walks those chains from m_RootNode and stores
 * the object found in each entry's Value, and most readers call it again first so they act on the
 * current objects. On load the window writes its handle into an XML file in a shared program-data
 * folder, writing 0 instead when a path cannot be resolved. Replies go back only as the integer
 * result of SendMessage: 1 or 0, a count, a handle or a CommandError code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Commander_Receiver.Node;

namespace Commander_Receiver
{
    /// <summary>
    /// A Form, so it owns a window handle that senders can address by message; the form itself
    /// holds no controls.
    /// </summary>
    public class Receiver : Form
    {
        /// <summary>
        /// Kxp_Cmd is not a table index: a "03" command string is parsed only when the message's
        /// wParam equals this value, and otherwise the reply is 0.
        /// </summary>
        private const int Kxp_Cmd = 100;
        /// <summary>
        /// Each Kxp_ constant from here on is the position of an entry in m_ButtonKxp, so that
        /// table's order and these values must change together; for example Kxp_ValueJobName = 24
        /// picks the entry "barEditItemCurrentJob" with "EditValue".
        /// </summary>
        private const int Kxp_ButtonLicense = 0;
        private const int Kxp_ButtonRegister = 1;
        private const int Kxp_ButtonExit = 2;
        private const int Kxp_ButtonScanOne = 3;
        private const int Kxp_ButtonScanAll = 4;
        private const int Kxp_ButtonScanStop = 5;
        private const int Kxp_ButtonBatchListShowAllJobs = 6;
        private const int Kxp_ButtonNewBatch = 7;
        private const int Kxp_ButtonBatchExport = 8;
        private const int Kxp_ButtonNewDocument = 9;
        private const int Kxp_ButtonFocusBatchesList = 10;
        private const int Kxp_ButtonExitKFI = 11;
        private const int Kxp_ButtonViewerCompact = 12;
        private const int Kxp_ButtonViewerThumbnail = 13;
        private const int Kxp_ButtonViewerPage = 14;
        private const int Kxp_ButtonPageViewerFitPage = 15;
        private const int Kxp_ButtonPageViewerFitHorizontal = 16;
        private const int Kxp_ButtonPageViewerFitVertical = 17;
        private const int Kxp_ButtonPageViewerScale100 = 18;
        private const int Kxp_ButtonIndexFieldChanged = 19;
        private const int Kxp_ButtonDeleteSelectedDocuments = 20;
        /// <summary>
        /// The names split entries into buttons and values, but no method checks this:
        /// Kxp_ButtonLicense, for instance, is read with IsStringValue rather than clicked.
        /// </summary>
        private const int Kxp_ValueBackgroundExport = 21;
        private const int Kxp_ValueOutOfPaper = 22;
        private const int Kxp_ValueJobList = 23;
        private const int Kxp_ValueJobName = 24;
        private const int Kxp_ValueJobBatches = 25;
        private const int Kxp_ValueBatchName = 26;
        private const int Kxp_ValueNextBatch = 27;
        private const int Kxp_ValueSelectBatch = 28;
        private const int Kxp_ValueOpenBatch = 29;
        private const int Kxp_ValueBatchListShowAllJobs = 30;
        private const int Kxp_ValueDocumentNumber = 31;
        private const int Kxp_ValueScanProfile = 32;
        private const int Kxp_ValueBatchListVisibility = 33;
        private const int Kxp_ValueRibbonMinimized = 34;
        private const int Kxp_ValueIsKFI = 35;
        private const int Kxp_ValueGetCurrentDocument = 36;
        private const int Kxp_ValueDocumentCount = 37;
        private const int Kxp_ValueSelectDocumentPage = 38;
        private const int Kxp_ValueSelectDocument = 39;
        private const int Kxp_ValueSelectAllDocuments = 40;
        private const int Kxp_ValueDeleteBatch = 41;
        private const int Kxp_ValueImageNumber = 42;
        /// <summary>
        /// Kxp_ValueBatchesFailed and Kxp_ValueJobBatches point to entries with the same path and
        /// member; BatchCount uses the former and IsStringValueInList the latter.
        /// </summary>
        private const int Kxp_ValueBatchesFailed = 43;
        private const int Kxp_ValueImageCount = 44;
        private const int Kxp_ValueRibbonSelectedTab = 45;
        private const int Kxp_ButtonVRSCorrectionsSettings = 46;
        private const int Kxp_ValueVRSDespeckle = 47;
        private const int Kxp_ValueVRSThickness = 48;

        /// <summary>
        /// 74 is the standard Windows WM_COPYDATA message number; its lParam points to a
        /// COPYDATASTRUCT whose buffer WndProc decodes as UTF-8 text.
        /// </summary>
        private const uint WM_RcvCommandWithString = 74u;

        /// <summary>
        /// NonPublic lets property, method and field lookups reach private members of the target
        /// objects, which the path table relies on, for example "m_jobsManager._jobs".
        /// </summary>
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// FieldFlags adds static fields, but FlattenHierarchy only brings in public and protected
        /// static fields of base classes, so a private field declared on a base class is still not
        /// found for a path segment.
        /// </summary>
        private const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.GetField;

        private IContainer components;
        /// <summary>
        /// Fires after WM_RcvClose so the form closes only once WndProc has returned its reply; its
        /// Interval is never set, so the Timer default applies.
        /// </summary>
        private Timer timerClose;

        /// <summary>
        /// Handle of the window being driven: it is passed to RootNode, used to find the Form for
        /// window commands and returned for WM_RcvGetWindowHandle.
        /// </summary>
        private readonly IntPtr m_HWndTarget;
        /// <summary>
        /// Starting node for every path walk in MapButtons; it is built once in the constructor and
        /// never replaced.
        /// </summary>
        private readonly BaseNode m_RootNode;
        /// <summary>
        /// Chooses the path table (0 selects m_ButtonKxp, any other value m_ButtonMessage) and
        /// forms part of the file name written on load.
        /// </summary>
        private readonly int m_WindowType;
        /// <summary>
        /// Refers to one of the two static tables, and MapButtons writes each entry's Value in
        /// place, so the mapped objects live in the shared KxpRemoteButton instances and every
        /// Receiver using the same table sees the same values.
        /// </summary>
        private readonly KxpRemoteButton[] m_Button;

        /// <summary>
        /// Each entry names a dot-separated path from the root node and, in most entries, a second
        /// string such as "Visibility" or "SelectBatch" naming a property or method used on the
        /// object at the path's end; an entry's position is fixed by the Kxp_ constants.
        /// </summary>
        private static readonly KxpRemoteButton[] m_ButtonKxp = new KxpRemoteButton[]
        {
            new KxpRemoteButton("barButtonItemDeactivate", "Visibility"),
            new KxpRemoteButton("barButtonItemRegister", "Visibility"),
            new KxpRemoteButton("barButtonItemApplicationMenuExit"),
            new KxpRemoteButton("barButtonItemScanOne"),
            new KxpRemoteButton("barButtonItemScanAll"),
            new KxpRemoteButton("barButtonItemStopScan"),
            new KxpRemoteButton("batchesListUI.barButtonItemShowAll"),
            new KxpRemoteButton("barButtonItemNewBatch"),
            new KxpRemoteButton("barButtonItemReleaseBatch"),
            new KxpRemoteButton("barButtonItemNewDocument"),
            new KxpRemoteButton("batchesListUI.d_Batches_List", "Focus"),
            new KxpRemoteButton("barButtonItemIndexKeyfromImage"),
            new KxpRemoteButton("barButtonItemViewerModeCompactThumbnail"),
            new KxpRemoteButton("barButtonItemViewerModeThumbnail"),
            new KxpRemoteButton("barButtonItemViewerModeSingleImage"),
            new KxpRemoteButton("barButtonItemZoomModePageFit"),
            new KxpRemoteButton("barButtonItemZoomModeHorizontalFit"),
            new KxpRemoteButton("barButtonItemZoomModeVerticalFit"),
            new KxpRemoteButton("barButtonItemZoomModeFullSize"),
            new KxpRemoteButton("m_jobsManager", "OnCurrentIndexFieldChanged"),
            new KxpRemoteButton("m_jobsManager", "DeleteSelectedDocuments"),
            new KxpRemoteButton("barEditItemBackgroundExport", "EditValue"),
            new KxpRemoteButton("barCheckItemOutofpaper", "Checked"),
            new KxpRemoteButton("m_jobsManager._jobs", "Count"),
            new KxpRemoteButton("barEditItemCurrentJob", "EditValue"),
            new KxpRemoteButton("m_jobsManager._currentJob._batches", "Count"),
            new KxpRemoteButton("m_jobsManager._currentJob._currentBatch", "Name"),
            new KxpRemoteButton("barEditItemNextBatchName", "EditValue"),
            new KxpRemoteButton("m_batchesListManager", "SelectBatch"),
            new KxpRemoteButton("m_batchesListManager", "OpenBatch"),
            new KxpRemoteButton("batchesListUI.barButtonItemShowAll", "Down"),
            new KxpRemoteButton("barEditItemScanningDocument", "EditValue"),
            new KxpRemoteButton("barEditItemCurrentScanProfile", "EditValue"),
            new KxpRemoteButton("dockPanelSideBar", "Visibility"),
            new KxpRemoteButton("ribbonControlMain", "Minimized"),
            new KxpRemoteButton("barButtonItemIndexKeyfromImage", "Down"),
            new KxpRemoteButton("m_jobsManager", "CurrentDocument"),
            new KxpRemoteButton("m_jobsManager._currentJob._currentBatch", "DocumentCount"),
            new KxpRemoteButton("m_jobsManager", "MoveToPage"),
            new KxpRemoteButton("m_jobsManager", "MoveToDocument"),
            new KxpRemoteButton("m_jobsManager", "SelectAll"),
            new KxpRemoteButton("m_jobsManager", "DeleteBatch"),
            new KxpRemoteButton("barEditItemCurrentImageIndex", "EditValue"),
            new KxpRemoteButton("m_jobsManager._currentJob._batches", "Count"),
            new KxpRemoteButton("m_jobsManager", "CurrentDocument"),
            new KxpRemoteButton("ribbonControlMain", "SelectedPage"),
            new KxpRemoteButton("barButtonItemVRSCorrectionsSettings"),
            new KxpRemoteButton("barEditItemTrackBarVRSCorrectionsDeSpeckle", "EditValue"),
            new KxpRemoteButton("barEditItemTrackBarVRSCorrectionsThickness", "EditValue")
        };

        /// <summary>
        /// Table used when windowType is not 0: entry 0 matches the segment "[0]" against the Name
        /// of each EnumeratedNode built from the items of "buttons", and entries 1 and 2 use the
        /// Caption and Text members of "message".
        /// </summary>
        private static readonly KxpRemoteButton[] m_ButtonMessage = new KxpRemoteButton[]
        {
            new KxpRemoteButton("buttons.[0]"),
            new KxpRemoteButton("message", "Caption"),
            new KxpRemoteButton("message", "Text")
        };

        /// <summary>
        /// RegisterWindowMessage returns the same number for the same string in every process of
        /// the session, so sender and receiver agree on these messages without sharing constants.
        /// </summary>
        private static readonly uint WM_RcvAcknowledge = RegisterWindowMessage("CB_Commander_Receiver_Ack");
        private static readonly uint WM_RcvClickButton = RegisterWindowMessage("CB_Commander_Receiver_ClickButton");
        private static readonly uint WM_RcvClose = RegisterWindowMessage("CB_Commander_Receiver_Close");
        private static readonly uint WM_RcvGetWindowHandle = RegisterWindowMessage("CB_Commander_Receiver_GetWindowHandle");
        private static readonly uint WM_RcvGetValue = RegisterWindowMessage("CB_Commander_Receiver_GetValue");
        private static readonly uint WM_RcvIsEnabled = RegisterWindowMessage("CB_Commander_Receiver_IsEnabled");

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage")]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Show is always called because it creates the handle and raises Load, which writes the
        /// handle file. When invisible, the form is made fully transparent before Show and hidden
        /// straight after it, so it is not seen while being shown; opacity is reset to 1 at the end
        /// either way.
        /// </summary>
        public static void CreateInstance(bool visible, IntPtr hWndTarget, int windowType)
        {
            Receiver receiver = new Receiver(hWndTarget, windowType);
            if (!visible)
            {
                receiver.Opacity = 0d;
            }
            receiver.Show();
            if (!visible)
            {
                receiver.Visible = false;
            }
            else
            {
                // Only a visible receiver is brought to the foreground.
                SetForegroundWindow(receiver.Handle);
            }
            receiver.Opacity = 1d;
        }

        /// <summary>
        /// Paths are not mapped here; the first mapping happens in Receiver_Load when Show raises
        /// Load.
        /// </summary>
        public Receiver(IntPtr hWndTarget, int windowType)
        {
            InitializeComponent();
            m_HWndTarget = hWndTarget;
            m_RootNode = new RootNode(m_HWndTarget);
            m_WindowType = windowType;
            m_Button = windowType == 0 ? m_ButtonKxp : m_ButtonMessage;
        }

        /// <summary>
        /// Disposing components also disposes timerClose, which was created with components as its
        /// container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            timerClose = new Timer(components);
            SuspendLayout();
            timerClose.Tick += new EventHandler(timerClose_Tick);
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 262);
            Name = "Receiver";
            Text = "Receiver";
            Load += new EventHandler(Receiver_Load);
            ResumeLayout(false);
        }

        /// <summary>
        /// Built from the window type, for example windowType 0 gives "Receiver0.CBT" inside
        /// CommanderPath, so receivers of different types keep separate files.
        /// </summary>
        private string ReceiverFileName
        {
            get { return Path.Combine(CommanderPath, string.Format("Receiver{0}.CBT", m_WindowType)); }
        }

        /// <summary>
        /// Lies under the machine-wide common application data folder; Directory.CreateDirectory
        /// does nothing when the folder exists, so every read of this property also creates the
        /// folder if it is missing.
        /// </summary>
        private static string CommanderPath
        {
            get
            {
                string path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorreNia"), "Express\\Programs\\cbCommander");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Writes a version of "1" and the window handle under
        /// SerializedRoot/CommanderReceiver/Members/Handle; the handle is written as 0 when
        /// MapButtons returns false, so a reader can tell a receiver whose paths did not resolve.
        /// </summary>
        private void Receiver_Load(object sender, EventArgs e)
        {
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlNode root = document.AppendChild(document.CreateElement("SerializedRoot"));
            XmlNode receiver = root.AppendChild(document.CreateElement("CommanderReceiver"));
            receiver.AppendChild(document.CreateElement("Version")).InnerText = "1";
            XmlNode members = receiver.AppendChild(document.CreateElement("Members"));
            members.AppendChild(document.CreateElement("Handle")).InnerText = (MapButtons() ? Handle.ToInt32() : 0).ToString();
            // Saving to a .tmp file and then moving it means the final name never holds a partly
            // written document; File.Move throws when the destination exists, hence the delete,
            // which does nothing when the file is missing.
            document.Save(ReceiverFileName + ".tmp");
            File.Delete(ReceiverFileName);
            File.Move(ReceiverFileName + ".tmp", ReceiverFileName);
        }

        /// <summary>
        /// Resolves every entry of m_Button from m_RootNode and stores the object found in its
        /// Value. A segment is matched against the Name of an EnumeratedNode when the current
        /// object is enumerable, and otherwise looked up as a field by name. Returns false at the
        /// first segment that cannot be found, leaving the later entries as they were, and true
        /// otherwise.
        /// </summary>
        private bool MapButtons()
        {
            foreach (KxpRemoteButton button in m_Button)
            {
                BaseNode node = m_RootNode;
                foreach (string name in button.ObjectName.Split('.'))
                {
                    bool found = false;
                    // Value is cleared at each segment, so after the walk it holds the object of
                    // the last segment resolved, or null when that segment held null.
                    button.Value = null;
                    IEnumerable enumerable = node.Object as IEnumerable;
                    if (enumerable != null)
                    {
                        // Items are numbered from 0: the pre-increment turns -1 into 0 for the
                        // first item.
                        int index = -1;
                        foreach (object item in enumerable)
                        {
                            BaseNode child = new EnumeratedNode(++index, item);
                            if (name == child.Name)
                            {
                                found = true;
                                node = child;
                                button.Value = item;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A field is only looked up when the current object is not enumerable, so
                        // a path cannot name a field of an object that also implements
                        // IEnumerable; a string value, for instance, is walked as a sequence of
                        // characters.
                        FieldInfo field = node.Object.GetType().GetField(name, FieldFlags);
                        if (field != null && name == field.Name)
                        {
                            found = true;
                            button.Value = field.GetValue(node.Object);
                            node = new FieldNode(node.Object, field);
                        }
                    }
                    if (!found)
                    {
                        return false;
                    }
                    // A null object ends this entry's walk with Value null but still counts as
                    // resolved, so the result stays true; later calls that use this entry then
                    // throw when they call GetType on the null Value.
                    if (node.Object == null)
                    {
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Handles each registered message by number and places the reply in message.Result, which
        /// becomes the return value of the sender's SendMessage. Messages other than these and
        /// WM_COPYDATA go to the base form.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (WM_RcvAcknowledge == message.Msg)
            {
                // Returns 314 when lParam is 556 and 0 for any other value.
                message.Result = 556 == message.LParam.ToInt32() ? new IntPtr(314) : IntPtr.Zero;
                return;
            }
            if (WM_RcvClickButton == message.Msg)
            {
                // Replies 1 when the entry's click method ran; PerformClick throws rather than
                // returning false.
                message.Result = new IntPtr(Convert.ToInt32(PerformClick(message.WParam.ToInt32())));
                return;
            }
            if (WM_RcvClose == message.Msg)
            {
                // Replies 1 at once and closes on the next timer tick, so the form is not closed
                // while this message is still being handled.
                timerClose.Start();
                message.Result = new IntPtr(1);
                return;
            }
            if (WM_RcvGetWindowHandle == message.Msg)
            {
                // Replies with the stored target handle, not with this receiver's own handle.
                message.Result = m_HWndTarget;
                return;
            }
            if (WM_RcvGetValue == message.Msg)
            {
                // wParam picks what to count (see GetValue) and lParam is the batch state filter;
                // the reply is the count, or -1 on failure.
                message.Result = new IntPtr(GetValue(message.WParam.ToInt32(), message.LParam.ToInt32()));
                return;
            }
            if (WM_RcvIsEnabled == message.Msg)
            {
                // Replies 1 or 0 from the entry's enable property or method; an entry with no
                // enable member is reported as enabled.
                message.Result = new IntPtr(Convert.ToInt32(IsEnabled(message.WParam.ToInt32())));
                return;
            }
            if (WM_RcvCommandWithString == message.Msg)
            {
                // The text is a two-character operation code, one character that is skipped, and
                // the payload from the fourth character on; for example "02xabc" asks
                // ContainsStringValue whether the entry at wParam contains "abc". Text too short
                // for the Substring calls throws.
                COPYDATASTRUCT data = (COPYDATASTRUCT)message.GetLParam(typeof(COPYDATASTRUCT));
                byte[] bytes = new byte[data.cbData];
                Marshal.Copy(data.lpData, bytes, 0, data.cbData);
                // The byte count comes from cbData, so a terminating zero byte ends up in the
                // string if the sender counted one in cbData.
                string text = Encoding.UTF8.GetString(bytes);
                switch (text.Substring(0, 2))
                {
                    case "00":
                        message.Result = new IntPtr(Convert.ToInt32(IsStringValue(message.WParam.ToInt32(), text.Substring(3))));
                        break;
                    case "01":
                        message.Result = new IntPtr(Convert.ToInt32(SetStringValue(message.WParam.ToInt32(), text.Substring(3))));
                        break;
                    case "02":
                        message.Result = new IntPtr(Convert.ToInt32(ContainsStringValue(message.WParam.ToInt32(), text.Substring(3))));
                        break;
                    case "03":
                        message.Result = IntPtr.Zero;
                        // The command script runs only when wParam equals Kxp_Cmd, and the reply
                        // is then the CommandError value as an integer.
                        if (message.WParam.ToInt32() == Kxp_Cmd)
                        {
                            message.Result = new IntPtr((int)ParseCommand(text.Substring(3)));
                        }
                        break;
                }
            }
            else
            {
                base.WndProc(ref message);
            }
        }

        /// <summary>
        /// Stopping first keeps a second tick from calling Close again.
        /// </summary>
        private void timerClose_Tick(object sender, EventArgs e)
        {
            timerClose.Stop();
            Close();
        }

        /// <summary>
        /// Writes value into the entry at buttonIndex. When the entry has a property, the text is
        /// converted by the property type and true is returned: an enum takes the member whose name
        /// equals value exactly, a bool becomes true only for "true" in any letter case, and any
        /// other type receives the string as it is. When there is no property, the entry's member
        /// is invoked as a method with arguments chosen by buttonIndex, and that path returns false
        /// except for Kxp_ValueSelectBatch.
        /// </summary>
        private bool SetStringValue(int buttonIndex, string value)
        {
            // The entry is fetched before GetProperty remaps the paths, which works because
            // MapButtons updates Value on this same object.
            KxpRemoteButton button = m_Button[buttonIndex];
            PropertyInfo property = GetProperty(buttonIndex);
            if (property != null)
            {
                Type type = property.PropertyType;
                // If no enum member's name matches, nothing is set and control falls through to
                // the method lookup below.
                if (type.IsEnum)
                {
                    foreach (object enumValue in Enum.GetValues(type))
                    {
                        if (value == enumValue.ToString())
                        {
                            property.SetValue(button.Value, enumValue, null);
                            return true;
                        }
                    }
                }
                else if (type == typeof(bool))
                {
                    // For example "True", "TRUE" and "true" set true, while "1" or "yes" set
                    // false.
                    property.SetValue(button.Value, "TRUE" == value.ToUpper(), null);
                    return true;
                }
                else
                {
                    // PropertyInfo.SetValue throws unless the property type can hold a string.
                    property.SetValue(button.Value, value, null);
                    return true;
                }
            }

            // GetMethod by name throws AmbiguousMatchException when a name is overloaded, so the
            // delete method is picked from all methods by its two parameter names instead; it
            // receives the current job name and then value as the batch name.
            if (Kxp_ValueDeleteBatch == buttonIndex)
            {
                foreach (MethodInfo method in button.Value.GetType().GetMethods(MemberFlags))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (button.PropertyName == method.Name && 2 == parameters.Length && "jobName" == parameters[0].Name && "batchName" == parameters[1].Name)
                    {
                        string jobName = GetStringValue(Kxp_ValueJobName);
                        method.Invoke(button.Value, new object[] { jobName, value });
                        break;
                    }
                }
            }
            else
            {
                // For other entries the method is found by name alone; an index not listed in the
                // switch below finds its method but invokes nothing.
                MethodInfo method = button.Value.GetType().GetMethod(button.PropertyName, MemberFlags);
                if (method != null)
                {
                    switch (buttonIndex)
                    {
                        case Kxp_ValueOpenBatch:
                            // The text passed in is ignored; the method always receives true.
                            method.Invoke(button.Value, new object[] { true });
                            break;
                        case Kxp_ValueSelectBatch:
                            {
                                // The batch list is focused before selecting, the method receives
                                // the batch name first and the current job name second, and the
                                // selected batch is then opened by calling this method again for
                                // Kxp_ValueOpenBatch.
                                PerformClick(Kxp_ButtonFocusBatchesList);
                                string jobName = GetStringValue(Kxp_ValueJobName);
                                method.Invoke(button.Value, new object[] { value, jobName });
                                SetStringValue(Kxp_ValueOpenBatch, "TRUE");
                                return true;
                            }
                        case Kxp_ValueSelectDocument:
                            // Convert.ToInt32 throws on text that is not a number, and nothing
                            // here catches it.
                            method.Invoke(button.Value, new object[] { Convert.ToInt32(value) });
                            break;
                        case Kxp_ValueSelectDocumentPage:
                            {
                                // The "0" prefix turns an empty reading into 0; for example a
                                // reading of "3" becomes "03", which is 3, and an unreadable one
                                // becomes "0".
                                int documentNumber = Convert.ToInt32("0" + GetStringValue(Kxp_ValueDocumentNumber));
                                method.Invoke(button.Value, new object[] { documentNumber, Convert.ToInt32(value) });
                                break;
                            }
                        case Kxp_ValueSelectAllDocuments:
                            // Document 1 is selected before SelectAll is invoked with no
                            // arguments.
                            SetStringValue(Kxp_ValueSelectDocument, "1");
                            method.Invoke(button.Value, new object[0]);
                            break;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the entry's current text with value, and a trailing "*" makes it a prefix test,
        /// so "Scan*" matches "Scanner 2" while "Scan" needs an exact match. A failed read gives an
        /// empty string, so an empty value matches an entry that cannot be read.
        /// </summary>
        private bool IsStringValue(int buttonIndex, string value)
        {
            string current = GetStringValue(buttonIndex);
            if (0 < value.Length && "*" == value.Substring(value.Length - 1))
            {
                return current.StartsWith(value.Substring(0, value.Length - 1));
            }
            return current == value;
        }

        /// <summary>
        /// Tells whether the list held by the entry has an item whose Name property equals value
        /// exactly. The entry's property is only checked for null; the items come from a private
        /// field named "_items" on the entry object itself, and null items or items without a Name
        /// are skipped.
        /// </summary>
        private bool IsStringValueInList(int buttonIndex, string value)
        {
            // MapButtons runs here and again inside GetPropertyValue, walking the same paths
            // twice.
            MapButtons();
            KxpRemoteButton button = m_Button[buttonIndex];
            object propertyValue = GetPropertyValue(buttonIndex);
            if (propertyValue != null)
            {
                FieldInfo itemsField = button.Value.GetType().GetField("_items", FieldFlags);
                if (itemsField != null)
                {
                    IEnumerable items = itemsField.GetValue(button.Value) as IEnumerable;
                    if (items != null)
                    {
                        foreach (object item in items)
                        {
                            if (item != null)
                            {
                                PropertyInfo nameProperty = GetProperty(item, "Name");
                                if (nameProperty != null)
                                {
                                    string name = nameProperty.GetValue(item, new object[0]).ToString();
                                    if (name == value)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the Name of the first non-null item in the entry's "_items" field that has a
        /// Name property, or an empty string when there is none; the delete-all loop in
        /// ParseCommand stops on that empty string. GetPropertyValue remaps the paths before the
        /// field is read.
        /// </summary>
        private string GetFirstStringValueInList(int buttonIndex)
        {
            KxpRemoteButton button = m_Button[buttonIndex];
            object propertyValue = GetPropertyValue(buttonIndex);
            if (propertyValue != null)
            {
                FieldInfo itemsField = button.Value.GetType().GetField("_items", FieldFlags);
                if (itemsField != null)
                {
                    IEnumerable items = itemsField.GetValue(button.Value) as IEnumerable;
                    if (items != null)
                    {
                        foreach (object item in items)
                        {
                            if (item != null)
                            {
                                PropertyInfo nameProperty = GetProperty(item, "Name");
                                if (nameProperty != null)
                                {
                                    return nameProperty.GetValue(item, new object[0]).ToString();
                                }
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// IndexOf with a string argument uses a culture-sensitive comparison, and an empty value
        /// is found at position 0, so it gives true for any readable or unreadable entry.
        /// </summary>
        private bool ContainsStringValue(int buttonIndex, string value)
        {
            string current = GetStringValue(buttonIndex);
            return 0 <= current.IndexOf(value);
        }

        /// <summary>
        /// Finds a public or private instance property by name; obj must not be null, since GetType
        /// is called on it.
        /// </summary>
        private static PropertyInfo GetProperty(object obj, string propertyName)
        {
            return obj.GetType().GetProperty(propertyName, MemberFlags);
        }

        /// <summary>
        /// Remaps all paths, then finds the entry's named property on its current object; it
        /// returns null when the entry names a method rather than a property.
        /// </summary>
        private PropertyInfo GetProperty(int buttonIndex)
        {
            MapButtons();
            KxpRemoteButton button = m_Button[buttonIndex];
            return GetProperty(button.Value, button.PropertyName);
        }

        /// <summary>
        /// Returns null both when the property is missing and when its value is null.
        /// </summary>
        private static object GetPropertyValue(object obj, string propertyName)
        {
            PropertyInfo property = GetProperty(obj, propertyName);
            if (property != null)
            {
                return property.GetValue(obj, null);
            }
            return null;
        }

        /// <summary>
        /// Reads the entry's property on its freshly mapped Value, giving null when the entry has
        /// no such property.
        /// </summary>
        private object GetPropertyValue(int buttonIndex)
        {
            PropertyInfo property = GetProperty(buttonIndex);
            if (property != null)
            {
                return property.GetValue(m_Button[buttonIndex].Value, null);
            }
            return null;
        }

        /// <summary>
        /// Returns the entry's property value as text, or an empty string when anything throws,
        /// such as a null Value, a missing property or a null property value. Kxp_ValueImageCount
        /// is special-cased: instead of its own entry, it reports the PageCount of the current
        /// document, or "0" when there is no current document.
        /// </summary>
        private string GetStringValue(int buttonIndex)
        {
            try
            {
                if (Kxp_ValueImageCount == buttonIndex)
                {
                    MapButtons();
                    object document = GetPropertyValue(Kxp_ValueGetCurrentDocument);
                    if (document != null)
                    {
                        PropertyInfo pageCount = GetProperty(document, "PageCount");
                        if (pageCount != null)
                        {
                            return pageCount.GetValue(document, new object[0]).ToString();
                        }
                    }
                    return "0";
                }
                // A null property value makes ToString throw, and the catch turns that into an
                // empty string.
                return GetPropertyValue(buttonIndex).ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Answers WM_RcvGetValue: valueIndex 0 gives the image count, 1 the document count and 2
        /// the batch count filtered by requestedBatchState. Any exception, including an index
        /// outside 0 to 2 into the local array, leaves the result at -1.
        /// </summary>
        private int GetValue(int valueIndex, int requestedBatchState)
        {
            int result = -1;
            try
            {
                if (2 == valueIndex)
                {
                    result = BatchCount(requestedBatchState);
                }
                else
                {
                    int[] indexes = new int[] { Kxp_ValueImageCount, Kxp_ValueDocumentCount };
                    // The "0" prefix maps an empty reading to 0; for example "" becomes "0" and
                    // "7" becomes "07", both valid numbers.
                    result = Convert.ToInt32("0" + GetStringValue(indexes[valueIndex]));
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Counts items in the "_items" field of the batches entry object. State 1 counts every
        /// item that has Name and State properties, 2 those whose State text is "Error" and 3 those
        /// whose State text is "Export"; any other state gives 0. For example, states Error,
        /// Export, Error with requestedBatchState 2 give 2. It does not remap, so it uses the
        /// objects from the last MapButtons call.
        /// </summary>
        private int BatchCount(int requestedBatchState)
        {
            int count = 0;
            KxpRemoteButton button = m_Button[Kxp_ValueBatchesFailed];
            PropertyInfo property = button.Value.GetType().GetProperty(button.PropertyName, MemberFlags);
            if (property != null)
            {
                object batches = property.GetValue(button.Value, null);
                if (batches != null)
                {
                    FieldInfo itemsField = button.Value.GetType().GetField("_items", FieldFlags);
                    if (itemsField != null)
                    {
                        IEnumerable items = itemsField.GetValue(button.Value) as IEnumerable;
                        // Items are counted only for the m_ButtonKxp table; with the message table
                        // the result is 0.
                        if (m_Button == m_ButtonKxp && items != null)
                        {
                            foreach (object item in items)
                            {
                                if (item == null)
                                {
                                    continue;
                                }
                                PropertyInfo nameProperty = GetProperty(item, "Name");
                                PropertyInfo stateProperty = GetProperty(item, "State");
                                if (nameProperty != null && stateProperty != null)
                                {
                                    string state = stateProperty.GetValue(item, new object[0]).ToString();
                                    switch (requestedBatchState)
                                    {
                                        case 1:
                                            count++;
                                            break;
                                        case 2:
                                            if ("Error" == state)
                                            {
                                                count++;
                                            }
                                            break;
                                        case 3:
                                            if ("Export" == state)
                                            {
                                                count++;
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Reads the entry's enable member, first as a property and then as a parameterless method
        /// with that name; either must yield a bool or the cast throws. An entry without an enable
        /// name counts as enabled, and a name that matches neither throws. It uses the Value from
        /// the last mapping.
        /// </summary>
        private bool IsEnabled(int buttonIndex)
        {
            KxpRemoteButton button = m_Button[buttonIndex];
            if (string.IsNullOrEmpty(button.EnableFunctionName))
            {
                return true;
            }
            object target = button.Value;
            PropertyInfo property = target.GetType().GetProperty(button.EnableFunctionName, MemberFlags);
            if (property != null)
            {
                return (bool)property.GetValue(target, new object[0]);
            }
            foreach (MethodInfo method in target.GetType().GetMethods(MemberFlags))
            {
                if (method.Name != null && button.EnableFunctionName == method.Name && method.GetParameters().Length == 0)
                {
                    return (bool)method.Invoke(target, new object[0]);
                }
            }
            throw new Exception(string.Format("{0} has no property or method {1}()", button.ObjectName, button.EnableFunctionName));
        }

        /// <summary>
        /// Invokes the first parameterless method named by the entry on its mapped object and
        /// returns true; overloads with parameters are skipped. When there is none it throws, so it
        /// never returns false, and it does not remap.
        /// </summary>
        private bool PerformClick(int buttonIndex)
        {
            KxpRemoteButton button = m_Button[buttonIndex];
            object target = button.Value;
            foreach (MethodInfo method in target.GetType().GetMethods(MemberFlags))
            {
                if (button.ClickFunctionName == method.Name && method.GetParameters().Length == 0)
                {
                    method.Invoke(target, new object[0]);
                    return true;
                }
            }
            throw new Exception(string.Format("{0} has no method {1}()", button.ObjectName, button.ClickFunctionName));
        }

        /// <summary>
        /// Runs a script of colon-separated parts, each a two-letter tag followed by its payload,
        /// for example "HI1000:OJJob A:OBBatch 1:BC1". All parts are parsed first, then checks and
        /// actions run in a fixed order, and the first failing check returns its CommandError with
        /// the earlier actions already done. A value of one character or less does nothing and
        /// reports success.
        /// </summary>
        private CommandError ParseCommand(string value)
        {
            if (1 < value.Length)
            {
                bool ignoreLicense = false;
                bool activationCodeExpired = false;
                bool demonstrationNotAllowed = false;
                bool close = false;
                bool activateWindow = false;
                bool export = false;
                int documentAction = 0;
                int imageAction = 0;
                IDictionary<int, string> indexValues = new Dictionary<int, string>();
                Point windowLocation = new Point(0, 0);
                Size windowSize = new Size(0, 0);
                int windowState = 0;
                int viewerMode = 0;
                int despeckle = -1;
                int thickness = -1;
                int fitMode = 0;
                int batchListMode = 0;
                int ribbonMode = 0;
                string jobName = string.Empty;
                string batchName = string.Empty;
                int documentNumber = 0;
                int deleteDocument = 0;
                int imageNumber = 0;
                string scanProfile = string.Empty;
                int batchAction = 0;
                int scanAction = 0;

                // A part shorter than two characters makes Substring throw; an unknown tag shows a
                // message box and parsing goes on with the next part.
                foreach (string part in value.Split(':'))
                {
                    switch (part.Substring(0, 2))
                    {
                        case "HI":
                            // HI needs at least four flag characters after the tag, in order:
                            // ignore the licence checks, activation code expired, demonstration
                            // mode refused and activate the window; only '1' sets a flag.
                            ignoreLicense = '1' == part[2];
                            activationCodeExpired = '1' == part[3];
                            demonstrationNotAllowed = '1' == part[4];
                            activateWindow = '1' == part[5];
                            break;
                        case "BC":
                            batchAction = Convert.ToInt32(part.Substring(2));
                            break;
                        case "BL":
                            batchListMode = Convert.ToInt32(part.Substring(2));
                            break;
                        case "CW":
                            close = true;
                            break;
                        case "DC":
                            documentAction = Convert.ToInt32(part.Substring(2));
                            break;
                        case "DD":
                            deleteDocument = Convert.ToInt32(part.Substring(2));
                            break;
                        case "EB":
                            export = true;
                            break;
                        case "IC":
                            imageAction = Convert.ToInt32(part.Substring(2));
                            break;
                        case "IV":
                            // IV takes a three-digit field number and then the text, so
                            // "IV002Smith" stores "Smith" for field 2; a repeated field number
                            // makes Dictionary.Add throw.
                            indexValues.Add(Convert.ToInt32(part.Substring(2, 3)), part.Substring(5));
                            break;
                        case "OJ":
                            jobName = part.Substring(2);
                            break;
                        case "OB":
                            batchName = part.Substring(2);
                            break;
                        case "OD":
                            documentNumber = Convert.ToInt32(part.Substring(2));
                            break;
                        case "OI":
                            imageNumber = Convert.ToInt32(part.Substring(2));
                            break;
                        case "RB":
                            ribbonMode = Convert.ToInt32(part.Substring(2));
                            break;
                        case "SC":
                            scanAction = Convert.ToInt32(part.Substring(2));
                            break;
                        case "SP":
                            scanProfile = part.Substring(2);
                            break;
                        case "VD":
                            despeckle = Convert.ToInt32(part.Substring(2));
                            break;
                        case "VI":
                            fitMode = Convert.ToInt32(part.Substring(2));
                            break;
                        case "VT":
                            thickness = Convert.ToInt32(part.Substring(2));
                            break;
                        case "VW":
                            viewerMode = Convert.ToInt32(part.Substring(2));
                            break;
                        case "WS":
                            {
                                // WS takes "x,y,width,height" as four integers, and a negative
                                // width marks all four as percentages of the screen's working
                                // area, handled below.
                                string[] bounds = part.Substring(2).Split(',');
                                windowLocation = new Point(Convert.ToInt32(bounds[0]), Convert.ToInt32(bounds[1]));
                                windowSize = new Size(Convert.ToInt32(bounds[2]), Convert.ToInt32(bounds[3]));
                                break;
                            }
                        case "WV":
                            windowState = Convert.ToInt32(part.Substring(2));
                            break;
                        default:
                            MessageBox.Show(part, "Unexpected Request");
                            break;
                    }
                }

                // Unless the HI flag says to ignore them, three licence conditions are checked in
                // this order, and the first one met ends the command before any action runs.
                if (!ignoreLicense)
                {
                    if (activationCodeExpired)
                    {
                        return CommandError.ActivationCodeExpired;
                    }
                    // Kxp_ButtonLicense and Kxp_ButtonRegister name entries whose Visibility is
                    // compared with "Always".
                    if (IsStringValue(Kxp_ButtonLicense, "Always") && demonstrationNotAllowed)
                    {
                        return CommandError.DemonstrationModeNotAllowed;
                    }
                    if (IsStringValue(Kxp_ButtonRegister, "Always"))
                    {
                        return CommandError.HardwareKeyNotHandled;
                    }
                }

                // Image, document and batch actions, and scan actions above 2, are refused while
                // the stop-scan entry is enabled; scan actions 1 and 2 still pass, since they
                // click stop.
                if ((0 < imageAction || 0 < documentAction || 0 < batchAction || 2 < scanAction) && IsEnabled(Kxp_ButtonScanStop))
                {
                    return CommandError.ExpressIsScanning;
                }

                // Control.FromHandle returns a control only from this process, so the window steps
                // below are skipped when the target handle is not a Form here.
                Form targetForm = Control.FromHandle(m_HWndTarget) as Form;
                // A close request only activates the window when asked and clicks the exit entry;
                // every other part of the script is ignored and success is reported.
                if (close)
                {
                    if (targetForm != null && activateWindow)
                    {
                        targetForm.Activate();
                    }
                    PerformClick(Kxp_ButtonExit);
                }
                else
                {
                    if (targetForm != null)
                    {
                        // Ribbon mode 1 minimizes the ribbon and mode 2 restores it, writing only
                        // when the value differs and then repainting the form; other values change
                        // nothing.
                        switch (ribbonMode)
                        {
                            case 1:
                                if (!IsStringValue(Kxp_ValueRibbonMinimized, "True"))
                                {
                                    SetStringValue(Kxp_ValueRibbonMinimized, "True");
                                    targetForm.Update();
                                }
                                break;
                            case 2:
                                if (!IsStringValue(Kxp_ValueRibbonMinimized, "False"))
                                {
                                    SetStringValue(Kxp_ValueRibbonMinimized, "False");
                                    targetForm.Update();
                                }
                                break;
                        }

                        // Window state 1, 2 and 3 set Minimized, Normal and Maximized; 0 and other
                        // values leave the state alone.
                        switch (windowState)
                        {
                            case 1:
                                if (targetForm.WindowState != FormWindowState.Minimized)
                                {
                                    targetForm.WindowState = FormWindowState.Minimized;
                                }
                                break;
                            case 2:
                                if (targetForm.WindowState != FormWindowState.Normal)
                                {
                                    targetForm.WindowState = FormWindowState.Normal;
                                }
                                break;
                            case 3:
                                if (targetForm.WindowState != FormWindowState.Maximized)
                                {
                                    targetForm.WindowState = FormWindowState.Maximized;
                                }
                                break;
                        }

                        Screen screen = Screen.FromHandle(m_HWndTarget);
                        // A width of 0 means no bounds were given. Percentages are converted
                        // first, then the size is clamped to at least 640 by 480 and at most the
                        // working area, and the location is shifted to keep the window inside. For
                        // example, on a 1920 by 1040 working area at 0,0, "WS-10,-10,-80,-80"
                        // gives location 192,104 and size 1536 by 832.
                        if (windowSize.Width != 0)
                        {
                            Rectangle workingArea = screen.WorkingArea;
                            if (windowSize.Width < 0)
                            {
                                windowLocation = new Point(workingArea.X + workingArea.Width * -windowLocation.X / 100, workingArea.Y + workingArea.Height * -windowLocation.Y / 100);
                                windowSize = new Size(workingArea.Width * -windowSize.Width / 100, workingArea.Height * -windowSize.Height / 100);
                            }
                            if (640 > windowSize.Width)
                            {
                                windowSize.Width = 640;
                            }
                            if (workingArea.Width < windowSize.Width)
                            {
                                windowSize.Width = workingArea.Width;
                            }
                            if (480 > windowSize.Height)
                            {
                                windowSize.Height = 480;
                            }
                            if (workingArea.Height < windowSize.Height)
                            {
                                windowSize.Height = workingArea.Height;
                            }
                            // Right and bottom edges are pulled in before left and top are pushed
                            // out, so the left and top edges win when both apply; for example x
                            // 1800 with width 640 on a 1920-wide area becomes 1280.
                            if (workingArea.X + workingArea.Width < windowLocation.X + windowSize.Width)
                            {
                                windowLocation.X = workingArea.X + workingArea.Width - windowSize.Width;
                            }
                            if (workingArea.X > windowLocation.X)
                            {
                                windowLocation.X = workingArea.X;
                            }
                            if (workingArea.Y + workingArea.Height < windowLocation.Y + windowSize.Height)
                            {
                                windowLocation.Y = workingArea.Y + workingArea.Height - windowSize.Height;
                            }
                            if (workingArea.Y > windowLocation.Y)
                            {
                                windowLocation.Y = workingArea.Y;
                            }
                            // The form is set to Normal before its bounds are applied, which
                            // overrides any WV state from the same script.
                            targetForm.WindowState = FormWindowState.Normal;
                            targetForm.Size = windowSize;
                            targetForm.Location = windowLocation;
                        }
                    }

                    // Clicks the Kxp_ButtonExitKFI entry whenever the Kxp_ValueIsKFI entry reads
                    // "True", before any job change.
                    if (IsStringValue(Kxp_ValueIsKFI, "True"))
                    {
                        PerformClick(Kxp_ButtonExitKFI);
                    }

                    // The job changes only when a name was given and differs from the current one;
                    // a name missing from the job list ends the command with JobNotFound, after
                    // activating the window if asked.
                    if (0 < jobName.Length && !IsStringValue(Kxp_ValueJobName, jobName))
                    {
                        if (!IsStringValueInList(Kxp_ValueJobList, jobName))
                        {
                            if (targetForm != null && activateWindow)
                            {
                                targetForm.Activate();
                            }
                            return CommandError.JobNotFound;
                        }
                        SetStringValue(Kxp_ValueJobName, jobName);
                    }

                    // Every later step needs a current job, so an empty or unreadable job name
                    // ends the command here.
                    if (string.IsNullOrEmpty(GetStringValue(Kxp_ValueJobName)))
                    {
                        return CommandError.NotCurrentJob;
                    }

                    // Mode 1 sets the batch list to AutoHide; modes 2 and 3 make it Visible, then
                    // mode 2 clicks the show-all entry when Kxp_ValueBatchListShowAllJobs reads
                    // "True" and mode 3 clicks it when it does not.
                    switch (batchListMode)
                    {
                        case 1:
                            if (!IsStringValue(Kxp_ValueBatchListVisibility, "AutoHide"))
                            {
                                SetStringValue(Kxp_ValueBatchListVisibility, "AutoHide");
                            }
                            break;
                        case 2:
                            if (!IsStringValue(Kxp_ValueBatchListVisibility, "Visible"))
                            {
                                SetStringValue(Kxp_ValueBatchListVisibility, "Visible");
                            }
                            if (IsStringValue(Kxp_ValueBatchListShowAllJobs, "True"))
                            {
                                PerformClick(Kxp_ButtonBatchListShowAllJobs);
                            }
                            break;
                        case 3:
                            if (!IsStringValue(Kxp_ValueBatchListVisibility, "Visible"))
                            {
                                SetStringValue(Kxp_ValueBatchListVisibility, "Visible");
                            }
                            if (!IsStringValue(Kxp_ValueBatchListShowAllJobs, "True"))
                            {
                                PerformClick(Kxp_ButtonBatchListShowAllJobs);
                            }
                            break;
                    }

                    // Scripts that pass the job checks are activated here, after the window layout
                    // steps.
                    if (targetForm != null && activateWindow)
                    {
                        targetForm.Activate();
                    }

                    // Export is checked before any batch or document change, so a script asking
                    // for export while background export is off ends before those steps.
                    if (export && !IsStringValue(Kxp_ValueBackgroundExport, "True"))
                    {
                        return CommandError.BackGroundExportRequired;
                    }

                    // Viewer modes 1 to 3 and, below, fit modes 1 to 4 each click one entry; 0 and
                    // other values click nothing.
                    switch (viewerMode)
                    {
                        case 1:
                            PerformClick(Kxp_ButtonViewerCompact);
                            break;
                        case 2:
                            PerformClick(Kxp_ButtonViewerThumbnail);
                            break;
                        case 3:
                            PerformClick(Kxp_ButtonViewerPage);
                            break;
                    }

                    switch (fitMode)
                    {
                        case 1:
                            PerformClick(Kxp_ButtonPageViewerFitPage);
                            break;
                        case 2:
                            PerformClick(Kxp_ButtonPageViewerFitHorizontal);
                            break;
                        case 3:
                            PerformClick(Kxp_ButtonPageViewerFitVertical);
                            break;
                        case 4:
                            PerformClick(Kxp_ButtonPageViewerScale100);
                            break;
                    }

                    // With a batch name, action 1 opens the batch or creates it when missing.
                    // Action 2 creates it and fails when it exists, with BatchExistsAndOpened when
                    // it is also the current batch. Action 3 opens an existing batch, and 4 opens
                    // and then deletes it; both fail with BatchNotFound when it is missing.
                    if (0 < batchName.Length)
                    {
                        bool batchExists = IsStringValueInList(Kxp_ValueJobBatches, batchName);
                        switch (batchAction)
                        {
                            case 1:
                                if (batchExists)
                                {
                                    if (!IsStringValue(Kxp_ValueBatchName, batchName))
                                    {
                                        SetStringValue(Kxp_ValueSelectBatch, batchName);
                                    }
                                }
                                else
                                {
                                    // A new batch is made by writing its name into the next-batch
                                    // entry first and then clicking the new-batch entry.
                                    SetStringValue(Kxp_ValueNextBatch, batchName);
                                    PerformClick(Kxp_ButtonNewBatch);
                                }
                                break;
                            case 2:
                                if (batchExists)
                                {
                                    if (IsStringValue(Kxp_ValueBatchName, batchName))
                                    {
                                        return CommandError.BatchExistsAndOpened;
                                    }
                                    return CommandError.BatchExists;
                                }
                                SetStringValue(Kxp_ValueNextBatch, batchName);
                                PerformClick(Kxp_ButtonNewBatch);
                                break;
                            case 3:
                                if (!batchExists)
                                {
                                    return CommandError.BatchNotFound;
                                }
                                if (!IsStringValue(Kxp_ValueBatchName, batchName))
                                {
                                    SetStringValue(Kxp_ValueSelectBatch, batchName);
                                }
                                break;
                            case 4:
                                if (!batchExists)
                                {
                                    return CommandError.BatchNotFound;
                                }
                                if (!IsStringValue(Kxp_ValueBatchName, batchName))
                                {
                                    SetStringValue(Kxp_ValueSelectBatch, batchName);
                                }
                                SetStringValue(Kxp_ValueDeleteBatch, batchName);
                                break;
                        }
                    }

                    // Batch action 5 needs no name: it selects and deletes the first batch of the
                    // current job, repeating until GetFirstStringValueInList returns an empty
                    // string.
                    if (5 == batchAction)
                    {
                        while (true)
                        {
                            string firstBatch = GetFirstStringValueInList(Kxp_ValueJobBatches);
                            if (string.IsNullOrEmpty(firstBatch))
                            {
                                break;
                            }
                            SetStringValue(Kxp_ValueSelectBatch, firstBatch);
                            SetStringValue(Kxp_ValueDeleteBatch, firstBatch);
                        }
                    }

                    // DD -1 selects every document and deletes them, 0 does nothing, and any other
                    // number selects that document and deletes the selection.
                    switch (deleteDocument)
                    {
                        case -1:
                            SetStringValue(Kxp_ValueSelectDocument, "1");
                            SetStringValue(Kxp_ValueSelectAllDocuments, "");
                            PerformClick(Kxp_ButtonDeleteSelectedDocuments);
                            break;
                        case 0:
                            break;
                        default:
                            SetStringValue(Kxp_ValueSelectDocument, deleteDocument.ToString());
                            PerformClick(Kxp_ButtonDeleteSelectedDocuments);
                            break;
                    }

                    // Document action 1 adds a document only when the batch has none, 2 always
                    // adds one, and 3 moves to documentNumber.
                    switch (documentAction)
                    {
                        case 1:
                            if (Convert.ToInt32("0" + GetStringValue(Kxp_ValueDocumentCount)) == 0)
                            {
                                PerformClick(Kxp_ButtonNewDocument);
                            }
                            break;
                        case 2:
                            PerformClick(Kxp_ButtonNewDocument);
                            break;
                        case 3:
                            // Negative numbers are relative: -1 first, -2 previous, -3 next, -4
                            // last. A result below 0 or above the count becomes 0, and 0 selects
                            // nothing; for example -3 on document 5 of 5 gives 6 and is dropped,
                            // and -7 stays negative and is dropped too.
                            if (0 > documentNumber)
                            {
                                int currentDocument = Convert.ToInt32("0" + GetStringValue(Kxp_ValueDocumentNumber));
                                int documentCount = Convert.ToInt32("0" + GetStringValue(Kxp_ValueDocumentCount));
                                switch (Math.Abs(documentNumber))
                                {
                                    case 1:
                                        documentNumber = 1;
                                        break;
                                    case 2:
                                        documentNumber = currentDocument - 1;
                                        break;
                                    case 3:
                                        documentNumber = currentDocument + 1;
                                        break;
                                    case 4:
                                        documentNumber = documentCount;
                                        break;
                                }
                                if (0 > documentNumber || documentCount < documentNumber)
                                {
                                    documentNumber = 0;
                                }
                            }
                            if (0 < documentNumber)
                            {
                                SetStringValue(Kxp_ValueSelectDocument, documentNumber.ToString());
                            }
                            break;
                    }

                    // Image action 3 uses the same relative codes for pages, with the page count
                    // taken from the current document's PageCount through GetStringValue.
                    if (imageAction == 3)
                    {
                        if (0 > imageNumber)
                        {
                            int currentImage = Convert.ToInt32("0" + GetStringValue(Kxp_ValueImageNumber));
                            int imageCount = Convert.ToInt32("0" + GetStringValue(Kxp_ValueImageCount));
                            switch (Math.Abs(imageNumber))
                            {
                                case 1:
                                    imageNumber = 1;
                                    break;
                                case 2:
                                    imageNumber = currentImage - 1;
                                    break;
                                case 3:
                                    imageNumber = currentImage + 1;
                                    break;
                                case 4:
                                    imageNumber = imageCount;
                                    break;
                            }
                            if (0 > imageNumber || imageCount < imageNumber)
                            {
                                imageNumber = 0;
                            }
                        }
                        if (0 < imageNumber)
                        {
                            SetStringValue(Kxp_ValueSelectDocumentPage, imageNumber.ToString());
                        }
                    }

                    // IV field numbers are 1-based and passed to GetIndexDataId as 0-based, and a
                    // field whose id is Guid.Empty is skipped. The field-changed entry is clicked
                    // once after all values are set, and nothing happens when there is no current
                    // document.
                    if (0 < indexValues.Count)
                    {
                        object document = GetPropertyValue(Kxp_ValueGetCurrentDocument);
                        if (document != null)
                        {
                            foreach (KeyValuePair<int, string> indexValue in indexValues)
                            {
                                MethodInfo getIndexDataId = document.GetType().GetMethod("GetIndexDataId", MemberFlags);
                                if (getIndexDataId != null)
                                {
                                    Guid indexDataId = (Guid)getIndexDataId.Invoke(document, new object[] { indexValue.Key - 1 });
                                    if (!indexDataId.Equals(Guid.Empty))
                                    {
                                        MethodInfo setIndexValue = document.GetType().GetMethod("SetIndexValue", MemberFlags);
                                        setIndexValue.Invoke(document, new object[] { indexDataId, indexValue.Value, 100, true, true });
                                    }
                                }
                            }
                            PerformClick(Kxp_ButtonIndexFieldChanged);
                        }
                    }

                    // Despeckle and thickness are applied only when the selected ribbon page is
                    // named "tabVrsCorrections"; the settings entry is clicked first, and each
                    // value is written only if its entry reports enabled.
                    if (-1 != despeckle || -1 != thickness)
                    {
                        if ("tabVrsCorrections" == GetPropertyValue(GetPropertyValue(Kxp_ValueRibbonSelectedTab), "Name").ToString())
                        {
                            PerformClick(Kxp_ButtonVRSCorrectionsSettings);
                            if (-1 != despeckle && IsEnabled(Kxp_ValueVRSDespeckle))
                            {
                                SetStringValue(Kxp_ValueVRSDespeckle, despeckle.ToString());
                            }
                            if (-1 != thickness && IsEnabled(Kxp_ValueVRSThickness))
                            {
                                SetStringValue(Kxp_ValueVRSThickness, thickness.ToString());
                            }
                        }
                    }

                    // An unknown profile is detected by reading the value back: if it is empty
                    // after the write, the previous profile is written back and the command fails.
                    if (0 < scanProfile.Length)
                    {
                        string previousProfile = GetStringValue(Kxp_ValueScanProfile);
                        SetStringValue(Kxp_ValueScanProfile, scanProfile);
                        if (string.IsNullOrEmpty(GetStringValue(Kxp_ValueScanProfile)))
                        {
                            SetStringValue(Kxp_ValueScanProfile, previousProfile);
                            return CommandError.ScanProfileNotFound;
                        }
                    }

                    // Scan actions 1 and 2 click stop, 3 and 4 scan one, and 5 and 6 scan all; 0
                    // means no click, which is unambiguous because no scan entry sits at index 0.
                    int scanButton = 0;
                    switch (scanAction)
                    {
                        case 1:
                        case 2:
                            scanButton = Kxp_ButtonScanStop;
                            break;
                        case 3:
                        case 4:
                            scanButton = Kxp_ButtonScanOne;
                            break;
                        case 5:
                        case 6:
                            scanButton = Kxp_ButtonScanAll;
                            break;
                    }
                    if (0 < scanButton)
                    {
                        PerformClick(scanButton);
                    }

                    // Export is the last step and comes after any scan click.
                    if (export)
                    {
                        PerformClick(Kxp_ButtonBatchExport);
                    }
                }
            }
            return CommandError.Succeeded;
        }

        /// <summary>
        /// Follows the Win32 COPYDATASTRUCT layout field for field; Sequential layout keeps that
        /// order when WndProc marshals it from lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Integer replies to a "03" command; 0 means the script ran to its end or took the close
        /// path.
        /// </summary>
        private enum CommandError
        {
            Succeeded = 0,
            ActivationCodeExpired = 10,
            DemonstrationModeNotAllowed = 11,
            HardwareKeyNotHandled = 12,
            ExpressIsScanning = 13,
            BackGroundExportRequired = 14,
            JobNotFound = 15,
            BatchExists = 16,
            BatchExistsAndOpened = 17,
            BatchNotFound = 18,
            ScanProfileNotFound = 19,
            AutoResolveOutOfPaperForbidden = 20,
            NotCurrentJob = 21,
            ExportFailed = 22
        }
    }
}
