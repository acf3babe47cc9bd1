using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Project.Utils.Cad
{
    /// <summary>What the controller and the platform side know the form's screen by.</summary>
    public interface ICadViewer
    {
        CadController GetController();
    }

    public enum CadItemComponentType
    {
        Panel, Textbox, Combobox, CalculatedField, Itemscontainermaster, Itemscontainer, Tabpage, Foto, Usbcamera, Gps
    }

    /// <summary>A calculated field's script: it gets the event, the item that raised it and its parameters.</summary>
    public delegate void CalculatedFieldScript(ICadViewer viewer, CadController controller, CadItemInstance c, int eventId, int itemId, dynamic param);

    /// <summary>The definition of a form field.</summary>
    public class CadItem
    {
        /// <summary>Every definition loaded, by ID.</summary>
        internal static readonly ConcurrentDictionary<int, CadItem> Loaded = new ConcurrentDictionary<int, CadItem>();

        public int CodItemType { get; }
        public CadItemComponentType ComponentType { get; }
        public CadItem Parent { get; private set; }
        readonly List<CadItem> items;

        public string Title;
        public string Setup;
        public bool Mandatory;
        /// <summary>A pick list: its entries are the DICT rows (VALUE, TEXT and, under a parent pick list, PARENT).</summary>
        public bool isDICTOwner;
        public DataTable DICT;
        /// <summary>The pick list whose value selects this one's current entries (their PARENT).</summary>
        public CadItem DICTParent;
        public CalculatedFieldScript Script;
        /// <summary>Whatever a script parks here.</summary>
        public object Cache;

        public CadItem(int codItemType, CadItemComponentType componentType, params CadItem[] items)
        {
            CodItemType = codItemType;
            ComponentType = componentType;
            this.items = items.ToList();
            foreach (CadItem item in items)
                item.Parent = this;
            Loaded[codItemType] = this;
        }

        public int ItemCount => items.Count;

        public CadItem GetItem(int i) => items[i];
    }

    /// <summary>A field of a filled form. A repeating group's children are its pages.</summary>
    public class CadItemInstance
    {
        public CadItem Item { get; }
        public CadItemInstance Parent { get; }
        public string Value;
        readonly List<List<CadItemInstance>> pages = new List<List<CadItemInstance>> { new List<CadItemInstance>() };

        public CadItemInstance(CadItem item, CadItemInstance parent, string value = null)
        {
            Item = item;
            Parent = parent;
            Value = value;
        }

        public IEnumerable<CadItemInstance> Children => pages.SelectMany(p => p);

        /// <summary>Depth first; into the pages of repeating groups only when asked.</summary>
        public IEnumerable<CadItemInstance> Descendants(bool intoPages)
        {
            foreach (CadItemInstance child in Children)
            {
                yield return child;
                if (intoPages || child.Item.ComponentType != CadItemComponentType.Itemscontainer)
                    foreach (CadItemInstance d in child.Descendants(intoPages))
                        yield return d;
            }
        }

        public void AddPage() => pages.Add(new List<CadItemInstance>());

        /// <summary>An instance of item in the last page, in place of the one it had.</summary>
        public CadItemInstance AddOrReplaceItemInstance(CadItem item, string value)
        {
            List<CadItemInstance> page = pages[pages.Count - 1];
            var ii = new CadItemInstance(item, this, value);
            int at = page.FindIndex(p => p.Item == item);
            if (at < 0)
                page.Add(ii);
            else
                page[at] = ii;
            return ii;
        }

        public int GetItemInstancePageIndex(CadItemInstance ii) => pages.FindIndex(p => p.Contains(ii));

        public void RemPage(int i) => pages.RemoveAt(i);

        public int GetPageCount() => pages.Count;

        /// <summary>Instances for the child definitions, down to, not into, repeating groups.</summary>
        internal void InstantiateChildrenShallow()
        {
            for (int i = 0; i < Item.ItemCount; i++)
            {
                CadItem child = Item.GetItem(i);
                CadItemInstance ii = AddOrReplaceItemInstance(child, null);
                if (child.ComponentType != CadItemComponentType.Itemscontainermaster)
                    ii.InstantiateChildrenShallow();
                else
                    ii.pages.Clear();
            }
        }
    }

    public class CadID
    {
        public int CodContrato;
        public long CodCadastro;
    }

    /// <summary>A form being filled: its ID, its pages in order and the panel shown.</summary>
    public class CadData
    {
        public CadID CadID { get; }
        public List<CadItemInstance> MasterItemInstances { get; } = new List<CadItemInstance>();
        public CadItemInstance CurrItemInstance;

        public CadData(CadID cadId, params CadItem[] pages)
        {
            CadID = cadId;
            foreach (CadItem page in pages)
            {
                var ii = new CadItemInstance(page, null);
                ii.InstantiateChildrenShallow();
                MasterItemInstances.Add(ii);
            }
            CurrItemInstance = MasterItemInstances.FirstOrDefault();
        }
    }
}
