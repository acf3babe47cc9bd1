using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using NorroLix.EditCadRelated;
using Project.Utils.Cad;
using Project.WebHost;
using Project.WebHost.Cad.Utils;
using Project.WebHost.Cad.View;
using Universal.Mobile.Droid.GPS.Location;

namespace NorroLix
{
    /// <summary>Edits the form that EditCadStaticData.cd holds when it starts.</summary>
    public class EditCadActivity : Activity
    {
        /// <summary>The files that go with the form.</summary>
        public List<string> cesto = new List<string>();
        public Dialog _Dialog;
        public Func<int, Result, Intent, bool> callOnActivityResult;
        /// <summary>Between the timer's ticks, in ms.</summary>
        public int timerInterval = 1000;
        Timer timer;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var controller = new CadController(EditCadStaticData.cd);
            EditCadStaticData.cViewer = new CadViewer(this, controller);
            CadPlatformSpecificUtils.SetViewer(EditCadStaticData.cViewer, controller);
            CadPlatformSpecificUtils.InitRemoteAPI(controller);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            callOnActivityResult?.Invoke(requestCode, resultCode, data);
        }

        /// <summary>The device's last fix from the GPS, or from any provider when asked, valid when at most maxAge ms old.</summary>
        public GPSLocation GetLocation(double maxAge, bool anyProvider)
        {
            var manager = (LocationManager)GetSystemService(LocationService);
            Location fix = manager.GetLastKnownLocation(LocationManager.GpsProvider);
            if (fix == null && anyProvider)
                fix = manager.GetLastKnownLocation(LocationManager.NetworkProvider);
            if (fix == null)
                return new GPSLocation { Time = -1 };
            return new GPSLocation
            {
                isValid = fix.Time <= 0 || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - fix.Time <= maxAge,
                Time = fix.Time > 0 ? fix.Time : -1,
                HasAccuracy = fix.HasAccuracy,
                Accuracy = fix.Accuracy,
                Latitude = fix.Latitude,
                Longitude = fix.Longitude,
            };
        }

        /// <summary>Runs the form's calculated fields with the timer event every timerInterval ms, the first tick at once when asked.</summary>
        public void startTimer(bool tickNow)
        {
            stopTimer();
            timer = new Timer(_ => RunOnUiThread(() =>
                EditCadStaticData.cViewer.GetController().RunCalculatedFields((int)WebHostEvent.TimerTick, -1, null)),
                null, tickNow ? 0 : timerInterval, timerInterval);
        }

        public void stopTimer()
        {
            timer?.Dispose();
            timer = null;
        }

        public bool isTimerActive() => timer != null;
    }
}

namespace NorroLix.EditCadRelated
{
    public static class EditCadStaticData
    {
        /// <summary>The form to edit, given before EditCadActivity starts.</summary>
        public static CadData cd;
        /// <summary>The viewer of the form being edited.</summary>
        public static CadViewer cViewer;
    }
}

namespace Universal.Mobile.Droid.GPS.Location
{
    /// <summary>A fix of the device: Time in ms since 1970, -1 when unknown.</summary>
    public class GPSLocation
    {
        public bool isValid;
        public long Time;
        public bool HasAccuracy;
        public float Accuracy;
        public double Latitude;
        public double Longitude;
    }
}
