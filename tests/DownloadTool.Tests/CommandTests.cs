/*
 * Each test builds fresh data and work folders and writes into data the pages a command fetches,
 * laid out as host/path. It then either runs the program as its own process through
 * with-standin.sh, or calls a Downloader method in this process behind a local proxy started from
 * standin.py. Finally it checks what lands in work. Run covers exit codes and output files;
 * RunInProcess covers what only this process can observe, such as a handle left open or a second
 * run. Dispose removes both folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using WindowsFormsApp1;
using Xunit;

namespace DownloadTool.Tests
{
    /// <summary>
    /// Runs the built DownloadTool.exe under mono, one command a run, through the web-site
    /// stand-in (stubs/websites/with-standin.sh) on data that each test writes; what a run can't
    /// show is called in this process through the stand-in (standin.py) started here.
    /// </summary>
    public class CommandTests : IDisposable
    {
        /// <summary>
        /// Fields are set up per test instance, so no test sees another test's files.
        /// </summary>
        private readonly string data = NewFolder();
        private readonly string work = NewFolder();

        /// <summary>
        /// Columns are country code, frequency, name and place. Two rows are D, and they are out of
        /// frequency order, with Radio Zwei first.
        /// </summary>
        private const string Stations =
            "itu,frequency,station,location\n" +
            "D,99.4,Radio Zwei,Berlin\n" +
            "F,94.8,Radio France,Paris\n" +
            "D,87.9,Radio Eins,Hamburg\n";

        public void Dispose()
        {
            Directory.Delete(data, true);
            Directory.Delete(work, true);
        }

        [Fact]
        public void AirspyServerSavesTheStatusList()
        {
            WriteData("airspy.com/directory/status.json", "{\"servers\":[{\"name\":\"one\"},{\"name\":\"two\"}]}");

            Assert.Equal(0, Run("airspy_server"));

            Assert.Equal("{\"servers\":[{\"name\":\"one\"},{\"name\":\"two\"}]}", ReadWork("airspy_server.txt"));
        }

        [Fact]
        public void AirspyServerWithoutThePageWritesNothingAndEndsWell()
        {
            // No page is written here, yet the command must still exit 0 and create no file.
            Assert.Equal(0, Run("airspy_server"));

            Assert.False(File.Exists(Path.Combine(work, "airspy_server.txt")));
        }

        [Fact]
        public void FmlistGuestSavesTheStationsOfTheCountryInOrder()
        {
            WriteData("www.fmlist.org/ul_ukwliste.csv", Stations);

            Assert.Equal(0, Run("fmlist_guest", "ul_ukwliste", "D"));

            string page = ReadWork("fmlist_guest_ul_ukwliste_D_0.html");
            // Radio Zwei comes first in the data, so Radio Eins appearing before it shows the page
            // was reordered; the > 0 check also proves Radio Eins is present. The assertion
            // message is the page itself.
            Assert.True(page.IndexOf("Radio Eins") < page.IndexOf("Radio Zwei") && page.IndexOf("Radio Eins") > 0, page);
            Assert.DoesNotContain("Radio France", page);
            // Three stations fit in one part, so no _1 page may exist.
            Assert.False(File.Exists(Path.Combine(work, "fmlist_guest_ul_ukwliste_D_1.html")));
            Assert.Equal("Download: ul_ukwliste D\nPart: 0\nDone.\n", ReadWork("download_log.txt").Replace("\r", ""));
        }

        [Fact]
        public void MwlistGuestSavesTheStationsOfTheCountry()
        {
            WriteData("www.mwlist.org/ul_ukwliste.csv", Stations);

            Assert.Equal(0, Run("mwlist_guest", "F"));

            string page = ReadWork("mwlist_guest_F_00.html");
            Assert.Contains("Radio France", page);
            Assert.DoesNotContain("Radio Eins", page);
            // The expected log has two spaces before F and, unlike fmlist_guest, no Done. line.
            Assert.Equal("Download:  F\nPart: 0\n", ReadWork("download_log.txt").Replace("\r", ""));
        }

        [Fact]
        public void EibiFollowsTheScheduleLinkOfTheStartPage()
        {
            // Only the second link points to the schedule; the one under old/ must be ignored. The
            // README is expected from the schedule's own folder, dx/.
            WriteData("www.eibispace.de/index.html",
                "<html><body>\n <a href=\"old/sked-a25.txt\">old</a>\n <p><a href=\"dx/sked-b26.csv\">Schedule</a></p>\n</body></html>\n");
            WriteData("www.eibispace.de/dx/sked-b26.csv", "kHz;Station\n6070;Radio Eins\n");
            WriteData("www.eibispace.de/dx/README.TXT", "Read me\n");

            Assert.Equal(0, Run("eibi"));

            Assert.Equal("kHz;Station\n6070;Radio Eins\n", ReadWork("eibi.csv"));
            Assert.Equal("Read me\n", ReadWork("eibi_readme.text"));
        }

        [Fact]
        public void MwlistGuestClosesItsLog()
        {
            WriteData("www.mwlist.org/ul_ukwliste.csv", Stations);

            RunInProcess(() => Downloader.mwlist_guest("mwlist_guest", "F"));

            // FileShare.None makes this open throw an IOException while any handle to the log is
            // still open, so opening it at all is the check.
            using (new FileStream(Path.Combine(work, "download_log.txt"), FileMode.Append, FileAccess.Write, FileShare.None))
            {
            }
        }

        [Fact]
        public void HfccExtractsTheNewestDataAgainOnASecondRun()
        {
            WriteData("www.hfcc.org/data/index.html",
                "<html><body>\n<p><A HREF=\"a25allx2.zip\">A25</A></p>\n<p><A HREF=\"a26allx2.zip\">A26</A></p>\n</body></html>\n");
            WriteZip("www.hfcc.org/data/a25allx2.zip", "a25.txt");
            WriteZip("www.hfcc.org/data/a26allx2.zip", "a26.txt");

            RunInProcess(Downloader.hfcc);
            // The second run meets the files left by the first. Afterwards only a26.txt, from the
            // later archive, may be present.
            RunInProcess(Downloader.hfcc);

            Assert.Equal(new[] { "a26.txt" }, Directory.GetFiles(Path.Combine(work, "hfcc_data")).Select(Path.GetFileName));
        }

        private int Run(params string[] args)
        {
            // Arguments are joined by single spaces without quotes, so none may contain a space.
            // The working folder is work, because the output files are read from there.
            var start = new ProcessStartInfo("bash")
            {
                Arguments = "\"" + Path.Combine(Stubs(), "with-standin.sh") + "\" mono \""
                    + Path.Combine(AppContext.BaseDirectory, "DownloadTool.exe") + "\" " + string.Join(" ", args),
                WorkingDirectory = work,
                UseShellExecute = false,
            };
            // Tells the script where the pages to serve are.
            start.EnvironmentVariables["STANDIN_DATA"] = data;
            using (Process process = Process.Start(start))
            {
                // There is no timeout, so a program that hangs also hangs the test.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private void RunInProcess(Action download)
        {
            string state = NewFolder();
            var start = new ProcessStartInfo("python3",
                "\"" + Path.Combine(Stubs(), "standin.py") + "\" --state \"" + state + "\" --data \"" + data + "\"")
            {
                UseShellExecute = false,
            };
            string folder = Environment.CurrentDirectory;
            using (Process standIn = Process.Start(start))
            {
                try
                {
                    // standin.py writes its port into the state folder once it listens; until then
                    // this loop waits, with no limit.
                    while (!File.Exists(Path.Combine(state, "port")))
                        Thread.Sleep(100);
                    // DefaultWebProxy and the certificate callback are process-wide and stay set
                    // after this method returns.
                    WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", int.Parse(File.ReadAllText(Path.Combine(state, "port"))));
                    // The stand-in's certificates are signed by a CA that it has just made.
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                    // The downloader's output is read from work, so the current folder moves
                    // there; finally restores it even when download throws.
                    Environment.CurrentDirectory = work;
                    download();
                }
                finally
                {
                    Environment.CurrentDirectory = folder;
                    // The proxy process is killed and awaited before its state folder is deleted.
                    standIn.Kill();
                    standIn.WaitForExit();
                    Directory.Delete(state, true);
                }
            }
        }

        private static string Stubs()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the build output until it finds a folder that holds
            // stubs/websites/with-standin.sh. TrimEnd removes a trailing separator, so
            // GetDirectoryName climbs one level instead of only dropping that separator.
            while (!File.Exists(Path.Combine(root, "stubs", "websites", "with-standin.sh")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(root, "stubs", "websites");
        }

        private void WriteData(string name, string text)
        {
            string path = Path.Combine(data, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private void WriteZip(string name, string entry)
        {
            using (ZipArchive zip = ZipFile.Open(Path.Combine(data, name), ZipArchiveMode.Create))
                zip.CreateEntry(entry);
        }

        private string ReadWork(string name)
        {
            return File.ReadAllText(Path.Combine(work, name));
        }

        private static string NewFolder()
        {
            // A random name under the temp folder keeps the folders of concurrent tests apart.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
