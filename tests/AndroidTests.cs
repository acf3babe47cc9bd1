using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.Views;
using NorroLix.Utils;
using Project.WebHost.Cad.View.Items;
using Xunit;
using static Host;
using static Project.WebHost.Cad.Utils.CadPlatformSpecificUtils;
using Environment = Android.OS.Environment;

public class AndroidTests
{
    /// <summary>
    /// Mirrors Environment.Folder, which combines StorageRoot with the type; DirectoryPictures is
    /// "Pictures" and DirectoryDownloads is "Download", so Storage("Pictures", "a.png") is where a
    /// saved gallery image is expected.
    /// </summary>
    static string Storage(string folder, string name) => Path.Combine(Environment.StorageRoot, folder, name);

    [Fact]
    public void Gallery_SavesAndDeletesImagesAndFiles()
    {
        Start();
        Assert.True(SavePlatformSpecificImageToGallery(Viewer, new byte[] { 1, 2 }, "a.png"));
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Storage("Pictures", "a.png")));
        Assert.True(DeletePlatformSpecificImageFromGallery(Viewer, "a.png"));
        // A second delete of the same name returns false, so a file that is already gone is
        // reported, not ignored.
        Assert.False(DeletePlatformSpecificImageFromGallery(Viewer, "a.png"));

        Assert.True(SavePlatformSpecificFileToGallery(Viewer, new byte[] { 3 }, "b.txt"));
        Assert.True(File.Exists(Storage("Download", "b.txt")));
        // With a null viewer the delete returns false and leaves the file, as the next delete
        // still succeeds.
        Assert.False(DeletePlatformSpecificFileFromGallery(null, "b.txt"));
        Assert.True(DeletePlatformSpecificFileFromGallery(Viewer, "b.txt"));
        Assert.False(File.Exists(Storage("Download", "b.txt")));
    }

    [Fact]
    public void ValidateCurrentItemInstance_AnEmptyMandatoryFieldIsInvalidUnlessNotChecked()
    {
        Start();
        Controller.NavigateToItemInstance(Ii(201));
        // With the check flag true an empty mandatory field fails; with false the same state
        // passes.
        Assert.False(ValidateCurrentItemInstance(Viewer, Controller, true));
        Assert.True(ValidateCurrentItemInstance(Viewer, Controller, false));
        // Text typed into the view counts: validation copies it into Ii(201).Value, as the last
        // assert shows, and Ii(203) gets a value so it no longer blocks the form.
        Viewer.GetItem(201).view.Text = "typed";
        Ii(203).Value = "photo.png";
        Assert.True(ValidateCurrentItemInstance(Viewer, Controller, true));
        Assert.Equal("typed", Ii(201).Value);
    }

    [Fact]
    public void ShowMessage_ShowsTheTitleMessageAndOK()
    {
        Start();
        Assert.True(ShowMessage(Viewer, Controller, "Title", "Message"));
        // The last AlertDialog in Dialog.Showing is the one this call opened.
        var dialog = Dialog.Showing.OfType<AlertDialog>().Last();
        Assert.Equal(("Title", "Message"), (dialog.Title, dialog.Message));
        Assert.Equal("OK", dialog.GetButton((int)DialogButtonType.Positive).Text);
        dialog.GetButton((int)DialogButtonType.Positive).PerformClick();
        Assert.False(dialog.IsShowing);
    }

    [Fact]
    public void NavigateToItemInstance_MovesToItsPanelThenScrollsAndFocuses()
    {
        Start();
        // Ii(202) lies on the second master panel, so navigation makes MasterItemInstances[1]
        // current.
        Assert.True(NavigateToItemInstance(Viewer, Controller, Ii(202)));
        Assert.Same(Controller.Cd.MasterItemInstances[1], Controller.Cd.CurrItemInstance);
        Item item = Viewer.GetItem(202);
        // Focus is set after the call returns, so this polls every 20 ms for at most 100 tries,
        // about two seconds.
        for (int i = 0; i < 100 && !item.view.IsFocused; i++)
            Thread.Sleep(20);
        Assert.True(item.view.IsFocused);
        // Top > 0 means the field is not the layout's first child (a child's Top is its index
        // times 48), and the scroll position must equal that Top.
        Assert.True(item.view.Top > 0);
        Assert.Equal(item.view.Top, Viewer.scrollView.ScrollY);
    }

    [Fact]
    public void GetLastFoundLocation_DecodesTheGPSField()
    {
        Start();
        // The field holds latitude, longitude and date-time separated by semicolons; this one
        // decodes to -23.5, -46.25 and the date-time after the second semicolon.
        Ii(122).Value = "-23.5;-46.25;2021-03-05 09:04:07";
        var location = GetLastFoundLocation(Viewer, Controller, 122, Calc);
        Assert.Equal((-23.5, -46.25, new DateTime(2021, 3, 5, 9, 4, 7)), (location.Lat, location.Lon, location.D));
        // Text that does not decode still gives a location, with DateTime.MinValue as its date;
        // unknown ID 999 gives null.
        Ii(122).Value = "nowhere";
        Assert.Equal(DateTime.MinValue, GetLastFoundLocation(Viewer, Controller, 122, Calc).D);
        Assert.Null(GetLastFoundLocation(Viewer, Controller, 999, Calc));
    }

    [Fact]
    public void UserMessage_SendButtonAndTabPages()
    {
        Start();
        // HideSendButton makes the button Gone rather than Invisible, so it takes no space.
        Assert.True(UserMessage(Cmd("HideSendButton")));
        Assert.Equal(ViewStates.Gone, Viewer.sendButton.Visibility);
        Assert.True(UserMessage(Cmd("ShowSendButton")));
        Assert.Equal(ViewStates.Visible, Viewer.sendButton.Visibility);

        // Collapsing tab page 110 hides field 111 and expanding shows it again; 101 is no tab
        // page, so the command returns false.
        Assert.True(UserMessage(Cmd("CollapseTabPage", ("itemid", 110))));
        Assert.Equal(ViewStates.Gone, Viewer.GetItem(111).view.Visibility);
        Assert.True(UserMessage(Cmd("ExpandTabPage", ("itemid", 110))));
        Assert.Equal(ViewStates.Visible, Viewer.GetItem(111).view.Visibility);
        Assert.False(UserMessage(Cmd("CollapseTabPage", ("itemid", 101))));
    }

    [Fact]
    public void UserMessage_OpenFileStartsAViewer()
    {
        var activity = Start();
        // The view intent's data path and MIME type come from the filename and mimetype arguments.
        Assert.True(UserMessage(Cmd("OpenFile", ("filename", "/tmp/x.pdf"), ("mimetype", "application/pdf"))));
        Intent intent = activity.Started.Last().intent;
        Assert.Equal((Intent.ActionView, "/tmp/x.pdf", "application/pdf"), (intent.Action, intent.Data.Path, intent.Type));
    }

    [Fact]
    public void UserMessage_PickDirThenListAndReadItsFiles()
    {
        var activity = Start();
        // The folder lives under Root because DocumentFile reads a tree URI as a path of this
        // machine.
        string dir = Directory.CreateDirectory(Path.Combine(Root, "picked")).FullName;
        File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
        Assert.True(UserMessage(Cmd("PickDir")));
        // PickDir starts a chooser with request code 9999; the answer to that code arrives as
        // event 999999005.
        Assert.Equal((Intent.ActionChooser, 9999), (activity.Started.Last().intent.Action, activity.Started.Last().requestCode));
        activity.Answer(9999, Result.Canceled, null);
        Assert.Equal("cancelled", WaitEvent(999999005).param.result);

        // Clearing Events keeps the next WaitEvent from returning the earlier cancelled event with
        // the same ID.
        lock (Events) Events.Clear();
        activity.Answer(9999, Result.Ok, new Intent { Data = Android.Net.Uri.FromFile(new Java.IO.File(dir)) });
        dynamic picked = WaitEvent(999999005).param;
        Assert.Equal("ok", picked.result);

        // ListDirFiles fills filenames and fileuris on the same command object; the first URI then
        // reads the file's bytes back.
        dynamic list = Cmd("ListDirFiles", ("dirUri", picked.dirUri));
        Assert.True(UserMessage(list));
        Assert.Equal(new[] { "a.txt" }, list.filenames);
        dynamic read = Cmd("GetFileFromUri", ("uri", list.fileuris[0]));
        Assert.True(UserMessage(read));
        Assert.Equal("hello", System.Text.Encoding.UTF8.GetString(read.bytes));
    }

    [Fact]
    public void UserMessage_PhoneCameraPreview()
    {
        Start();
        // Opening item 120's phone camera starts its preview and closing sets camera to null; item
        // 121 cannot open one, so that command returns false.
        Assert.True(UserMessage(Cmd("OpenCameraStream", ("itemid", 120), ("c", Calc))));
        var foto = (ItemFoto)Viewer.GetItem(120);
        Assert.True(foto.camera.Previewing);
        Assert.True(UserMessage(Cmd("CloseCameraStream", ("itemid", 120), ("c", Calc))));
        Assert.Null(foto.camera);
        Assert.False(UserMessage(Cmd("OpenCameraStream", ("itemid", 121), ("c", Calc))));
    }

    [Fact]
    public void UserMessage_USBCameraTakesPicturesOfTheAskedSize()
    {
        Start();
        // IsCameraOpened stays false until OpenUSBCamera succeeds, which needs UvcCamera.Attached
        // to be true.
        Assert.False(UserMessage(Cmd("IsCameraOpened", ("c", Calc), ("cameraitemid", 121))));
        Assert.True(UserMessage(Cmd("OpenUSBCamera", ("itemid", 121))));
        Assert.True(UserMessage(Cmd("IsCameraOpened", ("c", Calc), ("cameraitemid", 121))));

        dynamic bytes = Cmd("TakePictureAndGetBytes", ("width", 32), ("height", 24), ("c", Calc), ("itemid", 121));
        Assert.True(UserMessage(bytes));
        byte[] png = bytes.pictureBytes;
        // PNG stores IHDR width and height as big-endian 4-byte values at offsets 16 and 20, so
        // for sizes under 256 the low bytes sit at 19 and 23.
        Assert.Equal((32, 24), (png[19], png[23])); // IHDR width and height

        // A named picture goes to Pictures/named.png and the photo item's value becomes that path.
        Assert.True(UserMessage(Cmd("TakePicture", ("width", 8), ("height", 8), ("filename", "named.png"), ("c", Calc), ("cameraitemid", 121), ("photoitemid", 120))));
        Assert.Equal(Storage("Pictures", "named.png"), Ii(120).Value);
        // With an empty filename a name starting "7_" is generated; only that prefix and the
        // file's existence are checked.
        Assert.True(UserMessage(Cmd("TakePicture", ("width", 8), ("height", 8), ("filename", ""), ("c", Calc), ("cameraitemid", 121), ("photoitemid", 120))));
        Assert.StartsWith("7_", Path.GetFileName(Ii(120).Value));
        Assert.True(File.Exists(Ii(120).Value));

        Assert.True(UserMessage(Cmd("CloseUSBCamera", ("itemid", 121))));
        Assert.False(UserMessage(Cmd("IsCameraOpened", ("c", Calc), ("cameraitemid", 121))));
        // Once closed, CaptureFrame throws InvalidOperationException and UserMessage lets it
        // through.
        Assert.Throws<InvalidOperationException>(() => UserMessage(Cmd("TakePictureAndGetBytes", ("width", 8), ("height", 8), ("c", Calc), ("itemid", 121))));
    }

    [Fact]
    public void GetLocation_RefusedAsksOnceAndGivesNullGrantedGivesTheFix()
    {
        Start();
        ((LocationManager)Application.Context.GetSystemService(Context.LocationService)).SetTestProviderLocation(LocationManager.GpsProvider,
            new Location(LocationManager.GpsProvider) { Latitude = 1.5, Longitude = 2.5, Accuracy = 3, Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        // Permission is revoked and the flag and counter reset, so two calls both give null but
        // ask for permission only once.
        Instrumentation.RevokeRuntimePermission(Android.Manifest.Permission.AccessFineLocation);
        CommonData.requestedGetLocationPermission = false;
        Instrumentation.PermissionRequests = 0;
        Assert.Null(Controller.getLocation());
        Assert.Null(Controller.getLocation());
        Assert.Equal(1, Instrumentation.PermissionRequests);

        // Once granted, getLocation returns the fix as set, with a UTC time within a minute of
        // now.
        Instrumentation.GrantRuntimePermission(Android.Manifest.Permission.AccessFineLocation);
        var fix = Controller.getLocation();
        Assert.Equal((1.5, 2.5, 3f), (fix.Lat, fix.Lon, fix.A));
        Assert.True(DateTime.UtcNow - fix.D < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void Timer_TicksTheCalculatedFieldsUntilStopped()
    {
        Start();
        // The tick arrives as a TimerTick event raised on the UI thread; stopTimer then leaves
        // isTimerActive false.
        Assert.True(Controller.startTimer(20));
        Assert.True(Controller.isTimerActive());
        Assert.True(WaitEvent((int)Project.WebHost.WebHostEvent.TimerTick).onUiThread);
        Assert.True(Controller.stopTimer());
        Assert.False(Controller.isTimerActive());
    }
}
