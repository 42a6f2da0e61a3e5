/*
 * Tests XMLFilesMan against small settings files written to temporary paths. Opening fills the
 * Serial, Common and Lan sections of conf from matching elements and keeps defaults where elements
 * are missing. Saving and then reopening gives back the changed values. A missing or malformed
 * file returns a message other than "OK" and keeps the existing conf object.
 */
using System.IO;
using Xunit;

namespace PL2100_Utilities.Tests
{
    public class XMLFilesManTests
    {
        static string WriteTemp(string text)
        {
            // GetTempFileName creates an empty file under a unique name, which the text then
            // replaces.
            string fname = Path.GetTempFileName();
            File.WriteAllText(fname, text);
            return fname;
        }

        [Fact]
        public void OpenReadsTheFilesValues()
        {
            string fname = WriteTemp("<Config><Serial><port>COM3</port><baud>9600</baud><timeout>500</timeout><scantmo>20</scantmo></Serial>"
                + "<Common><helpfile1>a.pdf</helpfile1><helpfile2>b.pdf</helpfile2><comMode>1</comMode><testMode>1</testMode></Common>"
                + "<Lan><locPort>502</locPort><remPort>503</remPort><timeout>200</timeout></Lan></Config>");
            XMLFilesMan files = new XMLFilesMan();

            Assert.Equal("OK", files.OpenXMLFile(fname));
            // baud is kept as a string, while timeout and scantmo are integers.
            Assert.Equal(new object[] { "COM3", "9600", 500, 20 }, new object[] { files.conf.Serial.port, files.conf.Serial.baud, files.conf.Serial.timeout, files.conf.Serial.scantmo });
            Assert.Equal(new object[] { "a.pdf", "b.pdf", 1, 1 }, new object[] { files.conf.Common.helpfile1, files.conf.Common.helpfile2, files.conf.Common.comMode, files.conf.Common.testMode });
            Assert.Equal(new[] { 502, 503, 200 }, new[] { files.conf.Lan.locPort, files.conf.Lan.remPort, files.conf.Lan.timeout });
        }

        [Fact]
        public void MissingElementsKeepTheDefaults()
        {
            XMLFilesMan files = new XMLFilesMan();

            Assert.Equal("OK", files.OpenXMLFile(WriteTemp("<Config><Serial><port>COM3</port></Serial></Config>")));
            Assert.Equal("COM3", files.conf.Serial.port);
            // These values come from a new XMLFilesMan, since the file names only the port.
            Assert.Equal("57600", files.conf.Serial.baud);
            Assert.Equal("help/PL2100 Utility.pdf", files.conf.Common.helpfile1);
            Assert.Equal(8888, files.conf.Lan.remPort);
        }

        [Fact]
        public void SavedFileOpensToTheSameValues()
        {
            // The save writes over the empty file that GetTempFileName created.
            string fname = Path.GetTempFileName();
            XMLFilesMan files = new XMLFilesMan();
            files.conf.Serial.port = "COM2";
            files.conf.Common.testMode = 1;
            files.conf.Lan.locPort = 502;

            Assert.Equal("OK", files.SaveXMLFile(fname));
            XMLFilesMan opened = new XMLFilesMan();
            Assert.Equal("OK", opened.OpenXMLFile(fname));
            Assert.Equal("COM2", opened.conf.Serial.port);
            Assert.Equal(1, opened.conf.Common.testMode);
            Assert.Equal(502, opened.conf.Lan.locPort);
        }

        [Fact]
        public void MissingOrMalformedFileGivesItsMessageAndKeepsConf()
        {
            XMLFilesMan files = new XMLFilesMan();
            Config before = files.conf;

            // The path is expected not to exist, so the open fails.
            Assert.NotEqual("OK", files.OpenXMLFile(Path.Combine(Path.GetTempPath(), "no-such-settings.xml")));
            string malformed = WriteTemp("<Config><Serial>");
            Assert.NotEqual("OK", files.OpenXMLFile(malformed));
            // Assert.Same checks the reference: neither failed open replaced conf with a new
            // object.
            Assert.Same(before, files.conf);
            // The failed open leaves the file free, so the settings can be saved over it.
            Assert.Equal("OK", files.SaveXMLFile(malformed));
        }
    }
}
