// Stand-ins for the devices: the GPS (Android.Locations), whose last fix the host sets; the phone
// camera (Android.Hardware.Camera) with its preview; and a USB (UVC) camera that gives pictures
// of the asked size.
using System;
using System.Collections.Generic;
using Android.Graphics;

namespace Android.Locations
{
    public class Location
    {
        public string Provider { get; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>UTC time of the fix, in ms since 1970.</summary>
        public long Time { get; set; }
        float accuracy;
        public float Accuracy { get => accuracy; set { accuracy = value; HasAccuracy = true; } }
        public bool HasAccuracy { get; private set; }

        public Location(string provider) { Provider = provider; }
    }

    public class LocationManager
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        internal static readonly LocationManager Instance = new LocationManager();
        readonly Dictionary<string, Location> last = new Dictionary<string, Location>();

        public Location GetLastKnownLocation(string provider)
        {
            lock (last) return last.GetValueOrDefault(provider);
        }

        /// <summary>The host's fix for a provider (null: none).</summary>
        public void SetTestProviderLocation(string provider, Location location)
        {
            lock (last) last[provider] = location;
        }
    }
}

namespace Android.Hardware
{
    public class Camera
    {
        public bool Previewing { get; private set; }
        public bool Released { get; private set; }

        Camera() { }

        public static Camera Open() => new Camera();

        public void StartPreview() => Previewing = !Released;
        public void StopPreview() => Previewing = false;
        public void Release() { Previewing = false; Released = true; }
    }
}

namespace Uvc
{
    public class UvcCamera
    {
        /// <summary>Whether a camera is plugged in; the host plugs and unplugs it.</summary>
        public static bool Attached = true;

        public bool IsOpened { get; private set; }

        public bool Open() => IsOpened = Attached;

        public void Close() => IsOpened = false;

        /// <summary>One frame at the asked size: a colour ramp across it, changing with the time taken.</summary>
        public Bitmap CaptureFrame(int width, int height)
        {
            if (!IsOpened)
                throw new InvalidOperationException("The USB camera is not open.");
            var frame = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            int t = DateTime.UtcNow.Millisecond;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    frame.SetPixel(x, y, unchecked((int)0xFF000000) | (x * 255 / width) << 16 | (y * 255 / height) << 8 | t % 256);
            return frame;
        }
    }
}

namespace AndroidX.DocumentFile.Provider
{
    using System.IO;
    using System.Linq;
    using Android.Content;
    using Uri = Android.Net.Uri;

    /// <summary>A document of a tree the user picked; here a file or folder of this machine.</summary>
    public class DocumentFile
    {
        public Uri Uri { get; }
        public string Name => Uri.LastPathSegment;
        public bool IsDirectory => Directory.Exists(Uri.Path);

        DocumentFile(Uri uri) { Uri = uri; }

        public static DocumentFile FromTreeUri(Context context, Uri treeUri) => new DocumentFile(treeUri);

        public DocumentFile[] ListFiles() =>
            Directory.GetFileSystemEntries(Uri.Path).OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => new DocumentFile(Uri.FromFile(new Java.IO.File(p)))).ToArray();
    }
}
