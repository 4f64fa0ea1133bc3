// Stand-in for the WebJobs SDK's job host (Microsoft.WindowsAzure.Jobs), which no package registry
// serves: only the members that the program calls, doing the work on the AzureJobsRuntime account.
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Microsoft.WindowsAzure.Jobs
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class QueueInputAttribute : Attribute
    {
        public QueueInputAttribute(string queueName)
        {
            QueueName = queueName;
        }

        public string QueueName { get; private set; }
    }

    public class BlobOutputAttribute : Attribute
    {
        public BlobOutputAttribute(string blobPath)
        {
            BlobPath = blobPath;
        }

        public string BlobPath { get; private set; }
    }

    public interface IBinder
    {
        T Bind<T>(BlobOutputAttribute attribute);
    }

    public class JobHost : IBinder
    {
        private readonly CloudStorageAccount account = CloudStorageAccount.Parse(ConfigurationManager.ConnectionStrings["AzureJobsRuntime"].ConnectionString);

        public void RunAndBlock()
        {
            // A job is a public static method of the program with a [QueueInput] parameter.
            var jobs = Assembly.GetEntryAssembly().GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Select(m => new { Method = m, Input = m.GetParameters().Select(p => p.GetCustomAttribute<QueueInputAttribute>()).FirstOrDefault(a => a != null) })
                .Where(j => j.Input != null)
                .Select(j => new { j.Method, Queue = account.CreateCloudQueueClient().GetQueueReference(j.Input.QueueName) })
                .ToList();
            jobs.ForEach(j => j.Queue.CreateIfNotExists());

            while (true)
            {
                var idle = true;
                foreach (var job in jobs)
                {
                    var message = job.Queue.GetMessage();
                    if (message == null)
                    {
                        continue;
                    }
                    idle = false;
                    var args = job.Method.GetParameters().Select(p => p.ParameterType == typeof(IBinder) ? this : (object)message.AsString).ToArray();
                    try
                    {
                        job.Method.Invoke(null, args);
                    }
                    catch (TargetInvocationException e)
                    {
                        Console.WriteLine(e.InnerException);
                    }
                    // Deleted even when the job failed, so a bad message doesn't come back forever.
                    try
                    {
                        job.Queue.DeleteMessage(message);
                    }
                    catch (StorageException e) when (e.RequestInformation.HttpStatusCode == 404)
                    {
                        // Mono may report a delete that Azurite has done as failed; the retry then finds no message.
                    }
                }
                if (idle)
                {
                    Thread.Sleep(500);
                }
            }
        }

        public T Bind<T>(BlobOutputAttribute attribute)
        {
            var path = attribute.BlobPath.Split(new[] { '/' }, 2);
            var container = account.CreateCloudBlobClient().GetContainerReference(path[0]);
            // Public blobs let RemoteStorageManager's copy into another account read the source.
            container.CreateIfNotExists(BlobContainerPublicAccessType.Blob);
            return (T)(object)container.GetBlockBlobReference(path[1]).OpenWrite();
        }
    }
}
