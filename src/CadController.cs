using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Project.Utils.Cad
{
    /// <summary>Runs a form: its values, pick lists, pages, navigation and calculated fields.</summary>
    public class CadController
    {
        /// <summary>The event calculated fields get when values changed; its parameter lists the changed instances.</summary>
        public const int ValueChangedEvent = 0;

        public delegate void UpdateItemChoicesVRDelegate(CadItem item, DataTable choices);
        public delegate void SetItemValueVRDelegate(CadItemInstance ii, string value);
        public delegate void SetItemVisibleVRDelegate(CadItemInstance ii, bool visible);
        public delegate void SetItemActiveVRDelegate(CadItemInstance ii, bool active);
        public delegate void SetItemTitleVRDelegate(CadItemInstance ii, string title);

        // The view's callbacks, set by the viewer.
        public UpdateItemChoicesVRDelegate UpdateItemChoicesVR;
        public SetItemValueVRDelegate SetItemValueVR;
        public SetItemVisibleVRDelegate SetItemVisibleVR;
        public SetItemActiveVRDelegate SetItemActiveVR;
        public SetItemTitleVRDelegate SetItemTitleVR;
        public Func<CadItem, DataTable> GetItemChoicesVR;
        /// <summary>The text the user typed into the instance's box on the panel shown, null if none.</summary>
        public Func<CadItemInstance, string> GetItemTextVR;

        // What the platform hands scripts (CadPlatformSpecificUtils.InitRemoteAPI and its PlatformHandler).
        public Func<int, CadItemInstance, dynamic, bool> SetValue_RELAY;
        public Func<int, List<String>, CadItemInstance, bool> RemoveViewDICTEntries;
        public Func<int, List<String>, CadItemInstance, bool> RemoveAllDICTEntriesExcept;
        public Func<int, CadItemInstance, bool> RestoreAllDICTEntries;
        public Func<int, CadItemInstance, object> GetViewDICT;
        public Func<NorroLix.Locations.Location> getLocation;
        public Func<int, bool> startTimer;
        public Func<bool> stopTimer;
        public Func<bool> isTimerActive;

        /// <summary>The empty table of pick-list entries.</summary>
        public DataTable ItemChoices { get; } = new DataTable { Columns = { "VALUE", "TEXT" } };

        public readonly Dictionary<CadItemInstance, bool> itemsToUpdateVRAfterNextSetValueTransaction = new Dictionary<CadItemInstance, bool>();

        public CadData Cd { get; }
        public ICadViewer viewer;
        int transactionDepth;
        bool runningCalculatedFields;
        List<CadItemInstance> changed = new List<CadItemInstance>();
        long lastTimestamp;

        public CadController(CadData cd)
        {
            Cd = cd;
        }

        public CadData GetCad() => Cd;

        // ---------- lookups ----------

        /// <summary>The panel that shows ii: its nearest page or panel, itself included.</summary>
        public static CadItemInstance GetItemLevelRootItemInstance(CadItemInstance ii)
        {
            while (ii.Parent != null && ii.Item.ComponentType != CadItemComponentType.Panel && ii.Item.ComponentType != CadItemComponentType.Itemscontainer)
                ii = ii.Parent;
            return ii;
        }

        static IEnumerable<CadItemInstance> Level(CadItemInstance ii, bool intoPages)
        {
            CadItemInstance root = GetItemLevelRootItemInstance(ii);
            return new[] { root }.Concat(root.Descendants(intoPages));
        }

        /// <summary>The first instance on ii's panel that matches.</summary>
        public static CadItemInstance FirstOrDefaultBrotherItemInstance(CadItemInstance ii, Func<CadItemInstance, bool> predicate) =>
            ii == null ? null : Level(ii, false).FirstOrDefault(predicate);

        /// <summary>The first instance on ii's panel or in its pages that matches.</summary>
        public static CadItemInstance FirstOrDefaultBrotherOrChildSiblingItemInstance(CadItemInstance ii, Func<CadItemInstance, bool> predicate) =>
            Level(ii, true).FirstOrDefault(predicate);

        public static List<CadItemInstance> FindBrotherOrChildSiblingItemInstance(CadItemInstance ii, Func<CadItemInstance, bool> predicate) =>
            Level(ii, true).Where(predicate).ToList();

        /// <summary>The form page that holds ii.</summary>
        public CadItemInstance GetFormItemInstance(CadItemInstance ii)
        {
            while (ii.Parent != null)
                ii = ii.Parent;
            return ii;
        }

        // ---------- values ----------

        public void SetItemInstanceValue(CadItemInstance ii, string value)
        {
            StartSetValueTransaction();
            try
            {
                ii.Value = value;
                changed.Add(ii);
                SetItemValueVR?.Invoke(ii, value);
            }
            finally
            {
                EndSetValueTransaction();
            }
        }

        /// <summary>Sets the value and gives the view the current entries of the pick lists that hang on it.</summary>
        public void SetItemInstanceValueAndUpdateVR(CadItemInstance ii, string value)
        {
            StartSetValueTransaction();
            try
            {
                SetItemInstanceValue(ii, value);
                foreach (CadItemInstance dependent in Level(ii, false).Where(d => d.Item.DICTParent == ii.Item).ToList())
                {
                    DataRow[] rows = GetItemInstanceDICTEntriesAsRows(dependent, true);
                    DataTable choices = rows.Length > 0 ? rows.CopyToDataTable() : ItemChoices.Clone();
                    UpdateItemChoicesVR?.Invoke(dependent.Item, choices);
                    if (dependent.Value != null && !rows.Any(r => r["VALUE"].ToString() == dependent.Value))
                        SetItemInstanceValue(dependent, null);
                }
            }
            finally
            {
                EndSetValueTransaction();
            }
        }

        /// <summary>A script's value: the view shows it when form is the page on screen; else only the data changes.</summary>
        public void SetValue(CadItemInstance ii, string value, CadItemInstance form)
        {
            if (form == GetFormItemInstance(Cd.CurrItemInstance))
                SetItemInstanceValueAndUpdateVR(ii, value);
            else
            {
                StartSetValueTransaction();
                ii.Value = value;
                changed.Add(ii);
                EndSetValueTransaction();
            }
        }

        /// <summary>A pick list's text for its value; any other field's value.</summary>
        public string GetItemInstanceText(CadItemInstance ii)
        {
            if (!ii.Item.isDICTOwner)
                return ii.Value;
            return GetItemInstanceDICTEntriesAsRows(ii, false).FirstOrDefault(r => r["VALUE"].ToString() == ii.Value)?["TEXT"].ToString();
        }

        // ---------- pick lists ----------

        /// <summary>The entries of ii's pick list; current: only those its parent pick list's value selects.</summary>
        public DataRow[] GetItemInstanceDICTEntriesAsRows(CadItemInstance ii, bool current)
        {
            if (!ii.Item.isDICTOwner || ii.Item.DICT == null)
                return new DataRow[0];
            IEnumerable<DataRow> rows = ii.Item.DICT.Rows.Cast<DataRow>();
            CadItemInstance parent = DICTParentInstance(ii);
            if (current && parent != null)
                rows = rows.Where(r => r["PARENT"].ToString() == parent.Value);
            return rows.ToArray();
        }

        static CadItemInstance DICTParentInstance(CadItemInstance ii) =>
            ii.Item.DICTParent == null ? null : FirstOrDefaultBrotherItemInstance(ii, p => p.Item == ii.Item.DICTParent);

        public object GetItemInstanceDICTEntries(CadItemInstance ii) => GetJsonFromRows(GetItemInstanceDICTEntriesAsRows(ii, true));

        /// <summary>The value of the current entry whose text or value is text; null when none.</summary>
        public string GetValueAmongCurrentDICTEntries(CadItemInstance ii, string text) =>
            GetItemInstanceDICTEntriesAsRows(ii, true)
                .FirstOrDefault(r => r["TEXT"].ToString() == text || r["VALUE"].ToString() == text)?["VALUE"].ToString();

        /// <summary>
        /// The item and value pairs that, set in order, bring ii's pick list to value: first its
        /// parent pick lists to the entry's parent, then ii. Null when no entry has that value.
        /// </summary>
        public bool GetCommandsToAchieveTargetValue(CadItemInstance ii, string value, out List<Tuple<CadItemInstance, string>> commands)
        {
            commands = null;
            DataRow row = GetItemInstanceDICTEntriesAsRows(ii, false).FirstOrDefault(r => r["VALUE"].ToString() == value);
            if (row == null)
                return false;
            var result = new List<Tuple<CadItemInstance, string>>();
            CadItemInstance parent = DICTParentInstance(ii);
            if (parent != null && parent.Value != row["PARENT"].ToString())
            {
                if (!GetCommandsToAchieveTargetValue(parent, row["PARENT"].ToString(), out List<Tuple<CadItemInstance, string>> parentCommands))
                    return false;
                result.AddRange(parentCommands);
            }
            result.Add(new Tuple<CadItemInstance, string>(ii, value));
            commands = result;
            return true;
        }

        /// <summary>The rows as a JSON array of objects, one property a column.</summary>
        public JArray GetJsonFromRows(DataRow[] rows)
        {
            var array = new JArray();
            foreach (DataRow row in rows)
            {
                var o = new JObject();
                foreach (DataColumn column in row.Table.Columns)
                    o[column.ColumnName] = JToken.FromObject(row[column]);
                array.Add(o);
            }
            return array;
        }

        // ---------- transactions ----------

        public void StartSetValueTransaction() => transactionDepth++;

        /// <summary>Ends a transaction; the outermost runs the calculated fields once for what changed, then updates the view.</summary>
        public void EndSetValueTransaction()
        {
            if (--transactionDepth > 0)
                return;
            List<CadItemInstance> values = changed;
            changed = new List<CadItemInstance>();
            if (values.Count > 0 && !runningCalculatedFields)
                RunCalculatedFields(ValueChangedEvent, -1, values);
            UpdateVRAfterTransaction();
        }

        public void EndSetValueTransaction_WithoutUpdatingCalculatedFields()
        {
            if (--transactionDepth > 0)
                return;
            changed.Clear();
            UpdateVRAfterTransaction();
        }

        void UpdateVRAfterTransaction()
        {
            foreach (CadItemInstance ii in itemsToUpdateVRAfterNextSetValueTransaction.Keys.ToList())
                SetItemValueVR?.Invoke(ii, ii.Value);
            itemsToUpdateVRAfterNextSetValueTransaction.Clear();
        }

        /// <summary>Takes what the user typed on the panel shown into the form.</summary>
        public void UpdateTextBoxItemInstancesFromVR()
        {
            if (GetItemTextVR != null)
                foreach (CadItemInstance ii in Level(Cd.CurrItemInstance, false).Where(i => i.Item.ComponentType == CadItemComponentType.Textbox))
                    if (GetItemTextVR(ii) is string text && text != ii.Value)
                    {
                        ii.Value = text;
                        changed.Add(ii);
                    }
        }

        /// <summary>Runs every calculated field of the form with the event; values they set do not run them again.</summary>
        public void RunCalculatedFields(int eventId, int itemId, dynamic param)
        {
            bool nested = runningCalculatedFields;
            runningCalculatedFields = true;
            StartSetValueTransaction();
            try
            {
                foreach (CadItemInstance ii in Cd.MasterItemInstances.SelectMany(p => new[] { p }.Concat(p.Descendants(true))).ToList())
                    if (ii.Item.ComponentType == CadItemComponentType.CalculatedField && ii.Item.Script != null)
                        ii.Item.Script(viewer, this, ii, eventId, itemId, param);
            }
            finally
            {
                EndSetValueTransaction();
                runningCalculatedFields = nested;
            }
        }

        // ---------- pages and navigation ----------

        public void InstantiateAllChildItemsShallow(CadItemInstance ii) => ii.InstantiateChildrenShallow();

        /// <summary>A new timestamp for a page, larger than any given before.</summary>
        public long GetNextTimestampTextboxValue()
        {
            lastTimestamp = Math.Max(lastTimestamp + 1, DateTime.UtcNow.Ticks);
            return lastTimestamp;
        }

        public void NavigateToItemInstance(CadItemInstance ii) => Cd.CurrItemInstance = GetItemLevelRootItemInstance(ii);

        /// <summary>Shows ii; when it has left the form (its page removed), the nearest panel still in it.</summary>
        public void DrillTo(CadItemInstance ii)
        {
            for (CadItemInstance i = ii; i != null; i = i.Parent)
                if (i.Parent == null ? !Cd.MasterItemInstances.Contains(i) : !i.Parent.Children.Contains(i))
                    ii = i.Parent;
            NavigateToItemInstance(ii);
        }

        /// <summary>The index of the form page shown.</summary>
        public long GetCurrPoint() => Cd.MasterItemInstances.IndexOf(GetFormItemInstance(Cd.CurrItemInstance));

        public int GetTotalPoints() => Cd.MasterItemInstances.Count;
    }
}
