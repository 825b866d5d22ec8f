/*
 * Represents one document stored in the RtmsDoc table, keyed by its relative file path, alongside
 * a copy under the AppState documents folder. m_Size holds the stored size and m_LocalSize the
 * local size, with -1 meaning absent, and m_Status compares the two. Insert and Update send
 * whatever is in m_DocData, so ReadFromDisk must fill it first. Successful writes, downloads and
 * deletes adjust the sizes so the status follows. Every command uses the shared AppState
 * connection.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Linq;
using System;
using static System.Net.Mime.MediaTypeNames;

namespace RtmsTemplateMgr
{
    public class RTMSDocRow : INotifyPropertyChanged
    {
        public string? m_FilePath;
        protected bool _Check = false;
        public bool m_Check
        {
            get => _Check;
            set
            {
                // IsActive returns true, so the value is stored as given. The other branch would
                // force the box off.
                if(IsActive() || AppState.m_bWritesEnabled)
                    SetProperty(ref _Check, value);
                else
                    SetProperty(ref _Check, false);
            }
        }
        public string? m_Path { get; set; }
        public string? m_Name { get; set; }
        public bool IsActive() { return true; }
        /// <summary>
        /// Derived from the two sizes and never stored; the empty setter lets a two-way binding
        /// assign it without effect. Equal sizes give "Same", including both -1, a stored size of
        /// -1 gives "Local", and any other difference gives "Cloud". Example: m_Size -1 with
        /// m_LocalSize 500 gives "Local"; m_Size 500 with m_LocalSize 400 gives "Cloud".
        /// </summary>
        public string m_Status
        {
            get
            {
                string status = "";
                if (m_Size == m_LocalSize)
                    status = "Same";
                else if (m_Size == -1)
                    status = "Local";
                else
                    status = "Cloud";
                return status;
            }
            set { }
        }

        private string _m_Description = "";
        public string? m_Description
        {
            get => _m_Description; set
            {
                SetProperty(ref _m_Description, value);
            }
        }
        public string? m_Language { get; set; }
        public bool m_Visible { get; set; }
        /// <summary>
        /// -1 means no stored copy is known. It is set from m_LocalSize after a successful write
        /// and back to -1 after a delete.
        /// </summary>
        public long m_Size { get; set; } = -1;
        public long m_LocalSize { get; set; } = -1;
        /// <summary>
        /// File contents sent by Insert and Update, filled by ReadFromDisk.
        /// </summary>
        public byte[]? m_DocData = null;

        public RTMSDocRow()
        {
            m_Language = "AmericanEnglish";
            m_Visible = true;
        }
        /// <summary>
        /// An insert that fails with any SqlException, including a primary key clash for an
        /// existing FilePath, is followed by an update of the row with that path.
        /// </summary>
        public void InsertOrUpdate()
        {
            if (!Insert())
                Update();
        }
        public bool Insert()
        {
            bool bStatus = false;
            SqlCommand cmd = new SqlCommand("INSERT INTO RtmsDoc (FilePath,Name,Language,Description,DocData,Size) " +
            "VALUES(@FilePath,@Name,@Language,@Description,@DocData,@Size)", AppState.m_DbConnection);

            // Zero removes the command timeout, so large document uploads are not cut off.
            cmd.CommandTimeout = 0;

            cmd.Parameters.Add("@FilePath", SqlDbType.Char, 265).Value = m_FilePath;
            cmd.Parameters.Add("@Name", SqlDbType.Char, 80).Value = (object?)m_Name ?? DBNull.Value;
            cmd.Parameters.Add("@Language", SqlDbType.Char, 20).Value = (object?)m_Language ?? DBNull.Value;
            cmd.Parameters.Add("@Description", SqlDbType.NVarChar, -1).Value = (object?)m_Description ?? DBNull.Value;

            // The binary parameter size is the data length, or -1 (unbounded) when there is no
            // data and DBNull is sent.
            cmd.Parameters.Add("@DocData", SqlDbType.VarBinary, m_DocData?.Length ?? -1).Value = (object?)m_DocData ?? DBNull.Value;
            cmd.Parameters.Add("@Size", SqlDbType.BigInt).Value = m_LocalSize;
            try
            {
                cmd.ExecuteNonQuery();
                // The stored size now equals the local size, so m_Status reads "Same".
                m_Size = m_LocalSize;
                
                bStatus = true;
            }
            catch (SqlException s)
            {
                foreach (SqlError e in s.Errors)
                {
                    // A primary key error is expected when the path already exists, and
                    // InsertOrUpdate handles it as an update. It ends the loop, so only the errors
                    // listed before it are shown.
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

            SqlCommand cmd = new SqlCommand(@"UPDATE RtmsDoc  
        Set Name = @Name, Language = @Language, Description = @Description, DocData = @DocData,  Size = @Size
        WHERE FilePath = @FilePath", AppState.m_DbConnection);

            cmd.Parameters.Add("@FilePath", SqlDbType.Char, 265).Value = m_FilePath;
            cmd.Parameters.Add("@Name", SqlDbType.Char, 80).Value = (object?)m_Name ?? DBNull.Value;
            cmd.Parameters.Add("@Language", SqlDbType.Char, 20).Value = (object?)m_Language ?? DBNull.Value;
            cmd.Parameters.Add("@Description", SqlDbType.NVarChar, -1).Value = (object?)m_Description ?? DBNull.Value;
            cmd.Parameters.Add("@DocData", SqlDbType.VarBinary, m_DocData?.Length ?? -1).Value = (object?)m_DocData ?? DBNull.Value;
            cmd.Parameters.Add("@Size", SqlDbType.BigInt).Value = m_LocalSize;

            // Uses a 100 second limit, unlike the unlimited insert.
            cmd.CommandTimeout = 100;
            try
            {
                cmd.ExecuteNonQuery();
                m_Size = m_LocalSize;
                bStatus = true;
            }
            catch (SqlException s)
            {
                MessageBox.Show(s.Message);
            }

            return bStatus;
        }

        internal void DownloadFromCloud()
        {
            if (AppState.m_DbConnection.State != ConnectionState.Open)
                return;
            SqlCommand cmd = new SqlCommand(@"SELECT  DocData FROM RtmsDoc where FilePath = @FilePath ", AppState.m_DbConnection);
            cmd.Parameters.Add("@FilePath", SqlDbType.Char, 265).Value = m_FilePath;
            SqlDataReader sqlRead = cmd.ExecuteReader(CommandBehavior.SequentialAccess);

            byte[]? data;
            string destFile = "";
            try
            {
                while (sqlRead.Read())
                {
                    // With a null buffer, GetBytes returns the total length of the field, which
                    // sizes the array before the real read.
                    long len = sqlRead.GetBytes(0, 0, null, 0, int.MaxValue);
                    data = new byte[len];
                    sqlRead.GetBytes(0, 0, data, 0, data.Length);

                    // The file is written under the documents folder at the same relative path,
                    // replacing any existing copy.
                    destFile = AppState.m_RtmsDocsDir + m_FilePath;

                    CreateDirectory(destFile);

                    using (FileStream fs = new FileStream(destFile, FileMode.Create, FileAccess.Write))
                    {
                        fs.Write(data, 0, data.Length);
                    }
                }

                // destFile stays empty when no row matched, so the local size changes only if a
                // file was written.
                if (destFile != "")
                    m_LocalSize = m_Size;
            }
            finally
            {
                sqlRead.Close();
            }
        }

        internal void DeleteFromCloud()
        {
            SqlCommand cmd = new SqlCommand(@"DELETE FROM RtmsDoc where FilePath = @FilePath ", AppState.m_DbConnection);
            cmd.Parameters.Add("@FilePath", SqlDbType.Char, 265).Value = m_FilePath;
            bool bOk = false;
            cmd.CommandTimeout = 120;
            try
            {
                cmd.ExecuteNonQuery();
                bOk = true;
            }
            catch (SqlException s)
            {
                MessageBox.Show("Failed to delete " + m_Name + "\n\n" + s.Message);
            }
            // Only a successful delete marks the document as absent from the database. When a
            // local copy exists, m_Status then reads "Local".
            if (bOk)
                m_Size = -1;
        }

        /// <summary>
        /// Creates each folder along the path except the last segment, which is the file name.
        /// Example: "C:\Docs\A\f.doc" checks and creates "C:", "C:\Docs" and "C:\Docs\A".
        /// </summary>
        internal void CreateDirectory(string FilePath)
        {
            string[] dirs = FilePath.Split('\\');
            string s = dirs[0];
            for (int i = 0; i < dirs.Count() - 1; i++)
            {
                if (!Directory.Exists(s))
                    Directory.CreateDirectory(s);
                s = s + "\\" + dirs[i + 1];
            }
        }
        internal void ReadFromDisk()
        {
            using (FileStream fs = new FileStream(AppState.m_RtmsDocsDir + m_FilePath, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    // Reads the whole file in one call.
                    m_DocData = (reader.ReadBytes((int)fs.Length));
                }
            }
        }
        /// <summary>
        /// Produces raw deflate data with no header. The output is read only after the
        /// DeflateStream is disposed, because the final compressed block is written on dispose.
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            using (DeflateStream dstream = new DeflateStream(output, CompressionLevel.Optimal))
            {
                dstream.Write(data, 0, data.Length);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Reverses Compress, expanding raw deflate data into a new array.
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            MemoryStream input = new MemoryStream(data);
            MemoryStream output = new MemoryStream();
            using (DeflateStream dstream = new DeflateStream(input, CompressionMode.Decompress))
            {
                dstream.CopyTo(output);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Uses decimal units, where 1 MB is 1,000,000 bytes, and shows sizes under 0.1 MB in kB.
        /// Example: 50,000 gives "50.00kB" and 250,000 gives "0.25MB".
        /// </summary>
        private string GetFileSizeStr(long FileSize)
        {
            string sizestr;
            double size = FileSize / 1000000.0;
            if (size < .1)
            {
                size *= 1000;
                sizestr = size.ToString("F2") + "kB";
            }
            else
                sizestr = size.ToString("F2") + "MB";
            return sizestr;
        }
        /// <summary>
        /// Stores the value and raises PropertyChanged only on a real change by the default
        /// comparer, and returns whether it changed.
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
