/*
 * Asks the user for a line of text. The caller builds the box with a prompt, a title and a
 * starting text, calls ShowDialog, and reads GetUserText only when it returns true.
 */
using System.Windows;
using System.Windows.Media;

namespace RtmsTemplateMgr
{
    public partial class InputBox : Window
    {
        public InputBox(string prompt, string title, string text)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            UserText.Text = text;
        }

        public InputBox(string prompt, string title, string text, string fontFamily, int fontSize) : this(prompt, title, text)
        {
            UserText.FontFamily = new FontFamily(fontFamily);
            UserText.FontSize = fontSize;
        }

        /// <summary>
        /// True when the user pressed OK.
        /// </summary>
        public new bool ShowDialog()
        {
            return base.ShowDialog() == true;
        }

        public string GetUserText()
        {
            return UserText.Text;
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog and makes base.ShowDialog return true;
            // closing the window any other way leaves it false.
            DialogResult = true;
        }
    }
}
