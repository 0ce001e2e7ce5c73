/*
 * These tests drive the list service through IStampService and watch both the files in SatFolder
 * and what getStatusMetadataInfo reports. They poll with WaitFor, because downloads and reloads
 * happen in the background after each call returns. The startup download must have finished before
 * a test changes a file, or it could overwrite the change. The FTP test restarts the shared FTP
 * server and restores its password afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CFDStamp.Implement;
using Xunit;

namespace CFDStamp.Tests
{
    /// <summary>
    /// The SAT lists through the hosted StampService: startDownloadList fetches a list from the FTP
    /// server into its configured path, the watcher reloads it, getStatusMetadataInfo answers it.
    /// The server downloads both lists by itself at start (AutoDownloadCSDLists), then every 20 s
    /// only when the remote file is larger.
    /// </summary>
    public class SATListTests : IClassFixture<Servers>
    {
        readonly Servers servers;
        readonly IStampService service;

        public SATListTests(Servers servers)
        {
            this.servers = servers;
            service = servers.Client<IStampService>("StampService");
        }

        /// <summary>
        /// Re-checks every 200 ms and fails the test with "timed out" after 30 s.
        /// </summary>
        static void WaitFor(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(200);
            }
        }

        InformationList Status(string list) => service.getStatusMetadataInfo(list);

        [Theory]
        [InlineData("CSD", "CSD.txt")]
        [InlineData("FoliosCFD", "FoliosCFD.txt")]
        public void A_list_downloaded_on_request_lands_in_its_path_and_is_loaded(string list, string file)
        {
            string local = Path.Combine(servers.SatFolder, file), remote = Path.Combine(servers.FtpFolder, file);
            // Waits for the startup download first, so that the deletion is not undone by it and
            // only the requested download can bring the file back.
            WaitFor(() => File.Exists(local));
            File.Delete(local);
            DateTime asked = DateTime.Now;
            service.startDownloadList(list);

            // A DateLasRecord after the request time proves the watcher reloaded the file after
            // this request.
            WaitFor(() => File.Exists(local) && Status(list).DateLasRecord > asked);
            Assert.Equal(File.ReadAllText(remote), File.ReadAllText(local));
            InformationList status = Status(list);
            // TotalRows is one less than the remote file's line count, SizeFile is its length in
            // bytes, and PorcentAutoDownload reads -1.
            Assert.Equal(new object[] { list, "Actualizado", File.ReadAllLines(remote).Length - 1L, new FileInfo(remote).Length, -1L },
                new object[] { status.IndexName, status.StatusIndex, status.TotalRows, status.SizeFile, status.PorcentAutoDownload });
        }

        [Fact]
        public void A_list_file_replaced_in_the_watched_path_is_reloaded()
        {
            string local = Path.Combine(servers.SatFolder, "CSD.txt");
            WaitFor(() => File.Exists(local));
            // Three lines written leave two rows, which the next wait expects.
            File.WriteAllLines(local, File.ReadAllLines(Path.Combine(servers.FtpFolder, "CSD.txt")).Take(3));

            WaitFor(() => Status("CSD").TotalRows == 2);
            Assert.Equal(new FileInfo(local).Length, Status("CSD").SizeFile);
        }

        [Fact]
        public void A_remote_file_no_larger_than_the_local_one_is_not_downloaded_again()
        {
            string local = Path.Combine(servers.SatFolder, "FoliosCFD.txt");
            int remoteRows = File.ReadAllLines(Path.Combine(servers.FtpFolder, "FoliosCFD.txt")).Length - 1;
            WaitFor(() => Status("FoliosCFD").TotalRows == remoteRows);
            // The extra row makes the local file larger than the remote one.
            File.AppendAllText(local, "EJE010203AB4|1003|2012|C|1|100\n");
            WaitFor(() => Status("FoliosCFD").TotalRows == remoteRows + 1);

            // The 21 s sleep outlasts one 20 s check, so the check has run at least once; because
            // the remote file is smaller, the extra row must survive.
            Thread.Sleep(21000);
            Assert.Equal(remoteRows + 1, File.ReadAllLines(local).Length - 1);
            Assert.Equal(remoteRows + 1, Status("FoliosCFD").TotalRows);
        }

        [Fact]
        public void A_wrong_FTP_password_is_recorded_as_the_list_status()
        {
            // The server configuration keeps FtpPassword, so its login is refused with FTP reply
            // 530, which the status text must show.
            servers.StartFtp("not" + Servers.FtpPassword);
            try
            {
                service.startDownloadList("CSD");
                WaitFor(() => (Status("CSD").StatusIndex ?? "").Contains("(530)"));
            }
            finally
            {
                // Restores the configured password even when the wait fails, since later tests
                // share this FTP server.
                servers.StartFtp(Servers.FtpPassword);
            }
        }
    }
}
