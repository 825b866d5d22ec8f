using System;
using System.IO;

namespace RtmsTemplateMgr
{
    /// <summary>
    /// Appends time-stamped lines to AppState.m_LogFilePath. Safe from worker tasks, and never
    /// throws: a line that cannot be written is dropped.
    /// </summary>
    public static class Logger
    {
        private static readonly object m_Lock = new object();

        public static void Log(string Text)
        {
            lock (m_Lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(AppState.m_LogFilePath));
                    File.AppendAllText(AppState.m_LogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + Text + Environment.NewLine);
                }
                catch
                {
                }
            }
        }
    }
}
