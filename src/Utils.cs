using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using NorroLix.Utils.File;
using SQLite;

namespace NorroLix.Utils
{
    public static class CommonData
    {
        static SQLiteConnection _db;

        /// <summary>The app's database, with its LOCATION table.</summary>
        public static SQLiteConnection db
        {
            get
            {
                if (_db == null)
                {
                    var connection = new SQLiteConnection(Path.Combine(Application.Context.FilesDir.AbsolutePath, "app.db3"));
                    connection.CreateTable<Database.LOCATION>();
                    _db = connection;
                }
                return _db;
            }
        }

        /// <summary>The signed-in user; signing in is the host's part.</summary>
        public static UserCredentials UserCredentials;

        /// <summary>Whether the location permission was asked for in this run.</summary>
        public static bool requestedGetLocationPermission;
    }

    public class UserCredentials
    {
        public string Ticket;
        public int CodUsuario;
    }
}

namespace NorroLix.Database
{
    public class LOCATION
    {
        public DateTime DEVICE_DATETIME_UTC { get; set; }
        public double LATITUDE { get; set; }
        public double LONGITUDE { get; set; }
        public float ACCURACY { get; set; }
        public bool IS_PIVOT_LOCATION { get; set; }
    }
}

namespace NorroLix.Locations
{
    /// <summary>A place at a time, with its accuracy (-1 unknown) and, in a chain, the next ones.</summary>
    public class Location
    {
        public double Lat;
        public double Lon;
        public DateTime D;
        public float A;
        public List<Location> C;
    }
}

namespace NorroLix.Utils.Permission
{
    public static class PermissionUtils
    {
        const int RequestGPSPermissionCode = 1001;

        public static bool HasGPSPermission(Activity activity) =>
            activity.CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation) == Android.Content.PM.Permission.Granted;

        /// <summary>Asks the user; the answer comes later, so this tells whether it is granted now.</summary>
        public static bool RequestGPSPermission(Activity activity, bool fine)
        {
            activity.RequestPermissions(new[] { fine ? Android.Manifest.Permission.AccessFineLocation : Android.Manifest.Permission.AccessCoarseLocation }, RequestGPSPermissionCode);
            return HasGPSPermission(activity);
        }
    }
}

namespace NorroLix.Utils.Image
{
    public static class MobileImageUtils
    {
        static string Pictures => Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures).AbsolutePath;

        /// <summary>Stores the picture in the pictures collection; returns its path.</summary>
        public static string SaveImage(byte[] image, string filename, Activity activity)
        {
            string path = Path.Combine(Pictures, filename);
            System.IO.File.WriteAllBytes(path, image);
            return path;
        }

        /// <summary>False when the pictures hold no such file.</summary>
        public static bool DeleteImage(string filename, Activity activity) => MobileFileUtils.Delete(Path.Combine(Pictures, filename));
    }
}
