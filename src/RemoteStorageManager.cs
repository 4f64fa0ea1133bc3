/*
 * Copies blobs from the storage account named by "AzureJobsRuntime" into the account named by
 * "RemoteAzureStorage". Clients are built once in the static constructor, and only when both
 * connection strings exist. Otherwise ReplicateBlob returns without doing anything.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Configuration;

namespace ImageUploadAndProcessingJob
{
    public static class RemoteStorageManager
    {
        /// <summary>
        /// All four fields are either set together or all left null.
        /// </summary>
        private static CloudStorageAccount sourceAccount;
        private static CloudBlobClient sourceBlobClient;

        private static CloudStorageAccount targetAccount;
        private static CloudBlobClient targetBlobClient;

        static RemoteStorageManager()
        {
            if (ConfigurationManager.ConnectionStrings["AzureJobsRuntime"] != null && ConfigurationManager.ConnectionStrings["RemoteAzureStorage"] != null)
            {
                sourceAccount = CloudStorageAccount.Parse(ConfigurationManager.ConnectionStrings["AzureJobsRuntime"].ConnectionString);
                sourceBlobClient = sourceAccount.CreateCloudBlobClient();

                targetAccount = CloudStorageAccount.Parse(ConfigurationManager.ConnectionStrings["RemoteAzureStorage"].ConnectionString);
                targetBlobClient = targetAccount.CreateCloudBlobClient();
            }
        }

        /// <summary>
        /// The container and blob names are the same in both accounts.
        /// </summary>
        public static void ReplicateBlob(string container, string blob)
        {
            if (sourceBlobClient == null || targetBlobClient == null)
                return;

            var sourceContainer = sourceBlobClient.GetContainerReference(container);
            var targetContainer = targetBlobClient.GetContainerReference(container);

            // Create the target container if it doesn't already exist. Also set its permissions.
            if (targetContainer.CreateIfNotExists())
            {
                targetContainer.SetPermissions(sourceContainer.GetPermissions());
            }

            // We need both a source and a target blob object:
            CloudBlockBlob targetBlob = targetContainer.GetBlockBlobReference(blob);
            // StartCopy begins a server-side copy and returns without waiting for it to finish. A
            // target blob with the same name is overwritten.
            targetBlob.StartCopy(sourceContainer.GetBlockBlobReference(blob));
        }
    }
}
