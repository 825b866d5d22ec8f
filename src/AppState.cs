/*
 * Holds the program's shared static state: settings read from the registry, the database
 * connection, and revision details taken from the installed RaldaVo executable and its DLL.
 * LoadSettings overwrites the folder and connection defaults from HKCU, so it must run before
 * GetLocalRevisions or OpenDb for stored values to take effect. GetLocalRevisions finds the
 * executable folder, derives the template and docs directories from it and records the revisions
 * and creation dates. OpenDb layers the caller's credentials onto the stored connection string.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;

namespace RtmsTemplateMgr
{
    public static class AppState
    {
        // Held as object so that AppState loads where WPF is absent (the tests, under Mono).
        private static object _MainWindow;
        /// <summary>
        /// Stored untyped; the getter casts back and returns null if nothing has been set.
        /// </summary>
        public static MainWindow m_MainWindow { get => (MainWindow)_MainWindow; set => _MainWindow = value; }

        public static int m_CloudTemplateCount = 0;

        public static bool IsRTMSMode { get; set; } = false;

        /// <summary>
        /// Evaluated once, when AppState is first used.
        /// </summary>
        public static string m_Rev = "Rev " + Assembly.GetEntryAssembly().GetName().Version;
        public static string m_PdbRev;
        public static DateTime m_PdbRevDate;
        public static DateTime m_RtmsRevDate;

        public static string m_DbConnectionStr = "Data Source=sql-server.example,1433;Initial Catalog=SMRTCALDB;Persist Security Info=True;User ID=RtmsUsr;Password=RtmsPass;Connection Timeout=10";
        public static string m_TemplateDir = "";
        public static string m_RtmsDocsDir = "";

        public static string LocalTemplateFolderPath { get; set; }

        public static string RaldaVoExeFolderPath { get; set; }

        public static SqlConnection m_DbConnection;
        private static string _RtmsRev;
        private static int _IntRtmsRev;

        public static string m_LogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Dalleno\RTMSTemplateManager\LogFile.txt";

        public static bool m_bWritesEnabled = false;

        /// <summary>
        /// This setter is the only place _IntRtmsRev changes, so the string and numeric forms stay
        /// in step.
        /// </summary>
        public static string m_RtmsRev {
            get { return _RtmsRev; }
            set {
                _RtmsRev = value;
                _IntRtmsRev = RtmsRevToInt(value);
            }
        }

        public static int m_IntRtmsRev {
            get { return _IntRtmsRev; }
        }

        /// <summary>
        /// Drops the last Len characters: Trim("abc.txt", 4) gives "abc". A Len larger than the
        /// string makes Substring throw.
        /// </summary>
        public static string Trim(string Str, int Len)
        {
            return Str.Substring(0, Str.Length - Len);
        }

        /// <summary>
        /// Treats times less than one second apart, either way round, as equal. For example,
        /// 10:00:00.2 and 10:00:00.9 match.
        /// </summary>
        public static bool SameDate(DateTime d1, DateTime d2)
        {
            return (Math.Abs((d1 - d2).TotalSeconds) < 1);
        }

        public static int RtmsRevToInt(string RevStr)
        {
            int Num = 0;
            try {
                string[] Splits = RevStr.Split('.');
                if (Splits.Count() >= 2) {
                    // A leading "D" on the first part is removed before parsing.
                    Num = (int.Parse(Splits[0].Replace("D", ""))) * (int)Math.Pow(100, 3);
                    Num = Num + (int.Parse(Splits[1])) * (int)Math.Pow(100, 2);
                }
                if (Splits.Count() >= 3) {
                    Num = Num + (int.Parse(Splits[2])) * 100;
                }
                if (Splits.Count() >= 4) {
                    Num = Num + (int.Parse(Splits[3]));
                }
            } catch {
            }
            return Num;
        }

        /// <summary>
        /// Reads the folders and the connection string from HKCU; an absent value keeps its
        /// default.
        /// </summary>
        public static void LoadSettings()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Dalleno\RTMSTemplateMgr")) {
                // With no key, every default is kept.
                if (key == null)
                    return;
                // The current value is passed as the default. A value stored as anything other
                // than a string becomes null through the as cast.
                LocalTemplateFolderPath = key.GetValue("LocalTemplateFolderPath", LocalTemplateFolderPath) as string;
                RaldaVoExeFolderPath = key.GetValue("RaldaVoExeFolderPath", RaldaVoExeFolderPath) as string;
                m_DbConnectionStr = key.GetValue("DbConnectionStr", m_DbConnectionStr) as string;
            }
        }

        public static bool OpenDb(string User, string password)
        {
            bool ret = false;

            // The stored string supplies server and options; its user and password are always
            // replaced, with null mapped to empty.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(m_DbConnectionStr);
            builder.UserID = User ?? "";
            builder.Password = password ?? "";
            string connectionStr = builder.ConnectionString;

            try {
                // If Open throws, m_DbConnection still refers to the unopened connection and the
                // method returns false.
                m_DbConnection = new SqlConnection(connectionStr);
                m_DbConnection.Open();
                ret = true;
            } catch (Exception e) {
                Logger.Log("Failed to connect to database");
                Logger.Log("Connecting using:" + m_DbConnection?.ToString());
                Logger.Log(Convert.ToString(e));
                // Needs a running WPF Application to provide Application.Current.
                MessageBox.Show(Application.Current.MainWindow, "Failed to connect to database. Continuing in offline mode.");
            }

            return ret;
        }

        public static (DateTime Date, string Rev) GetRaldaVoExeInfo(string RaldaVoExeFolderPath)
        {
            // RaldaVor.exe wins when both exist. A missing file does not throw, so the date is
            // just a default.
            string RaldaVoExePath = File.Exists(RaldaVoExeFolderPath + @"\RaldaVor.exe") ? RaldaVoExeFolderPath + @"\RaldaVor.exe" :
                RaldaVoExeFolderPath + @"\RaldaVo.exe";

            DateTime PdbRevDate = File.GetCreationTime(RaldaVoExePath);
            // The version comes from the folder name, e.g. "RaldaVo.5.2" gives "5.2".
            string rev = Directory.GetParent(RaldaVoExePath).Name;
            // Removes every occurrence of "RaldaVo.", not only a prefix.
            rev = rev.Replace("RaldaVo.", "");
            return (PdbRevDate, rev);
        }

        public static string GetRaldaVoExeFolderPath()
        {
            string RaldaVoExeFolderPath_l = null;

            // A configured folder is used only if it contains either executable. Otherwise the
            // install folder is searched.
            if (!string.IsNullOrWhiteSpace(RaldaVoExeFolderPath)) {
                // A Path was entered in the settings, check it to see if RaldaVo.exe exists
                if (File.Exists(RaldaVoExeFolderPath + @"\RaldaVo.exe") || File.Exists(RaldaVoExeFolderPath + @"\RaldaVor.exe")) {
                    RaldaVoExeFolderPath_l = RaldaVoExeFolderPath;
                }
            }

            if(RaldaVoExeFolderPath_l == null) {
                // Throws if the install folder is absent. Picks the subfolder whose RaldaVo.exe
                // is newest, skipping "Trunk" folders; stays null if none qualifies.
                List<string> AllPwrDBRtmsDirs = Directory.GetDirectories(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFilesX86) + @"\RaldaVo Inc", "*.*").ToList<string>();

                // The comparison is strictly greater, so among folders with equal dates the first
                // one listed is kept.
                DateTime PwrDBTime = DateTime.MinValue;
                foreach (string item in AllPwrDBRtmsDirs) {
                    Logger.Log("item = " + item);
                    var LatestPwrDBTime = File.GetCreationTime(item + @"\RaldaVo.exe");
                    // The "Trunk" check is case-sensitive.
                    if (LatestPwrDBTime > PwrDBTime && !item.Contains("Trunk")) {
                        PwrDBTime = LatestPwrDBTime;
                        RaldaVoExeFolderPath_l = item;
                    }
                }
            }

            return RaldaVoExeFolderPath_l;
        }

        public static void GetLocalRevisions()
        {
            // The chosen folder also supplies INST_AVO_MPRT.DLL further down.
            string RaldaVoExeFolderPath_l = AppState.GetRaldaVoExeFolderPath();
            (DateTime Date, string Rev) pwrdbInfo = GetRaldaVoExeInfo(RaldaVoExeFolderPath_l);
            m_PdbRev = pwrdbInfo.Rev;

            if (string.IsNullOrWhiteSpace(AppState.LocalTemplateFolderPath)) {
                var BaseAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // With m_PdbRev "5.2" this gives CommonApplicationData\RaldaVo.5.2\RtmsTemplates\.
                m_TemplateDir = BaseAppDataPath + @"\RaldaVo." + m_PdbRev + @"\RtmsTemplates\";
                m_RtmsDocsDir = BaseAppDataPath + @"\RaldaVo." + m_PdbRev + @"\RtmsDocs\";
            } else {
                // A trailing backslash is guaranteed so callers can append file names directly.
                m_TemplateDir = AppState.LocalTemplateFolderPath.EndsWith(@"\") ? AppState.LocalTemplateFolderPath : AppState.LocalTemplateFolderPath + @"\";
                // Case-insensitive, so "C:\x\rtmstemplates\" becomes "C:\x\RtmsDocs\". If no
                // RtmsTemplates segment is present, the docs folder is the template folder.
                m_RtmsDocsDir = Regex.Replace(m_TemplateDir, "RtmsTemplates", "RtmsDocs", RegexOptions.IgnoreCase);
            }

            m_PdbRevDate = pwrdbInfo.Date;

            string rtmsDll = RaldaVoExeFolderPath_l + @"\INST_AVO_MPRT.DLL";
            m_RtmsRevDate = File.GetCreationTime(rtmsDll);
            // Assigning through the property also refreshes m_IntRtmsRev.
            m_RtmsRev = FileVersionInfo.GetVersionInfo(rtmsDll).ProductVersion;
        }
    }
}
