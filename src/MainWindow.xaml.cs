/*
 * Hosts three views: templates, documents and links. On load it reads the settings and the local
 * revisions, logging any failure in the revisions, then opens the database and has each view load,
 * whether or not the login worked. The connect button repeats the login and reloads the views only
 * when the login succeeds. Enabling writes shows each view's write controls and redraws the links
 * grid.
 */
using System;
using System.Data.SqlClient;
using System.Windows;

namespace RtmsTemplateMgr
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Title = "RTMS Template Manager " + AppState.m_Rev;
            // Stored in AppState as the program's main window.
            AppState.m_MainWindow = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AppState.LoadSettings();
            try
            {
                // Any exception here is only logged, so the database is still opened and the views
                // still load.
                AppState.GetLocalRevisions();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
            OpenDb();
            LoadViews();
        }

        /// <summary>
        /// Logs in with the User ID and Password of the connection string; a failure is reported
        /// by OpenDb and leaves the program offline.
        /// </summary>
        private bool OpenDb()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(AppState.m_DbConnectionStr);
            return AppState.OpenDb(builder.UserID, builder.Password);
        }

        private void LoadViews()
        {
            TemplatesView.WindowLoaded();
            DocumentsView.WindowLoaded();
            LinksView.WindowLoaded();
        }

        public void ConnectToDBBtn_Click(object sender, RoutedEventArgs e)
        {
            // The views are reloaded only after a successful login.
            if (OpenDb())
                LoadViews();
        }

        public void EnableWriteClick(object sender, RoutedEventArgs e)
        {
            TemplatesView.ShowWriteControls();
            DocumentsView.ShowWriteControls();
            LinksView.ShowWriteControls();
            LinksView.UpdateGrid();
        }
    }
}
