/*
 * Uploads a local zip archive to an Aliyun OSS bucket using temporary credentials from the command
 * line, and logs progress through System.Diagnostics.Trace to a size-capped file. Main sets up the
 * trace listener before calling UploadAttachment, so the upload's messages reach the log, and
 * passes the six arguments to it in order. Once PutObject returns, the zip's containing directory
 * is removed, and an optional download copies the stored object back to a new temp file. Each
 * stage catches and ignores its own exceptions, so the process exits quietly when something fails.
 */
using Aliyun.OSS;
using System;
using System.Diagnostics;
using System.IO;

namespace PiracyFeedback
{
    class Program
    {
        /* 
         * argv[0]   -- bucket name
         * argv[1]   -- id
         * argv[2]   -- secret
         * argv[3]   -- stsToken
         * argv[4]   -- key 
         * argv[5]   -- zipPath
         *
         */
        static void Main(string[] args)
        {
            InitialLog();

            // With fewer than six arguments the run ends after logging is set up and nothing is
            // uploaded; any extra arguments are ignored.
            if (args.Length < 6)
                return;

            UploadAttachment(args[0], args[1], args[2], args[3], args[4], args[5]);
        }

        /// <summary>
        /// If PutObject throws, control jumps to the empty catch and the zip's folder stays in
        /// place. Main never sets bDownload, so the download branch runs only for other callers.
        /// </summary>
        public static void UploadAttachment(string bucketName, string id, string secret, string token, string key, string zipPath, bool bDownload = false)
        {
            Aliyun.OSS.Common.ClientConfiguration conf = new Aliyun.OSS.Common.ClientConfiguration();
            var client = new OssClient("https://oss-us-west-1.aliyuncs.com", id, secret, token, conf);

            if (client != null)
            {
                try
                {
                    Trace.WriteLine(string.Format("upload file sucess, id:{0}", id));
                    Trace.WriteLine(string.Format("upload file sucess, BucketName:{0} dir:{1}, fileName: {2}", bucketName, key, zipPath));
                    client.PutObject(bucketName, key, zipPath);
                    Trace.WriteLine("upload success");

                    // This deletes the whole parent directory of zipPath recursively, not just the
                    // zip, so the zip is expected to sit in a folder of its own.
                    ClearTempDirectory(Path.GetDirectoryName(zipPath));

                    if (bDownload)
                    {
                        OssObject result = client.GetObject(bucketName, key);
                        // A new GUID names each downloaded copy, so repeated downloads get
                        // distinct file names.
                        CopyFile(result.Content, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".zip"));
                    }                                                                     
                }
                catch (Exception){                 
                }
            }
        }

        public static void CopyFile(Stream source, string target)
        {
            using (var targetStream = new FileStream(target, FileMode.OpenOrCreate, FileAccess.Write))
            {
                // The buffer is 5 MB. Read may return fewer bytes than asked, so each pass writes
                // only bytesRead bytes, and a zero return marks the end of the stream.
                byte[] bytes = new byte[5 * 1024 * 1024];
                while (true)
                {
                    int bytesRead = source.Read(bytes, 0, bytes.Length);
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    targetStream.Write(bytes, 0, bytesRead);
                }
            }
        }

        private static void ClearTempDirectory(string dir)
        {
            try
            {
                Directory.Delete(dir, true);
            }
            catch (Exception)
            {
            }
         }

        /// <summary>
        /// Puts the local time in front of each traced line, and ignores write errors so that
        /// logging never interrupts the upload.
        /// </summary>
        internal class TimeTextWriterTraceListener : TextWriterTraceListener
        {
            public TimeTextWriterTraceListener(string fileName)
                : base(fileName)
            {
            }

            public override void WriteLine(string message)
            {
                try
                {
                    if ((TraceOutputOptions & TraceOptions.DateTime) == TraceOptions.DateTime)
                    {
                        base.Write(DateTime.Now.ToString());
                        base.Write(" ");
                    }
                    base.WriteLine(message);
                }
                catch
                {
                }
            }
        }
        private static void InitialLog()
        {
            try
            {
                string sDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Syromex\Dr.Fone\log");

                if (!Directory.Exists(sDir))
                {
                    Directory.CreateDirectory(sDir);
                }

                string sFile = Path.Combine(sDir, "PiracyFeedback.log");
                // A log larger than 3 MB (3,145,728 bytes) is deleted before the listener opens
                // it, so logging restarts in an empty file.
                DeleteLogFile(sFile, 3 * 1024 * 1024);
                // AutoFlush writes each traced line out at once, so the log keeps everything
                // written before an abrupt exit.
                Trace.AutoFlush = true;

                TextWriterTraceListener listener = new TimeTextWriterTraceListener(sFile);
                listener.TraceOutputOptions |= TraceOptions.DateTime;
                Trace.Listeners.Add(listener);
                Trace.WriteLine("Program.InitLog");
            }
            catch (Exception)
            {
            }
        }

        private static void DeleteLogFile(string fileName, Int64 fileSize)
        {
            if (!File.Exists(fileName))
            {
                return;
            }

            try
            {
                FileInfo fileInfo = new FileInfo(fileName);
                Int64 length = fileInfo.Length;

                // A file exactly at the limit is kept; only a strictly larger one is deleted.
                if (length > fileSize)
                {
                    File.Delete(fileName);
                }
            }
            catch
            {
            }
        }
    }
}
