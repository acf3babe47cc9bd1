/*
 * Builds the on-screen view of each form field for a CadViewer: a label from the field's title and
 * a value view filled with the controller's text, plus a choices table for pick-list owners.
 * Subclasses add behaviour on top: tab pages show or hide the value views of their descendant
 * fields, photo fields run the phone camera preview, USB camera fields capture PNG frames into a
 * field's value, and a static helper parses stored GPS text. Each item reaches the controller, the
 * activity and the scroll view through its viewer.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.Graphics;
using Android.Hardware;
using Android.Views;
using Android.Widget;
using NorroLix.Utils.Image;
using Project.Utils.Cad;
using Uvc;

namespace Project.WebHost.Cad.View.Items
{
    /// <summary>The view of one field: its label and its value's view.</summary>
    public class Item
    {
        public readonly CadViewer viewer;
        public readonly CadItemInstance itemInstance;
        public readonly TextView label;
        public readonly TextView view;
        /// <summary>A pick list's entries as shown.</summary>
        public DataTable choices;

        public Item(CadViewer viewer, CadItemInstance ii)
        {
            this.viewer = viewer;
            itemInstance = ii;
            CadController controller = viewer.GetController();
            label = new TextView(viewer.activity) { Text = ii.Item.Title };
            // EditText derives from TextView, so view can hold either one; only textbox fields get
            // the editable one.
            view = ii.Item.ComponentType == CadItemComponentType.Textbox ? new EditText(viewer.activity) : new TextView(viewer.activity);
            view.Text = controller.GetItemInstanceText(ii);
            if (ii.Item.isDICTOwner)
            {
                DataRow[] rows = controller.GetItemInstanceDICTEntriesAsRows(ii, true);
                // CopyToDataTable throws on an empty row set, so with no rows an empty clone of
                // the controller's ItemChoices, with the same columns, is used instead.
                choices = rows.Length > 0 ? rows.CopyToDataTable() : controller.ItemChoices.Clone();
            }
        }

        /// <summary>
        /// Scrolls vertically so the value view's top edge is at the top of the viewer's scroll
        /// view; the horizontal offset goes to 0.
        /// </summary>
        public void ScrollToItem() => viewer.scrollView.ScrollTo(0, view.Top);

        public void RequestFocus() => view.RequestFocus();
    }

    public class ItemTabPage : Item
    {
        public ItemTabPage(CadViewer viewer, CadItemInstance ii) : base(viewer, ii) { }

        public void Collapse() => Show(false);

        /// <summary>Shows the page's fields, and scrolls to the page when asked.</summary>
        public void Expand(bool scrollTo)
        {
            Show(true);
            if (scrollTo)
                ScrollToItem();
        }

        void Show(bool expanded)
        {
            // Toggles each viewer item whose instance is among this page's descendants; Gone takes
            // the view out of the layout, not just out of sight, and only value views change.
            foreach (Item item in viewer.Items.Where(i => itemInstance.Descendants(false).Contains(i.itemInstance)))
                item.view.Visibility = expanded ? ViewStates.Visible : ViewStates.Gone;
        }
    }

    /// <summary>A photo field, with the phone camera's preview.</summary>
    public class ItemFoto : Item
    {
        public Camera camera;

        public ItemFoto(CadViewer viewer, CadItemInstance ii) : base(viewer, ii) { }

        /// <summary>Starts the preview for the photo field ii.</summary>
        public void OpenCameraStream(CadItemInstance ii)
        {
            // A camera opened by an earlier call is reused, so repeated calls only restart the
            // preview.
            camera ??= Camera.Open();
            camera.StartPreview();
        }

        public void CloseCameraStream()
        {
            camera?.StopPreview();
            camera?.Release();
            // Cleared so the next OpenCameraStream opens a fresh camera; with no camera open, the
            // two calls above do nothing.
            camera = null;
        }
    }

    public class ItemUSBCamera : Item
    {
        readonly UvcCamera camera = new UvcCamera();

        public ItemUSBCamera(CadViewer viewer, CadItemInstance ii) : base(viewer, ii) { }

        public bool OpenCamera() => camera.Open();

        public void CloseCamera() => camera.Close();

        public bool IsCameraOpened() => camera.IsOpened;

        /// <summary>A PNG picture of that size.</summary>
        public byte[] TakePictureAsByteArray(int width, int height)
        {
            using var png = new MemoryStream();
            // The quality argument is ignored for PNG, which is lossless; the frame is width by
            // height pixels.
            camera.CaptureFrame(width, height).Compress(Bitmap.CompressFormat.Png, 100, png);
            return png.ToArray();
        }

        /// <summary>Stores the picture in the pictures as filename and sets the photo field to it.</summary>
        public void TakePictureAndSaveToItem(CadItemInstance photoItemInstance, int width, int height, string filename)
        {
            // The full path that SaveImage returns becomes the value of photoItemInstance, which
            // need not be this item's own field.
            string path = MobileImageUtils.SaveImage(TakePictureAsByteArray(width, height), filename, viewer.activity);
            viewer.GetController().SetItemInstanceValue(photoItemInstance, path);
        }
    }

    public class ItemGPS : Item
    {
        public ItemGPS(CadViewer viewer, CadItemInstance ii) : base(viewer, ii) { }

        /// <summary>A GPS field's text, "latitude;longitude;yyyy-MM-dd HH:mm:ss" (UTC); zeros and MinValue when it does not parse.</summary>
        public static void DecodeGPSFromString(string text, out double latitude, out double longitude, out DateTime date)
        {
            // Defaults are set first so that every failed check below leaves zeros and MinValue;
            // text must not be null, since Split is called on it.
            latitude = longitude = 0;
            date = DateTime.MinValue;
            string[] parts = text.Split(';');
            // Invariant culture demands a '.' decimal point, so "-23,5" fails, as do two or four
            // parts; AssumeUniversal with AdjustToUniversal gives a Utc DateTime with the clock
            // time unchanged.
            if (parts.Length == 3
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon)
                && DateTime.TryParseExact(parts[2], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime d))
            {
                latitude = lat;
                longitude = lon;
                date = d;
            }
        }
    }
}
