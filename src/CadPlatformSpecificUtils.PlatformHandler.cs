/*
 * Connects a CAD view to its hosting Android activity: each method checks that cadViewer is a
 * CadViewer whose activity is an EditCadActivity, then passes the call on, returning null or false
 * otherwise. getLocation asks for GPS permission at most once per run and converts the platform
 * fix into a NorroLix location. The timer methods set or query the activity's timer.
 */
using System;
using Android.App;
using NorroLix;
using NorroLix.Utils;
using NorroLix.Utils.Permission;
using Project.WebHost.Cad.View;

namespace Project.WebHost.Cad.Utils
{
	public partial class CadPlatformSpecificUtils
	{
		private sealed partial class PlatformHandler
		{
			internal NorroLix.Locations.Location getLocation() {
				if (cadViewer!=null && cadViewer is CadViewer) {
					CadViewer viewer = (CadViewer)cadViewer;
					var activity = viewer.activity;
					if (activity is EditCadActivity) {
						if (!PermissionUtils.HasGPSPermission(activity)) {
							if (CommonData.requestedGetLocationPermission) {//if we have already requested it in this run, it means user does not want us to acess it
								return null;
							}
							// The flag is set before asking, so any later call after a refusal
							// returns null without asking again.
							CommonData.requestedGetLocationPermission = true;
							if(!PermissionUtils.RequestGPSPermission(activity,true)) {//here user may need to access the permissions so we cannot run now.
								return null;
							}
						}
						var location = ((EditCadActivity)activity).GetLocation(50000d, true);
						if(location!=null && location.isValid) {
							var t = location.Time;
							DateTime date;
							if (t != -1) {
								// Time is treated as milliseconds since the Unix epoch, and the
								// sub-second part is dropped: 1500 gives one second after midnight
								// on the epoch, UTC.
								long seconds = t / 1000;
								date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
							} else {
								// A time of -1 means no fix time, so the current UTC time is used.
								date = DateTime.UtcNow;
							}
							float a;
							if (location.HasAccuracy) {
								a = location.Accuracy;
							} else {
								// An accuracy of -1 marks a fix with no reported accuracy.
								a = -1;
							}
							return new NorroLix.Locations.Location() { Lat = location.Latitude, Lon = location.Longitude, D = date, A = a };
						}
					}
				}
				return null;
			}

			internal bool startTimer(int interval) {
				if (cadViewer != null && cadViewer is CadViewer) {
					CadViewer viewer = (CadViewer)cadViewer;
					var activity = viewer.activity;
					if (activity is EditCadActivity) {
						EditCadActivity ec = (EditCadActivity)activity;
						ec.timerInterval = interval;
						ec.startTimer(false);
						// True only means the activity was reached; it does not confirm that the
						// timer is running.
						return true;
					}
				}
				return false;
			}
			internal bool stopTimer() {
				if (cadViewer != null && cadViewer is CadViewer) {
					CadViewer viewer = (CadViewer)cadViewer;
					var activity = viewer.activity;
					if (activity is EditCadActivity) {
						EditCadActivity ec = (EditCadActivity)activity;
						ec.stopTimer();
						return true;
					}
				}
				return false;
			}
			internal bool isTimerActive() {
				if (cadViewer != null && cadViewer is CadViewer) {
					CadViewer viewer = (CadViewer)cadViewer;
					var activity = viewer.activity;
					if (activity is EditCadActivity) {
						return ((EditCadActivity)activity).isTimerActive();
					}
				}
				return false;
			}
		}
	}
}
