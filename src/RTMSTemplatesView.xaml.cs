/*
 * Shows a grid of templates merged from a database table and a local folder tree, and copies
 * templates between the two. WindowLoaded reads the database rows first. It then walks the local
 * directory and matches each file to a row by relative path, adding rows for files the database
 * lacks, and finally sorts the shared m_TemplateView list and binds it to the grid. Button
 * handlers pick rows from that list by check state, search visibility, status and dates, confirm
 * with the user, and hand the rows to a worker task that uploads, downloads or deletes them one at
 * a time. Workers report through SetStatus and refresh the grid through the dispatcher.
 * AppState.m_bWritesEnabled, set by ShowWriteControls, decides whether rows open read-only or
 * editable.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Input;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.IO;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Diagnostics;

namespace RtmsTemplateMgr
{
	public partial class RTMSTemplatesView : UserControl, INotifyPropertyChanged 
	{
		/// <summary>
		/// Filled by LoadData, read by every selection query and bound as the grid's ItemsSource;
		/// worker tasks change its items and then refresh the grid through the dispatcher.
		/// </summary>
		private List<TemplateTable> m_TemplateView = new List<TemplateTable>();
        /// <summary>
        /// Counts only rows read from the database; local-only rows added afterwards by
        /// LoadLocalFiles are not included.
        /// </summary>
        private int m_CloudTemplateCount;
        /// <summary>
        /// Set by SetStatus before each item is processed, so the error messages in the worker
        /// methods can name the item that failed.
        /// </summary>
        private string m_StatusText;
        /// <summary>
        /// Starts collapsed; WindowLoaded makes it visible when the database connection is open.
        /// </summary>
        private Visibility _OfflineVisibility = System.Windows.Visibility.Collapsed;
        public Visibility OfflineVisibility
        {
            get => _OfflineVisibility;
            set => SetProperty(ref _OfflineVisibility, value);
        }
        /// <summary>
        /// Changed together with the write flag in ShowWriteControls, so write-only controls appear
        /// exactly when writes are enabled.
        /// </summary>
        private Visibility _UpdateCloudVisibility = System.Windows.Visibility.Collapsed;
        public Visibility UpdateCloudVisibility
        {
            get => _UpdateCloudVisibility;
            set => SetProperty(ref _UpdateCloudVisibility, value);
        }

        /// <summary>
        /// Always the opposite of OfflineVisibility: visible only while the connection is not open.
        /// </summary>
        private Visibility _ConnectToDBVisibility;
        public Visibility ConnectToDBVisibility
        {
            get => _ConnectToDBVisibility;
            set => SetProperty(ref _ConnectToDBVisibility, value);
        }


        public RTMSTemplatesView()
		{
			InitializeComponent();
			// The view is its own binding source, so XAML bindings find the visibility properties,
			// and SetProperty's PropertyChanged events update them.
			this.DataContext = this;
		}

		/// <summary>
		/// Order matters here: writes are turned off and data is loaded before RevBox reads
		/// m_CloudTemplateCount, and the list is sorted before the grid is bound.
		/// </summary>
		public void WindowLoaded()
		{
            Status.Text = "";
            OpenInRTMSButton.Visibility = AppState.IsRTMSMode ? Visibility.Visible : Visibility.Collapsed;
            OfflineVisibility = AppState.m_DbConnection.State == ConnectionState.Open ? Visibility.Visible : Visibility.Collapsed;
            ConnectToDBVisibility = AppState.m_DbConnection.State == ConnectionState.Open ? Visibility.Collapsed : Visibility.Visible;
            // Each load starts with writes disabled, so rows open read-only until the write
            // controls are turned on again.
            ShowWriteControls(false);
            Logger.Log("before load template data ");
            LoadData();
            Logger.Log("after load template data ");
            RevBox.Text = "RaldaVo Rev:\n" + AppState.m_PdbRev + "\n" + AppState.m_PdbRevDate.ToString() + "\n\n" +
							   "RTMS Rev:\n" + AppState.m_RtmsRev + "\n" + AppState.m_RtmsRevDate.ToString() + "\n\n" +
							   "Number of cloud templates: " + m_CloudTemplateCount.ToString();
            // Sorts by m_IntMinRtmsLocal descending, then by file path ascending. For example, a
            // row with 5 comes before a row with 3, and two rows with 5 are ordered "A\x" before
            // "B\y".
            m_TemplateView.Sort(delegate (TemplateTable x, TemplateTable y)
            {
	            int ret = y.m_IntMinRtmsLocal.CompareTo(x.m_IntMinRtmsLocal);
	            if (ret == 0)
		            ret = x.m_FilePath.CompareTo(y.m_FilePath);
				return ret;
            });
            UpdateGrid();
            // Only sets the column's arrow to match the order the sort above produced; it does not
            // sort anything itself.
            MinRTMSColumnLocal.SortDirection = System.ComponentModel.ListSortDirection.Descending;
            Logger.Log("after update template grid ");
        }

		/// <summary>
		/// Walks up the visual tree from the clicked control to the DataGridRow that contains it.
		/// It then shows that row's change log in a modal window, which is read-only unless writes
		/// are enabled.
		/// </summary>
		protected void ShowChangeLog(object sender, RoutedEventArgs e)
		{
			Visual visual = sender as Visual;
			while (visual != null)
			{

				if (visual is DataGridRow row)
				{
					if (row.DataContext is TemplateTable TempRow)
					{
						// Open window
						ChangeLogWindow win = new ChangeLogWindow(TempRow.m_ChangeLog, !AppState.m_bWritesEnabled);
						win.ShowDialog();

						// In read-only mode the loop is left without copying text back; with
						// writes enabled, the window's text replaces the row's in-memory change
						// log.
						if (!AppState.m_bWritesEnabled)
							break;
						// Get text from window
						TempRow.m_ChangeLog = win.ChangeLogText;
						return;
					}
				}
				
				visual = (Visual)VisualTreeHelper.GetParent(visual);
			}
		}

		/// <summary>
		/// Finds the row the same way ShowChangeLog does. With writes enabled, the user can edit
		/// the PDF URL, test it, store it on the matching row and optionally upload that row.
		/// Otherwise the stored link is simply opened.
		/// </summary>
		protected void ShowReport(object sender, RoutedEventArgs e)
		{

			Visual visual = sender as Visual;
			while (visual != null)
			{
				if (visual is DataGridRow)
				{
					object item = ((DataGridRow)visual).DataContext;
					if (item is TemplateTable TempRow) {
						if (AppState.m_bWritesEnabled) {
							string path = TempRow.m_PdfLocation;
							if (string.IsNullOrWhiteSpace(path)) {
								// A blank path can be replaced by a generated default built from
								// the folder and name, with spaces turned into underscores. For
								// example, folder "Folder A" and name "Model 1" become the
								// segments "Folder_A" and "Model_1".
								if (MessageBox.Show("Path empty. Generate Default?", "Path Empty", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
									path = string.Format("https://downloads.example/download/PDF/RTMSTemplates/{0}/{1}.pdf", TempRow.m_Path.Replace(" ", "_"), TempRow.m_Name.Replace(" ", "_"));
							}
							InputBox ib = new InputBox("URL:", "PDF Location", path);
							// Cancelling the input box leaves the loop, so neither the test nor
							// the save happens.
							if (!ib.ShowDialog())
								break;
							if (MessageBox.Show("Test link?", "Test?", MessageBoxButton.YesNo) == MessageBoxResult.Yes ) {
								try {
									OpenPdfLink(ib.GetUserText());
								}
								catch (Exception) {
									Logger.Log("ERROR: The selected PDF could not be opened");
									MessageBox.Show("ERROR: The selected PDF could not be opened");
								}
							}

							// The new URL is stored on the first list row whose file path matches
							// the clicked row.
							TemplateTable tableRow = m_TemplateView.Find(x => x.m_FilePath == TempRow.m_FilePath);
							if (tableRow != null) {
								tableRow.m_PdfLocation = ib.GetUserText();
								if (MessageBox.Show("Do you want to update the Cloud with this template?", "Update Cloud", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
									var updateList = new List<TemplateTable>();
									updateList.Add(tableRow);
									// A one-item list goes to the same worker routine as bulk
									// uploads, keeping the UI responsive while it runs.
									Task.Factory.StartNew(() => SetCloudFromList(updateList));
								}
							}
						}
						else {
							try {
								OpenPdfLink(TempRow.m_PdfLocation);
							}
							catch (Exception) {
								Logger.Log("ERROR: The selected PDF could not be opened");
								MessageBox.Show("ERROR: The selected PDF could not be opened");
							}
						}
						return;
					}
				}
				visual = (Visual)VisualTreeHelper.GetParent(visual);
			}
		}

		/// <summary>
		/// Only absolute http or https URIs are accepted; anything else throws ArgumentException.
		/// Callers therefore show one error for bad links and for launch failures alike.
		/// Process.Start hands the URL to the system's default handler.
		/// </summary>
		private static void OpenPdfLink(string location)
		{
			if (!Uri.TryCreate(location, UriKind.Absolute, out Uri uri) ||
				(uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
				throw new ArgumentException("The PDF location is not a web link.", nameof(location));
			Process.Start(uri.AbsoluteUri);
		}

		/// <summary>
		/// Database rows must load before local files, because LoadLocalFiles matches each file to
		/// an existing row by path and adds a row only when none matches.
		/// </summary>
		private void LoadData()
		{
			WaitCursor(true);
			// Load template data from cloud
			m_TemplateView.Clear();
			LoadCloudFiles();
            Logger.Log("after load cloud templates");
            // Load template data from local files
            LoadLocalFiles();
			Logger.Log("after load local templates");
			WaitCursor(false);
		}

		/// <summary>
		/// Called with false by WindowLoaded; the default true turns write mode on.
		/// </summary>
		public void ShowWriteControls(bool bFlag = true)
		{
            UpdateCloudVisibility = bFlag ? Visibility.Visible : Visibility.Collapsed;
			AppState.m_bWritesEnabled = bFlag;
		}
		/// <summary>
		/// Returns with an empty list and a zero count when the connection is not open. Columns are
		/// read by ordinal in SELECT order, which SequentialAccess requires to be ascending.
		/// </summary>
		private void LoadCloudFiles()
		{
			m_CloudTemplateCount = 0;
			m_TemplateView.Clear();
			if (AppState.m_DbConnection.State != ConnectionState.Open)
				return;

			SqlCommand command = new SqlCommand("SELECT FilePath,Name,ModDate,Size,MinRtms,ChangeLog,PDFLocation FROM Template order by FilePath", AppState.m_DbConnection);
			SqlDataReader Reader = command.ExecuteReader(CommandBehavior.SequentialAccess);
			try
			{
				while (Reader.Read())
				{
					TemplateTable TempRow = new TemplateTable();
					TempRow.m_FilePath = Reader.GetString(0).Trim();
					TempRow.m_Name = Reader.GetString(1).Trim();
					TempRow.m_ModDate = Reader.GetDateTime(2);
					TempRow.m_Size = Reader.GetString(3);
					TempRow.m_MinRtmsCloud = Reader.GetString(4);
					// Removes "\Name" from the file path to get the folder. For example,
					// "Folder\Model" with name "Model" gives "Folder".
					TempRow.m_Path = TempRow.m_FilePath.Replace('\\' + TempRow.m_Name, "");
					// The as-string casts turn DBNull in these optional columns into null instead
					// of throwing.
					TempRow.m_ChangeLog = Reader[5] as string;
					TempRow.m_PdfLocation = Reader[6] as string;
					m_TemplateView.Add(TempRow);
					m_CloudTemplateCount++;
				}
			}
			finally
			{
				// Closing in finally frees the shared connection for later commands, even when a
				// row fails to convert.
				Reader.Close();
			}

		}

		/// <summary>
		/// Local files that are later than their cloud copy, or not in the cloud. Rows without a
		/// local file are excluded.
		/// </summary>
		private void SetCloudFromNewer()
		{
			// Get the list of local files that need to be ammended to the cloud
			List<TemplateTable> UpdateList = m_TemplateView.Where(x => x.m_LocalModDate != DateTime.MinValue && !x.IsDateEqual() && !x.IsCloudNewer()).ToList();
			SetCloudFromList(UpdateList);
		}

		/// <summary>
		/// Runs on a worker task, so all UI work goes through the dispatcher. Any exception ends
		/// the batch at that item and is shown; later items are not sent, and the cursor is still
		/// reset.
		/// </summary>
		private void SetCloudFromList(List<TemplateTable> TempList)
		{
			WaitCursor(true);
			try
			{
				foreach (TemplateTable item in TempList)
				{
					SetStatus("Updating " + item.m_Name);
					// Each item is read from disk, given its local date as its stored date,
					// written to the database, and then has m_Template cleared so the loaded
					// template data is not kept.
					item.ReadFromDisk();

					// Update the template DateTime to match the file.
					// Doing it here, because the ReadFromDisk does some file manip that updates the file Date.
					item.m_ModDate = item.m_LocalModDate;
					item.InsertOrUpdate();
					item.m_Template = null;
					// The grid is refreshed after every item so progress shows one row at a time.
					Status.Dispatcher.Invoke(UpdateGrid);
				}
				SetStatus("");
				Status.Dispatcher.Invoke(UpdateGrid);
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
				MessageBox.Show("ERROR: " + m_StatusText + " failed.\n\n" + e.Message);
				SetStatus("");
			}
			// Placed outside the try, so the cursor is reset after both success and failure.
			WaitCursor(false);
		}

		/// <summary>
		/// Runs through the application dispatcher so worker tasks can call it; null restores the
		/// normal cursor.
		/// </summary>
		protected void WaitCursor(bool flag)
		{
            Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = flag ? Cursors.Wait : null;
            });
		}

		/// <summary>
		/// Deletes rows in list order through DeleteFromCloud. The first exception stops the
		/// remaining deletes, is logged and is shown with the failing item's name.
		/// </summary>
		private void DeleteCloudFromList(List<TemplateTable> TempList)
		{
			WaitCursor(true);
			try
			{
				foreach (TemplateTable item in TempList)
				{
					SetStatus("Deleting " + item.m_Name + "...");
					item.DeleteFromCloud();
					Status.Dispatcher.Invoke(UpdateGrid);
					SetStatus("");
					Status.Dispatcher.Invoke(UpdateGrid);
				}
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
				MessageBox.Show("ERROR: " + m_StatusText + " failed.\n\n" + e.Message);
				SetStatus("");
			}
			WaitCursor(false);
		}

		private void UpdateAllClick(object sender, RoutedEventArgs e)
		{
			// The rows to upload are chosen on the worker inside SetCloudFromNewer, not here.
			if (System.Windows.MessageBox.Show("Do you want to update the Cloud with all newer templates on the PC?", "Update Cloud", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
				Task.Factory.StartNew(SetCloudFromNewer);
		}

		private List<TemplateTable> GetSelected()
		{
			// Rows that are checked but hidden by the current search are left out.
			return m_TemplateView.Where(x => x.m_Check && x.m_Visible).ToList();
		}

		private void UpdateCloudCheckClick(object sender, RoutedEventArgs e)
		{
			List<TemplateTable> Sel = GetSelected();
			if (Sel.Count == 0)
			{
				MessageBox.Show("No templates selected.", "Update Cloud", MessageBoxButton.OK);
				return;
			}
			if (System.Windows.MessageBox.Show("Do you want to update the Cloud with the checked templates?", "Update Cloud", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				Task.Factory.StartNew(() => SetCloudFromList(Sel));
		}

		private void UpdateLocalWithNewerClick(object sender, RoutedEventArgs e)
		{
			// UpdateLocalWithNewer chooses the rows on the worker task.
			if (System.Windows.MessageBox.Show("Do you want to update the local PC with all templates in the cloud that do not exist or are newer than the template on the local PC?", "Update Local", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				Task.Factory.StartNew(UpdateLocalWithNewer);
		}

        private void UpdateLocalWithNewClick(object sender, RoutedEventArgs e)
		{
			if (System.Windows.MessageBox.Show("Do you want to update the local PC with all templates in the cloud that do not exist on the local PC?", "Update Local", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Selects rows with no local file, skipping rows whose status is "Too New".
                List<TemplateTable> Sel = m_TemplateView.Where(x => x.m_LocalModDate == DateTime.MinValue && x.m_Status != "Too New").ToList();
                Task.Factory.StartNew(() => UpdateLocalWithList(Sel));
            }
		}

		private void UpdateLocalWithCheckClick(object sender, RoutedEventArgs e)
		{
			// The same selection as GetSelected, minus rows whose status is "Too New".
			List<TemplateTable> Sel = m_TemplateView.Where(x => x.m_Check && x.m_Visible && x.m_Status != "Too New").ToList();
			if (Sel.Count == 0)
			{
				MessageBox.Show("No templates selected.", "Update Local", MessageBoxButton.OK);
				return;
			}

			if (System.Windows.MessageBox.Show("Do you want to update the local PC with all of the selected templates?", "Update Local", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				Task.Factory.StartNew(() => UpdateLocalWithList(Sel));
		}

		private void DeleteCloudCheckClick(object sender, RoutedEventArgs e)
		{
			// Rows with m_ModDate at MinValue exist only locally (LoadLocalFiles creates them that
			// way), so they cannot be deleted from the database.
			List<TemplateTable> Sel = m_TemplateView.Where(x => x.m_ModDate != DateTime.MinValue && x.m_Check && x.m_Visible).ToList();

			if (Sel.Count == 0)
			{
				MessageBox.Show("No templates selected.", "Delete Cloud", MessageBoxButton.OK);
				return;
			}

			if (System.Windows.MessageBox.Show("Do you want to remove the checked items from the cloud?", "Delete Cloud", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				if (System.Windows.MessageBox.Show("Are you sure you want to delete from the cloud?", "Delete Cloud", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
					Task.Factory.StartNew(() => DeleteCloudFromList(Sel));
		}

		private void UpdateLocalWithNewer()
		{
			// A row qualifies only if the stored copy is newer, its stored min RTMS is not empty,
			// and its status is not "Too New".
			List<TemplateTable> UpdateList = m_TemplateView.Where(x => x.IsCloudNewer() && x.m_MinRtmsCloud != "" && x.m_Status != "Too New").ToList();
			UpdateLocalWithList(UpdateList);
		}

		/// <summary>
		/// Downloads rows in list order; the first exception stops the remaining rows, is logged
		/// and is shown with the failing item's name.
		/// </summary>
		private void UpdateLocalWithList(List<TemplateTable> Sel)
		{
			WaitCursor(true);
			try
			{
				foreach (TemplateTable item in Sel)
				{
					SetStatus("Downloading " + item.m_Name);
					item.DownloadFromCloud();
					Status.Dispatcher.Invoke(UpdateGrid);
				}

				Status.Dispatcher.Invoke(UpdateGrid);
				SetStatus("");
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
				MessageBox.Show("ERROR: " + m_StatusText + " failed.\n\n" + e.Message);
				SetStatus("");
			}
			WaitCursor(false);
		}

        /// <summary>
        /// Must run on the UI thread. An empty status hides the text box; Hidden keeps its layout
        /// space.
        /// </summary>
        private void UpdateUI()
        {
            Status.Text = m_StatusText;
            Status.Visibility = (m_StatusText=="")? Visibility.Hidden : Visibility.Visible;
        }

		/// <summary>
		/// Clears ItemsSource, recomputes every row's m_Visible from the search box, then reassigns
		/// the list so the grid rebinds. It touches SearchBox and TmplGrid, so it must run on the
		/// UI thread; workers call it through Dispatcher.Invoke.
		/// </summary>
		public void UpdateGrid()
		{
			TmplGrid.Items.Refresh();
			TmplGrid.ItemsSource = "";
			UpdateTemplateFilters();
			TmplGrid.Items.Refresh();
			TmplGrid.ItemsSource = m_TemplateView;
		}


        /// <summary>
        /// Stores the text first so error messages can use it. Then it updates the UI directly on
        /// the UI thread, or blocks on Dispatcher.Invoke when called from a worker.
        /// </summary>
        private void SetStatus(string s) {
            m_StatusText = s;

            if (Status.Dispatcher.CheckAccess()) {
                UpdateUI();
                return;
            }

            Status.Dispatcher.Invoke(UpdateUI);
        }

		

		/// <summary>
		/// Any exception is logged and swallowed: files handled before it keep their rows, and
		/// later files are skipped.
		/// </summary>
		private void LoadLocalFiles()
		{
			try {
				List<string> Items = new List<string>();
				Logger.Log("Loading from " + AppState.m_TemplateDir);
				ReadLocalDir(AppState.m_TemplateDir, Items);
                Logger.Log("After ReadLocalDir");
				foreach (string item in Items)
				{
					Logger.Log("Loading " + item);
					// The key is the path relative to the template folder, passed through
					// AppState.Trim, and must equal a database FilePath to merge with that row.
					string FileKey = item.Replace(AppState.m_TemplateDir, "");
					FileKey = AppState.Trim(FileKey, 7);
					string[] sl = FileKey.Split('\\');

					if (sl.Count() >= 1)
					{
						TemplateTable TempRow = m_TemplateView.Find(x => x.m_FilePath == FileKey);
						// A new row's m_ModDate of MinValue marks it as local-only for the
						// selection queries.
						if (TempRow == null)
						{
							TempRow = new TemplateTable();
							TempRow.m_Name = sl[sl.Count() - 1];
							TempRow.m_FilePath = FileKey;
							TempRow.m_Path = FileKey.Replace("\\" + TempRow.m_Name, "");
							TempRow.m_ModDate = DateTime.MinValue;
							m_TemplateView.Add(TempRow);
						}
                        FileInfo fi = new FileInfo(item);
                        // Size in decimal megabytes; values below 0.1 MB are shown in kB. For
                        // example, 45,000 bytes gives 0.045, shown as "45.00kB", and 2,500,000
                        // bytes gives "2.50MB".
                        double fileSize = fi.Length / 1000000.0;
                        if (fileSize < 0.1)
                        {
                            fileSize *= 1000;
                            TempRow.m_LocalSize = fileSize.ToString("F2") + "kB";
                        }
                        else
                        {
                            TempRow.m_LocalSize = fileSize.ToString("F2") + "MB";
                        }

						// ReadMinRtms is called only while connected, with false when the local
						// min RTMS is blank.
						if (AppState.m_DbConnection.State == ConnectionState.Open) {
							if (TempRow.m_MinRtmsLocal.Trim() == "")
								TempRow.ReadMinRtms(false);
							else
								TempRow.ReadMinRtms();
						}
					}
				}
			}
			catch(Exception e) {
				Logger.Log(e.ToString());
			}
		}

		/// <summary>
		/// Depth-first: files matching the pattern in the folder are added first, then each
		/// subfolder is recursed into. An access error propagates to LoadLocalFiles and ends the
		/// whole scan.
		/// </summary>
		private void ReadLocalDir(string Path,List<string> Files)
		{
			foreach (string d in Directory.GetFiles(Path, "*.PdbXml").ToList())
			{
                        Logger.Log("item = " + d);
				Files.Add(d);
			}

			foreach (string d in Directory.GetDirectories(Path, "*.*").ToList())
			{
                        Logger.Log("item = " + d);
				ReadLocalDir(d, Files);
			}
		}

		/// <summary>
		/// The "Search..." placeholder shows every row. Other text is trimmed and matched
		/// case-insensitively as a substring of name, path, both min RTMS values and status. Blank
		/// text matches every row, because Contains("") is true.
		/// </summary>
		private void UpdateTemplateFilters()
        {
            if (SearchBox.Text == "Search...")
            {
                for (int i = 0; i < m_TemplateView.Count; i++)
                    m_TemplateView[i].m_Visible = true;
                return;
            }

            string Text = SearchBox.Text.ToLower().Trim();
			for (int i = 0; i < m_TemplateView.Count; i++)
			{
				string Name = m_TemplateView[i].m_Name.ToLower();
				string Path = m_TemplateView[i].m_Path.ToLower();
				string RtmsLocal = m_TemplateView[i].m_MinRtmsLocal.ToLower();
				string RtmsCloud = m_TemplateView[i].m_MinRtmsCloud.ToLower();
                string Status = m_TemplateView[i].m_Status.ToLower();

				if (Name.Contains(Text) || Path.Contains(Text) || RtmsLocal.Contains(Text) || RtmsCloud.Contains(Text) || Status.Contains(Text))
					m_TemplateView[i].m_Visible = true;
				else
					m_TemplateView[i].m_Visible = false;
			}
		}

		private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The placeholder text itself does not refilter; when focus clears it to "", the
			// filter runs with empty text and shows all rows.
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

		/// <summary>
		/// Requires exactly one selected row that has a local file. Its path is written to a
		/// current-user registry value and the main window is closed.
		/// </summary>
		private void OpenInRTMS(object sender,RoutedEventArgs e)
		{
			List<TemplateTable> EnumCheck = GetSelected();
			if (EnumCheck.Count == 1)
			{
				string FilePath = EnumCheck[0].m_FilePath;
				if (EnumCheck[0].m_LocalModDate == DateTime.MinValue)
				{
					System.Windows.MessageBox.Show("Download the template before opening in RTMS.");
					return;
				}

				RegistryKey subKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dalleno\RTMSTemplateMgr");
				subKey.SetValue("OpenInRTMSTemplate", FilePath);
				subKey.Close();
				AppState.m_MainWindow.Close();
			}
			else
			{
				System.Windows.MessageBox.Show("Select only one template to open in RTMS.");
			}
        }

        private void CheckBox_Column_Header_Checked(object sender, RoutedEventArgs e)
		{
            // Only visible rows are changed; rows hidden by the search keep their check state.
            m_TemplateView.ForEach(x => x.m_Check = x.m_Visible ? true : x.m_Check);
            UpdateGrid();
        }

        private void CheckBox_Column_Header_Unchecked(object sender, RoutedEventArgs e)
        {
            m_TemplateView.ForEach(x => x.m_Check = x.m_Visible ? false : x.m_Check);
            UpdateGrid();
        }

        /// <summary>
        /// Applies the clicked box's state to the rows in its binding group. Inactive rows are
        /// forced unchecked unless writes are enabled, and the warning appears only when the user
        /// tried to check one.
        /// </summary>
        private void m_Check_Click(object sender, RoutedEventArgs e)
		{
			CheckBox cb = e.Source as CheckBox;

			if (cb != null)
			{
				bool bIsChecked = cb.IsChecked.GetValueOrDefault();
                bool lTooNewTemplate = false;
				foreach (var item in cb.BindingGroup.Items)
				{
					TemplateTable TempRow = item as TemplateTable;
					if (TempRow != null) {
                        if (TempRow.IsActive() || AppState.m_bWritesEnabled) {
							TempRow.m_Check = bIsChecked;
							cb.IsChecked = TempRow.m_Check;
						}
						else {
                            lTooNewTemplate = true;
							TempRow.m_Check = false;
							cb.IsChecked = false;
						}
					}
				}
                if (lTooNewTemplate && bIsChecked)
                {
                    MessageBox.Show("This template is too new for your version of RTMS.\nPlease update your RaldaVo/RTMS.");
                }
			}
		}

		private void EnableWriteClick(object sender, RoutedEventArgs e)
		{
			AppState.m_MainWindow.EnableWriteClick(sender, e);
		}

		private void ExportListToCSVBtn_Click(object sender, RoutedEventArgs e)
		{
			try {
				SaveFileDialog dlg = new SaveFileDialog();
				dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				dlg.Filter = "csv files (*.csv)|*.csv";
				dlg.CheckFileExists = false;
				string dataOut;

				// ShowDialog returns a nullable bool, which is true only when the user confirms a
				// file.
				if ((bool)dlg.ShowDialog())
				{
					// Each field is quoted, so a comma in a name, folder or date stays inside its column.
					Func<string, string> Quote = s => "\"" + s?.Replace("\"", "\"\"") + "\"";
					// Every row is exported, whatever its check or filter state. Quote doubles
					// inner quotes and turns null into "", so He said "x" becomes "He said ""x""".
					// The PDF column is a bare Yes or No.
					dataOut = "MFR,Relay Model,Cloud Mod Date,Cloud Min RTMS,Cloud PDF?" + System.Environment.NewLine;
					for (int itmr = 0; itmr < m_TemplateView.Count; itmr++)
					{
						string tmpMFR = m_TemplateView[itmr].m_Path;
						string tmpModel = m_TemplateView[itmr].m_Name;
						string tmpDate = m_TemplateView[itmr].m_ModDate.ToString();
						string tmpMinRTMSCloud = m_TemplateView[itmr].m_MinRtmsCloud;
                        string tmpPDF = string.IsNullOrWhiteSpace(m_TemplateView[itmr].m_PdfLocation) ? "No" : "Yes";
						dataOut += Quote(tmpMFR) + ',' + Quote(tmpModel) + ',' + Quote(tmpDate) + ',' + Quote(tmpMinRTMSCloud) + ',' + tmpPDF + System.Environment.NewLine;
					}
					System.IO.File.WriteAllText(dlg.FileName, dataOut);
				}
			}
			catch(Exception ex) {
                Logger.Log(ex.Message);
                MessageBox.Show("An error occured while trying to export the list." + System.Environment.NewLine + "Make sure that the selected file is not open in" + System.Environment.NewLine + "another application and is not set to \"Read Only\"");
			}			
		}

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When the value equals the current one, it returns false and raises nothing. Otherwise it
        /// assigns the value, runs onChanged, raises PropertyChanged with the caller's property
        /// name and returns true.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "", Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Forwards to the main window's connect handler; this view does not reload by itself.
        /// </summary>
        public void ConnectToDBClick(object sender, RoutedEventArgs e) {
            AppState.m_MainWindow.ConnectToDBBtn_Click(sender, e);
        }
    }
}
