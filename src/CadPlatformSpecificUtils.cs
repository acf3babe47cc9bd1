/*
 * Static Android-side helpers that a form engine calls through a CadViewer and a CadController.
 * They save and delete images and files through the viewer's Activity, find item instances by item
 * type code relative to a form instance, and read or write their string values. They also add and
 * remove items container pages, call remote code on the form service, scroll to an item, and read
 * stored GPS locations from the local SQLite database. Most lookups go through
 * CadController.FirstOrDefaultBrotherItemInstance with a predicate on CodItemType. Value writes
 * compare an instance with controller.Cd.CurrItemInstance: a match gets a VR-updating write, and
 * anything else is written with the VR delegates cleared for the call. Page removals and
 * asynchronous remote callbacks run between StartSetValueTransaction and an End call placed in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using System.ServiceModel;
using svCad;
using Project.Utils.Cad;
using SQLite;
using NorroLix.Database;
using System.Linq;
using Android.Content;
using Android.App;
using NorroLix.Utils.Image;
using NorroLix.Utils.File;
using Android.Content.PM;
using NorroLix.Utils;
using System.Net.Http;
using Android.Graphics;
using NorroLix.EditCadRelated;
using System.Globalization;
using System.Threading.Tasks;
using svCadSync;
using System.Text;
using NorroLix.Locations;
using Universal.Mobile.Utils;
using Universal.Mobile.Droid.GPS.Location;
using System.Net.Mail;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using Project.WebHost.Cad;
using Project.WebHost.Cad.View.Items;
using Project.WebHost.Cad.Utils;
using Project.WebHost.Cad.View;

namespace Project.WebHost.Cad.Utils
{
    public partial class CadPlatformSpecificUtils
    {

        /// <summary>
        /// Saves image bytes through MobileImageUtils using the Activity of the concrete CadViewer.
        /// Returns false when the viewer is null, is another ICadViewer implementation, or has no
        /// Activity, and returns true once the save call has returned.
        /// </summary>
        public static bool SavePlatformSpecificImageToGallery(ICadViewer cadViewer, byte[] imageBuffer, string Filename)
        {
            if (cadViewer == null || !(cadViewer is CadViewer))
                return false;
            CadViewer _cadViewer = (CadViewer)cadViewer;
            Activity a = _cadViewer.activity;
            if (a == null)
                return false;
            MobileImageUtils.SaveImage(imageBuffer, Filename, a);
            return true;
        }

        /// <summary>
        /// Uses the same viewer and Activity guards as the image save, but the result is whatever
        /// MobileImageUtils.DeleteImage reports.
        /// </summary>
        public static bool DeletePlatformSpecificImageFromGallery(ICadViewer cadViewer, string Filename)
        {
            if (cadViewer == null || !(cadViewer is CadViewer))
                return false;
            CadViewer _cadViewer = (CadViewer)cadViewer;
            Activity a = _cadViewer.activity;
            if (a == null)
                return false;
            return MobileImageUtils.DeleteImage(Filename, a);
        }

        /// <summary>
        /// Counterpart of the image save for general files, routed through MobileFileUtils;
        /// imageBuffer is passed on unchanged as the file content.
        /// </summary>
        public static bool SavePlatformSpecificFileToGallery(ICadViewer cadViewer, byte[] imageBuffer, string Filename)
        {
            if (cadViewer == null || !(cadViewer is CadViewer))
                return false;
            CadViewer _cadViewer = (CadViewer)cadViewer;
            Activity a = _cadViewer.activity;
            if (a == null)
                return false;
            MobileFileUtils.SaveFile(imageBuffer, Filename, a);
            return true;
        }

        /// <summary>
        /// Returns MobileFileUtils.DeleteFile's result, or false under the same viewer and Activity
        /// guards.
        /// </summary>
        public static bool DeletePlatformSpecificFileFromGallery(ICadViewer cadViewer, string Filename)
        {
            if (cadViewer == null || !(cadViewer is CadViewer))
                return false;
            CadViewer _cadViewer = (CadViewer)cadViewer;
            Activity a = _cadViewer.activity;
            if (a == null)
                return false;
            return MobileFileUtils.DeleteFile(Filename, a);
        }

        /// <summary>
        /// True when the item type code of the controller's current item instance equals ID;
        /// cadViewer plays no part in the comparison.
        /// </summary>
        public static bool IsCurrentItemInstance(ICadViewer cadViewer, CadController controller, int ID)
        {
            CadItemInstance currentItemInstance = controller.Cd.CurrItemInstance;
            int containerId = currentItemInstance.Item.CodItemType;
            return containerId == ID;
        }

        /// <summary>
        /// Runs a save pass to learn whether the form is valid. It requires the viewer's Activity
        /// to be an EditCadActivity, whose cesto field is handed to SaveCadAs; otherwise it returns
        /// false.
        /// </summary>
        public static bool ValidateCurrentItemInstance(ICadViewer cadViewer, CadController controller, bool checkMandatoryFields)
        {
            if (cadViewer == null || !(cadViewer is CadViewer))
                return false;
            CadViewer _cadViewer = (CadViewer)cadViewer;
            if (_cadViewer.activity == null || !(_cadViewer.activity is NorroLix.EditCadActivity))
                return false;
            NorroLix.EditCadActivity editCadActivity = (NorroLix.EditCadActivity)_cadViewer.activity;
            // The CAD ID and the SaveCadAs call both go through the static
            // EditCadStaticData.cViewer, not the cadViewer argument. cadId is passed by ref, so
            // SaveCadAs may replace it, but only the out flag isValid is returned.
            CadID cadId = EditCadStaticData.cViewer.GetController().GetCad().CadID;
            bool isValid;
            // The negated checkMandatoryFields is passed in two argument positions, so asking for
            // mandatory checks turns both of those arguments false.
            EditCadStaticData.cViewer.SaveCadAs(ref cadId, editCadActivity.cesto, false, null,
                !checkMandatoryFields, out isValid,
                !checkMandatoryFields,
                false
            );
            return isValid;
        }

        /// <summary>
        /// Finds the brother instance with item type code ID and returns the controller's text for
        /// it. A missing instance and a null text both come back as an empty string.
        /// </summary>
        public static String GetItemInstanceText(ICadViewer cadViewer, CadController controller, int ID, CadItemInstance formItemInstance)
        {
            CadItemInstance iiFound =
                CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );

            if (iiFound == null)
                return "";
            String itemInstanceText = controller.GetItemInstanceText(iiFound);
            if (itemInstanceText == null)
                return "";
            return itemInstanceText;
        }

        /// <summary>
        /// When no brother instance has the code, an empty JArray is returned, so callers always
        /// receive a JSON value.
        /// </summary>
        public static object GetItemInstanceDICTEntries(ICadViewer cadViewer, CadController controller, int ID, CadItemInstance formItemInstance)
        {
            CadItemInstance iiFound =
                CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );

            if (iiFound == null)
                return new JArray();
            return controller.GetItemInstanceDICTEntries(iiFound);
        }

        /// <summary>
        /// Sets a value on the brother instance with code ID and returns false only when that
        /// instance is absent.
        /// </summary>
        public static bool SetItemInstanceValueAndUpdateVR(ICadViewer cadViewer, CadController controller, int ID, string value, CadItemInstance formItemInstance)
        {
            CadItemInstance iiFound =
                CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );
            if (iiFound == null)
                return false;

            List<Tuple<CadItemInstance, string>> commandsToAchieveTargetValue = null;
            // For a DICT-owning item, the controller may expand the target value into an ordered
            // list of (instance, value) steps; the loop below applies them in list order.
            if (iiFound.Item.isDICTOwner)
            {
                controller.GetCommandsToAchieveTargetValue(iiFound, value, out commandsToAchieveTargetValue);
            }

            // If the item is not a DICT owner, or the controller produced no list, one step is
            // used that sets value on iiFound. An empty list from the controller is kept as it is,
            // so nothing is set and true is still returned.
            if (commandsToAchieveTargetValue == null)
            {
                commandsToAchieveTargetValue = new List<Tuple<CadItemInstance, string>>();
                commandsToAchieveTargetValue.Add(new Tuple<CadItemInstance, string>(iiFound, value));
            }

            int count = commandsToAchieveTargetValue.Count;

            for (int i = 0; i < count; i++)
            {
                Tuple<CadItemInstance, string> tuple = commandsToAchieveTargetValue[i];
                iiFound = tuple.Item1;
                value = tuple.Item2;

                // Each step's path depends on its own root item-level instance, not on
                // formItemInstance. A step whose root is the current instance gets the full VR
                // update, while a step whose root is elsewhere is written with no VR callbacks.
                CadItemInstance itemInstanceRootParent = CadController.GetItemLevelRootItemInstance(iiFound);

                if (itemInstanceRootParent == controller.Cd.CurrItemInstance)
                    controller.SetItemInstanceValueAndUpdateVR(iiFound, value);
                else
                {
                    // The five VR delegates are saved, cleared for the duration of
                    // SetItemInstanceValue, and then restored. A write to an instance outside the
                    // current one therefore changes the model without driving those callbacks.
                    CadController.UpdateItemChoicesVRDelegate oldUpdateItemChoicesVR = controller.UpdateItemChoicesVR;
                    CadController.SetItemValueVRDelegate OldSetItemValueVR = controller.SetItemValueVR;
                    CadController.SetItemVisibleVRDelegate OldSetItemVisibleVR = controller.SetItemVisibleVR;
                    CadController.SetItemActiveVRDelegate OldSetItemActiveVR = controller.SetItemActiveVR;
                    CadController.SetItemTitleVRDelegate OldSetItemTitleVR = controller.SetItemTitleVR;

                    controller.UpdateItemChoicesVR = null;
                    controller.SetItemValueVR = null;
                    controller.SetItemVisibleVR = null;
                    controller.SetItemActiveVR = null;
                    controller.SetItemTitleVR = null;

                    controller.SetItemInstanceValue(iiFound, value);

                    controller.UpdateItemChoicesVR = oldUpdateItemChoicesVR;
                    controller.SetItemValueVR = OldSetItemValueVR;
                    controller.SetItemVisibleVR = OldSetItemVisibleVR;
                    controller.SetItemActiveVR = OldSetItemActiveVR;
                    controller.SetItemTitleVR = OldSetItemTitleVR;
                }
            }

            return true;
        }

        /// <summary>
        /// Single-instance form of SetItemInstanceValueAndUpdateVR. A DICT-owning item maps the
        /// value through the current DICT entries, and the branch is chosen from formItemInstance
        /// rather than from the found instance's root.
        /// </summary>
        public static bool SetItemInstance(ICadViewer cadViewer, CadController controller, int ID, string value, CadItemInstance formItemInstance)
        {
            CadItemInstance iiFound =
                CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );
            if (iiFound == null)
                return false;

            if (iiFound.Item.isDICTOwner)
            {
                // When the lookup yields null or an empty string, the caller's value is used
                // unchanged.
                String dictValue = controller.GetValueAmongCurrentDICTEntries(iiFound, value);
                if (dictValue != null && dictValue != "")
                    value = dictValue;
            }

            if (formItemInstance.Item.ComponentType == CadItemComponentType.CalculatedField)
            {
                //We need to get Parent Root to get/set related ItemInstances inside Subpanels!
                formItemInstance = CadController.GetItemLevelRootItemInstance(formItemInstance);
            }

            // For a calculated field, formItemInstance now holds its root, so this compares that
            // root with the current instance; other items are compared as passed in.
            if (formItemInstance == controller.Cd.CurrItemInstance)
                controller.SetItemInstanceValueAndUpdateVR(iiFound, value);
            else
            {
                // Same save, clear and restore of the VR delegates as in the multi-step setter.
                CadController.UpdateItemChoicesVRDelegate oldUpdateItemChoicesVR = controller.UpdateItemChoicesVR;
                CadController.SetItemValueVRDelegate OldSetItemValueVR = controller.SetItemValueVR;
                CadController.SetItemVisibleVRDelegate OldSetItemVisibleVR = controller.SetItemVisibleVR;
                CadController.SetItemActiveVRDelegate OldSetItemActiveVR = controller.SetItemActiveVR;
                CadController.SetItemTitleVRDelegate OldSetItemTitleVR = controller.SetItemTitleVR;

                controller.UpdateItemChoicesVR = null;
                controller.SetItemValueVR = null;
                controller.SetItemVisibleVR = null;
                controller.SetItemActiveVR = null;
                controller.SetItemTitleVR = null;

                controller.SetItemInstanceValue(iiFound, value);

                controller.UpdateItemChoicesVR = oldUpdateItemChoicesVR;
                controller.SetItemValueVR = OldSetItemValueVR;
                controller.SetItemVisibleVR = OldSetItemVisibleVR;
                controller.SetItemActiveVR = OldSetItemActiveVR;
                controller.SetItemTitleVR = OldSetItemTitleVR;
            }
            return true;
        }

        /// <summary>
        /// Only the VR title callback is called. True is returned whenever the instance exists,
        /// even if no callback is installed.
        /// </summary>
        public static bool SetItemInstanceTitle(ICadViewer cadViewer, CadController controller, int ID, string title, CadItemInstance formItemInstance)
        {
            CadItemInstance iiFound =
                CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );
            if (iiFound == null)
                return false;

            if (controller.SetItemTitleVR != null)
                controller.SetItemTitleVR(iiFound, title);
            return true;
        }

        /// <summary>
        /// Shows a single-button alert whose label comes from the gc_Ok string resource. Nothing is
        /// shown for a null or non-CadViewer viewer, and true is returned in every case.
        /// </summary>
        public static bool ShowMessage(ICadViewer cadViewer, CadController controller, String Title, string Message)
        {
            if (cadViewer != null && cadViewer is CadViewer)
            {
                CadViewer _cadViewer = (CadViewer)cadViewer;
                Activity _a = _cadViewer.activity;
                MiscUtils.ShowAlertDialog(_a, Title, Message,
                    new List<DialogButton>()
                    {
                        new DialogButton(
                           global::Universal.Mobile.Droid.Application.UniversalApplication.getContext().Resources.GetString(NorroLix.Droid.Resource.String.gc_Ok),
                           DialogButton.ButtonType.Positive
                        )
                    }
               );
            }
            return true;
        }

        /// <summary>
        /// Adds a header with ticket, form contract, form number and UI culture to the caller's
        /// _json, then sends it synchronously and returns the raw reply bytes. JObject.Add throws
        /// if a "header" property already exists, so the same object cannot be sent twice. On any
        /// exception the method returns the UTF-8 bytes of {"error":true,"message":...}, so callers
        /// parse the result either way.
        /// </summary>
        public static byte[] InvokeRemoteCode_Model2(ICadViewer cadViewer, CadController controller, JObject _json, int timeoutSeconds)
        {
            //Get Header
            JObject jHeader = new JObject(
                new JProperty("ticket", CommonData.UserCredentials.Ticket),
                new JProperty("formcontract", controller.Cd.CadID.CodContrato),
                new JProperty("formnumber", controller.Cd.CadID.CodCadastro),
                new JProperty("uiculture", System.Globalization.CultureInfo.CurrentUICulture.ToString())
            );

            //Add Header to Json
            _json.Add(new JProperty("header", jHeader));

            //---------------
            // SVC
            //---------------
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.Name = "basicHttpBinding";
            // The buffer and the largest accepted message are both capped at 64,000,000 bytes.
            binding.MaxBufferSize = 64000000;
            binding.MaxReceivedMessageSize = 64000000;
            // TimeSpan(hours, minutes, seconds) takes timeoutSeconds as total seconds. For
            // example, 90 gives one minute thirty seconds for both send and receive.
            binding.SendTimeout = new TimeSpan(0, 0, timeoutSeconds);
            binding.ReceiveTimeout = new TimeSpan(0, 0, timeoutSeconds);
            // The endpoint comes from ServerURLUtils.GetUnsafeFormURL, and the svCadSync proxy
            // takes the JSON as a string.
            EndpointAddress endpoint = new EndpointAddress(Project.WebHost.Web.ServerURLUtils.GetUnsafeFormURL());
            svCadSync.IsvCadClient client = new svCadSync.IsvCadClient(binding, endpoint);

            try
            {
                return client.InvokeRemoteCode_Model2(_json.ToString());
            }
            catch (Exception ex)
            {
                JObject joError = new JObject(
                    new JProperty("error", true),
                    new JProperty("message", ex.Message)
                );
                return System.Text.Encoding.UTF8.GetBytes(joError.ToString());
            }
            finally
            {
                // The call is over: release the client's channel.
                client.Abort();
            }
        }

        /// <summary>
        /// Starts the same remote call without blocking and returns true at once. The reply reaches
        /// onCompleted later, from the completion event. The header is added to _json exactly as in
        /// the synchronous call.
        /// </summary>
        public static bool InvokeRemoteCodeAsynchronously(
            ICadViewer cadViewer, 
            CadController controller, 
            JObject _json, 
            Func<byte[], bool> onCompleted
        )
        {
            //Get Header

            JObject jHeader = new JObject(
               new JProperty("ticket", CommonData.UserCredentials.Ticket),
               new JProperty("formcontract", controller.Cd.CadID.CodContrato),
               new JProperty("formnumber", controller.Cd.CadID.CodCadastro),
               new JProperty("uiculture", System.Globalization.CultureInfo.CurrentUICulture.ToString())
               );

            //Add Header to Json
            _json.Add(new JProperty("header", jHeader));

            //---------------
            // SVC
            //---------------
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.Name = "basicHttpBinding";
            binding.MaxBufferSize = 64000000;
            binding.MaxReceivedMessageSize = 64000000;
            // Unlike the synchronous variant, send and receive timeouts are fixed at one minute.
            binding.SendTimeout = new TimeSpan(0, 1, 0);
            binding.ReceiveTimeout = new TimeSpan(0, 1, 0);
            EndpointAddress endpoint = new EndpointAddress(Project.WebHost.Web.ServerURLUtils.GetUnsafeFormURL());
            // This is the svCad proxy, whose InvokeRemoteCodeAsync takes UTF-8 bytes rather than a
            // string.
            svCad.IsvCadClient client = new svCad.IsvCadClient(binding, endpoint);

            // The handler is attached before the call is started, so the completion event is not
            // missed.
            client.InvokeRemoteCodeCompleted += (sender, e) =>
            {
                // The client is aborted as soon as the event fires, before the result is handed
                // on.
                client.Abort();
                // With no callback or no viewer, the reply is dropped.
                if (onCompleted != null && cadViewer != null)
                {
                    CadViewer _cadViewer = (CadViewer)cadViewer;
                    byte[] _ret = null;
                    // Error is checked before Cancelled. A failed call yields {"error":true,...},
                    // a cancelled one yields {"cancelled":true}, and only a clean completion
                    // passes e.Result through.
                    if (e.Error != null)
                    {
                        JObject joError = new JObject(
                            new JProperty("error", true),
                            new JProperty("message", e.Error.Message)
                        );
                        _ret = System.Text.Encoding.UTF8.GetBytes(joError.ToString());
                    }
                    else if (e.Cancelled)
                    {
                        JObject joCancel = new JObject(
                            new JProperty("cancelled", true)
                        );
                        _ret = System.Text.Encoding.UTF8.GetBytes(joCancel.ToString());
                    }
                    else
                        _ret = e.Result;
                    // The callback runs inside a set-value transaction. Any exception it throws is
                    // swallowed, and the transaction is ended in finally without recomputing
                    // calculated fields.
                    try
                    {
                        controller.StartSetValueTransaction();

                        onCompleted(_ret);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        controller.EndSetValueTransaction_WithoutUpdatingCalculatedFields();
                    }
                }
            };

            // The request, header included, is serialized and sent as UTF-8 bytes.
            byte[] _bytes = System.Text.Encoding.UTF8.GetBytes(_json.ToString());
            client.InvokeRemoteCodeAsync(_bytes);


            return true;
        }

        /// <summary>
        /// Brings targetItem into the controller's context and into view, and always returns true.
        /// </summary>
        public static bool NavigateToItemInstance(ICadViewer cadViewer, CadController controller, CadItemInstance targetItem)
        {
            //Some actions are related to specific ItemInstances, i.e. we might want to execute an action in a specific Item, 
            //therefore we need to make sure the context is pointed to the proper navigation path

            //Get Root parent of given ItemInstance
            CadItemInstance itemInstanceContainer = CadController.GetItemLevelRootItemInstance(targetItem);

            // Controller navigation happens only when the target's root item-level instance
            // differs from the current one; a target already under the current instance skips it.
            if (itemInstanceContainer != controller.Cd.CurrItemInstance)
            {
                //Navigate within CAD (in order to list Tasks available, we need to be the proper Item Subpanel
                controller.NavigateToItemInstance(targetItem);
            }

            if (cadViewer != null && cadViewer is CadViewer)
            {
                CadItem targetItemInstanceItem = targetItem.Item;

                if (targetItemInstanceItem != null)
                {
                    // Scroll to control in UI
                    CadViewer _cadViewer = (CadViewer)cadViewer;
                    // Looks up the on-screen control by the target item's type code.
                    Item it = _cadViewer.GetItemOrDefault(targetItemInstanceItem.CodItemType);

                    // A pool task waits 300 ms, scrolls on the UI thread, waits another 300 ms,
                    // then requests focus on the UI thread. Delay().Wait() blocks only the pool
                    // thread.
                    Task t = new Task(() =>
                    {
                        System.Threading.Tasks.Task.Delay(300).Wait();

                        _cadViewer.activity.RunOnUiThread(() =>
                        {
                            // Any exception from the scroll is ignored, not only
                            // ObjectDisposedException; the focus step below is guarded the same
                            // way.
                            try
                            {
                                it.ScrollToItem();
                            }
                            catch (Exception)
                            {
                                // it might get an ObjectDisposedException.
                                // this is a "to-be-expected" edge scenario (if we scroll to an item too fast after).
                            }
                        });

                        System.Threading.Tasks.Task.Delay(300).Wait();

                        _cadViewer.activity.RunOnUiThread(() =>
                        {
                            try
                            {
                                it.RequestFocus();
                            }
                            catch (Exception)
                            {
                                // it might get an ObjectDisposedException.
                                // this is a "to-be-expected" edge scenario (if we scroll to an item too fast after).
                            }
                        });
                    });
                    t.Start();
                }
            }
            return true;
        }

        /// <summary>
        /// Appends a page to an items container master and returns the new container instance, or
        /// null when icMaster is not a master.
        /// </summary>
        public static CadItemInstance AddItemsContainerPage(ICadViewer cadViewer, CadController controller, CadItemInstance icMaster)
        {
            if (icMaster.Item == null || icMaster.Item.ComponentType != CadItemComponentType.Itemscontainermaster)
                return null;

            //0. Add Page to master
            icMaster.AddPage();

            //---------------------------------------
            CadItemInstance icNew;
            CadItem cItem = icMaster.Item.GetItem(0); //we know for sure ItemsContainerMaster has just 1 child.
            // The master's child item goes to AddOrReplaceItemInstance with null, and the result
            // becomes the new page's instance; its children are then instantiated shallowly.
            icNew = icMaster.AddOrReplaceItemInstance(cItem, null);

            //Instantiate child + brother Items - SHALLOW
            controller.InstantiateAllChildItemsShallow(icNew);
            //---------------------------------------

            //Update ID inside the ItemsContainer
            CadItemInstance timestampContainerItemInstance = CadController.FirstOrDefaultBrotherOrChildSiblingItemInstance(
                   icNew,
                   _ii => _ii.Item.Setup != null
                        && _ii.Item.Setup.Contains("<isTimestamp>1</isTimestamp>")
                );
            // The new page gets the next timestamp from the controller, stored as text, in the
            // child whose Setup holds the isTimestamp flag. A page with no such child gets none.
            if (timestampContainerItemInstance != null)
                timestampContainerItemInstance.Value = controller.GetNextTimestampTextboxValue().ToString();

            //Update VR after Setvalue completion (UI)
            if (!controller.itemsToUpdateVRAfterNextSetValueTransaction.ContainsKey(icMaster))
                controller.itemsToUpdateVRAfterNextSetValueTransaction.Add(icMaster, true);

            // The master was queued in itemsToUpdateVRAfterNextSetValueTransaction, only if not
            // already present. No transaction is opened here, so the refresh is left to the
            // controller.
            return icNew;
        }

        /// <summary>
        /// Removes the page holding iiContainer from its parent master. Returns false when
        /// iiContainer is not a container, its parent is not a master, or it is not among the
        /// master's pages.
        /// </summary>
        public static bool RemItemsContainerPage(ICadViewer cadViewer, CadController controller, CadItemInstance iiContainer)
        {
            if (iiContainer.Item == null || iiContainer.Item.ComponentType != CadItemComponentType.Itemscontainer)
                return false;

            //Get parent ItemsContainerMaster
            CadItemInstance icMaster = iiContainer.Parent;
            if (icMaster.Item == null || icMaster.Item.ComponentType != CadItemComponentType.Itemscontainermaster)
                return false;

            bool ret = false;
            try
            {
                //Keep Value if restore ItemInstance by using ItemInstance reference instead of just using X, Y coordinates.
                CadItemInstance iiAtBreakPoint = controller.Cd.CurrItemInstance;

                // The removal runs inside a set-value transaction. The finally block ends it on
                // every path, including the -1 case and exceptions.
                controller.StartSetValueTransaction();

                // Text box values are pulled from VR before any page is removed.
                controller.UpdateTextBoxItemInstancesFromVR();

                //Remove ItemsContainer Page
                //------------------------------
                int pageIndexForItemsContainer = icMaster.GetItemInstancePageIndex(iiContainer);
                // A -1 index means the container is not one of the master's pages; nothing is
                // removed and false is returned.
                if (pageIndexForItemsContainer != -1)
                {
                    icMaster.RemPage(pageIndexForItemsContainer);
                    //Restore previous ItemInstance Value by using reference
                    controller.DrillTo(iiAtBreakPoint);
                    ret = true;
                }
            }
            finally
            {
                controller.EndSetValueTransaction();
            }
            return ret;
        }

        /// <summary>
        /// Empties an items container master. Returns true even when it already had no pages, and
        /// false only when icMaster is not a master.
        /// </summary>
        public static bool RemItemsContainerAllPages(ICadViewer cadViewer, CadController controller, CadItemInstance icMaster)
        {
            if (icMaster.Item == null || icMaster.Item.ComponentType != CadItemComponentType.Itemscontainermaster)
                return false;

            bool ret = false;
            try
            {
                //Keep Value if restore ItemInstance by using ItemInstance reference instead of just using X, Y coordinates.
                CadItemInstance iiAtBreakPoint = controller.Cd.CurrItemInstance;

                controller.StartSetValueTransaction();

                controller.UpdateTextBoxItemInstancesFromVR();

                //Remove ItemsContainer Pages
                //------------------------------
                int pages = icMaster.GetPageCount() - 1;
                // pages is the last page index. For 3 pages it is 2, and the loop runs for i = 2,
                // 1, 0, removing page 0 three times as each removal shifts the rest down. With no
                // pages it is -1, and neither removal nor DrillTo happens.
                if (pages >= 0)
                {
                    for (int i = pages; i >= 0; i--)
                    {
                        icMaster.RemPage(0);
                    }

                    //Restore previous ItemInstance Value by using reference
                    controller.DrillTo(iiAtBreakPoint);
                }
                ret = true;
            }
            finally
            {
                controller.EndSetValueTransaction();
            }
            return ret;
        }

        /// <summary>
        /// Reads a container's timestamp as a long. Returns -1 when iiContainer is not a container,
        /// its code maps to no timestamp text box, no such box is found, or the text is not an
        /// integer.
        /// </summary>
        public static long GetItemsContainerTimestamp_ValueAsLong(ICadViewer cadViewer, CadController controller, CadItemInstance iiContainer)
        {
            if (iiContainer.Item == null || iiContainer.Item.ComponentType != CadItemComponentType.Itemscontainer)
                return -1;

            //Get Timestamp textbox ID from ItemsContainerID
            int idTimestamp = Project.WebHost.Cad.Common.GenericProvider.GenericProviderUtils.GetTimestampTextboxID_From_ItemsContainerIDAsDecimal(iiContainer.Item.CodItemType);
            if (idTimestamp == -1)
                return -1;

            //Timestamp text should be found among iiContainer parents (should work with ItemsContainer who contains no page yet)
            //Timestamp text should be found among brothers after iiContainer
            CadItemInstance iiFound = CadController.FirstOrDefaultBrotherOrChildSiblingItemInstance(
                   iiContainer,
                   _ii => _ii.Item.CodItemType == idTimestamp
                );

            long ID;
            // long.TryParse uses integer style and the current culture: "1234" gives 1234, while
            // "12.5" or an empty value gives -1, the same result as a stored -1.
            if (iiFound != null && long.TryParse(iiFound.Value, out ID))
                return ID;

            return -1;
        }

        /// <summary>
        /// Writes newID as text into the container's timestamp text box through
        /// SetItemInstanceValue, leaving the VR delegates in place. Returns false when the
        /// container, the mapping or the text box is missing.
        /// </summary>
        public static bool SetItemsContainerTimestampValue(ICadViewer cadViewer, CadController controller, CadItemInstance iiContainer, long newID)
        {
            if (iiContainer.Item == null || iiContainer.Item.ComponentType != CadItemComponentType.Itemscontainer)
                return false;

            //Get Timestamp textbox ID from ItemsContainerID
            int idTimestamp = Project.WebHost.Cad.Common.GenericProvider.GenericProviderUtils.GetTimestampTextboxID_From_ItemsContainerIDAsDecimal(iiContainer.Item.CodItemType);
            if (idTimestamp == -1)
                return false;

            //Timestamp text should be found among iiContainer parents (should work with ItemsContainer who contains no page yet)
            //Timestamp text should be found among brothers after iiContainer
            CadItemInstance iiFound = CadController.FirstOrDefaultBrotherOrChildSiblingItemInstance(
                   iiContainer,
                   _ii => _ii.Item.CodItemType == idTimestamp
                );

            if (iiFound != null)
            {
                controller.SetItemInstanceValue(iiFound, newID.ToString());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the brother instance with item type code ID. The other methods here treat a null
        /// from this lookup as not found.
        /// </summary>
        public static CadItemInstance GetItemInstance_By_IDItem(ICadViewer cadViewer, CadController controller, int ID, CadItemInstance formItemInstance)
        {
            return CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );
        }

        /// <summary>
        /// Decodes the stored GPS string of the brother instance with code ID into latitude,
        /// longitude and timestamp. Returns null when the instance or its value is missing.
        /// </summary>
        public static NorroLix.Locations.Location GetLastFoundLocation(ICadViewer cadViewer, CadController controller, int ID, CadItemInstance formItemInstance)
        {
            CadItemInstance iiLocation = CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );

            if (iiLocation == null || iiLocation.Value == null)
                return null;

            Project.WebHost.Cad.View.Items.ItemGPS.DecodeGPSFromString(iiLocation.Value, out double latitude, out double longitude, out DateTime locationTimestamp);

            return new NorroLix.Locations.Location { Lat = latitude, Lon = longitude, D = locationTimestamp };
        }

        /// <summary>
        /// Reads the value as a number and rounds it to an int, returning 0 when the value is
        /// missing or unparsable.
        /// </summary>
        public static int GetItemInstanceValue_AsInt(ICadViewer cadViewer, CadController controller, int ID, CadItemInstance formItemInstance)
        {
            CadItemInstance iiFound =
                CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );

            if (iiFound == null || iiFound.Value == null)
                return 0;

            decimal value;
            // A comma becomes a dot before invariant parsing, so "12,6" reads as 12.6 and rounds
            // to 13, while "1,234.5" becomes "1.234.5" and yields 0. Math.Round on a decimal
            // rounds halves to even (12.5 gives 12, 13.5 gives 14), and decimal.ToInt32 throws
            // OverflowException outside the int range.
            if (Decimal.TryParse(iiFound.Value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return decimal.ToInt32(Math.Round(value));
            }
            return 0;
        }

        public static float GetItemInstanceValue_AsFloat(ICadViewer cadViewer, CadController controller, int ID, CadItemInstance formItemInstance)
        {
            CadItemInstance iiFound =
                CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );

            if (iiFound == null || iiFound.Value == null)
                return 0;

            float value;
            // Same comma-to-dot invariant parse as the int reader; for example, "3,25" gives
            // 3.25f, and a failure gives 0.
            if (Single.TryParse(iiFound.Value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return 0;
        }

        public static decimal GetItemInstanceValue_AsDecimal(ICadViewer cadViewer, CadController controller, int ID, CadItemInstance formItemInstance)
        {
            CadItemInstance iiFound =
                CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );

            if (iiFound == null || iiFound.Value == null)
                return 0;

            decimal value;
            // The decimal is returned at full precision, with no rounding. Missing or unparsable
            // values read as 0, the same as a stored zero.
            if (Decimal.TryParse(iiFound.Value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return 0;
        }

        /// <summary>
        /// Both a missing instance and a null value give "", so callers never receive null.
        /// </summary>
        public static String GetItemInstanceValue(ICadViewer cadViewer, CadController controller, int ID, CadItemInstance formItemInstance)
        {
            CadItemInstance iiFound =
                CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );

            if (iiFound == null)
                return "";
            if (iiFound.Value == null)
                return "";
            return iiFound.Value;
        }

        /// <summary>
        /// Returns DateTime.MinValue for a missing, null or unparsable value.
        /// </summary>
        public static DateTime GetItemInstanceValue_AsDateTime(ICadViewer cadViewer, CadController controller, int ID, CadItemInstance formItemInstance)
        {
            CadItemInstance iiFound =
                CadController.FirstOrDefaultBrotherItemInstance(
                   formItemInstance,
                   _ii => _ii.Item.CodItemType == ID
                );

            if (iiFound == null || iiFound.Value == null)
                return DateTime.MinValue;

            String value = iiFound.Value;
            // Dashes become slashes, so dd-MM-yyyy values match the same patterns as dd/MM/yyyy.
            value = value.Replace("-", "/");
            DateTime dateTimeValue;

            // Patterns are tried from most to least precise: with seconds, with minutes, date
            // only, then month and year with the day set to 1. A dd/MM/yyyy HH:mm value fails the
            // first pattern and matches the second. A year-first value fails all four and goes to
            // DateTime.Parse with the invariant culture.
            if (!DateTime.TryParseExact(value, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeValue)
                && !DateTime.TryParseExact(value, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeValue)
                && !DateTime.TryParseExact(value, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeValue)
                && !DateTime.TryParseExact(value, "MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeValue))
            {
                try
                {
                    dateTimeValue = DateTime.Parse(value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return DateTime.MinValue;
                }
            }

            return dateTimeValue;
        }

        /// <summary>
        /// Collects every instance reached by the brother-or-child-sibling search whose item's
        /// parent item has code ID, that is, the children of that container type. A null search
        /// result becomes an empty list.
        /// </summary>
        public static List<CadItemInstance> GetItemsInstance_From_ParentContainer(ICadViewer cadViewer, CadController controller, int ID, CadItemInstance formItemInstance)
        {
            List<CadItemInstance> iiFound =
                CadController.FindBrotherOrChildSiblingItemInstance(
                   formItemInstance,
                   ii => ii.Item.Parent != null && ii.Item.Parent.CodItemType == ID
                );

            if (iiFound == null)
                return new List<CadItemInstance>();
            return iiFound;
        }

        /// <summary>
        /// Builds a route for the inclusive range from the local LOCATION table, comparing the
        /// stored time column with the Ticks of both bounds.
        /// </summary>
        public static List<NorroLix.Locations.Location> GetLocations(DateTime startDate, DateTime endDate)
        {
            // Pivot locations in range are read first, oldest first.
            List<LOCATION> locations = CommonData.db.Query<LOCATION>(@"
                    select DEVICE_DATETIME_UTC, LATITUDE, LONGITUDE
                    from   LOCATION
                    where  DEVICE_DATETIME_UTC >= ?
                    and    DEVICE_DATETIME_UTC <= ?
                    and    IS_PIVOT_LOCATION = 1
                    order by DEVICE_DATETIME_UTC asc
                    ", startDate.Ticks, endDate.Ticks);

            int count = locations == null ? 0 : locations.Count;
            // With no pivot location in range, the single earliest location of any kind in range
            // is used instead.
            if (count == 0)
            {
                //No pivot locations: take the first one within the range
                locations = CommonData.db.Query<LOCATION>(@"
                        select DEVICE_DATETIME_UTC, LATITUDE, LONGITUDE
                        from   LOCATION
                        where  DEVICE_DATETIME_UTC >= ?
                        and    DEVICE_DATETIME_UTC <= ?
                        order by DEVICE_DATETIME_UTC asc LIMIT 1
                        ", startDate.Ticks, endDate.Ticks);
            }

            NorroLix.Locations.Location firstLocation = null;
            count = locations == null ? 0 : locations.Count;
            if (count > 0)
            {
                LOCATION dbLocation = locations[0];
                NorroLix.Locations.Location location = new NorroLix.Locations.Location();
                firstLocation = location;
                location.D = dbLocation.DEVICE_DATETIME_UTC;
                location.Lat = dbLocation.LATITUDE;
                location.Lon = dbLocation.LONGITUDE;

                // The rows form a chain rather than a flat list: each later location becomes the
                // only child in C of the one before. With rows A, B, C the result is [A], with A.C
                // = [B] and B.C = [C], and C.C is left unset.
                for (int i = 1; i < count; i++)
                {
                    dbLocation = locations[i];
                    List<NorroLix.Locations.Location> children = new List<NorroLix.Locations.Location>();
                    location.C = children;
                    location = new NorroLix.Locations.Location();
                    location.D = dbLocation.DEVICE_DATETIME_UTC;
                    location.Lat = dbLocation.LATITUDE;
                    location.Lon = dbLocation.LONGITUDE;
                    children.Add(location);
                }
            }

            // The result always has exactly one element; when no row matched, that element is
            // null.
            List<NorroLix.Locations.Location> result = new List<NorroLix.Locations.Location>();
            result.Add(firstLocation);
            return result;
        }

        /// <summary>
        /// Returns the most recent stored location regardless of the pivot flag, including its
        /// accuracy, or null when the table has no rows.
        /// </summary>
        public static NorroLix.Locations.Location GetLastLocation()
        {
            List<LOCATION> locations = CommonData.db.Query<LOCATION>(@"
                    select DEVICE_DATETIME_UTC, LATITUDE, LONGITUDE, ACCURACY
                    from   LOCATION
                    order by DEVICE_DATETIME_UTC desc LIMIT 1");

            if (locations != null && locations.Count > 0)
            {
                LOCATION dbLocation = locations[0];
                NorroLix.Locations.Location location = new NorroLix.Locations.Location();
                location.D = dbLocation.DEVICE_DATETIME_UTC;
                location.Lat = dbLocation.LATITUDE;
                location.Lon = dbLocation.LONGITUDE;
                location.A = dbLocation.ACCURACY;
                return location;
            }
            return null;
        }

        public static bool ShowPleaseWait(ICadViewer cadViewer, CadController controller, String Title, string Message)
        {
            return true;
        }

        public static bool HidePleaseWait(ICadViewer cadViewer, CadController controller)
        {
            return true;
        }

    }

}
