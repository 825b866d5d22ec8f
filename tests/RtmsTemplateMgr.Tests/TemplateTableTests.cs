/*
 * Tests TemplateTable against a real file. Row builds the ABB\REF615 template and, when given XML,
 * writes it under the temporary template folder with a fixed write time. The tests cover how the
 * status weighs dates and MinRtms, when a too-new template may be checked, reading MinRtms from
 * the root element, and the round trip of reading and compressing.
 */
using System;
using System.IO;
using Xunit;

namespace RtmsTemplateMgr.Tests
{
    public class TemplateTableTests : TempFolderTest
    {
        private static readonly DateTime m_FileDate = new DateTime(2026, 3, 4, 5, 6, 7);

        private TemplateTable Row(string xml = null)
        {
            TemplateTable row = new TemplateTable { m_FilePath = @"ABB\REF615", m_Name = "REF615", m_Path = "ABB" };
            if (xml != null)
            {
                Directory.CreateDirectory(m_Dir + "ABB");
                File.WriteAllText(m_Dir + @"ABB\REF615.PdbXml", xml);
                // The fixed write time lets each test set cloud dates relative to the file's date.
                File.SetLastWriteTime(m_Dir + @"ABB\REF615.PdbXml", m_FileDate);
            }
            return row;
        }

        [Fact]
        public void StatusComparesTheCloudAndLocalCopies()
        {
            AppState.m_RtmsRev = "D5.2.1.0";
            // No XML is given, so there is no local file, and a cloud date alone reads Cloud.
            TemplateTable row = Row();
            row.m_ModDate = m_FileDate;
            Assert.Equal("Cloud", row.m_Status);

            row = Row("<Template/>");
            Assert.Equal("Local", row.m_Status);
            // Dates 500 ms apart still count as the same date.
            row.m_ModDate = m_FileDate.AddMilliseconds(500);
            Assert.Equal("Same", row.m_Status);
            row.m_ModDate = m_FileDate.AddDays(1);
            Assert.Equal("Cloud Newer", row.m_Status);
            Assert.True(row.IsCloudNewer());
            row.m_ModDate = m_FileDate.AddDays(-1);
            Assert.Equal("Local Newer", row.m_Status);
            Assert.False(row.IsCloudNewer());

            row.m_MinRtmsCloud = "D5.2.1.0";
            Assert.Equal("Local Newer", row.m_Status);
            row.m_MinRtmsCloud = "D5.2.1.1";
            Assert.Equal("Too New", row.m_Status);
        }

        [Fact]
        public void TooNewTemplateIsCheckedOnlyWhileWritesAreOn()
        {
            AppState.m_RtmsRev = "D5.2.1.0";
            TemplateTable row = Row();
            row.m_MinRtmsCloud = "D6.0.0.0";
            // TempFolderTest turns writes off, so the check is refused.
            row.m_Check = true;
            Assert.False(row.m_Check);

            AppState.m_bWritesEnabled = true;
            row.m_Check = true;
            Assert.True(row.m_Check);
        }

        [Fact]
        public void MinRtmsIsReadFromTheRootElement()
        {
            TemplateTable row = Row("<Template MinRtms=\"D5.2.1.0\"><Test/></Template>");
            row.ReadMinRtms(false);
            Assert.Equal("D5.2.1.0", row.m_MinRtmsLocal);
            Assert.Equal(5020100, row.m_IntMinRtmsLocal);

            // This file's only MinRtms sits on a child element, so the root has none: bKeep true
            // keeps the old value, and false clears it.
            Row("<Template><Test MinRtms=\"D9.0\"/></Template>");
            row.ReadMinRtms();
            Assert.Equal("D5.2.1.0", row.m_MinRtmsLocal);
            row.ReadMinRtms(false);
            Assert.Equal("", row.m_MinRtmsLocal);

            row.m_MinRtmsLocal = "D5.1";
            // Malformed XML leaves the value unchanged and writes the exception to the log.
            File.WriteAllText(m_Dir + @"ABB\REF615.PdbXml", "not xml");
            row.ReadMinRtms(false);
            Assert.Equal("D5.1", row.m_MinRtmsLocal);
            Assert.Contains("XmlException", File.ReadAllText(AppState.m_LogFilePath));
        }

        [Fact]
        public void FilesAreReadAndStoredCompressed()
        {
            TemplateTable row = Row("<Template MinRtms=\"D5.2\"/>");
            row.ReadFromDisk();
            Assert.Equal(File.ReadAllBytes(m_Dir + @"ABB\REF615.PdbXml"), row.m_Template);
            Assert.Equal(row.m_Template, RTMSDocRow.Decompress(RTMSDocRow.Compress(row.m_Template)));

            // RTMSDocRow's m_FilePath includes the extension, and it reads the same bytes into
            // m_DocData.
            RTMSDocRow doc = new RTMSDocRow { m_FilePath = @"ABB\REF615.PdbXml" };
            doc.ReadFromDisk();
            Assert.Equal(row.m_Template, doc.m_DocData);
        }
    }
}
