/*
 * Plays the Android side for the tests. The static constructor runs once per process: it roots
 * device storage in a temp folder, starts a fake form service and card server, points the HTTP
 * proxy settings at the card and signs a user in. Start installs a fixed form and launches the
 * editing activity; the form's calculated field logs each script event into Events, which
 * WaitEvent and Count read under the same lock. Everything is static and shared, so parallel test
 * runs are switched off.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using NorroLix;
using NorroLix.EditCadRelated;
using NorroLix.Utils;
using Project.Utils.Cad;
using Project.WebHost.Cad.View;
using Project.WebHost.Web;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Android's part, as the tests play it: storage, servers, the signed-in user and the started form.</summary>
public static class Host
{
    public static readonly string Root = Directory.CreateTempSubdirectory("cad-tests").FullName;
    public static FormService Service;
    public static EzShareCard Card;
    public static readonly int CardPort;
    public static readonly List<(int id, dynamic param, bool onUiThread)> Events = new();

    /// <summary>
    /// Order matters: the storage root is set before storage is touched, the port is chosen before
    /// the card binds it, and the proxy variables are set once the card listens.
    /// </summary>
    static Host()
    {
        Android.OS.Environment.StorageRoot = Path.Combine(Root, "storage");
        // Binding port 0 lets the system pick a free port; the probe stops at once so the card can
        // bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        CardPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        StartCard();
        // Clients that honor http_proxy send requests for other hosts to the card's listener,
        // while no_proxy keeps loopback calls direct.
        System.Environment.SetEnvironmentVariable("http_proxy", $"http://127.0.0.1:{CardPort}");
        System.Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
        StartService();
        CommonData.UserCredentials = new UserCredentials { Ticket = "T-1", CodUsuario = 7 };
    }

    public static void StartService() => Service = new FormService(ServerURLUtils.GetUnsafeFormURL(), Path.Combine(Root, "server"));

    /// <summary>
    /// Reuses CardPort, so the proxy settings stay valid after a test disposes and restarts the
    /// card.
    /// </summary>
    public static void StartCard() => Card = new EzShareCard(Directory.CreateDirectory(Path.Combine(Root, "card")).FullName, CardPort);

    public static CadViewer Viewer => EditCadStaticData.cViewer;
    public static CadController Controller => Viewer.GetController();
    public static CadItemInstance Page => Controller.Cd.MasterItemInstances[0];
    public static CadItemInstance Calc => Ii(106);
    /// <summary>
    /// Returns the first instance, among the master instances and their descendants, whose item's
    /// CodItemType equals id; First throws if none matches.
    /// </summary>
    public static CadItemInstance Ii(int id) => Controller.Cd.MasterItemInstances.SelectMany(p => p.Descendants(true)).First(i => i.Item.CodItemType == id);

    static DataTable Dict(params string[][] rows)
    {
        // PARENT holds the VALUE of a row in the parent dictionary, as the City rows do with the
        // State codes.
        var dt = new DataTable { Columns = { "VALUE", "TEXT", "PARENT" } };
        foreach (string[] row in rows)
            dt.Rows.Add(row);
        return dt;
    }

    /// <summary>Starts EditCadActivity on a new test form.</summary>
    public static EditCadActivity Start()
    {
        // Clearing here keeps a previous test's events from satisfying this test's WaitEvent.
        lock (Events)
            Events.Clear();
        var state = new CadItem(102, CadItemComponentType.Combobox) { Title = "State", isDICTOwner = true, DICT = Dict(new[] { "SP", "São Paulo", null }, new[] { "RJ", "Rio", null }) };
        // The CadID's contract 5 and number 9 come back in request headers in the network tests;
        // item 106's script logs the event id, its parameter and whether it ran on the main looper
        // thread.
        EditCadStaticData.cd = new CadData(new CadID { CodContrato = 5, CodCadastro = 9 },
            new CadItem(100, CadItemComponentType.Panel,
                new CadItem(101, CadItemComponentType.Textbox) { Title = "Name" },
                state,
                new CadItem(103, CadItemComponentType.Combobox) { Title = "City", isDICTOwner = true, DICTParent = state, DICT = Dict(new[] { "1", "Santos", "SP" }, new[] { "2", "Campinas", "SP" }, new[] { "3", "Niteroi", "RJ" }) },
                new CadItem(104, CadItemComponentType.Textbox) { Title = "Number" },
                new CadItem(106, CadItemComponentType.CalculatedField)
                {
                    Script = (v, c, ii, eventId, itemId, param) => { lock (Events) Events.Add((eventId, param, Thread.CurrentThread == Looper.MainLooper.Thread)); }
                },
                new CadItem(110, CadItemComponentType.Tabpage, new CadItem(111, CadItemComponentType.Textbox)),
                new CadItem(120, CadItemComponentType.Foto),
                new CadItem(121, CadItemComponentType.Usbcamera),
                new CadItem(122, CadItemComponentType.Gps),
                new CadItem(130, CadItemComponentType.Itemscontainermaster,
                    new CadItem(131, CadItemComponentType.Itemscontainer,
                        new CadItem(132, CadItemComponentType.Textbox),
                        new CadItem(133, CadItemComponentType.Textbox) { Setup = "<isTimestamp>1</isTimestamp>" }))),
            new CadItem(200, CadItemComponentType.Panel,
                new CadItem(201, CadItemComponentType.Textbox) { Mandatory = true },
                new CadItem(202, CadItemComponentType.Textbox),
                new CadItem(203, CadItemComponentType.Foto) { Mandatory = true }));
        return (EditCadActivity)Instrumentation.StartActivitySync(new Intent(null, typeof(EditCadActivity)));
    }

    /// <summary>The parameter of the first event with that id the form's script got (waits up to 10 s).</summary>
    public static (dynamic param, bool onUiThread) WaitEvent(int id)
    {
        // 200 passes with 50 ms sleeps give the 10 s limit; the sleep runs only after a pass finds
        // nothing, outside the lock.
        for (int i = 0; i < 200; i++, Thread.Sleep(50))
            lock (Events)
                foreach (var e in Events.Where(e => e.id == id))
                    return (e.param, e.onUiThread);
        throw new TimeoutException($"No event {id}");
    }

    public static int Count(int id) { lock (Events) return Events.Count(e => e.id == id); }

    public static dynamic Cmd(string command, params (string name, object value)[] fields)
    {
        // Writing through IDictionary sets keys by name at run time; a field named command would
        // overwrite the command key.
        IDictionary<string, object> cmd = new ExpandoObject();
        cmd["command"] = command;
        foreach (var (name, value) in fields)
            cmd[name] = value;
        return cmd;
    }
}
