using System;
using System.IO;

namespace RtmsTemplateMgr.Tests
{
    /// <summary>
    /// Points AppState's log and folders at a fresh temporary folder, removed afterwards.
    /// AppState is static, so the tests run one at a time (xunit.runner.json).
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string m_Dir = Path.Combine(Path.GetTempPath(), "RtmsTests" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        protected TempFolderTest()
        {
            Directory.CreateDirectory(m_Dir);
            AppState.m_LogFilePath = m_Dir + "log.txt";
            AppState.m_TemplateDir = m_Dir;
            AppState.m_RtmsDocsDir = m_Dir;
            AppState.m_bWritesEnabled = false;
            AppState.LocalTemplateFolderPath = null;
            AppState.RaldaVoExeFolderPath = null;
        }

        public void Dispose()
        {
            Directory.Delete(m_Dir, true);
        }
    }
}
