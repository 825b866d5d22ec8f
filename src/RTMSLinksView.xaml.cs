/*
 * Shows the RtmsLinks table as a searchable tree of links, and lets the user edit, open, upload
 * and delete links when writes are enabled. WindowLoaded fills m_LinkTableRows from the shared
 * database connection through LoadData. UpdateGrid then filters, sorts and groups those same rows
 * into TreeFolder nodes by their bar-separated path for LinkTreeView. Uploads and deletes run on
 * background tasks, which send every status and grid change back to the UI dispatcher and end by
 * reloading the table. Status text, the wait cursor and the AppState write flag are reached from
 * both threads.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RtmsTemplateMgr
{
    /// <summary>
    /// Interaction logic for RTMSLinksView.xaml
    /// </summary>
    public partial class RTMSLinksView: UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set together with EditReadOnly and the AppState write flag by ShowWriteControls.
        /// </summary>
        public Visibility EditVis { get; set; } = Visibility.Collapsed;
        public bool EditReadOnly { get; set; } = true;
        /// <summary>
        /// Number of rows read from the database by the last LoadCloudData call, shown in RevBox.
        /// It does not count the blank row added for new entries.
        /// </summary>
        private int m_CloudLinkCount = 0;
        /// <summary>
        /// Text of the current operation. SetStatus writes it from any thread, and the error
        /// messages use it to name the step that failed.
        /// </summary>
        private string? m_StatusText;

        private Visibility _OfflineVisibility = Visibility.Collapsed;
        /// <summary>
        /// Goes through SetProperty so the bound element is notified. WindowLoaded makes it Visible
        /// when the database connection is open.
        /// </summary>
        public Visibility OfflineVisibility
        {
            get => _OfflineVisibility;
            set
            {
                SetProperty(ref _OfflineVisibility, value);
            }
        }
        private Visibility _UpdateCloudVisibility = Visibility.Collapsed;
        /// <summary>
        /// Bound visibility of the cloud update controls, switched by ShowWriteControls.
        /// </summary>
        public Visibility UpdateCloudVisibility
        {
            get => _UpdateCloudVisibility;
            set
            {
                SetProperty(ref _UpdateCloudVisibility, value);
            }
        }

        /// <summary>
        /// Every loaded link row, plus one empty row when writes are enabled. UpdateGrid sorts this
        /// list in place, and GetTree builds the tree from its visible entries.
        /// </summary>
        private List<RTMSLinksRow> m_LinkTableRows = new List<RTMSLinksRow>();
        public RTMSLinksView()
        {
            InitializeComponent();
           
            // The control binds to its own properties, such as OfflineVisibility.
            this.DataContext = this;
        }
        public void WindowLoaded()
        {
            Status.Text = "";
            OfflineVisibility = AppState.m_DbConnection.State == ConnectionState.Open ? Visibility.Visible : Visibility.Collapsed;

            // Starts read-only. ShowWriteControls(false) also clears the AppState write flag and
            // loads the rows.
            ShowWriteControls(false);

            Logger.Log("before load document data ");
            LoadData();
            Logger.Log("after load document data ");

            // The link count is read after LoadData, so it matches the rows just fetched.
            RevBox.Text = "PowerDB Rev:\n" + AppState.m_PdbRev + "\n" + AppState.m_PdbRevDate.ToString()
                + "\n\nRTMS Rev:\n" + AppState.m_RtmsRev + "\n" + AppState.m_RtmsRevDate.ToString()
                + "\n\nNumber of links: " + m_CloudLinkCount.ToString();

            UpdateGrid();
            Logger.Log("after update document grid ");
        }







        private void LoadData()
        {
            WaitCursor(true);
            m_LinkTableRows.Clear();
            LoadCloudData();
            // The empty row is appended after the database rows to give the user a row to fill in
            // for a new link. It exists only in write mode.
            if (AppState.m_bWritesEnabled)
                m_LinkTableRows.Add(new RTMSLinksRow());
            Logger.Log("after load cloud links");
            WaitCursor(false);
        }
        private void LoadCloudData()
        {
            // The count and list are reset first, so a closed connection leaves an empty table
            // with a count of zero instead of stale rows.
            m_CloudLinkCount = 0;
            m_LinkTableRows.Clear();
            if (AppState.m_DbConnection.State != ConnectionState.Open)
                return;
            SqlCommand cmd = new SqlCommand(@"SELECT LinkGuid,Name,Link,Description,SortData,Path FROM RtmsLinks order by SortData,Name", AppState.m_DbConnection);
            // SequentialAccess requires the columns to be read in order, and the loop reads them
            // from index 0 to 5.
            SqlDataReader sqlRead = cmd.ExecuteReader(CommandBehavior.SequentialAccess);
            try
            {
                while (sqlRead.Read())
                {
                    RTMSLinksRow row = new RTMSLinksRow();
                    // The first four columns are read with GetString, so each is expected to hold
                    // text. Trim strips surrounding spaces from each value.
                    row.m_LinkGuid = sqlRead.GetString(0).Trim();
                    row.m_Name = sqlRead.GetString(1).Trim();
                    row.m_Link = sqlRead.GetString(2).Trim();
                    row.m_Description = sqlRead.GetString(3).Trim();

                    // Reading through the indexer with "as string" turns a DBNull sort key or path
                    // into null. A null path later files the row at the top level of the tree.
                    row.m_SortData = sqlRead[4] as string;
                    if (row.m_SortData != null)
                        row.m_SortData = row.m_SortData.Trim();

                    row.m_Path = sqlRead[5] as string;
                    if (row.m_Path != null)
                        row.m_Path = row.m_Path.Trim();

                    m_LinkTableRows.Add(row);
                    m_CloudLinkCount++;
                }
            }
            finally
            {
                // Closing in finally releases the shared connection for the next command, even
                // when a read throws.
                sqlRead.Close();
            }
        }
        /// <summary>
        /// Runs on a background task started by UpdateLinkToCloud, so each grid refresh is sent to
        /// the UI thread while the database writes stay on the worker. Rows are inserted or updated
        /// in list order, and after the last one the status is cleared and the table is reloaded
        /// and redrawn. An exception stops the loop at the current row, which is then logged and
        /// reported.
        /// </summary>
        private void SetCloudFromList(List<RTMSLinksRow> TempList)
        {
            WaitCursor(true);

            try
            {
                foreach (RTMSLinksRow row in TempList)
                {
                    // Set before the write so that the message in the catch block can name this
                    // row.
                    SetStatus("Updating " + row.m_Name);
                    row.InsertOrUpdate();

                    this.Status.Dispatcher.Invoke(() => { UpdateGrid(); });

                }
                this.Status.Dispatcher.Invoke(() => { SetStatus(""); LoadData(); UpdateGrid(); });
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                MessageBox.Show("ERROR: " + m_StatusText + " failed.\n\n" + ex.Message);
                SetStatus("");
            }
            WaitCursor(false);
        }
        /// <summary>
        /// Same flow as SetCloudFromList, but calls DeleteFromCloud on each row. The final reload
        /// drops the deleted rows from the list and the tree.
        /// </summary>
        private void DeleteCloudFromList(List<RTMSLinksRow> TempList)
        {
            WaitCursor(true);
            try
            {
                foreach (RTMSLinksRow row in TempList)
                {
                    SetStatus("Deleting " + row.m_Name + "...");
                    row.DeleteFromCloud();
                    this.Status.Dispatcher.Invoke(() => { UpdateGrid(); });
                }
                this.Status.Dispatcher.Invoke(() => { SetStatus(""); LoadData(); UpdateGrid(); });
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                MessageBox.Show("ERROR: " + m_StatusText + " failed.\n\n" + ex.Message);
                SetStatus("");
            }
            WaitCursor(false);
        }
        /// <summary>
        /// Switches the editing controls and the application-wide write flag together. It then
        /// reloads, so the blank new-link row is added or dropped to match the new mode. Calling it
        /// with no argument enables writes.
        /// </summary>
        public void ShowWriteControls(bool bFlag = true)
        {
            Visibility vis = bFlag ? Visibility.Visible : Visibility.Collapsed;
            UpdateCloudVisibility = vis;
            EditVis = vis;
            EditReadOnly = !bFlag;
            AppState.m_bWritesEnabled = bFlag;
            LoadData();
        }
        protected void WaitCursor(bool flag)
        {
            // Runs on the application dispatcher because OverrideCursor belongs to the UI thread
            // and this method is also called from background tasks. Null restores the normal
            // cursors.
            Application.Current.Dispatcher.Invoke(delegate { Mouse.OverrideCursor = flag ? Cursors.Wait : null; });
        }
        /// <summary>
        /// Must run on the UI thread, which SetStatus arranges. An empty status hides the text
        /// block but keeps its layout space.
        /// </summary>
        private void UpdateUI()
        {
            Status.Text = m_StatusText;

            Status.Visibility = m_StatusText == "" ? Visibility.Hidden : Visibility.Visible;
        }
        /// <summary>
        /// Filters first so the m_Visible flags are current, then sorts the whole list in place and
        /// rebuilds the tree from it. The bound source is swapped out before the sort and replaced
        /// with a new tree afterwards.
        /// </summary>
        public void UpdateGrid()
        {
            LinkTreeView.Items.Refresh();
            LinkTreeView.ItemsSource = "";

            UpdateRowFilters();

            // Rows with a sort key come before rows without one, and keyed rows compare by key,
            // with ties falling back to the name. Example: keys "A" and "B" order by key, key "A"
            // against a null key gives -1 so the keyed row comes first, and two null keys compare
            // names.
            m_LinkTableRows.Sort((x, y) =>
            {
                int sort = 0;
                // A key made only of spaces is not empty. Against a row with a real key, neither
                // later branch applies, so the two rows are ordered by name.
                if (!string.IsNullOrWhiteSpace(y.m_SortData) && !string.IsNullOrWhiteSpace(x.m_SortData))
                    sort = x.m_SortData.CompareTo(y.m_SortData);
                else if (string.IsNullOrEmpty(y.m_SortData) && !string.IsNullOrEmpty(x.m_SortData))
                    sort = -1;
                else if (string.IsNullOrEmpty(x.m_SortData) && !string.IsNullOrEmpty(y.m_SortData))
                    sort = +1;

                if (sort == 0)
                    sort = x.m_Name.CompareTo(y.m_Name);
                // A blank name sorts after a named row whatever their keys, overriding the key
                // order.
                if (string.IsNullOrWhiteSpace(x.m_Name) && !string.IsNullOrWhiteSpace(y.m_Name))
                    sort = 1;
                if (string.IsNullOrWhiteSpace(y.m_Name) && !string.IsNullOrWhiteSpace(x.m_Name))
                    sort = -1;

                return sort;
            });
            LinkTreeView.Items.Refresh();
            LinkTreeView.ItemsSource = GetTree();

        }
        private void UpdateRowFilters()
        {
            // "Search..." is the placeholder the focus handlers put in an empty box. It means no
            // filter, so every row is shown.
            if (SearchBox.Text != "Search...")
            {
                string search = SearchBox.Text.ToLower().Trim();
                for (int i = 0; i < m_LinkTableRows.Count; i++)
                {
                    // Matching is a case-insensitive substring test on the name only, and a row
                    // with a null name stays visible under any search. Example: the text " Form "
                    // becomes "form" and matches "Order Form".
                    if (m_LinkTableRows[i].m_Name?.ToLower().Contains(search) ?? true)
                        m_LinkTableRows[i].m_Visible = true;
                    else
                        m_LinkTableRows[i].m_Visible = false;
                }
            }
            else
            {
                for (int i = 0; i < m_LinkTableRows.Count; i++)
                    m_LinkTableRows[i].m_Visible = true;
            }
        }
        /// <summary>
        /// Rows without a path go at the top level, and a path such as "Docs|Forms" places the row
        /// under a Docs folder holding a Forms folder. Folders are keyed by the accumulated path
        /// with a trailing bar ("Docs|", then "Docs|Forms|"). Rows sharing a prefix therefore share
        /// folder nodes, while a same-named folder under a different parent stays separate. Folders
        /// appear in the order the sorted rows first reach them.
        /// </summary>
        private List<ITreeItem> GetTree()
        {
            List<ITreeItem> parentItems = new List<ITreeItem>();
            Dictionary<string, ITreeItem> folders = new Dictionary<string, ITreeItem>();
            foreach (RTMSLinksRow row in m_LinkTableRows)
            {
                if (row.m_Visible == false)
                    continue;
                if (string.IsNullOrEmpty(row.m_Path))
                {
                    parentItems.Add(row);
                }
                else
                {
                    // An empty segment, as in "Docs||Forms", still creates a folder, with an empty
                    // name.
                    string[] pathItems = row.m_Path.Split('|');
                    string folderPath = "";
                    ITreeItem? parent = null;
                    foreach (string item in pathItems)
                    {
                        folderPath = folderPath + item + "|";
                        ITreeItem folder;
                        if (folders.TryGetValue(folderPath, out folder) == true)
                        {
                            parent = folder;
                        }
                        else
                        {
                            ITreeItem newFolder = new TreeFolder()
                            {
                                m_Name = item
                            };
                            if (parent == null)
                                parentItems.Add(newFolder);
                            else
                                parent.m_Items.Add(newFolder);
                            parent = newFolder;
                            folders.Add(folderPath, parent);
                        }
                    }
                    if (parent == null)
                        parentItems.Add(row);
                    else
                        parent.m_Items.Add(row);
                }
               
            }

            return parentItems;
        }
        private void SetStatus(string s)
        {
            m_StatusText = s;

            // Updates directly when already on the UI thread and otherwise waits on the
            // dispatcher, so background tasks can call it.
            if (Status.Dispatcher.CheckAccess())
                UpdateUI();
            else
                Status.Dispatcher.Invoke(UpdateUI);
        }
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips the regrid when the placeholder is put back on focus loss.
            if (SearchBox.Text != "Search...")
                UpdateGrid();
        }
        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (SearchBox.Text == "Search...")
                SearchBox.Text = "";
        }
        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (SearchBox.Text == "")
                SearchBox.Text = "Search...";
        }
        private void EnableWriteClick(object sender, RoutedEventArgs e)
        {
            // Passes the click to the main window handler of the same name.
            AppState.m_MainWindow.EnableWriteClick(sender, e);
        }
        protected void EditRowClick(object sender, RoutedEventArgs e)
        {
            if (!AppState.m_bWritesEnabled)
                return;
            RTMSLinksRow m = ((e?.Source as Button)?.DataContext) as RTMSLinksRow;
            if (m != null)
            {
                // The path is captured before the dialog so that a change made to the row during
                // editing can be detected afterwards.
                string? oldPath = m.m_Path;
                RTMSLinksViewEditRow win = new RTMSLinksViewEditRow(m)
                {
                    ShowInTaskbar = false,
                    Owner = Application.Current.MainWindow
                };
                if (win.ShowDialog().GetValueOrDefault() == true)
                {
                    // Only a path change is offered for upload here. If the user declines, the
                    // grid is still rebuilt so the row shows under its new folder.
                    if (oldPath != m.m_Path)
                        if (UpdateLinkToCloud(m) == false)
                            UpdateGrid();
                }
            }
        }
        protected void OpenLinkClick(object sender, RoutedEventArgs e)
        {
            RTMSLinksRow m = ((e?.Source as Button)?.DataContext) as RTMSLinksRow;
            if (m != null)
            {
                bool bOpen = true;
                if (AppState.m_bWritesEnabled)
                {
                    // In write mode the user may edit the URL first. The new value is kept on the
                    // row in memory and is not written to the database by this method.
                    InputBox input = new InputBox("URL:", "Link Location", m.m_Link, "Arial", 20);
                    if (input.ShowDialog())
                        m.m_Link = input.GetUserText();
                    bOpen = MessageBox.Show("Open link?", "Open?", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                }
                if (bOpen)
                {
                    bool bStarted = false;
                    // Only absolute http or https addresses are handed to the shell. A value with
                    // no scheme, a file path or any other scheme fails this check, and launch
                    // exceptions are swallowed; both cases end in the same error message.
                    if (Uri.TryCreate((m.m_Link ?? "").Trim(), UriKind.Absolute, out Uri? uri)
                        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                            bStarted = true;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (!bStarted)
                    {
                        Logger.Log("ERROR: The selected link could not be opened");
                        MessageBox.Show("ERROR: The selected link could not be opened");
                    }
                }
            }
        }
        private void DeleteLinkFromCloudClick(object sender, RoutedEventArgs e)
        {
            // Two confirmations guard the delete. The work then runs on a background task so the
            // UI stays responsive.
            if (MessageBox.Show("Do you want to remove this item from the cloud?", "Delete Cloud", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                if (MessageBox.Show("Are you sure you want to delete from the cloud?", "Delete Cloud", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    RTMSLinksRow m = ((e?.Source as Button)?.DataContext) as RTMSLinksRow;
                    if (m != null)
                    {
                        List<RTMSLinksRow> Sel = new List<RTMSLinksRow>();
                        Sel.Add(m);
                        System.Threading.Tasks.Task.Factory.StartNew(() => DeleteCloudFromList(Sel));
                    }
                }
            }

        }
        private void UpdateLinkToCloudClick(object sender, RoutedEventArgs e)
        {
            RTMSLinksRow? row = ((e?.Source as Button)?.DataContext) as RTMSLinksRow;
            UpdateLinkToCloud(row);
        }
        /// <summary>
        /// Returns true once the user agrees and the upload task is started, not when the upload
        /// finishes. It returns false for a null row or a declined prompt, which lets EditRowClick
        /// refresh the grid itself.
        /// </summary>
        private bool UpdateLinkToCloud(RTMSLinksRow? Row)
        {
            bool bUpdated = false;
            if (Row != null)
            {
                if (MessageBox.Show("Do you want to update the Cloud with this link?", "Update Cloud", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    List<RTMSLinksRow> Sel = new List<RTMSLinksRow>();
                    Sel.Add(Row);
                    System.Threading.Tasks.Task.Factory.StartNew(() => SetCloudFromList(Sel));
                    bUpdated = true;
                }
            }
            return bUpdated;
        }
        private void ExpandCollapseRowClick(object sender, RoutedEventArgs e)
        {
            RTMSLinksRow m = ((e?.Source as Button)?.DataContext) as RTMSLinksRow;
            if (m != null)
            {
                m.m_DetailVisibility = m.m_DetailVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Assigns the value and raises PropertyChanged only when it differs under the default
        /// equality comparer, and returns whether it changed. onChanged runs before the
        /// notification.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "", System.Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
