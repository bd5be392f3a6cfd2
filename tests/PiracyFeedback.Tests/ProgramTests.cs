using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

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
            bucketDir = Path.Combine(Path.GetTempPath(), "oss-us-west-1.aliyuncs.com", bucket);
            Directory.CreateDirectory(bucketDir);
            Directory.CreateDirectory(reportDir);
            zipPath = Path.Combine(reportDir, "report.zip");
            File.WriteAllBytes(zipPath, zipBytes);
        }

        public void Dispose()
        {
            if (Directory.Exists(bucketDir)) Directory.Delete(bucketDir, true);
            if (Directory.Exists(reportDir)) Directory.Delete(reportDir, true);
        }

        internal static void RunMain(params string[] args)
        {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void MainStoresZipUnderKeyAndDeletesReportFolder()
        {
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
            Directory.Delete(bucketDir);

            RunMain(bucket, "id", "secret", "token", "report.zip", zipPath);

            Assert.True(File.Exists(zipPath));
            Assert.False(Directory.Exists(bucketDir));
        }

        [Fact]
        public void UploadWithDownloadFetchesObjectIntoNewZip()
        {
            var before = Directory.GetFiles(Path.GetTempPath(), "*.zip");

            Program.UploadAttachment(bucket, "id", "secret", "token", "report.zip", zipPath, bDownload: true);

            var added = Directory.GetFiles(Path.GetTempPath(), "*.zip").Except(before).ToArray();
            Assert.Single(added);
            Assert.Equal(zipBytes, File.ReadAllBytes(added[0]));
            File.Delete(added[0]);
        }
    }
}
