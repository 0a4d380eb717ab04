// Stand-in for one of the host application's message boxes (the receiver's windowType 1): its `buttons`
// and `message` fields are what the receiver finds by name. The host is a whole program that can't be had here.
using System;
using System.Windows.Forms;

namespace Host
{
    public class MessageContent
    {
        public MessageContent(string caption, string text)
        {
            Caption = caption;
            Text = text;
        }

        public string Caption { get; }
        public string Text { get; }
    }

    public class MessageBoxWindow : Form
    {
        public Button[] buttons = { new Button { Text = "OK" }, new Button { Text = "Cancel" } };
        public MessageContent message;

        public MessageBoxWindow(string caption, string text)
        {
            message = new MessageContent(caption, text);
            Text = caption;
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
            panel.Controls.Add(new Label { Text = text, AutoSize = true });
            for (int index = 0; index < buttons.Length; index++)
            {
                string line = string.Format("buttons[{0}] {1} clicked", index, buttons[index].Text);
                buttons[index].Click += (sender, e) => Log.Print(line);
                panel.Controls.Add(buttons[index]);
            }
            Controls.Add(panel);
        }
    }
}
