/*
 * Holds one link record for a WPF tree, exposed through ITreeItem and property-change
 * notifications, and stores it in the RtmsLinks table over the shared AppState.m_DbConnection.
 * Most setters go through SetProperty, which raises PropertyChanged only when the value actually
 * changes. InsertOrUpdate tries an INSERT keyed by m_LinkGuid first and falls back to an UPDATE
 * when the insert throws. DeleteFromCloud removes the row by the same key. SQL errors are shown in
 * message boxes rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using System.Windows;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace RtmsTemplateMgr
{
    public class RTMSLinksRow : ITreeItem, INotifyPropertyChanged
    {
        /// <summary>
        /// Plain auto-property: unlike the properties below, changing it raises no PropertyChanged,
        /// so bound views are not notified.
        /// </summary>
        public string m_Name { get; set; } = "";
        public string m_LinkGuid { get { return _m_LinkGuid; } 
            set { SetProperty(ref _m_LinkGuid, value); } }
        /// <summary>
        /// Each new row gets a fresh GUID string as its database key; CopyRowData leaves it
        /// unchanged, so a copy keeps its own identity.
        /// </summary>
        private string _m_LinkGuid = Guid.NewGuid().ToString();
        public string m_Link { get { return _m_Link; } 
            set { SetProperty(ref _m_Link, value); } }
        private string _m_Link = "";
        public string m_Description { get { return _m_Description; } 
            set { SetProperty(ref _m_Description, value); } }
        private string _m_Description = "";
        public string m_SortData { get { return _m_SortData; } 
            set { SetProperty(ref _m_SortData, value); } }
        /// <summary>
        /// Null by default, which Insert and Update send as DBNull.
        /// </summary>
        private string _m_SortData = null;
        public string m_Path { get { return _m_Path; } 
            set { SetProperty(ref _m_Path, value); } }
        private string _m_Path = null;

        public bool m_Visible { get; set; }
        public System.Windows.Visibility m_Visibility
        {
            get
            {
                if (m_Visible == false)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// With writes enabled the details are always shown. Otherwise they are hidden for a
        /// collapsed row and, for a visible row, follow the value last set.
        /// </summary>
        public Visibility m_DetailVisibility
        {
            get
            {
                if (AppState.m_bWritesEnabled == false)
                {
                    if (m_Visibility != Visibility.Visible)
                        return Visibility.Collapsed;

                    return _m_DetailVisibility;
                }
                else
                    return Visibility.Visible;
            }
            // The setter only stores and notifies; while writes are enabled the getter ignores the
            // stored value.
            set { SetProperty(ref _m_DetailVisibility, value); }
        }
        private Visibility _m_DetailVisibility = Visibility.Collapsed;


        public List<ITreeItem> m_Items { get { return _m_Items; } 
            set { SetProperty(ref _m_Items, value); } }
        private List<ITreeItem> _m_Items = new List<ITreeItem>();

        //-------------------------------------------------------------

        public RTMSLinksRow()
        {
            m_Visible = true;
        }

        /// <summary>
        /// Copies content fields only; m_LinkGuid, m_Items and m_Visible keep this row's own
        /// values.
        /// </summary>
        public void CopyRowData(RTMSLinksRow Src)
        {
            m_Name = Src.m_Name;
            m_Link = Src.m_Link;
            m_Description = Src.m_Description;
            m_SortData = Src.m_SortData;
            m_Path = Src.m_Path;
        }

        public bool IsActive()
        {
            return true;
        }
        //---------------------------------------------------------------

        public void InsertOrUpdate()
        {
            // Insert returns false on any SqlException, not only a duplicate key, and each such
            // failure leads to an UPDATE of the row with the same LinkGuid.
            if (Insert() == false)
            {
                Update();
            }
        }

        public bool Insert()
        {
            bool status = false;
            SqlCommand cmd = new SqlCommand("INSERT INTO RtmsLinks (LinkGuid,Name,Link,Description,SortData,Path) VALUES(@LinkGuid,@Name,@Link,@Description,@SortData,@Path)", AppState.m_DbConnection);
            // Zero means the command never times out.
            cmd.CommandTimeout = 0;
            cmd.Parameters.Add("@LinkGuid", SqlDbType.Char, 40).Value = m_LinkGuid;
            // Size -1 maps to nvarchar(max).
            cmd.Parameters.Add("@Name", SqlDbType.NVarChar, -1).Value = m_Name;
            // Null fields are sent as DBNull so the column stores NULL.
            cmd.Parameters.Add("@Link", SqlDbType.NVarChar, 265).Value = (object)m_Link ?? DBNull.Value;
            cmd.Parameters.Add("@Description", SqlDbType.NVarChar, -1).Value = (object)m_Description ?? DBNull.Value;
            cmd.Parameters.Add("@SortData", SqlDbType.NVarChar, 80).Value = (object)m_SortData ?? DBNull.Value;
            cmd.Parameters.Add("@Path", SqlDbType.NVarChar, -1).Value = (object)m_Path ?? DBNull.Value;

            try
            {
                cmd.ExecuteNonQuery();
                status = true;
            }
            catch (SqlException sqlEx)
            {
                foreach (SqlError err in sqlEx.Errors)
                {
                    // A primary-key violation means the row already exists, so the loop stops
                    // without a message and status stays false, letting InsertOrUpdate fall back
                    // to Update; errors listed before it are still shown.
                    if (err.Message.Contains("PRIMARY KEY"))
                        break;
                    MessageBox.Show(err.Message);
                }
            }


            return status;
        }

        public bool Update()
        {
            bool status = false;
            SqlCommand cmd = new SqlCommand("UPDATE RtmsLinks   Set Name = @Name, Link = @Link, Description = @Description, SortData = @SortData, Path = @Path WHERE LinkGuid = @LinkGuid", AppState.m_DbConnection);

            cmd.Parameters.Add("@LinkGuid", SqlDbType.Char, 40).Value = m_LinkGuid;
            cmd.Parameters.Add("@Name", SqlDbType.NVarChar, -1).Value = m_Name;
            cmd.Parameters.Add("@Link", SqlDbType.NVarChar, 265).Value = (object)m_Link ?? DBNull.Value;
            cmd.Parameters.Add("@Description", SqlDbType.NVarChar, -1).Value = (object)m_Description ?? DBNull.Value;
            cmd.Parameters.Add("@SortData", SqlDbType.NVarChar, 80).Value = (object)m_SortData ?? DBNull.Value;
            cmd.Parameters.Add("@Path", SqlDbType.NVarChar, -1).Value = (object)m_Path ?? DBNull.Value;
            cmd.CommandTimeout = 100;
            try
            {
                cmd.ExecuteNonQuery();
                // Reports success even when no row matches the LinkGuid, since the affected-row
                // count is not checked.
                status = true;
            }
            catch (SqlException sqlEx)
            {
                MessageBox.Show(sqlEx.Message);
            }

            return status;
        }

        internal void DeleteFromCloud()
        {
            SqlCommand cmd = new SqlCommand("DELETE FROM RtmsLinks where LinkGuid = @LinkGuid ", AppState.m_DbConnection);
            cmd.Parameters.Add("@LinkGuid", SqlDbType.Char, 40).Value = m_LinkGuid;
            cmd.CommandTimeout = 120;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SqlException sqlEx)
            {
                // Failure is only reported to the user; the caller gets no result.
                MessageBox.Show("Failed to delete " + m_Name + "\n\n" + sqlEx.Message);
            }
        }

        #region NotifyChangedHandling
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName]string propertyName = "",
            Action onChanged = null)
        {
            // Assigning the current value, e.g. setting m_Link from "a" to "a", returns false and
            // raises no event.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Copying the handler to a local keeps a concurrent unsubscribe from nulling it
            // between the check and the call.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion NotifyChangedHandling

    }
}
