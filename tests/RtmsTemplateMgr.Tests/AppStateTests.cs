/*
 * Tests AppState's revision parsing, how it finds the RaldaVo install folder and its revision, and
 * how it loads settings from the registry. Each test runs in a fresh temporary folder from
 * TempFolderTest. The install is faked as a folder named RaldaVo.5.2 holding empty exe files. The
 * registry test saves the values it touches and restores them afterwards, so existing settings on
 * the machine survive.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace RtmsTemplateMgr.Tests
{
    public class AppStateTests : TempFolderTest
    {
        [Fact]
        public void RevisionsBecomeComparableNumbers()
        {
            Assert.Equal(5020103, AppState.RtmsRevToInt("D5.2.1.3"));
            Assert.Equal(5020000, AppState.RtmsRevToInt("5.2"));
            Assert.Equal(0, AppState.RtmsRevToInt("none"));
            AppState.m_RtmsRev = "D6.1.0.2";
            // m_IntRtmsRev follows m_RtmsRev once m_RtmsRev is set.
            Assert.Equal(6010002, AppState.m_IntRtmsRev);
        }

        private string MakeInstall(params string[] exes)
        {
            // The folder name carries the revision that GetRaldaVoExeInfo reports, here 5.2.
            string folder = m_Dir + "RaldaVo.5.2";
            Directory.CreateDirectory(folder);
            foreach (string exe in exes)
                File.WriteAllText(Path.Combine(folder, exe), "");
            return folder;
        }

        [Fact]
        public void InstallFolderFromSettingsIsUsedWhenAnExeIsInIt()
        {
            string folder = MakeInstall("RaldaVor.exe");
            AppState.RaldaVoExeFolderPath = folder;
            Assert.Equal(folder, AppState.GetRaldaVoExeFolderPath());
            // After the rename to RaldaVo.exe the folder is still accepted, so either exe name is
            // enough.
            File.Move(Path.Combine(folder, "RaldaVor.exe"), Path.Combine(folder, "RaldaVo.exe"));
            Assert.Equal(folder, AppState.GetRaldaVoExeFolderPath());
        }

        [Fact]
        public void InstallInfoPrefersRaldaVorAndTakesTheRevisionFromTheFolder()
        {
            string folder = MakeInstall("RaldaVo.exe", "RaldaVor.exe");
            DateTime old = new DateTime(2020, 1, 2, 3, 4, 5);
            string vor = Path.Combine(folder, "RaldaVor.exe");
            // Only RaldaVor.exe gets the old dates, so an info.Date equal to them shows that this
            // file was chosen over RaldaVo.exe.
            File.SetCreationTime(vor, old);
            File.SetLastWriteTime(vor, old);

            var info = AppState.GetRaldaVoExeInfo(folder);

            Assert.Equal(old, info.Date);
            Assert.Equal("5.2", info.Rev);
        }

        [Fact]
        public void LocalRevisionsSetTheFoldersAndTheRtmsRevision()
        {
            string folder = MakeInstall("RaldaVo.exe");
            string dll = Path.Combine(folder, "INST_AVO_MPRT.DLL");
            // The test assembly is copied as the DLL so that the file has a non-empty
            // ProductVersion for m_RtmsRev.
            File.Copy(typeof(AppStateTests).Assembly.Location, dll);
            AppState.RaldaVoExeFolderPath = folder;

            AppState.GetLocalRevisions();
            Assert.Equal("5.2", AppState.m_PdbRev);
            // With no template folder set, both folders sit under the install folder.
            Assert.EndsWith(@"\RaldaVo.5.2\RtmsTemplates\", AppState.m_TemplateDir);
            Assert.EndsWith(@"\RaldaVo.5.2\RtmsDocs\", AppState.m_RtmsDocsDir);

            // Once a template folder is set, both folders move: RtmsDocs becomes a sibling of that
            // folder.
            AppState.LocalTemplateFolderPath = m_Dir + @"RtmsTemplates";
            AppState.GetLocalRevisions();
            Assert.Equal(m_Dir + @"RtmsTemplates\", AppState.m_TemplateDir);
            Assert.Equal(m_Dir + @"RtmsDocs\", AppState.m_RtmsDocsDir);
            Assert.Equal(FileVersionInfo.GetVersionInfo(dll).ProductVersion, AppState.m_RtmsRev);
            Assert.False(string.IsNullOrEmpty(AppState.m_RtmsRev));
        }

        [Fact]
        public void SettingsAreReadFromTheRegistry()
        {
            string[] names = { "LocalTemplateFolderPath", "RaldaVoExeFolderPath", "DbConnectionStr" };
            string defaultConnection = AppState.m_DbConnectionStr;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dalleno\RTMSTemplateMgr"))
            {
                object[] saved = names.Select(x => key.GetValue(x)).ToArray();
                try
                {
                    key.SetValue(names[0], @"D:\Templates");
                    key.SetValue(names[1], @"D:\RaldaVo.5.2");
                    // With DbConnectionStr absent, LoadSettings must keep the built-in default
                    // connection string.
                    key.DeleteValue(names[2], false);

                    AppState.LoadSettings();

                    Assert.Equal(@"D:\Templates", AppState.LocalTemplateFolderPath);
                    Assert.Equal(@"D:\RaldaVo.5.2", AppState.RaldaVoExeFolderPath);
                    Assert.Equal(defaultConnection, AppState.m_DbConnectionStr);
                }
                finally
                {
                    // Puts each saved value back, and deletes any value that did not exist before
                    // the test.
                    for (int i = 0; i < names.Length; i++)
                    {
                        if (saved[i] == null)
                            key.DeleteValue(names[i], false);
                        else
                            key.SetValue(names[i], saved[i]);
                    }
                }
            }
        }
    }
}
