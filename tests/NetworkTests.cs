/*
 * Checks the platform network and location helpers against the fakes in Host: location chains read
 * from the local LOCATION table, synchronous and asynchronous calls to the form service, URL
 * downloads, file listings, photo upload and card directory listings. Each test starts a fresh
 * form and reads results either as return values or as events logged by the form's script.
 * Failures are provoked by disposing the service or card, which a finally block restarts so later
 * tests find them running.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Android.App;
using Newtonsoft.Json.Linq;
using NorroLix.Database;
using NorroLix.Utils;
using Project.Utils.Cad;
using Project.WebHost;
using Xunit;
using static Host;
using static Project.WebHost.Cad.Utils.CadPlatformSpecificUtils;

public class NetworkTests
{
    static readonly DateTime T0 = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Longitude is the negated latitude, so an assertion can tell the two apart; minutes are
    /// offsets from T0.
    /// </summary>
    static LOCATION Row(int minutes, double lat, bool pivot, float accuracy = 0) =>
        new LOCATION { DEVICE_DATETIME_UTC = T0.AddMinutes(minutes), LATITUDE = lat, LONGITUDE = -lat, ACCURACY = accuracy, IS_PIVOT_LOCATION = pivot };

    static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

    [Fact]
    public void GetLocations_ChainsPivotRowsElseTakesTheFirstInRange()
    {
        Start();
        CommonData.db.DeleteAll<LOCATION>();
        // Minutes 1 to 4 alternate plain and pivot rows; the rows at 30 and 31 are plain, and the
        // one at 30 has accuracy 9.
        CommonData.db.InsertAll(new[] { Row(1, 1, false), Row(2, 2, true), Row(3, 3, false), Row(4, 4, true), Row(30, 5, false, 9), Row(31, 6, false) });
        // In the first ten minutes the chain starts at the pivot row at minute 2 and links through
        // C to the pivot at minute 4, skipping the plain rows at 1 and 3.
        var chain = GetLocations(T0, T0.AddMinutes(10)).Single();
        Assert.Equal((2.0, 4.0, T0.AddMinutes(2)), (chain.Lat, chain.C.Single().Lat, chain.D));
        Assert.Null(chain.C.Single().C);
        // With no pivot between minutes 20 and 40, the first row in range, latitude 5, is taken
        // alone.
        Assert.Null(GetLocations(T0.AddMinutes(20), T0.AddMinutes(40)).Single().C);
        Assert.Equal(5.0, GetLocations(T0.AddMinutes(20), T0.AddMinutes(40)).Single().Lat);
        // A range with no rows still yields one element, which is null.
        Assert.Null(GetLocations(T0.AddDays(1), T0.AddDays(2)).Single());

        // The minute-31 row is the latest in the table.
        var last = GetLastLocation();
        Assert.Equal((6.0, -6.0), (last.Lat, last.Lon));
    }

    [Fact]
    public void InvokeRemoteCode_Model2_RepliesToTheRequestWithItsHeaderOrGivesTheError()
    {
        Start();
        // The fake service echoes the request, with a header built from the signed-in ticket and
        // the form's contract and number.
        var reply = JObject.Parse(Text(InvokeRemoteCode_Model2(Viewer, Controller, new JObject { ["op"] = "sum" }, 10)));
        Assert.Equal("sum", (string)reply["request"]["op"]);
        Assert.Equal(("T-1", 5, 9), ((string)reply["request"]["header"]["ticket"], (int)reply["request"]["header"]["formcontract"], (int)reply["request"]["header"]["formnumber"]));

        // With the service gone the call does not throw; it returns a JSON object with error set
        // and a message.
        Service.Dispose();
        try
        {
            var error = JObject.Parse(Text(InvokeRemoteCode_Model2(Viewer, Controller, new JObject(), 10)));
            Assert.True((bool)error["error"]);
            Assert.NotEmpty((string)error["message"]);
        }
        finally
        {
            StartService();
        }
    }

    [Fact]
    public void InvokeRemoteCodeAsynchronously_TheCallbackGetsTheReplyInsideATransaction()
    {
        Start();
        string op = null;
        bool calculatedInside = true;
        var done = new ManualResetEventSlim();
        // Returns true once the call is under way; the reply bytes reach the callback later.
        Assert.True(InvokeRemoteCodeAsynchronously(Viewer, Controller, new JObject { ["op"] = "later" }, bytes =>
        {
            op = (string)JObject.Parse(Text(bytes))["request"]["op"];
            Controller.SetItemInstanceValue(Ii(101), "from reply");
            // Records whether the value change reached the script while the callback was still
            // running; the test expects it did not.
            calculatedInside = Count(CadController.ValueChangedEvent) > 0;
            done.Set();
            return true;
        }));
        Assert.True(done.Wait(10000));
        Assert.Equal(("later", "from reply"), (op, Ii(101).Value));
        Assert.False(calculatedInside);
        Thread.Sleep(100);
        Assert.Equal(0, Count(CadController.ValueChangedEvent)); // the transaction ends without them
    }

    [Fact]
    public void GetUrlDataAsync_BringsTheBytesOrTheErrorAndClosesTheWaitDialog()
    {
        var activity = Start();
        // The download URL names the card host, and the request reaches Card through the proxy
        // Host set up.
        File.WriteAllBytes(Path.Combine(Card.Folder, "data.bin"), new byte[] { 1, 2, 3 });
        Assert.True(UserMessage(Cmd("GetUrlDataAsync", ("url", "http://ezshare.card/download?file=A:%5Cdata.bin"), ("meta", "m1"))));
        dynamic reply = WaitEvent(999999002).param;
        Assert.Equal((false, "m1"), ((bool)reply.error, (string)reply.meta));
        Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])reply.bytes);
        // The wait dialog is already closed by the time the reply reaches the script.
        Assert.Null(activity._Dialog);

        lock (Events) Events.Clear();
        // This host cannot resolve, so the reply carries error and a message instead of bytes.
        Assert.True(UserMessage(Cmd("GetUrlDataAsync", ("url", "http://nowhere.invalid/x"))));
        reply = WaitEvent(999999002).param;
        Assert.True(reply.error);
        Assert.StartsWith("Não foi possível obter dados da URL", (string)reply.msg);
        Assert.Null(activity._Dialog);
        Assert.DoesNotContain(Dialog.Showing, d => d.Context == activity);

        lock (Events) Events.Clear();
        var silent = new TcpListener(IPAddress.Loopback, 0); // answers only by closing
        silent.Start();
        // Two requests overlap: the first hangs on the silent listener while the second is served
        // by the card.
        Assert.True(UserMessage(Cmd("GetUrlDataAsync", ("url", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/"))));
        Assert.True(UserMessage(Cmd("GetUrlDataAsync", ("url", "http://ezshare.card/download?file=A:%5Cdata.bin"))));
        WaitEvent(999999002);
        // Stopping the listener ends the hanging request, which must still send its own reply.
        silent.Stop();
        for (int i = 0; i < 200 && Count(999999002) < 2; i++)
            Thread.Sleep(50);
        Assert.Equal(2, Count(999999002));
        // No dialog for the activity stays open once both overlapping requests have replied.
        Assert.DoesNotContain(Dialog.Showing, d => d.Context == activity);
    }

    [Fact]
    public void ListEzShareFiles_GivesTheFolderNamesAndUris()
    {
        Start();
        // Unlike the card tests, this listing reads the device storage root.
        Directory.CreateDirectory(Path.Combine(Android.OS.Environment.StorageRoot, "DCIM"));
        File.WriteAllText(Path.Combine(Android.OS.Environment.StorageRoot, "DCIM", "p.jpg"), "jpg");
        Assert.True(UserMessage(Cmd("ListEzShareFiles", ("path", "DCIM"), ("meta", "m"))));
        dynamic reply = WaitEvent((int)WebHostEvent.ListEzShareFilesResult).param;
        Assert.Equal(new[] { "p.jpg" }, reply.filenames);
        Assert.EndsWith("/DCIM/p.jpg", ((Android.Net.Uri)reply.fileuris[0]).Path);
    }

    [Fact]
    public void SetCadPhoto_TheBackEndStoresThePhotoWithItsDate()
    {
        Start();
        string photo = Path.Combine(Root, "photo.jpg");
        File.WriteAllBytes(photo, new byte[] { 9, 8, 7 });
        // The reply's dateTakenUTC is expected to equal this write time.
        File.SetLastWriteTimeUtc(photo, T0);
        Assert.True(UserMessage(Cmd("SetCadPhoto", ("codcontrato", 5), ("codcadastro", 9), ("filename", "p.jpg"),
            ("fileuri", Android.Net.Uri.FromFile(new Java.IO.File(photo))), ("meta", "m"))));
        dynamic reply = WaitEvent(999999010).param;
        Assert.Equal(("ok", T0, "m"), ((string)reply.result, (DateTime)reply.dateTakenUTC, (string)reply.meta));
        // The service stores the photo under contract, then form number, then file name.
        Assert.Equal(new byte[] { 9, 8, 7 }, File.ReadAllBytes(Path.Combine(Service.Folder, "5", "9", "p.jpg")));
    }

    [Fact]
    public void GetEzShareFilesRecursivelly_ParsesTheCardsListingOrGivesTheError()
    {
        var activity = Start();
        // Creates DCIM with a subfolder 100 so the listing holds one folder and one file.
        string dcim = Directory.CreateDirectory(Path.Combine(Card.Folder, "DCIM", "100")).Parent.FullName;
        File.WriteAllText(Path.Combine(dcim, "a.jpg"), "jpg");
        File.SetLastWriteTime(Path.Combine(dcim, "a.jpg"), new DateTime(2021, 3, 5, 9, 4, 7));
        GetEzShareFilesRecursivelly("dir?dir=A:%5CDCIM", "A:/DCIM", "m", activity, Viewer);
        dynamic reply = WaitEvent(999999001).param;
        var files = (JArray)reply.files;
        Assert.False(reply.error);
        Assert.Equal(new[] { "100", "a.jpg" }, files.Select(f => (string)f["name"]));
        // The folder's path is a new dir query with the backslash encoded as %5C, ready for a
        // recursive listing.
        Assert.Equal(("dir?dir=A:%5CDCIM%5C100", true), ((string)files[0]["path"], (bool)files[0]["isDir"]));
        Assert.Equal(("http://ezshare.card/download?file=A:%5CDCIM%5Ca.jpg", new DateTime(2021, 3, 5, 9, 4, 7)), ((string)files[1]["url"], (DateTime)files[1]["date"]));

        // With the card gone, the listing reply carries error and a message.
        Card.Dispose();
        lock (Events) Events.Clear();
        try
        {
            GetEzShareFilesRecursivelly("dir?dir=A:%5CDCIM", "A:/DCIM", "m", activity, Viewer);
            reply = WaitEvent(999999001).param;
            Assert.True(reply.error);
            Assert.StartsWith("Não foi possível obter dados do cartão EZShare", (string)reply.msg);
        }
        finally
        {
            StartCard();
        }
    }
}
