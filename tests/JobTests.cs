/*
 * Runs the built program under Mono as a child process, with HOME set to a fresh temporary folder.
 * Each test drives it through queues on the AzureJobsRuntime account, then checks what it left in
 * blob storage and in the PhotoGallery PostgreSQL database. xUnit creates a new instance for each
 * test, so every test gets its own folder and process, and Dispose removes both. Upload, Send,
 * Download and Query use the connection strings from the program's own config file. WaitFor polls
 * because the program does its work while the test goes on.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;
using Npgsql;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Xunit;

namespace ImageUploadAndProcessingJob.Tests
{
    /// <summary>
    /// Starts the built program as the README does, with HOME in a new folder, against the local
    /// Azurite and PostgreSQL that setup.sh starts.
    /// </summary>
    public class JobTests : IDisposable
    {
        static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "ImageUploadAndProcessingJob.exe");
        /// <summary>
        /// These are read from the exe's own .config file, so the tests reach the same accounts and
        /// database as the program.
        /// </summary>
        static readonly ConnectionStringSettingsCollection Settings = ConfigurationManager.OpenExeConfiguration(Exe).ConnectionStrings.ConnectionStrings;
        readonly string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string upload;
        readonly Process program;

        public JobTests()
        {
            // Upload saves images here under HOME, and the first test expects the program to
            // remove each image once it has handled it.
            upload = Path.Combine(home, "site", "wwwroot", "App_Data", "Upload");
            Directory.CreateDirectory(upload);
            var start = new ProcessStartInfo("mono", Exe) { UseShellExecute = false };
            // MONO_IOMAP=all makes Mono ignore case in paths and accept Windows-style separators.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["HOME"] = home;
            program = Process.Start(start);
        }

        public void Dispose()
        {
            // The program's job loop never ends by itself, so it is killed before its HOME folder
            // is deleted.
            program.Kill();
            Directory.Delete(home, true);
        }

        [Fact]
        public void UploadStoresImageThumbnailCopiesAndRow()
        {
            // A landscape size and a portrait size check both thumbnail orientations.
            foreach (var size in new[] { new Size(800, 400), new Size(50, 100) })
            {
                var name = Guid.NewGuid().ToString("N");
                var bytes = Upload(name, size);

                Assert.Equal(new object[] { "ann", "gallery7", name, ".jpg", 0 }, WaitFor(() => Query("SELECT UserName, GalleryId, FileTitle, FileExtension, Likes FROM Photos WHERE Id = @0", name)));
                Assert.Equal(bytes, Download("AzureJobsRuntime", "full", name));
                using (var thumbnail = Image.FromStream(new MemoryStream(Download("AzureJobsRuntime", "thumbnail", name))))
                {
                    // 800x400 is wider, so it gives 200x100. 50x100 is taller, so it gives
                    // 100x200, scaled up. The longer side becomes 200 and the aspect ratio is
                    // kept.
                    Assert.Equal(size.Width > size.Height ? new Size(200, 100) : new Size(100, 200), thumbnail.Size);
                }
                Assert.False(File.Exists(Path.Combine(upload, name + ".jpg")));
                // The copies in RemoteAzureStorage are polled, because the program may make them
                // after the row and the local blobs.
                Assert.Equal(bytes, WaitFor(() => Download("RemoteAzureStorage", "full", name)));
                WaitFor(() => Download("RemoteAzureStorage", "thumbnail", name));
            }
        }

        [Fact]
        public void LikeCountsForPhotoAndUser()
        {
            var id = Guid.NewGuid().ToString("N");
            Query("INSERT INTO Photos (Id, Likes) VALUES (@0, 0)", id);
            Query("INSERT INTO GuidUsers (UserName, TotalLikes) VALUES (@0, 0)", id);
            // Each message names the photo id, then the user name; one id serves as both here.
            Send("likequeue", id + ", " + id);
            Send("likequeue", id + ", " + id);

            // TotalLikes is counted last, so both messages are done once it is 2.
            WaitFor(() => Query("SELECT TotalLikes FROM GuidUsers WHERE UserName = @0 AND TotalLikes = 2", id));
            // Likes of 2 shows that each message was counted exactly once for the photo as well.
            Assert.Equal(new object[] { 2 }, Query("SELECT Likes FROM Photos WHERE Id = @0", id));
        }

        [Fact]
        public void NameOutsideUploadFolderIsRefused()
        {
            // "../full/NAME" also gives blob names that resolve to real blobs, so only the check stops it.
            var id = Guid.NewGuid().ToString("N");
            var name = "../full/" + id;
            // Creating ../full beside Upload lets the image be saved through that relative name,
            // so the file really exists.
            Directory.CreateDirectory(Path.Combine(upload, "../full"));
            Upload(name, new Size(10, 10));
            var good = Guid.NewGuid().ToString("N");
            // Waiting for the row of a valid upload sent afterwards gives the program time to take
            // the bad message first.
            Upload(good, new Size(10, 10));

            WaitFor(() => Query("SELECT Id FROM Photos WHERE Id = @0", good));
            // A refused file stays in place, while accepted ones are removed.
            Assert.True(File.Exists(Path.Combine(upload, name + ".jpg")));
            Assert.Null(Query("SELECT Id FROM Photos WHERE Id = @0", name));
            // No blob in the local full container may contain the id, whatever path the bad name
            // might have resolved to.
            Assert.DoesNotContain(Account("AzureJobsRuntime").CreateCloudBlobClient().GetContainerReference("full").ListBlobs(useFlatBlobListing: true), b => b.Uri.ToString().Contains(id));
        }

        /// <summary>
        /// Leaves a JPEG NAME.jpg in the upload folder, sends its message and returns its bytes.
        /// </summary>
        byte[] Upload(string name, Size size)
        {
            var path = Path.Combine(upload, name + ".jpg");
            using (var image = new Bitmap(size.Width, size.Height))
            {
                image.Save(path, ImageFormat.Jpeg);
            }
            var bytes = File.ReadAllBytes(path);
            // The message fields are user, gallery, name and extension; the first test expects ann
            // and gallery7 in the row.
            Send("uploadqueue", "ann, gallery7, " + name + ", .jpg");
            return bytes;
        }

        static CloudStorageAccount Account(string name)
        {
            return CloudStorageAccount.Parse(Settings[name].ConnectionString);
        }

        static void Send(string queueName, string message)
        {
            var queue = Account("AzureJobsRuntime").CreateCloudQueueClient().GetQueueReference(queueName);
            queue.CreateIfNotExists();
            queue.AddMessage(new CloudQueueMessage(message));
        }

        static byte[] Download(string account, string container, string name)
        {
            var blob = Account(account).CreateCloudBlobClient().GetContainerReference(container).GetBlockBlobReference(name + ".jpg");
            if (!blob.Exists())
            {
                // Returning null lets WaitFor keep polling until the blob exists.
                return null;
            }
            var stream = new MemoryStream();
            blob.DownloadToStream(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Runs the SQL with values @0, @1, ... and returns the first row, or null when there is none.
        /// </summary>
        static object[] Query(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(Settings["PhotoGallery"].ConnectionString))
            {
                connection.Open();
                var command = new NpgsqlCommand(sql, connection);
                for (var i = 0; i < values.Length; i++)
                {
                    // Parameters named "0", "1", ... match @0, @1 in the SQL.
                    command.Parameters.AddWithValue(i.ToString(), values[i]);
                }
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        // INSERT statements return no rows, so they end here with null, which
                        // their callers ignore.
                        return null;
                    }
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    return row;
                }
            }
        }

        /// <summary>
        /// Polls until the program's result is there, for at most a minute.
        /// </summary>
        static T WaitFor<T>(Func<T> result) where T : class
        {
            var value = result();
            // After the first call, up to 120 more tries 500 ms apart give about a minute; null
            // from Query or Download means the result is not there yet.
            for (var i = 0; value == null && i < 120; i++)
            {
                Thread.Sleep(500);
                value = result();
            }
            // On timeout this fails the test instead of returning null.
            Assert.NotNull(value);
            return value;
        }
    }
}
