// The host's part of a run, as Android does it: it signs a user in, gives a small order form,
// starts EditCadActivity on it, types two fields the way a script sets them, and prints the
// panel that the form shows. The form's calculated field works out the total.
using System;
using System.Globalization;
using Android.App;
using Android.Content;
using NorroLix;
using NorroLix.EditCadRelated;
using NorroLix.Utils;
using Project.Utils.Cad;
using Project.WebHost.Cad.Utils;
using Project.WebHost.Cad.View.Items;

CommonData.UserCredentials = new UserCredentials { Ticket = "example", CodUsuario = 1 };

CalculatedFieldScript total = (viewer, controller, c, eventId, itemId, param) =>
{
    if (eventId != CadController.ValueChangedEvent)
        return;
    decimal quantity = CadPlatformSpecificUtils.GetItemInstanceValue_AsDecimal(viewer, controller, 102, c);
    decimal price = CadPlatformSpecificUtils.GetItemInstanceValue_AsDecimal(viewer, controller, 103, c);
    controller.SetValue_RELAY(104, c, (quantity * price).ToString("F2", CultureInfo.InvariantCulture));
};

EditCadStaticData.cd = new CadData(new CadID { CodContrato = 1, CodCadastro = 1 },
    new CadItem(100, CadItemComponentType.Panel,
        new CadItem(101, CadItemComponentType.Textbox) { Title = "Customer" },
        new CadItem(102, CadItemComponentType.Textbox) { Title = "Quantity" },
        new CadItem(103, CadItemComponentType.Textbox) { Title = "Price" },
        new CadItem(104, CadItemComponentType.Textbox) { Title = "Total" },
        new CadItem(105, CadItemComponentType.CalculatedField) { Script = total }) { Title = "Order" });

Instrumentation.StartActivitySync(new Intent(null, typeof(EditCadActivity)));
var cadViewer = EditCadStaticData.cViewer;
var cadController = cadViewer.GetController();
var page = cadController.Cd.CurrItemInstance;
CadPlatformSpecificUtils.SetItemInstance(cadViewer, cadController, 101, "ACME", page);
CadPlatformSpecificUtils.SetItemInstance(cadViewer, cadController, 102, "3", page);
CadPlatformSpecificUtils.SetItemInstance(cadViewer, cadController, 103, "2.50", page);

Console.WriteLine(page.Item.Title);
foreach (Item item in cadViewer.Items)
    if (item.label.Text != null)
        Console.WriteLine($"  {item.label.Text}: {item.view.Text}");
