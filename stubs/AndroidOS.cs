// Stand-in for Android.OS: the main looper (the UI thread that RunOnUiThread posts to), bundles,
// and device storage, whose folders are folders of this machine under one root.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Android.OS
{
    public class Bundle { }

    public sealed class Looper
    {
        public static Looper MainLooper { get; private set; }

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        public Thread Thread { get; }

        Looper()
        {
            Thread = new Thread(() => { foreach (Action action in queue.GetConsumingEnumerable()) action(); })
            { IsBackground = true, Name = "main" };
            Thread.Start();
        }

        public static void PrepareMainLooper()
        {
            lock (typeof(Looper))
                MainLooper ??= new Looper();
        }

        public void Post(Action action) => queue.Add(action);
    }

    public static class Environment
    {
        public const string DirectoryPictures = "Pictures";
        public const string DirectoryDownloads = "Download";

        /// <summary>The folder of this machine that holds the device's storage; the host may move it.</summary>
        public static string StorageRoot = Path.Combine(Path.GetTempPath(), "android-storage");

        public static Java.IO.File ExternalStorageDirectory => Folder("");

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => Folder(type);

        internal static Java.IO.File Folder(string name)
        {
            string path = Path.Combine(StorageRoot, name);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }
}
