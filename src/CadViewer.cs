using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Views;
using Android.Widget;
using Project.Utils.Cad;
using Project.WebHost.Cad.View.Items;

namespace Project.WebHost.Cad.View
{
    /// <summary>The form's screen: the send button and a scrolling list of the panel shown's items.</summary>
    public class CadViewer : ICadViewer
    {
        public readonly Activity activity;
        readonly CadController controller;
        public readonly Button sendButton;
        public readonly ScrollView scrollView;
        public readonly LinearLayout layout;
        readonly List<Item> items = new List<Item>();
        CadItemInstance shown;

        public CadViewer(Activity activity, CadController controller)
        {
            this.activity = activity;
            this.controller = controller;
            controller.viewer = this;
            sendButton = new Button(activity);
            scrollView = new ScrollView(activity);
            layout = new LinearLayout(activity);

            controller.SetItemValueVR = (ii, value) =>
            {
                if (ii.Item.ComponentType == CadItemComponentType.Itemscontainermaster)
                    shown = null; // its pages changed: the panel is laid out anew
                else if (Find(ii) is Item item)
                    item.view.Text = controller.GetItemInstanceText(ii);
            };
            controller.SetItemTitleVR = (ii, title) => { if (Find(ii) is Item item) item.label.Text = title; };
            controller.SetItemVisibleVR = (ii, visible) => { if (Find(ii) is Item item) item.view.Visibility = visible ? ViewStates.Visible : ViewStates.Gone; };
            controller.SetItemActiveVR = (ii, active) => { if (Find(ii) is Item item) item.view.Enabled = active; };
            controller.UpdateItemChoicesVR = (cadItem, choices) => { if (Find(cadItem) is Item item) item.choices = choices; };
            controller.GetItemChoicesVR = cadItem => Find(cadItem)?.choices;
            controller.GetItemTextVR = ii => Find(ii) is Item item && item.view is EditText ? item.view.Text : null;
        }

        public CadController GetController() => controller;

        /// <summary>The items of the panel shown, laid out anew when another panel is shown.</summary>
        public List<Item> Items
        {
            get
            {
                if (shown != controller.Cd.CurrItemInstance)
                {
                    shown = controller.Cd.CurrItemInstance;
                    items.Clear();
                    layout.RemoveAllViews();
                    foreach (CadItemInstance ii in shown.Descendants(false))
                    {
                        Item item = ii.Item.ComponentType switch
                        {
                            CadItemComponentType.Tabpage => new ItemTabPage(this, ii),
                            CadItemComponentType.Foto => new ItemFoto(this, ii),
                            CadItemComponentType.Usbcamera => new ItemUSBCamera(this, ii),
                            CadItemComponentType.Gps => new ItemGPS(this, ii),
                            _ => new Item(this, ii),
                        };
                        items.Add(item);
                        layout.AddView(item.view);
                    }
                }
                return items;
            }
        }

        Item Find(CadItemInstance ii) => Items.FirstOrDefault(i => i.itemInstance == ii);

        Item Find(CadItem cadItem) => Items.FirstOrDefault(i => i.itemInstance.Item == cadItem);

        public Item GetItem(int id) => GetItemOrDefault(id);

        public Item GetItemOrDefault(decimal id) => Items.FirstOrDefault(i => i.itemInstance.Item.CodItemType == id);

        public void HideSendButton() => sendButton.Visibility = ViewStates.Gone;

        public void ShowSendButton() => sendButton.Visibility = ViewStates.Visible;

        /// <summary>
        /// Checks the panel shown before the form is saved under cadId with the files in cesto:
        /// it is valid when each mandatory field, photos apart, and each mandatory photo has a
        /// value, unless told to skip that check. Keeping the form is the form list's part, which
        /// is not in this app: here the form stays with its controller. Returns isValid.
        /// </summary>
        public bool SaveCadAs(ref CadID cadId, List<string> cesto, bool sendNow, string newTitle,
            bool ignoreMandatoryFields, out bool isValid, bool ignoreMandatoryPhotos, bool closeAfterSave)
        {
            controller.UpdateTextBoxItemInstancesFromVR();
            isValid = controller.Cd.CurrItemInstance.Descendants(false).All(ii =>
                !ii.Item.Mandatory || !string.IsNullOrEmpty(ii.Value)
                || (ii.Item.ComponentType == CadItemComponentType.Foto ? ignoreMandatoryPhotos : ignoreMandatoryFields));
            return isValid;
        }
    }
}
