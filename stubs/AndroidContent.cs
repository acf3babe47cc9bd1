// Stand-in for Android's content layer (Android.Content, Android.Content.PM, Android.Content.Res,
// Android.Net, Android.Manifest): contexts, intents, a content resolver over files on this
// machine, runtime permissions, and resources read from the app's Resources/values/strings.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Locations;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }
}

namespace Android.Content.Res
{
    public class Resources
    {
        /// <summary>The string that the app's strings.xml gives the resource of that id.</summary>
        public string GetString(int id)
        {
            // The build's Resource classes name each id; strings.xml gives its text.
            string name = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes())
                .Where(t => t.Name == "String" && t.DeclaringType?.Name == "Resource")
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == id)?.Name
                ?? throw new NotFoundException($"String resource ID #0x{id:x}");
            XDocument strings = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "values", "strings.xml"));
            return strings.Root.Elements("string").First(e => (string)e.Attribute("name") == name).Value;
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string LocationService = "location";

        internal static readonly HashSet<string> Granted = new HashSet<string>();

        public Resources Resources { get; } = new Resources();
        public ContentResolver ContentResolver { get; } = new ContentResolver();
        public Java.IO.File FilesDir => Android.OS.Environment.Folder("data");

        public Permission CheckSelfPermission(string permission) =>
            Granted.Contains(permission) ? Permission.Granted : Permission.Denied;

        /// <summary>
        /// Any name but location gives null here, unlike Android, which also returns its other
        /// system services.
        /// </summary>
        public object GetSystemService(string name) => name == LocationService ? LocationManager.Instance : null;
    }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, GrantWriteUriPermission = 2 }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";

        public string Action { get; }
        public Type Component { get; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public List<string> Categories { get; } = new List<string>();
        /// <summary>For a chooser: the intent it offers to start.</summary>
        public Intent Target { get; private set; }

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context context, Type type) { Component = type; }

        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }

        /// <summary>
        /// The title is dropped, unlike Android, which keeps it as the chooser's title extra.
        /// </summary>
        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser) { Target = target };
    }

    public class DialogClickEventArgs : EventArgs
    {
        public int Which { get; }
        public DialogClickEventArgs(int which) { Which = which; }
    }

    public enum DialogButtonType { Positive = -1 }

    /// <summary>Uris here name files and folders of this machine.</summary>
    public class ContentResolver
    {
        public readonly List<Android.Net.Uri> PersistedUriPermissions = new List<Android.Net.Uri>();

        /// <summary>
        /// Opens the uri's path as a file on this machine for any scheme, unlike Android, which
        /// resolves content uris through their provider.
        /// </summary>
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.Path);

        /// <summary>
        /// Only records the uri, unlike Android, which keeps the grant across restarts.
        /// </summary>
        public void TakePersistableUriPermission(Android.Net.Uri uri, ActivityFlags modeFlags)
        {
            lock (PersistedUriPermissions)
                PersistedUriPermissions.Add(uri);
        }
    }
}

namespace Android.Net
{
    public sealed class Uri
    {
        readonly System.Uri uri;

        Uri(System.Uri uri) { this.uri = uri; }

        public string Scheme => uri.Scheme;
        public string Path => uri.IsFile ? uri.LocalPath : uri.AbsolutePath;
        public string LastPathSegment => System.IO.Path.GetFileName(Path.TrimEnd('/'));

        public static Uri Parse(string uriString) => new Uri(new System.Uri(uriString));
        public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(file.AbsolutePath));

        public override string ToString() => uri.AbsoluteUri;
    }
}

namespace Java.IO
{
    public class File
    {
        public string AbsolutePath { get; }
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
    }
}
