/*
 * Runs a WebJobs host that blocks and passes queue messages to the two public handlers. An upload
 * message names a file already in the local upload folder. Its handler copies the file into a
 * "full" blob, writes a JPEG thumbnail blob, starts replication of both through
 * RemoteStorageManager, deletes the local file and inserts a Photos row. A like message adds one
 * to a photo's likes and to its user's total likes. GetUploadFilePath keeps every upload path
 * inside the upload folder.
 */
using Microsoft.WindowsAzure.Jobs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace ImageUploadAndProcessingJob
{
    class Program
    {
        static string ImageFolderPath
        {
            // %HOME% is expanded each time the property is read.
            get { return Environment.ExpandEnvironmentVariables(@"%HOME%\site\wwwroot\App_Data\Upload"); }
        }

        static void Main(string[] args)
        {
            var host = new JobHost();            
            // The host calls the public static methods with QueueInput parameters as messages
            // arrive on those queues, and RunAndBlock does not return.
            host.RunAndBlock();
        }

        public static void ProcessUploadQueueMessages([QueueInput("uploadqueue")] string queueMessage, IBinder binder)
        {
            // The message format is "userName, galleryId, fileName, extension", with each field
            // trimmed. For example "ann, 3, abc, .jpg" gives the name "abc.jpg", so the extension
            // must carry its dot. Fewer than four fields throws before anything is written.
            var userInfo = queueMessage.Split(',').Select(m => m.Trim()).ToArray();
            var userName = userInfo[0];
            var galleryId = userInfo[1];
            var fileName = userInfo[2];
            var extension = userInfo[3];

            // This throws if the combined name would leave the upload folder.
            var filePath = GetUploadFilePath(fileName + extension);
            
            UploadFullImage(filePath, fileName + extension, binder);
            UploadThumbnail(filePath, fileName + extension, binder);

            // Deletion runs only after both uploads have returned. A failed delete is logged and
            // does not stop the insert.
            SafeGuard(() => File.Delete(filePath));

            using (var db = WebMatrix.Data.Database.Open("PhotoGallery"))
            {
                // fileName serves as both Id and FileTitle, Description is empty and Likes starts
                // at zero.
                db.Execute(@"INSERT INTO Photos
                        (Id, GalleryId, UserName, Description, FileTitle, FileExtension, UploadDate, Likes) VALUES 
                        (@0, @1, @2, @3, @4, @5, @6, @7)", fileName, galleryId, userName, "", fileName, extension, DateTime.UtcNow, 0);
            }
        }

        private static string GetUploadFilePath(string name)
        {
            // Ending the folder with exactly one separator makes the prefix test reject sibling
            // folders such as "Upload2" whose names begin with the same text.
            var baseFolder = Path.GetFullPath(ImageFolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // For example "..\x.jpg" resolves to App_Data\x.jpg, which fails the prefix test
            // below.
            var fullPath = Path.GetFullPath(Path.Combine(baseFolder, name));
            if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The file name does not refer to a file in the upload folder.", "name");
            }
            return fullPath;
        }

        /// <summary>
        /// Runs the action and writes any exception to the console instead of rethrowing it.
        /// </summary>
        private static void SafeGuard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public static void ProcessLikeQueueMessages([QueueInput("likequeue")] string queueMessage)
        {
            // The message format is "userName, photoId". The two updates below run as separate
            // statements.
            var photoInfo = queueMessage.Split(',').Select(m => m.Trim()).ToArray();
            var userName = photoInfo[0];
            var photoId = photoInfo[1];

            using (var db = WebMatrix.Data.Database.Open("PhotoGallery"))
            {
                db.Execute("UPDATE Photos SET Likes = Likes + 1 WHERE Id = @0", photoId);
                db.Execute("UPDATE GuidUsers SET TotalLikes = TotalLikes + 1 WHERE UserName = @0", userName);
            }
        }

        private static void UploadFullImage(string imagePath, string blobName, IBinder binder)
        {
            // FileMode.Open throws if the file no longer exists.
            using (var input = new FileStream(imagePath, FileMode.Open))
            {
                using (var output = binder.Bind<Stream>(new BlobOutputAttribute(string.Format("full/{0}", blobName))))
                {
                    input.CopyTo(output);
                }
            }

            // Replication starts only after the output stream is disposed, once the blob has been
            // fully written.
            RemoteStorageManager.ReplicateBlob("full", blobName);
        }

        private static void UploadThumbnail(string imagePath, string blobName, IBinder binder)
        {
            using (var output = binder.Bind<Stream>(new BlobOutputAttribute(string.Format("thumbnail/{0}", blobName))))
            {
                using (Image image = Image.FromFile(imagePath))
                {
                    // Picks the scale that fits the image within 200x200 and keeps its aspect
                    // ratio. For 800x400 the ratio is min(0.25, 0.5) = 0.25, giving 200x100.
                    // Images smaller than 200 on both sides get a ratio above 1 and are enlarged.
                    var ratio = Min(200d / image.Width, 200d / image.Height);
                    using (var thumbnailImage = image.GetThumbnailImage((int)(image.Width * ratio), (int)(image.Height * ratio), () => false, IntPtr.Zero))
                    {
                        // The thumbnail is always JPEG, even though the blob name keeps the source
                        // extension.
                        thumbnailImage.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                }
            }

            System.Threading.Thread.Sleep(1000);

            RemoteStorageManager.ReplicateBlob("thumbnail", blobName);
        }

        private static double Min(double a, double b)
        {
            // When a equals b, b is returned.
            return a < b ? a : b;
        }
    }
}
