/*
 * Holds one template row for the grid. It pairs the cloud table Template's row for a FilePath with
 * the local .PdbXml file at the same path. m_Status weighs the cloud date against the file's write
 * time and checks the RTMS revision the cloud copy needs. An upload first reads the file into
 * m_Template with ReadFromDisk; Insert or Update then send it compressed through AddParameters. A
 * duplicate key on Insert gives no message, so InsertOrUpdate can fall back to Update. Successful
 * uploads, downloads and deletes copy or clear fields so that cloud and local values stay in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml;

namespace RtmsTemplateMgr
{
    /// <summary>
    /// One template: the cloud row of table Template, keyed by FilePath (e.g. "ABB\REF615"),
    /// merged with the local file AppState.m_TemplateDir + FilePath + ".PdbXml".
    /// </summary>
    public class TemplateTable : INotifyPropertyChanged
    {
        protected bool _Check = false;
        public bool m_Check
        {
            get => _Check;
            set
            {
                // A template whose cloud copy needs a newer RTMS can be checked only while writes
                // are enabled; otherwise any set stores false. PropertyChanged fires only when the
                // stored value really changes.
                if (IsActive() || AppState.m_bWritesEnabled)
                    SetProperty(ref _Check, value);
                else
                    SetProperty(ref _Check, false);
            }
        }
        public bool m_Visible { get; set; } = true;
        public string m_FilePath { get; set; }
        public string m_Name { get; set; }
        public string m_Path { get; set; }
        public string m_ChangeLog { get; set; }
        public string m_PdfLocation { get; set; }

        /// <summary>
        /// The cloud date; DateTime.MinValue when the template is not in the cloud.
        /// </summary>
        public DateTime m_ModDate { get; set; } = DateTime.MinValue;

        /// <summary>
        /// The local file's last write time; DateTime.MinValue when there is no local file.
        /// </summary>
        public DateTime m_LocalModDate
        {
            get
            {
                // The file is read again on every get, so the value follows the disk without the
                // row being reloaded.
                FileInfo fi = new FileInfo(LocalFile());
                return fi.Exists ? fi.LastWriteTime : DateTime.MinValue;
            }
        }
        public string m_Size { get; set; } = "";
        public string m_LocalSize { get; set; } = "";
        public string m_MinRtmsCloud { get; set; } = "";
        public string m_MinRtmsLocal { get; set; } = "";
        public int m_IntMinRtmsLocal => AppState.RtmsRevToInt(m_MinRtmsLocal);
        /// <summary>
        /// The raw bytes of the local file. It stays null until ReadFromDisk runs, and
        /// AddParameters compresses it for upload.
        /// </summary>
        public byte[]? m_Template = null;

        public string m_Status
        {
            get
            {
                // The checks run in this order, so a too-new template reads "Too New" whatever its
                // dates. A cloud date with no local file reads "Cloud", and dates that SameDate
                // treats as equal, such as 500 ms apart, read "Same".
                if (!IsActive())
                    return "Too New";
                if (m_ModDate == DateTime.MinValue)
                    return "Local";
                if (m_LocalModDate == DateTime.MinValue)
                    return "Cloud";
                if (IsDateEqual())
                    return "Same";
                if (IsCloudNewer())
                    return "Cloud Newer";
                return "Local Newer";
            }
        }

        /// <summary>
        /// False when the cloud copy needs a newer RTMS than the one installed.
        /// </summary>
        public bool IsActive()
        {
            return string.IsNullOrWhiteSpace(m_MinRtmsCloud) || AppState.RtmsRevToInt(m_MinRtmsCloud) <= AppState.m_IntRtmsRev;
        }

        public bool IsDateEqual()
        {
            return AppState.SameDate(m_ModDate, m_LocalModDate);
        }

        public bool IsCloudNewer()
        {
            // The !IsDateEqual guard keeps a cloud date only slightly later, e.g. by 500 ms, from
            // counting as newer.
            return m_ModDate > m_LocalModDate && !IsDateEqual();
        }

        private string LocalFile()
        {
            // m_TemplateDir ends with a separator, so the path is e.g. ...\RtmsTemplates\ +
            // ABB\REF615 + .PdbXml.
            return AppState.m_TemplateDir + m_FilePath + ".PdbXml";
        }

        /// <summary>
        /// Reads the MinRtms attribute of the local file's root element. Without it the old value
        /// stays when bKeep is true and is cleared otherwise.
        /// </summary>
        public void ReadMinRtms(bool bKeep = true)
        {
            // Any exception, such as malformed XML, is logged and leaves m_MinRtmsLocal as it was.
            try
            {
                using (XmlReader reader = XmlReader.Create(LocalFile()))
                {
                    // MoveToContent lands on the root element, so only the root's attribute is
                    // read and a MinRtms on a child element is ignored.
                    reader.MoveToContent();
                    string MinRtms = reader.GetAttribute("MinRtms");
                    if (MinRtms != null)
                        m_MinRtmsLocal = MinRtms;
                    else if (!bKeep)
                        m_MinRtmsLocal = "";
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }

        public void ReadFromDisk()
        {
            // File.ReadAllBytes throws when the file is missing; callers must handle that before
            // an upload.
            m_Template = File.ReadAllBytes(LocalFile());
        }

        public void InsertOrUpdate()
        {
            // Insert returns false on any SQL error, not only a duplicate key, so Update is tried
            // in either case.
            if (!Insert())
                Update();
        }

        public bool Insert()
        {
            bool bStatus = false;
            SqlCommand cmd = new SqlCommand("INSERT INTO Template (FilePath,Name,ModDate,Size,MinRtms,ChangeLog,PDFLocation,TemplateData) " +
            "VALUES(@FilePath,@Name,@ModDate,@Size,@MinRtms,@ChangeLog,@PDFLocation,@TemplateData)", AppState.m_DbConnection);
            // A CommandTimeout of 0 means no time limit, unlike the 100 seconds given to Update.
            cmd.CommandTimeout = 0;
            AddParameters(cmd);
            try
            {
                cmd.ExecuteNonQuery();
                // The cloud fields take the local values only after the row is written, so a
                // failed insert leaves the status unchanged.
                m_Size = m_LocalSize;
                m_MinRtmsCloud = m_MinRtmsLocal;
                bStatus = true;
            }
            catch (SqlException s)
            {
                foreach (SqlError e in s.Errors)
                {
                    // A primary key violation means the row already exists. The loop stops there
                    // without a message so that Update can follow; errors listed before it are
                    // still shown.
                    if (e.Message.Contains("PRIMARY KEY"))
                        break;
                    MessageBox.Show(e.Message);
                }
            }
            return bStatus;
        }

        public bool Update()
        {
            bool bStatus = false;
            SqlCommand cmd = new SqlCommand(@"UPDATE Template
        Set Name = @Name, ModDate = @ModDate, Size = @Size, MinRtms = @MinRtms, ChangeLog = @ChangeLog, PDFLocation = @PDFLocation, TemplateData = @TemplateData
        WHERE FilePath = @FilePath", AppState.m_DbConnection);
            cmd.CommandTimeout = 100;
            AddParameters(cmd);
            try
            {
                cmd.ExecuteNonQuery();
                m_Size = m_LocalSize;
                m_MinRtmsCloud = m_MinRtmsLocal;
                bStatus = true;
            }
            catch (SqlException s)
            {
                MessageBox.Show(s.Message);
            }
            return bStatus;
        }

        /// <summary>
        /// The template is stored compressed.
        /// </summary>
        private void AddParameters(SqlCommand cmd)
        {
            // Compressed with the same RTMSDocRow helpers that DownloadFromCloud uses to
            // decompress.
            byte[] data = RTMSDocRow.Compress(m_Template);
            cmd.Parameters.Add("@FilePath", SqlDbType.Char, 265).Value = m_FilePath;
            cmd.Parameters.Add("@Name", SqlDbType.Char, 80).Value = m_Name;
            cmd.Parameters.Add("@ModDate", SqlDbType.DateTime).Value = m_ModDate;
            // Size and MinRtms are sent from the local fields, which the success paths then copy
            // into the cloud fields.
            cmd.Parameters.Add("@Size", SqlDbType.NVarChar, 20).Value = m_LocalSize;
            cmd.Parameters.Add("@MinRtms", SqlDbType.NVarChar, 20).Value = m_MinRtmsLocal;
            // A null change log or PDF location is stored as SQL NULL; a size of -1 means
            // NVARCHAR(MAX).
            cmd.Parameters.Add("@ChangeLog", SqlDbType.NVarChar, -1).Value = (object?)m_ChangeLog ?? DBNull.Value;
            cmd.Parameters.Add("@PDFLocation", SqlDbType.NVarChar, 265).Value = (object?)m_PdfLocation ?? DBNull.Value;
            // The parameter size is set to the compressed length, so the whole array is sent.
            cmd.Parameters.Add("@TemplateData", SqlDbType.VarBinary, data.Length).Value = data;
        }

        internal void DeleteFromCloud()
        {
            SqlCommand cmd = new SqlCommand(@"DELETE FROM Template where FilePath = @FilePath ", AppState.m_DbConnection);
            cmd.Parameters.Add("@FilePath", SqlDbType.Char, 265).Value = m_FilePath;
            cmd.CommandTimeout = 120;
            try
            {
                cmd.ExecuteNonQuery();
                // With the cloud date back at MinValue, m_Status reads "Local", because that check
                // comes before the local-file check.
                m_ModDate = DateTime.MinValue;
                m_Size = "";
                m_MinRtmsCloud = "";
            }
            catch (SqlException s)
            {
                MessageBox.Show("Failed to delete " + m_Name + "\n\n" + s.Message);
            }
        }

        /// <summary>
        /// Writes the cloud copy to the local file and dates the file as the cloud row, so the
        /// row reads "Same".
        /// </summary>
        internal void DownloadFromCloud()
        {
            // Returns without doing anything while offline.
            if (AppState.m_DbConnection.State != ConnectionState.Open)
                return;
            SqlCommand cmd = new SqlCommand(@"SELECT TemplateData FROM Template where FilePath = @FilePath ", AppState.m_DbConnection);
            cmd.Parameters.Add("@FilePath", SqlDbType.Char, 265).Value = m_FilePath;
            byte[]? data = null;
            using (SqlDataReader sqlRead = cmd.ExecuteReader())
            {
                // If there is no row, or TemplateData is NULL, data stays null, and the method
                // returns without touching the file.
                if (sqlRead.Read())
                    data = sqlRead[0] as byte[];
            }
            if (data == null)
                return;

            string destFile = LocalFile();
            // Creates the subfolder, e.g. ABB, if it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(destFile));
            File.WriteAllBytes(destFile, RTMSDocRow.Decompress(data));
            File.SetLastWriteTime(destFile, m_ModDate);
            // The file now is the cloud copy, so the local fields take the cloud values.
            m_LocalSize = m_Size;
            m_MinRtmsLocal = m_MinRtmsCloud;
        }

        /// <summary>
        /// Returns false and raises nothing when the value is unchanged. Otherwise it stores the
        /// value, runs onChanged, and then raises PropertyChanged with the calling property's name,
        /// supplied by CallerMemberName.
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
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
