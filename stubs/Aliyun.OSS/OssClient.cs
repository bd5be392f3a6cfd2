// Stand-in for Alibaba Cloud's OSS .NET SDK and the OSS service, which can't be had here (the SDK
// is not served by the reachable NuGet registry, and the service is not reachable). Only the
// members that Program calls. Buckets are folders under <temp>/<endpoint host>/; a bucket whose
// folder does not exist is an error, as on the service. Credentials are taken and not checked.
using System;
using System.IO;

namespace Aliyun.OSS.Common
{
    public class ClientConfiguration
    {
    }
}

namespace Aliyun.OSS
{
    public class OssObject
    {
        public Stream Content { get; internal set; }
    }

    public class OssClient
    {
        private readonly string root;

        public OssClient(string endpoint, string accessKeyId, string accessKeySecret, string securityToken, Common.ClientConfiguration configuration)
        {
            root = Path.Combine(Path.GetTempPath(), new Uri(endpoint).Host);
        }

        public void PutObject(string bucketName, string key, string fileToUpload)
        {
            string target = ObjectPath(bucketName, key);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(fileToUpload, target, true);
        }

        public OssObject GetObject(string bucketName, string key)
        {
            return new OssObject { Content = new MemoryStream(File.ReadAllBytes(ObjectPath(bucketName, key))) };
        }

        private string ObjectPath(string bucketName, string key)
        {
            string bucket = Path.Combine(root, bucketName);
            if (!Directory.Exists(bucket))
            {
                throw new DirectoryNotFoundException("NoSuchBucket: " + bucketName);
            }
            return Path.Combine(bucket, key);
        }
    }
}
