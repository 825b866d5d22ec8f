/*
 * Shows one row per document found in the cloud table, on the local documents folder, or in both.
 * LoadData fills m_DocTableRows from the database first and then merges in the local files, and
 * WindowLoaded sorts the list before binding it to the grid. The toolbar handlers pick rows by
 * their sizes, check marks and filter flags, then hand them to SetCloudFromList,
 * UpdateLocalWithList or DeleteCloudFromList on a background task. Those workers report progress
 * through SetStatus and refresh the grid through the dispatcher, because they run off the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.ComponentModel;
 
namespace RtmsTemplateMgr
{
    //
    // Interaction logic for RTMSDocumentsView.xaml
    //
    public partial class RTMSDocumentsView : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every handler: LoadData fills it, UpdateRowFilters sets m_Visible on each row,
        /// and the grid binds to this same list in UpdateGrid.
        /// </summary>
        private List<RTMSDocRow> m_DocTableRows = new List<RTMSDocRow>();

        /// <summary>
        /// Counts only the rows read from the database, not the local-only rows added later, and is
        /// shown in RevBox.
        /// </summary>
        private int m_CloudDocCount;
        /// <summary>
        /// Last text passed to SetStatus; the workers' error messages read it back to name the step
        /// that failed, such as "Updating name".
        /// </summary>
        private string m_StatusText;

        /// <summary>
        /// Visible only while the database connection is open, and set opposite to
        /// ConnectToDBVisibility in WindowLoaded.
        /// </summary>
        private System.Windows.Visibility _OfflineVisibility = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility OfflineVisibility
        {
            get { return _OfflineVisibility; }
            set { SetProperty(ref _OfflineVisibility, value); }
        }

        private System.Windows.Visibility _UpdateCloudVisibility = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility UpdateCloudVisibility
        {
            get { return _UpdateCloudVisibility; }
            set { SetProperty(ref _UpdateCloudVisibility, value); }
        }

        private System.Windows.Visibility _ConnectToDBVisibility;
        public System.Windows.Visibility ConnectToDBVisibility
        {
            get { return _ConnectToDBVisibility; }
            set { SetProperty(ref _ConnectToDBVisibility, value); }
        }

        /// <summary>
        /// The control is its own DataContext, so XAML bindings resolve against the visibility
        /// properties declared here.
        /// </summary>
        public RTMSDocumentsView()
        {
            InitializeComponent();
            DataContext = this;
        }

        public void WindowLoaded()
        {
            Status.Text = "";

            // Both flags come from the connection state at load time, so exactly one of the
            // offline and connect controls is shown.
            OfflineVisibility = (AppState.m_DbConnection.State == ConnectionState.Open) ? Visibility.Visible : Visibility.Collapsed;
            ConnectToDBVisibility = (AppState.m_DbConnection.State == ConnectionState.Open) ? Visibility.Collapsed : Visibility.Visible;
            // Writes start disabled on every load, whatever state was set before.
            ShowWriteControls(false);

            Logger.Log("before load document data ");
            LoadData();
            Logger.Log("after load document data ");
            // m_CloudDocCount is valid here only because LoadData has just run.
            RevBox.Text = "PowerDB Rev:\n" + AppState.m_PdbRev + "\n" + AppState.m_PdbRevDate.ToString() + 
                        "\n\nRTMS Rev:\n" + AppState.m_RtmsRev + "\n" + AppState.m_RtmsRevDate.ToString() +
                        "\n\nNumber of cloud documents: " + m_CloudDocCount.ToString();
            // Rows are sorted by FilePath with string.CompareTo, which compares by the current
            // culture. Local-only rows appended after the cloud rows are merged into the order
            // here.
            m_DocTableRows.Sort(
                delegate(RTMSDocRow x, RTMSDocRow y)
                {
                    return x.m_FilePath.CompareTo(y.m_FilePath); }
                );

            UpdateGrid();
            Logger.Log("after update document grid ");

        }

        /// <summary>
        /// Returns whether the file exists, not whether it opened. A launch failure is reported but
        /// still returns true, so OpenDoc does not offer a download for it.
        /// </summary>
        protected bool OpenLocalDoc(string FileName)
        {
            bool bExists = false;
            if (System.IO.File.Exists(FileName))
            {
                bExists = true;
                try
                {
                    // Starts the file with its associated program.
                    System.Diagnostics.Process.Start(FileName);
                }
                catch (Exception)
                {
                    Logger.Log("ERROR: The selected document could not be opened");
                    MessageBox.Show("ERROR: The selected document could not be opened");
                }
            }
            return bExists;
        }
    
        /// <summary>
        /// The click can come from any element inside a row, so the loop climbs the visual tree
        /// until it reaches a DataGridRow whose DataContext is a document row.
        /// </summary>
        protected void OpenDoc(Object sender, RoutedEventArgs e)
        {
            Visual v = sender as Visual;

            while (v != null)
            {
                DataGridRow r = v as DataGridRow;
                if (r != null)
                {
                    RTMSDocRow doc = r.DataContext as RTMSDocRow;
                    if (doc != null)
                    {
                        // m_FilePath is relative to the documents folder, such as "Forms\a.docx",
                        // so it is appended straight to m_RtmsDocsDir.
                        string FileName = AppState.m_RtmsDocsDir + doc.m_FilePath;

                        if (!OpenLocalDoc(FileName))
                        {
                            if (MessageBox.Show("Download the file to open it?", "Update Local", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            {
                                List<RTMSDocRow> updateList = new List<RTMSDocRow>();
                                updateList.Add(doc);
                                // The download and the second open run in order on the same
                                // background task, so the file is opened only after
                                // UpdateLocalWithList returns.
                                Task.Factory.StartNew(() =>
                                {
                                    UpdateLocalWithList(updateList);
                                    OpenLocalDoc(FileName);
                                });

                            }                            
                        }
                        // Stops at the first row with a document, so outer rows are never
                        // examined.
                        break;
                    }
                }
                v = VisualTreeHelper.GetParent(v) as Visual;
            }
        }

        private void LoadData()
        {
            WaitCursor(true);
            m_DocTableRows.Clear();
            // Order matters: cloud rows must exist first so LoadLocalFiles can find them by
            // FilePath and set their local size instead of adding duplicates.
            LoadCloudFiles();
            Logger.Log("after load cloud documents");
            LoadLocalFiles();
            Logger.Log("after load local documents");
        
            WaitCursor(false);
        }

        /// <summary>
        /// Besides the grid controls, this sets the global AppState.m_bWritesEnabled, which
        /// m_Check_Checked reads to allow checking any row.
        /// </summary>
        public void ShowWriteControls(bool bFlag = true)
        {
            UpdateCloudVisibility = bFlag ? Visibility.Visible : Visibility.Collapsed;
            AppState.m_bWritesEnabled = bFlag;
            m_DescriptionColumn.IsReadOnly = !bFlag;
            m_LanguageColumn.IsReadOnly = !bFlag;
        }

        private void LoadCloudFiles()
        {
            m_CloudDocCount = 0;
            // When the connection is closed the method leaves an empty list and a count of zero,
            // and LoadLocalFiles then adds every local file as a new row.
            m_DocTableRows.Clear();

            if (AppState.m_DbConnection.State != ConnectionState.Open)
                return;

            string SQL = "SELECT FilePath,Name,Language,Description,Size FROM RtmsDoc order by FilePath";
            SqlCommand cmd = new SqlCommand(SQL, AppState.m_DbConnection);
            // With CommandBehavior.SequentialAccess, columns must be read in ordinal order, so the
            // GetString and GetInt64 calls below keep the order 0 to 4.
            SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess);
            try
            {
                while (reader.Read())
                {
                    RTMSDocRow r = new RTMSDocRow();

                    r.m_FilePath = reader.GetString(0).Trim();
                    r.m_Name = reader.GetString(1).Trim();
                    r.m_Language = reader.GetString(2).Trim();
                    r.m_Description = reader.GetString(3).Trim();
                    r.m_Size = reader.GetInt64(4);
                    // Derives the folder part of FilePath. For FilePath "Forms\Relay\a.docx" and
                    // Name "a.docx", the first Replace gives "Forms\Relay". For a top-level
                    // "a.docx" it leaves the text unchanged, and the second Replace gives "".
                    r.m_Path = r.m_FilePath.Replace("\\" + r.m_Name, "");
                    r.m_Path = r.m_Path.Replace(r.m_Name, "");

                    m_DocTableRows.Add(r);
                    m_CloudDocCount++;
                }
            }
            finally
            {
                // The reader is closed even when a read throws, which frees the shared connection
                // for the next command.
                reader.Close();
            }
        }

        private void SetCloudFromList(List<RTMSDocRow> TempList)
        {
            // Runs on a background task. WaitCursor and SetStatus marshal to the UI thread, and
            // grid refreshes go through Status.Dispatcher.
            WaitCursor(true);
            // An exception ends the loop at that document and is shown; later documents are
            // skipped. The wait cursor is still restored after the catch.
            try
            {
                foreach (RTMSDocRow doc in TempList)
                {
                    SetStatus("Updating " + doc.m_Name);
                    // Each document is loaded from disk, written to the database, then m_DocData
                    // is set to null so the row no longer keeps the file contents.
                    doc.ReadFromDisk();
                    doc.InsertOrUpdate();
                    doc.m_DocData = null;
                    Status.Dispatcher.Invoke(UpdateGrid);
                }
                SetStatus("");
                // A final refresh after the loop keeps the grid current even when the list was
                // empty.
                Status.Dispatcher.Invoke(UpdateGrid);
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
        /// Dispatches to the application's UI thread so the background workers can call it. Passing
        /// null clears the override and restores normal cursors.
        /// </summary>
        protected void WaitCursor(bool flag)
        {
            App.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor =  (flag) ? System.Windows.Input.Cursors.Wait : null;
            });
        }

        private void DeleteCloudFromList(List<RTMSDocRow> TempList)
        {
            // Same pattern as SetCloudFromList. The first exception stops the loop, later
            // documents are skipped, and the cursor is still restored.
            WaitCursor(true);
            try
            {
                foreach (RTMSDocRow doc in TempList)
                {
                    SetStatus("Deleting " + doc.m_Name + "...");
                    doc.DeleteFromCloud();
                    Status.Dispatcher.Invoke(UpdateGrid);
                    SetStatus("");
                    Status.Dispatcher.Invoke(UpdateGrid);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                MessageBox.Show("ERROR: " + m_StatusText + " failed.\n\n" + ex.Message);
                SetStatus("");
            }
            WaitCursor(false);
        }

        private void UpdateCloudCheckClick(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Do you want to update the Cloud with the checked documents?", "Update Cloud", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Picks checked rows whose m_LocalSize is zero or more, which LoadLocalFiles sets
                // only for files found on disk. Unlike the download and delete selections, this
                // one does not require m_Visible.
                List<RTMSDocRow> Sel = m_DocTableRows.Where(x => x.m_LocalSize >= 0 && x.m_Check).ToList();

                // The list is built on the UI thread before the task starts, so the worker gets a
                // fixed snapshot of the selection.
                Task.Factory.StartNew(() =>
                {
                    SetCloudFromList(Sel);
                });
            }
        }

        private void UpdateCloudMissingClick(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Do you want to update the Cloud with the missing documents?", "Update Cloud", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Picks rows that exist locally but have a negative cloud size, meaning they were
                // not among the rows read from the database.
                List<RTMSDocRow> Sel = m_DocTableRows.Where(x => x.m_LocalSize >= 0 && x.m_Size < 0).ToList();

                Task.Factory.StartNew(() =>
                {
                    SetCloudFromList(Sel);
                });
            }
        }

        private void UpdateLocalFromCloud(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Do you want to update the local PC with all documents in the cloud?", "Update Local", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Every row with a cloud size of zero or more is downloaded, checked or not and
                // filtered or not.
                List<RTMSDocRow> Sel = m_DocTableRows.Where(x => x.m_Size >= 0).ToList();

                Task.Factory.StartNew(() =>
                {
                    UpdateLocalWithList(Sel);
                });
            }
        }

        private void UpdateLocalWithNewClick(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Do you want to update the local PC with all documents in the cloud that do not exist on the local PC?", "Update Local", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Picks rows whose m_LocalSize is still -1, that is, rows that LoadLocalFiles
                // never matched to a file on disk.
                List<RTMSDocRow> Sel = m_DocTableRows.Where(x => x.m_LocalSize == -1).ToList();

                Task.Factory.StartNew(() =>
                {
                    UpdateLocalWithList(Sel);
                });
            }
        }

        private void UpdateLocalWithCheckClick(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Do you want to update the local PC with all of the selected documents?", "Update Local", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Requires the row to be in the cloud, checked and passing the current search
                // filter. Checked rows hidden by the filter are left out.
                List<RTMSDocRow> Sel = m_DocTableRows.Where(x => x.m_Size >= 0 && x.m_Check && x.m_Visible).ToList();

                Task.Factory.StartNew(() =>
                {
                    UpdateLocalWithList(Sel);
                });
            }
        }

        private void DeleteCloudCheckClick(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Do you want to remove the checked items from the cloud?", "Delete Cloud", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Two confirmations are needed before any delete. The selection uses the same
                // conditions as UpdateLocalWithCheckClick.
                if (MessageBox.Show("Are you sure you want to delete from the cloud?", "Delete Cloud", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    List<RTMSDocRow> Sel = m_DocTableRows.Where(x => x.m_Size >= 0 && x.m_Check && x.m_Visible).ToList();

                    Task.Factory.StartNew(() =>
                    {
                        DeleteCloudFromList(Sel);
                    });
                }
            }
        }

        /// <summary>
        /// Shared by the bulk download buttons and by OpenDoc's single-file download. The grid is
        /// refreshed after each document so progress shows row by row.
        /// </summary>
        private void UpdateLocalWithList(List<RTMSDocRow> Sel)
        {
            WaitCursor(true);
            try
            {
                foreach (RTMSDocRow doc in Sel)
                {
                    SetStatus("Downloading " + doc.m_Name);

                    doc.DownloadFromCloud();

                    Status.Dispatcher.Invoke(UpdateGrid);

                }
                Status.Dispatcher.Invoke(UpdateGrid);
                SetStatus("");
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                MessageBox.Show("ERROR: " + m_StatusText + " failed.\n\n" + ex.Message);
                SetStatus("");
            }
            WaitCursor(false);
        }

        private void UpdateUI()
        {
            // An empty status hides the text block. Hidden keeps its layout space, so the grid
            // does not shift.
            Status.Text = m_StatusText;
            Status.Visibility = (m_StatusText == "") ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Detaching and reattaching the ItemsSource around UpdateRowFilters makes the grid rebuild
        /// from the list's current rows and their new m_Visible flags. Callers on other threads
        /// must reach it through the dispatcher.
        /// </summary>
        public void UpdateGrid()
        {
            DocGrid.Items.Refresh();
            DocGrid.ItemsSource = "";
            UpdateRowFilters();
            DocGrid.Items.Refresh();
            DocGrid.ItemsSource = m_DocTableRows;
        }

        private void SetStatus(string s)
        {
            m_StatusText = s;
            // The background workers call this too, so the update runs directly on the UI thread
            // and otherwise through a blocking Invoke.
            if (Status.Dispatcher.CheckAccess())
            {
                UpdateUI();
            }
            else
            {
                Status.Dispatcher.Invoke(UpdateUI);
            }
        }

        private void LoadLocalFiles()
        {
            //  This function recursively iterates over all folders and files in the Local Documents folder
            //      It then adds/updates the m_DocTableRows
            //

            try
            {
                List<string> Files = new List<string>();
                Logger.Log("Loading from " + AppState.m_RtmsDocsDir);

                // Collects the full path of every file under the documents folder, including
                // subfolders, before any rows are matched.
                ReadLocalDir(AppState.m_RtmsDocsDir, Files);
                Logger.Log("After ReadLocalDir");

                foreach (string FullName in Files)
                {
                    Logger.Log("Loading " + FullName);
                    string Name = System.IO.Path.GetFileName(FullName);

                    // Builds the same relative key the database uses. With m_RtmsDocsDir
                    // "C:\Docs\" and file "C:\Docs\Forms\a.docx", DirName is "C:\Docs\Forms\",
                    // Path is "Forms\", and the key is "Forms\a.docx". A top-level file gives Path
                    // "" and key "a.docx".
                    string DirName = System.IO.Path.GetDirectoryName(FullName) + @"\";
                    string Path = DirName.Replace(AppState.m_RtmsDocsDir, "");
                    string fileKey = Path + Name;
                    // A matching cloud row only gets its local size set, while an unmatched file
                    // becomes a new row with no cloud fields filled.
                    RTMSDocRow Row = m_DocTableRows.Find((x) => { return x.m_FilePath == fileKey; });

                    if (Row == null)
                    {
                        Row = new RTMSDocRow();
                        Row.m_Name = Name;
                        Row.m_FilePath = fileKey;
                        Row.m_Path = Path;
                        m_DocTableRows.Add(Row);
                    }

                    FileInfo fi = new FileInfo(FullName);
                    Row.m_LocalSize = fi.Length;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed. Rows already merged stay, and the remaining
                // files are not processed.
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Walks depth first, adding a folder's files before descending into each subfolder in
        /// turn. Paths are added in full, as Directory.GetFiles returns them.
        /// </summary>
        private void ReadLocalDir(string Path, List<string> Files)
        {
            foreach (string item in Directory.GetFiles(Path, "*.*").ToList()) 
            {
                Logger.Log("item = " + item);
                Files.Add(item);
            }

            foreach (string item in Directory.GetDirectories(Path, "*.*").ToList()) 
            {
                Logger.Log("item = " + item);
                ReadLocalDir(item, Files);
            }
        }

        private void UpdateRowFilters()
        {
            // "Search..." is the placeholder set by SearchBox_LostFocus and means no filter is
            // applied, so every row becomes visible.
            if (SearchBox.Text != "Search...")
            {
                // Matching is a case-insensitive substring test on name, path, status and
                // language; description is not searched. For example, "relay" matches a row whose
                // path is "Forms\Relay".
                string s = SearchBox.Text.ToLower().Trim();
                for (int i = 0; i < m_DocTableRows.Count; i++)
                {
                    string name = (m_DocTableRows[i].m_Name).ToLower();
                    string path = (m_DocTableRows[i].m_Path).ToLower();
                    string language = (m_DocTableRows[i].m_Language).ToLower();
                    string status = (m_DocTableRows[i].m_Status).ToLower();

                    if (name.Contains(s) || path.Contains(s) || status.Contains(s) || language.Contains(s))
                        m_DocTableRows[i].m_Visible = true;
                    else
                        m_DocTableRows[i].m_Visible = false;
                }
            }
            else
            {
                for (int i = 0; i < m_DocTableRows.Count; i++)
                    m_DocTableRows[i].m_Visible = true;
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing the placeholder text does not refresh, so the grid keeps its last filter
            // while the focus handlers swap the placeholder in and out.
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

        private void CheckBox_Column_Header_Checked(object sender, RoutedEventArgs e)
        {
            // Checks every visible row and leaves the check state of filtered-out rows unchanged.
            m_DocTableRows.ForEach(x => x.m_Check = x.m_Visible || x.m_Check);
            UpdateGrid();
        }

        private void CheckBox_Column_Header_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecks every visible row, while filtered-out rows keep whatever check state they
            // had.
            m_DocTableRows.ForEach(x => x.m_Check = !x.m_Visible && x.m_Check);
            UpdateGrid();
        }

        private void m_Check_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox s = e.Source as CheckBox;
            if (s != null)
            {
                bool bStatus = s.IsChecked.GetValueOrDefault();

                bool bCheckFailed = false;
                // The row objects are taken from the checkbox's BindingGroup, and each one found
                // updates both the row and the box.
                foreach (object obj in s.BindingGroup.Items)
                {
                    RTMSDocRow item = obj as RTMSDocRow;

                    if (item != null)
                    {
                        // A row may be checked if IsActive() returns true or writes are enabled.
                        // Otherwise the box is forced back to unchecked.
                        if (item.IsActive() || AppState.m_bWritesEnabled)
                        {
                            item.m_Check = bStatus;
                            s.IsChecked = item.m_Check;
                        }
                        else
                        {
                            bCheckFailed = true;
                            s.IsChecked = false;
                        }
                    }
                }
                // The warning appears only when the user was trying to check a row and at least
                // one row was refused.
                if (bCheckFailed && bStatus)
                {
                    MessageBox.Show("This document is too new for your version of RTMS.\nPlease update your PowerDB/RTMS.");
                }
            }
        }

        private void m_Check_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox s = e.Source as CheckBox;
            if (s != null)
            {
                // The box's current value is copied back onto each bound row, so the row's m_Check
                // follows the checkbox.
                bool bStatus = s.IsChecked.GetValueOrDefault();

                foreach (object item in s.BindingGroup.Items)
                {
                    RTMSDocRow r = item as RTMSDocRow;

                    if (r != null)
                    {
                        r.m_Check = bStatus;
                        s.IsChecked = r.m_Check;
                    }
                }
            }
        }

        //      External interface

        private void EnableWriteClick(object sender, RoutedEventArgs e)
        {
            // Both handlers forward to the main window, so the write-enable and connect logic
            // lives in one place.
            AppState.m_MainWindow.EnableWriteClick(sender, e);
        }

        public void ConnectToDBClick(object sender, RoutedEventArgs e)
        {
            AppState.m_MainWindow.ConnectToDBBtn_Click(sender, e);
        }


        /// <summary>
        /// Returns false and raises nothing when the value is unchanged, which avoids redundant
        /// binding updates. Otherwise it stores the value, runs onChanged, then raises
        /// PropertyChanged under the caller's property name.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value,
        [CallerMemberName]string propertyName = "",
        Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();                

            OnPropertyChanged(propertyName);
            return true;
        }

        #region INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "") 

        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
