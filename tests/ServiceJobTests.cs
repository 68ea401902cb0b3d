/*
 * Runs the service end to end against the server process. Each test builds a Harness, seeds the
 * outbox and registry, and starts TestService. It waits for "Fetch() finished" in the log, then
 * checks the drop folder, the committed result sets, the server's error log, the marker left by
 * the after-fetch command, and the log lines. Other tests cover a refused registration, the guard
 * against overlapping fetches (set through reflection), and version detection against an unknown
 * path and a closed port.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

using Org.BouncyCastle.Bcpg.OpenPgp;

using Xunit;

namespace FlowRemoteClient.Tests
{
    // The service's jobs, through FlowRemote as Program runs it, against the server stand-in.
    public class ServiceJobTests
    {
        [Fact]
        public void Version1ClientFetchesInlineAndDownloadedFilesCommitsAndReports()
        {
            using (Harness harness = new Harness())
            {
                // A fixed seed makes the 100000 bytes the same on every run, and they are compared
                // byte for byte below.
                byte[] large = new byte[100000];
                new Random(1).NextBytes(large);
                harness.Outbox("1/2/3", "small.txt", Encoding.ASCII.GetBytes("inline"));
                harness.Outbox("1/2/4", "large.bin", large);
                // From Drop (Folder/drop), ..\evil.txt would land in Folder itself, which the
                // check below rules out.
                harness.Outbox("5/6/7", "..\\evil.txt", Encoding.ASCII.GetBytes("outside"));
                harness.Registered(harness.V1Url);
                string marker = Path.Combine(harness.Folder, "command-ran");
                // The command creates the marker file that the test looks for after the fetch.
                harness["ExternalCommandAfterFetch"] = "touch " + marker;

                // Comparing counts before and after shows the run left no extra tmp*.tmp files in
                // the temp folder.
                int temporaryFiles = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Length;

                TestService service = new TestService();
                service.RunOnStart();
                Harness.WaitForLog("Fetch() finished");
                // Stopping after the fetch lets the test also check for "Service stopped".
                service.RunOnStop();

                // The exact padding matters: the key name, spaces, then the masked value.
                Assert.Contains(Harness.Log, line => line.Contains("licenseKey:                ********"));
                Assert.Contains(Harness.Log, line => line.Contains("clientCode:                ********"));
                Assert.Contains("Service version 1 detected", Harness.Log);
                Assert.DoesNotContain(Harness.Log, line => line.Contains("secret7"));
                Assert.Equal(temporaryFiles, Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Length);
                Assert.Equal("inline", File.ReadAllText(Path.Combine(harness.Drop, "small.txt")));
                Assert.Equal(large, File.ReadAllBytes(Path.Combine(harness.Drop, "large.bin")));
                Assert.False(File.Exists(Path.Combine(harness.Folder, "evil.txt")));
                // 5/6/7 stays uncommitted because its only file was refused.
                Assert.Equal(new[] { "1/2/3", "1/2/4" }, harness.Committed());
                // The error names the result set by its keys joined with ';' and uses code -1.
                Assert.Contains("5;6;7 error -1: File name resolves outside the destination directory: ..\\evil.txt", harness.Errors());
                Assert.True(File.Exists(marker));
                Assert.Contains("Service stopped", Harness.Log);
            }
        }

        [Fact]
        public void Version2ClientDecryptsFetchedFilesCommitsAndReports()
        {
            using (Harness harness = new Harness())
            {
                PgpKeyPair keyPair = EncryptionUtil.CreatePgpKeyPair();
                // The public key goes into the server's data folder while the full pair goes to
                // the registry below.
                File.WriteAllText(Path.Combine(harness.Data, "client-public.asc"), EncryptionUtil.GetPgpPublicKeyString(keyPair.PublicKey));
                harness.Outbox("1/2/3", "result.csv", Encoding.ASCII.GetBytes("a;b\n1;2\n"));
                harness.Outbox("5/6/7", "..\\evil.txt", Encoding.ASCII.GetBytes("outside"));
                harness.Registered(harness.V2Url);
                // The pair is stored as one string with this user id and the harness passphrase.
                harness["PgpKeyPair"] = EncryptionUtil.GetPgpKeyPairString(keyPair, "flowRemote <user7>", Harness.Passphrase);
                string marker = Path.Combine(harness.Folder, "command-ran");
                harness["ExternalCommandAfterFetch"] = "touch " + marker;

                TestService service = new TestService();
                service.RunOnStart();
                Harness.WaitForLog("Fetch() finished");

                Assert.Contains("Service version 2 detected", Harness.Log);
                Assert.Equal("a;b\n1;2\n", File.ReadAllText(Path.Combine(harness.Drop, "result.csv")));
                Assert.Equal(new[] { "1/2/3" }, harness.Committed());
                // In version 2 the refused name carries an added .asc.
                Assert.Contains("5;6;7 error -1: File name resolves outside the destination directory: ..\\evil.txt.asc", harness.Errors());
                Assert.True(File.Exists(marker));
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void RefusedRegistrationIsLoggedAndNothingIsStored(int version)
        {
            using (Harness harness = new Harness())
            {
                harness["LicenseKey"] = "LIC-1";
                // Only a license key and endpoint are set, so the service has to register, and the
                // server refuses.
                harness["EndPointUrl"] = version == 1 ? harness.V1Url : harness.V2Url;

                // Record.Exception swallows any exception, so the test depends only on the log and
                // registry.
                Record.Exception(() => new TestService().RunOnStart());

                Assert.Contains("Client registration failed", Harness.Log);
                Assert.Null(harness["Registered"]);
                Assert.Null(harness["ClientCode"]);
                Assert.Null(harness["PgpKeyPair"]);
            }
        }

        [Fact]
        public void FetchIsSkippedWhileThePreviousRunStillRuns()
        {
            // No Harness here, so the shared static log is cleared directly.
            Harness.ClearLog();
            TestService service = new TestService();
            // Marking a fetch as already running lets the next call exercise the skip path.
            typeof(FlowRemote).GetField("_fetchIsRunning", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, true);

            // Fetch takes one argument, passed here as null.
            typeof(FlowRemote).GetMethod("Fetch", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { null });

            Assert.Contains("Fetch() is already running, skipping this run", Harness.Log);
            Assert.DoesNotContain("Fetch() finished", Harness.Log);
        }

        [Fact]
        public void AnswerWithoutVersionMeansVersion1ButNoConnectionFails()
        {
            using (Harness harness = new Harness())
            {
                ServiceVersionDetector detector = new ServiceVersionDetector();

                // An unknown path on a live server still reads as version 1.
                Assert.Equal("1", detector.GetServiceVersion(harness.V1Url.Replace("RemoteClient", "Unknown")));
                // A free port has no listener, so the request fails with WebException.
                Assert.Throws<System.Net.WebException>(() => detector.GetServiceVersion("http://127.0.0.1:" + Harness.FreePort() + "/"));
            }
        }
    }
}
