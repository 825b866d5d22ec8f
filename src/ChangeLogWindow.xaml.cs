/*
 * Shows a change log in a text box that can be edited unless readOnly is set; the caller reads the
 * text back through ChangeLogText after the window closes.
 */
using System.Windows;

namespace RtmsTemplateMgr
{
    public partial class ChangeLogWindow : Window
    {
        public ChangeLogWindow(string changeLog, bool readOnly)
        {
            InitializeComponent();
            LogText.Text = changeLog;
            LogText.IsReadOnly = readOnly;
        }

        public string ChangeLogText
        {
            get { return LogText.Text; }
        }

        private void Close_Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
