/*
 * A WPF dialog binds to a copy of a links row and writes the edits back into the caller's row only
 * when OK is pressed.
 */
using System.Windows;

namespace RtmsTemplateMgr
{
    public partial class RTMSLinksViewEditRow : Window
    {
        private RTMSLinksRow originalRow;
        private RTMSLinksRow editRow = new RTMSLinksRow();

        public RTMSLinksViewEditRow(RTMSLinksRow Row)
        {
            this.InitializeComponent();

            this.originalRow = Row;
            // Binding edits to a copy leaves the caller's row unchanged on cancel.
            this.editRow.CopyRowData(Row);

            this.DataContext = this.editRow;
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            this.originalRow.CopyRowData(editRow);

            this.DialogResult = true;
            this.Close();
        }
        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is never set here, so ShowDialog returns false.
            this.Close();
        }
    }
}
