/*
 * Tests call Program's Main by reflection with argument arrays and check that it uploads a zip
 * into a bucket folder under the temp directory, deletes the report folder, and installs a
 * time-stamping log listener. Each UploadTests instance creates its own bucket folder and report
 * folder holding a random zip, and Dispose removes both. RunMain removes any
 * TimeTextWriterTraceListener from Trace.Listeners before each call. LogTests checks the line Main
 * logs, when the listener stamps a time, and the size limit in DeleteLogFile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// Main adds the log listener that LogTests reads: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PiracyFeedback.Tests
{
    public class UploadTests : IDisposable
    {
        // The stand-in keeps buckets as folders under <temp>/<endpoint host>/.
        private readonly string bucket = "test-" + Guid.NewGuid().ToString("N");
        private readonly string bucketDir;
        private readonly string reportDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string zipPath;
        private readonly byte[] zipBytes = Guid.NewGuid().ToByteArray();

        public UploadTests()
        {
            // The OssClient root is the temp folder plus the endpoint host, so these tests rely on
            // Program using this host; a different host would make every upload fail with
            // NoSuchBucket.
            bucketDir = Path.Combine(Path.GetTempPath(), "oss-us-west-1.aliyuncs.com", bucket);
            Directory.CreateDirectory(bucketDir);
            Directory.CreateDirectory(reportDir);
            zipPath = Path.Combine(reportDir, "report.zip");
            // The 16 GUID bytes differ on each run, so a byte-for-byte match proves that this
            // file's content was uploaded.
            File.WriteAllBytes(zipPath, zipBytes);
        }

        public void Dispose()
        {
            if (Directory.Exists(bucketDir)) Directory.Delete(bucketDir, true);
            if (Directory.Exists(reportDir)) Directory.Delete(reportDir, true);
        }

        internal static void RunMain(params string[] args)
        {
            // Each start of the program is a new process, with no log listener yet.
            foreach (var started in Trace.Listeners.OfType<Program.TimeTextWriterTraceListener>().ToList())
            {
                // Disposing closes the log file handle that the previous run's listener held open.
                Trace.Listeners.Remove(started);
                started.Dispose();
            }
            // The string array is wrapped in an object array so that Invoke passes it as Main's
            // single parameter; passed on its own, array covariance would make each string a
            // separate argument.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void MainStoresZipUnderKeyAndDeletesReportFolder()
        {
            // Arguments are bucket, id, secret, token, object key and file path; PutObject creates
            // the key's folders, so "2026/12/report.zip" becomes nested folders.
            RunMain(bucket, "id", "secret", "token", "2026/12/report.zip", zipPath);

            Assert.Equal(zipBytes, File.ReadAllBytes(Path.Combine(bucketDir, "2026", "12", "report.zip")));
            Assert.False(Directory.Exists(reportDir));
        }

        [Fact]
        public void MainWithFewerThanSixArgumentsUploadsNothing()
        {
            RunMain(bucket, "id", "secret", "token", "report.zip");

            Assert.Empty(Directory.GetFileSystemEntries(bucketDir));
            Assert.True(File.Exists(zipPath));
        }

        [Fact]
        public void FailedUploadKeepsReportFolder()
        {
            // With the folder gone, ObjectPath throws DirectoryNotFoundException before PutObject
            // creates any folder, so the bucket folder must still be missing afterwards and the
            // zip must be kept.
            Directory.Delete(bucketDir);

            RunMain(bucket, "id", "secret", "token", "report.zip", zipPath);

            Assert.True(File.Exists(zipPath));
            Assert.False(Directory.Exists(bucketDir));
        }

        [Fact]
        public void UploadWithDownloadFetchesObjectIntoNewZip()
        {
            // Taking a snapshot first lets the downloaded zip be found as the only new .zip in
            // temp; a zip added there at the same time would break Assert.Single.
            var before = Directory.GetFiles(Path.GetTempPath(), "*.zip");

            Program.UploadAttachment(bucket, "id", "secret", "token", "report.zip", zipPath, bDownload: true);

            var added = Directory.GetFiles(Path.GetTempPath(), "*.zip").Except(before).ToArray();
            Assert.Single(added);
            Assert.Equal(zipBytes, File.ReadAllBytes(added[0]));
            File.Delete(added[0]);
        }
    }

    public class LogTests
    {
        [Fact]
        public void MainAddsTimeStampedLogListener()
        {
            UploadTests.RunMain();

            var listener = Trace.Listeners.OfType<Program.TimeTextWriterTraceListener>().Single();
            // The casts expect the listener to write through a StreamWriter over a FileStream,
            // whose Name is the full log path.
            string logFile = ((FileStream)((StreamWriter)listener.Writer).BaseStream).Name;
            Assert.Equal("PiracyFeedback.log", Path.GetFileName(logFile));
            // FileShare.ReadWrite is needed because the listener still has the log file open for
            // writing.
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string last = reader.ReadToEnd().TrimEnd().Split('\n').Last();
                Assert.EndsWith(" Program.InitLog", last);
                Assert.True(DateTime.TryParse(last.Substring(0, last.Length - " Program.InitLog".Length), out _));
            }
        }

        [Fact]
        public void ListenerStampsTimeOnlyWithDateTimeOption()
        {
            string file = Path.GetTempFileName();
            using (var listener = new Program.TimeTextWriterTraceListener(file))
            {
                listener.WriteLine("plain");
                // Turning the option on between the two writes means only the second line gets a
                // time prefix.
                listener.TraceOutputOptions |= TraceOptions.DateTime;
                listener.WriteLine("stamped");
            }
            var lines = File.ReadAllLines(file);
            File.Delete(file);

            Assert.Equal("plain", lines[0]);
            Assert.EndsWith(" stamped", lines[1]);
            Assert.True(DateTime.TryParse(lines[1].Substring(0, lines[1].Length - " stamped".Length), out _));
        }

        [Fact]
        public void DeleteLogFileRemovesOnlyFilesLargerThanTheSize()
        {
            var deleteLogFile = typeof(Program).GetMethod("DeleteLogFile", BindingFlags.NonPublic | BindingFlags.Static);
            string larger = Path.GetTempFileName(), exact = Path.GetTempFileName();
            // An 11-byte file is deleted and a 10-byte file kept when the limit is 10, so only
            // sizes strictly above the limit are removed.
            File.WriteAllBytes(larger, new byte[11]);
            File.WriteAllBytes(exact, new byte[10]);

            deleteLogFile.Invoke(null, new object[] { larger, 10L });
            deleteLogFile.Invoke(null, new object[] { exact, 10L });

            Assert.False(File.Exists(larger));
            Assert.True(File.Exists(exact));
            File.Delete(exact);
        }
    }
}
