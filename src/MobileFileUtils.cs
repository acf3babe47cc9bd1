/*
 * Helpers for files on the device: saving and deleting in the public downloads folder, opening a
 * file in a viewer app through an intent, listing a folder by a path under external storage or
 * from a picked tree uri, reading a uri's bytes, and uploading a photo. The upload reads the photo
 * with GetFileFromUri, wraps it with the user's ticket in a JSON request, calls the form service
 * synchronously through svCadSync and turns an error reply into an exception. The image helpers
 * also use Delete for the pictures folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Android.App;
using Android.Content;
using AndroidX.DocumentFile.Provider;
using Newtonsoft.Json.Linq;
using Project.WebHost.Web;
using Environment = Android.OS.Environment;
using Uri = Android.Net.Uri;

namespace NorroLix.Utils.File
{
    public static class MobileFileUtils
    {
        static string Downloads => Environment.GetExternalStoragePublicDirectory(Environment.DirectoryDownloads).AbsolutePath;

        /// <summary>Stores the file in the device's downloads.</summary>
        public static void SaveFile(byte[] data, string filename, Activity activity) =>
            System.IO.File.WriteAllBytes(Path.Combine(Downloads, filename), data);

        /// <summary>False when the downloads hold no such file.</summary>
        public static bool DeleteFile(string filename, Activity activity) => Delete(Path.Combine(Downloads, filename));

        /// <summary>False when there is no such file.</summary>
        internal static bool Delete(string path)
        {
            // The Exists check is what yields false; File.Delete itself does not tell whether a
            // file was there.
            if (!System.IO.File.Exists(path))
                return false;
            System.IO.File.Delete(path);
            return true;
        }

        /// <summary>Asks the device to show the file with an app for its type.</summary>
        public static void OpenFile(string path, string mime, Activity activity)
        {
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(Uri.FromFile(new Java.IO.File(path)), mime);
            // Lets the app that handles the intent read the file uri.
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            activity.StartActivity(intent);
        }

        /// <summary>The entries of a folder of the device's storage; path uses '/' unless isUnix is false.</summary>
        public static void GetDirectoryEntries(Activity activity, string path, bool isUnix, out List<string> filenames, out List<Uri> fileuris)
        {
            // path must be relative, because Path.Combine drops the storage root when path is
            // rooted; with isUnix false, "DCIM\Camera" becomes "DCIM/Camera" under that root.
            string dir = Path.Combine(Environment.ExternalStorageDirectory.AbsolutePath, isUnix ? path : path.Replace('\\', '/'));
            // Ordinal order is case-sensitive, so "B.jpg" comes before "a.jpg"; files and
            // subfolders are listed together, and filenames and fileuris share this order index by
            // index.
            string[] entries = Directory.GetFileSystemEntries(dir).OrderBy(e => e, StringComparer.Ordinal).ToArray();
            filenames = entries.Select(Path.GetFileName).ToList();
            fileuris = entries.Select(e => Uri.FromFile(new Java.IO.File(e))).ToList();
        }

        /// <summary>The entries of a folder the user picked.</summary>
        public static void GetDirectoryEntries(Activity activity, Uri dir, bool isUnix, out List<string> filenames, out List<Uri> fileuris)
        {
            // The provider's order is kept, unlike the sorted path overload; dir must be a tree
            // uri, such as one picked through an open-document-tree intent.
            DocumentFile[] files = DocumentFile.FromTreeUri(activity, dir).ListFiles();
            filenames = files.Select(f => f.Name).ToList();
            fileuris = files.Select(f => f.Uri).ToList();
        }

        public static byte[] GetFileFromUri(Activity activity, Uri uri)
        {
            using Stream input = activity.ContentResolver.OpenInputStream(uri);
            using var bytes = new MemoryStream();
            input.CopyTo(bytes);
            return bytes.ToArray();
        }

        /// <summary>Sends the photo, with the date it was taken, to the back-end for that form.</summary>
        public static void SendPhotoToServer(Activity activity, int codcontrato, long codcadastro, string filename, Uri fileuri, out DateTime dateTakenUTC)
        {
            byte[] photo = GetFileFromUri(activity, fileuri);
            // The file's last write time stands for when the photo was taken; it is read from the
            // local file at the uri's path.
            dateTakenUTC = System.IO.File.GetLastWriteTimeUtc(fileuri.Path);
            // Json.NET writes the byte array as a base64 string.
            var json = new JObject(
                new JProperty("header", new JObject(
                    new JProperty("ticket", CommonData.UserCredentials.Ticket),
                    new JProperty("formcontract", codcontrato),
                    new JProperty("formnumber", codcadastro))),
                new JProperty("photo", new JObject(
                    new JProperty("filename", filename),
                    new JProperty("datetakenutc", dateTakenUTC),
                    new JProperty("bytes", photo))));
            // The 64,000,000-byte limits let large requests and replies through; MaxBufferSize may
            // not exceed MaxReceivedMessageSize.
            var binding = new BasicHttpBinding { MaxBufferSize = 64000000, MaxReceivedMessageSize = 64000000 };
            var client = new svCadSync.IsvCadClient(binding, new EndpointAddress(ServerURLUtils.GetUnsafeFormURL()));
            byte[] replyBytes;
            try
            {
                replyBytes = client.InvokeRemoteCode_Model2(json.ToString());
            }
            finally
            {
                // Abort in finally ends the channel whether the call returned or threw.
                client.Abort();
            }
            JObject reply = JObject.Parse(Encoding.UTF8.GetString(replyBytes));
            // A reply whose error property is missing or false passes; only true throws, carrying
            // the reply's message.
            if ((bool?)reply["error"] == true)
                throw new Exception((string)reply["message"]);
        }
    }
}
