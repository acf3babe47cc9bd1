/*
 * Tests the form helpers of CadPlatformSpecificUtils and the controller's value API on the form
 * Start() builds. The tests cover reading values as text, numbers and dates, and pick lists whose
 * entries follow a parent field. They also set values and titles, handle container pages and their
 * timestamps, delay value-changed events with transactions, and send UserMessage commands for the
 * cache, the next page and fired events. Each test restarts with Start() and names fields by ID
 * through Ii, passing Calc or Page as context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Project.Utils.Cad;
using Xunit;
using static Host;
using static Project.WebHost.Cad.Utils.CadPlatformSpecificUtils;

public class FormTests
{
    [Fact]
    public void IsCurrentItemInstance_ComparesThePanelShownWithID()
    {
        Start();
        // Item 100 is the panel shown after Start(), so another ID such as 99 gives false.
        Assert.True(IsCurrentItemInstance(Viewer, Controller, 100));
        Assert.False(IsCurrentItemInstance(Viewer, Controller, 99));
    }

    [Fact]
    public void GetItemInstance_By_IDItem_FindsTheFieldOnThePanel()
    {
        Start();
        // 201 exists but lies on another panel, so it is not found here.
        Assert.Same(Ii(104), GetItemInstance_By_IDItem(Viewer, Controller, 104, Calc));
        Assert.Null(GetItemInstance_By_IDItem(Viewer, Controller, 201, Calc));
    }

    [Fact]
    public void GetItemInstanceValue_ReadsTextAndNumbersWithACommaOrAPoint()
    {
        Start();
        // For "2,5" the int reading gives 2, while float and decimal accept the comma as decimal
        // separator and give 2.5.
        Ii(104).Value = "2,5";
        Assert.Equal("2,5", GetItemInstanceValue(Viewer, Controller, 104, Calc));
        Assert.Equal(2, GetItemInstanceValue_AsInt(Viewer, Controller, 104, Calc));
        Assert.Equal(2.5f, GetItemInstanceValue_AsFloat(Viewer, Controller, 104, Calc));
        Assert.Equal(2.5m, GetItemInstanceValue_AsDecimal(Viewer, Controller, 104, Calc));
        // Dates are read day first: 05-03 means day 5, month 3.
        Ii(104).Value = "05-03-2021 09:04";
        Assert.Equal(new DateTime(2021, 3, 5, 9, 4, 0), GetItemInstanceValue_AsDateTime(Viewer, Controller, 104, Calc));
        // Unparsable text falls back to 0, 0m and DateTime.MinValue; unknown ID 999 gives "" and
        // 0f rather than throwing.
        Ii(104).Value = "abc";
        Assert.Equal(0, GetItemInstanceValue_AsInt(Viewer, Controller, 104, Calc));
        Assert.Equal(0m, GetItemInstanceValue_AsDecimal(Viewer, Controller, 104, Calc));
        Assert.Equal(DateTime.MinValue, GetItemInstanceValue_AsDateTime(Viewer, Controller, 104, Calc));
        Assert.Equal("", GetItemInstanceValue(Viewer, Controller, 999, Calc));
        Assert.Equal(0f, GetItemInstanceValue_AsFloat(Viewer, Controller, 999, Calc));
    }

    [Fact]
    public void PickList_TextAndCurrentEntriesFollowItsParent()
    {
        Start();
        // A pick list gives the display text for stored value "SP"; a plain field such as 104
        // gives its value unchanged.
        Ii(102).Value = "SP";
        Assert.Equal("São Paulo", GetItemInstanceText(Viewer, Controller, 102, Calc));
        Ii(104).Value = "12";
        Assert.Equal("12", GetItemInstanceText(Viewer, Controller, 104, Calc));
        // List 103 offers only the entries of the parent value just set on 102, in list order; an
        // unknown ID gives an empty JArray, not null.
        var entries = (JArray)GetItemInstanceDICTEntries(Viewer, Controller, 103, Calc);
        Assert.Equal(new[] { "Santos", "Campinas" }, entries.Select(e => (string)e["TEXT"]));
        Assert.Empty((JArray)GetItemInstanceDICTEntries(Viewer, Controller, 999, Calc));
    }

    [Fact]
    public void SetItemInstance_APickListTextBecomesItsValue()
    {
        Start();
        // Setting a pick list by its text "Rio" stores the value "RJ" while the view shows the
        // text; an unknown ID returns false.
        Assert.True(SetItemInstance(Viewer, Controller, 102, "Rio", Page));
        Assert.Equal("RJ", Ii(102).Value);
        Assert.Equal("Rio", Viewer.GetItem(102).view.Text);
        Assert.False(SetItemInstance(Viewer, Controller, 999, "x", Page));
    }

    [Fact]
    public void SetItemInstanceValueAndUpdateVR_TheViewGetsItOnThePanelShownOnly()
    {
        Start();
        // Setting city 103 to "3" first sets parent 102 to that city's state; the view's choices
        // then hold only the row with VALUE "3".
        Assert.True(SetItemInstanceValueAndUpdateVR(Viewer, Controller, 103, "3", Calc));
        Assert.Equal("RJ", Ii(102).Value); // the city's state is set first
        Assert.Equal("Niteroi", Viewer.GetItem(103).view.Text);
        Assert.Equal(new[] { "3" }, Viewer.GetItem(103).choices.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["VALUE"]));

        // Ii(202) lies on a panel not shown, so its value changes but SetItemValueVR is not raised
        // and the handler stays subscribed.
        var shown = new List<string>();
        Controller.SetItemValueVR += (ii, value) => shown.Add(value);
        Assert.True(SetItemInstanceValueAndUpdateVR(Viewer, Controller, 202, "far", Ii(201)));
        Assert.Equal("far", Ii(202).Value);
        Assert.Empty(shown);
        Assert.NotNull(Controller.SetItemValueVR);
    }

    [Fact]
    public void SetItemInstanceTitle_ReachesTheLabel()
    {
        Start();
        Assert.True(SetItemInstanceTitle(Viewer, Controller, 101, "Full name", Calc));
        Assert.Equal("Full name", Viewer.GetItem(101).label.Text);
    }

    [Fact]
    public void Pages_AddTimestampRemoveAndShowThePanelAgain()
    {
        Start();
        // Pages are added inside one value transaction, and each new page gets a later timestamp
        // than the one before.
        CadItemInstance master = Ii(130);
        Controller.StartSetValueTransaction();
        CadItemInstance first = AddItemsContainerPage(Viewer, Controller, master);
        CadItemInstance second = AddItemsContainerPage(Viewer, Controller, master);
        Controller.EndSetValueTransaction();
        Assert.Equal(2, master.GetPageCount());
        Assert.Contains(Viewer.Items, i => i.itemInstance == second);
        long stamp = GetItemsContainerTimestamp_ValueAsLong(Viewer, Controller, first);
        Assert.True(GetItemsContainerTimestamp_ValueAsLong(Viewer, Controller, second) > stamp);
        // A timestamp can be overwritten; an instance that is not a page gives -1, and adding a
        // page to it returns null.
        Assert.True(SetItemsContainerTimestampValue(Viewer, Controller, first, 42));
        Assert.Equal(42, GetItemsContainerTimestamp_ValueAsLong(Viewer, Controller, first));
        Assert.Equal(-1, GetItemsContainerTimestamp_ValueAsLong(Viewer, Controller, Page));
        Assert.Null(AddItemsContainerPage(Viewer, Controller, Page));
        // Pages of container 130 are listed in the order they were added.
        Assert.Equal(new[] { first, second }, GetItemsInstance_From_ParentContainer(Viewer, Controller, 130, Calc));

        // Removing the page shown returns the display to Page; removing it again returns false.
        Controller.DrillTo(first);
        Assert.True(RemItemsContainerPage(Viewer, Controller, first));
        Assert.Same(Page, Controller.Cd.CurrItemInstance); // the page shown left the form
        Assert.False(RemItemsContainerPage(Viewer, Controller, first));
        Assert.True(RemItemsContainerAllPages(Viewer, Controller, master));
        Assert.Equal(0, master.GetPageCount());

        master.Item.GetItem(0).GetItem(1).Setup = null; // pages with no timestamp box
        Assert.NotNull(AddItemsContainerPage(Viewer, Controller, master));
        Assert.Equal(1, master.GetPageCount());
    }

    [Fact]
    public void RemoteAPI_SetsValuesAndNarrowsAndRestoresTheShownPickList()
    {
        Start();
        // The number 5 is stored in field 104 as "5.00", and null clears the field to "".
        Assert.True(Controller.SetValue_RELAY(104, Calc, 5));
        Assert.Equal("5.00", Ii(104).Value);
        Assert.True(Controller.SetValue_RELAY(104, Calc, null));
        Assert.Equal("", Ii(104).Value);

        Controller.SetValue_RELAY(102, Calc, "SP");
        Controller.SetValue_RELAY(103, Calc, "1");
        // Removing entry 1 from the shown list leaves only entry 2; an empty removal list returns
        // false.
        Assert.True(Controller.RemoveViewDICTEntries(103, new List<string> { "1" }, Calc));
        Assert.Equal(new[] { "2" }, ((JArray)Controller.GetViewDICT(103, Calc)).Select(e => (string)e["VALUE"]));
        Assert.Equal("2", Ii(103).Value); // its value left the list: the first one left
        Assert.False(Controller.RemoveViewDICTEntries(103, new List<string>(), Calc));
        // Restoring brings both entries back but keeps value "2"; keeping only "1" then moves the
        // value to it, and field 202 gives an empty JArray.
        Assert.True(Controller.RestoreAllDICTEntries(103, Calc));
        Assert.Equal(2, ((JArray)Controller.GetViewDICT(103, Calc)).Count);
        Assert.Equal("2", Ii(103).Value);
        Assert.True(Controller.RemoveAllDICTEntriesExcept(103, new List<string> { "1" }, Calc));
        Assert.Equal("1", Ii(103).Value);
        Assert.Empty((JArray)Controller.GetViewDICT(202, Calc));
    }

    [Fact]
    public void Transaction_RunsTheCalculatedFieldsOnceAtItsEnd()
    {
        Start();
        Controller.StartSetValueTransaction();
        // Inside the transaction neither change raises ValueChangedEvent; ending it raises one
        // event whose parameter lists both changed instances.
        Controller.SetItemInstanceValue(Ii(101), "a");
        Controller.SetItemInstanceValue(Ii(104), "1");
        Assert.Equal(0, Count(CadController.ValueChangedEvent));
        Controller.EndSetValueTransaction();
        Assert.Equal(1, Count(CadController.ValueChangedEvent));
        Assert.Equal(2, ((List<CadItemInstance>)WaitEvent(CadController.ValueChangedEvent).param).Count);
    }

    [Fact]
    public void UserMessage_CacheIsNewAppAndNextPage()
    {
        Start();
        // Data is cached under Calc and item 101 and GetCache writes it back into the command's
        // data; 201 has nothing cached, so it gives false.
        Assert.True(UserMessage(Cmd("SetCache", ("c", Calc), ("id", 101), ("data", "kept"))));
        dynamic get = Cmd("GetCache", ("c", Calc), ("id", 101));
        Assert.True(UserMessage(get));
        Assert.Equal("kept", get.data);
        Assert.False(UserMessage(Cmd("GetCache", ("c", Calc), ("id", 201))));

        dynamic isNew = Cmd("IsNewApp");
        // Only the isNewApp flag set on the command is checked, not the return value.
        UserMessage(isNew);
        Assert.True(isNew.isNewApp);

        dynamic next = Cmd("GetNextPage");
        Assert.True(UserMessage(next));
        // From the first panel the next page is the second master instance; after navigating to
        // Ii(201) the command returns false.
        Assert.Same(Controller.Cd.MasterItemInstances[1], next.nextPageContainer);
        Controller.NavigateToItemInstance(Ii(201));
        Assert.False(UserMessage(Cmd("GetNextPage")));
    }

    [Fact]
    public void UserMessage_FireEvent_ReachesTheScriptOnTheUIThread()
    {
        Start();
        // EventID and EventParams come back through WaitEvent as an event raised on the UI thread.
        Assert.True(UserMessage(Cmd("FireEvent", ("EventID", 77), ("EventParams", "p"))));
        var (param, onUiThread) = WaitEvent(77);
        Assert.Equal("p", param);
        Assert.True(onUiThread);
    }
}
