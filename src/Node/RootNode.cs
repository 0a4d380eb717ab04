/*
 * Wraps a window handle as a tree node, resolving it to a Windows Forms control on each Refresh.
 */
namespace Commander_Receiver.Node
{
    internal class RootNode : BaseNode
    {
        readonly System.IntPtr m_hWnd;

        public RootNode(System.IntPtr hWnd)
        {
            m_hWnd = hWnd;
            Refresh();
        }

        public override void Refresh()
        {
            // A handle with no associated control leaves Object null and shows (null) in the
            // label.
            var ctrl = System.Windows.Forms.Control.FromHandle(m_hWnd);
            Object = ctrl;
            Text = "Handle " + m_hWnd + " {" + (ctrl != null ? ctrl.ToString() : "(null)") + "}";
            Name = "";
        }
    }
}
