/*
 * Tests ValidateFiles inside the process by subclassing ServiceClient. Commit and ReportError are
 * overridden to record their arguments, and GetFileDownloadUrl returns null. Each test writes
 * files into a fresh temp default directory and builds ResultsetFile records with expected hashes.
 * It then calls ValidateFiles and compares the recorded commits and reports. xUnit creates a new
 * instance for each test, so the lists and the folder belong to one test only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Xunit;

namespace FlowRemoteClient.Tests
{
    // The check after storing: which result sets are committed and which are reported.
    public class ValidateFilesTests : ServiceClient
    {
        readonly List<string> commits = new List<string>();
        readonly List<string> reports = new List<string>();

        public ValidateFilesTests() : base("LIC-1", null, null)
        {
            // Replaces the inherited default directory with a new empty temp folder for this test.
            defaultDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        public override string GetFileDownloadUrl()
        {
            return null;
        }

        protected override void Commit(string authUserName, string authPassword, int clientId, string resultsetKeys)
        {
            commits.Add(resultsetKeys);
        }

        public override bool ReportError(int wizardId, int resultsetId, int exportconfigId, int errorCode, string errorMessage)
        {
            reports.Add(resultsetId + ": " + errorMessage);
            return true;
        }

        ResultsetFile StoredFile(int resultsetId, string fileName, string content, string contentHash)
        {
            // Null content leaves the file unwritten, so it is missing on disk.
            if (content != null)
            {
                File.WriteAllText(Path.Combine(defaultDirectory, fileName), content);
            }
            // WizardId and ExportconfigId are fixed at 1, so a result set's keys read "1;id;1". An
            // empty Directory puts the file straight in defaultDirectory.
            return new ResultsetFile { WizardId = 1, ResultsetId = resultsetId, ExportconfigId = 1, FileName = fileName, Directory = "", ContentHash = contentHash };
        }

        static string Hash(string content)
        {
            // Base64 of the MD5 of the ASCII bytes, the form these tests give ContentHash.
            return Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(content)));
        }

        [Fact]
        public void OnlyResultSetsWhoseFilesAllPassAreCommittedAndTheOthersReported()
        {
            ValidateFiles(new List<ResultsetFile> {
                StoredFile(1, "a.txt", "a", Hash("a")),
                StoredFile(1, "b.txt", "b", Hash("b")),
                StoredFile(2, "c.txt", "c", Hash("c")),
                StoredFile(2, "d.txt", "d", Hash("other")),
                StoredFile(3, "missing.txt", null, Hash("e")),
                StoredFile(4, "f.txt", "f", Hash("f")) }, true);

            // Sets 1 and 4 are committed in one call, their keys joined by a space. Set 2 fails on
            // d.txt even though c.txt passes, and set 3 fails because its file is missing.
            Assert.Equal(new[] { "1;1;1 1;4;1" }, commits);
            // Reports are sorted before comparing because their order is not fixed.
            Assert.Equal(new[] { "2: File validation failed for d.txt", "3: File validation failed for missing.txt" }, reports.OrderBy(r => r).ToArray());
        }

        [Fact]
        public void WithoutHashCheckOnlyFilesThatFailedToStoreFailTheirResultSet()
        {
            // With the check off, a hash of "not checked" passes, but "ERROR" fails its result set
            // even though b.txt exists.
            ValidateFiles(new List<ResultsetFile> {
                StoredFile(1, "a.txt", "a", "not checked"),
                StoredFile(2, "b.txt", "b", "ERROR") }, false);

            Assert.Equal(new[] { "1;1;1" }, commits);
            Assert.Equal(new[] { "2: File validation failed for b.txt" }, reports);
        }
    }
}
