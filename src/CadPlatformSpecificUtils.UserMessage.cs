/*
 * Dispatches text-named commands, which arrive as a dynamic object, to viewer, file, camera and
 * network actions on Android. UserMessage reads cmd.command and runs the matching branch. Most
 * branches first check that the static cadViewer is a CadViewer and, when they need Android UI,
 * that its activity is an EditCadActivity; otherwise they return false. Synchronous branches hand
 * results back by writing new members onto cmd itself. The download, listing, photo upload,
 * directory-picking and event branches finish later: they build an ExpandoObject and pass it to
 * the controller's RunCalculatedFields on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Dynamic;
using System.Net;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Android.Graphics.Drawables;
using NorroLix;
using NorroLix.Utils;
using Project.WebHost.Cad.View.Items;
using Project.WebHost.Cad.View;
using Project.Utils.Cad;
using NorroLix.Utils.File;


namespace Project.WebHost.Cad.Utils
{
    public partial class CadPlatformSpecificUtils
    {
        /// <summary>
        /// Returns false when a prerequisite is missing: no CadViewer, the wrong activity, an item
        /// that is absent or of the wrong type, or a sibling that is not found. cmd is read and
        /// written through dynamic binding. A missing member, or one whose value cannot convert to
        /// the local's type, throws a runtime binder exception out of this method unless the branch
        /// wraps that read in try/catch.
        /// </summary>
        public static bool UserMessage(dynamic cmd)
        {
            // Comparisons below are exact and case-sensitive. A null command matches no branch and
            // falls through to the final return true.
            string id = cmd.command;
            
            if (id == "HideSendButton")
            {
                // Fails with false when there is no viewer or the viewer is of another type; the
                // button is not touched in that case.
                if(cadViewer == null || !(cadViewer is CadViewer))
                {
                    return false;
                }
                CadViewer v = (CadViewer)cadViewer;

                // Any exception from HideSendButton is discarded here, and the command still
                // reaches the final return true.
                try
                {
                    v.HideSendButton();
                }
                catch (Exception ex)
                {

                }
            }
            else if (id == "ShowSendButton")
            {
                if (cadViewer == null || !(cadViewer is CadViewer))
                {
                    return false;
                }
                CadViewer v = (CadViewer)cadViewer;

                // Same handling as HideSendButton: exceptions are discarded and the result is true
                // once the viewer check passes.
                try
                {
                    v.ShowSendButton();
                }
                catch (Exception ex)
                {

                }
            }
            else if (id == "SetCache")
            {
                // The sibling search starts from cmd.c. A wrong-typed c throws at this line.
                CadItemInstance ii = cmd.c;
                // The target sibling is the first one whose Item.CodItemType equals cmd.id, so
                // cmd.id is an item type code here, not an instance index.
                int ID = cmd.id;
                CadItemInstance i = CadController.FirstOrDefaultBrotherItemInstance(ii, (_ii) => _ii.Item.CodItemType == ID);
                if (i == null || i.Item == null)
                {
                    return false;
                }
                // Stores cmd.data on the Item rather than on the instance. A later GetCache that
                // finds a sibling with the same type code reads back what was stored here.
                i.Item.Cache = cmd.data;

                return true;
            }
            else if (id == "GetCache")
            {
                CadItemInstance ii = cmd.c;
                int ID = cmd.id;
                CadItemInstance i = CadController.FirstOrDefaultBrotherItemInstance(ii, (_ii) => _ii.Item.CodItemType == ID);
                if (i == null || i.Item == null)
                {
                    return false;
                }
                // The result travels back through cmd.data. On a false return cmd.data is left as
                // the caller set it.
                cmd.data = i.Item.Cache;
                return true;
            }
            else if (id == "IsNewApp")
            {
                // Only writes the flag onto cmd. The branch has no other effect and returns true.
                cmd.isNewApp = true;
            }
            else if (id == "CollapseTabPage")
            {
                // itemid is passed to the viewer's GetItem. The found item must be an ItemTabPage,
                // or the command returns false without collapsing anything.
                int itemid = cmd.itemid;
                if (cadViewer != null && cadViewer is CadViewer v)
                {
                    Item item = v.GetItem(itemid);
                    if(item == null || !(item is ItemTabPage))
                    {
                        return false;
                    }
                    ItemTabPage container = (ItemTabPage)item;
                    container.Collapse();
                }
                else
                {
                    return false;
                }
            }
            else if (id == "ExpandTabPage")
            {
                // Mirror of CollapseTabPage, with the same lookup and type check, but it calls
                // Expand with true.
                int itemid = cmd.itemid;
                if (cadViewer != null && cadViewer is CadViewer v)
                {
                    Item item = v.GetItem(itemid);
                    if (item == null || !(item is ItemTabPage))
                    {
                        return false;
                    }
                    ItemTabPage container = (ItemTabPage)item;
                    container.Expand(true);
                }
                else
                {
                    return false;
                }
            }
            else if (id == "OpenFile")
            {
                // Both members are read before the viewer check, so a cmd without them throws even
                // when no viewer is present.
                string path = cmd.filename;
                string mime = cmd.mimetype;

                if (cadViewer != null && cadViewer is CadViewer v)
                {
                    if(v.activity == null || !(v.activity is EditCadActivity))
                    {
                        return false;
                    }
                    EditCadActivity activity = (EditCadActivity)v.activity;
                    // Opening is left to MobileFileUtils, with the activity as its context. The
                    // branch returns true without waiting for any outcome.
                    MobileFileUtils.OpenFile(path, mime, activity);
                }
                else
                {
                    return false;
                }

            }
            else if (id == "GetUrlDataAsync")
            {
                if (cadViewer == null || !(cadViewer is CadViewer v))
                {
                    return false;
                }
                if (v.activity == null || !(v.activity is EditCadActivity))
                {
                    return false;
                }
                EditCadActivity activity = (EditCadActivity)v.activity;
                dynamic meta = null;
                // meta is optional: if it is missing it stays null. Whatever it holds is copied
                // into the result object on both the success and the failure path.
                try
                {
                    meta = cmd.meta;
                }
                catch(Exception exInt)
                {

                }

                string url;

                try
                {
                    url = cmd.url;
                }
                catch(Exception ex)
                {
                    url = null;
                }
                
                // A missing or null url throws straight to the caller, before any dialog is shown.
                // In that case no result event is ever sent.
                if(url == null)
                {
                    throw new Exception("Parâmetro 'url' não fornecido");
                }

                // A non-cancelable wait dialog with a transparent background and an indeterminate
                // ProgressBar blocks touch input. It stays until the task's finally block
                // dismisses it. The local dialog variable keeps a handle to this exact instance.
                Dialog dialog = activity._Dialog = new Dialog(activity, Resource.Style.WaitDialogTheme);
                ProgressBar progressBar = new ProgressBar(activity);
                activity._Dialog.SetContentView(progressBar);
                progressBar.Indeterminate = true;
                activity._Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Android.Graphics.Color.Transparent));
                activity._Dialog.SetCancelable(false);
                activity._Dialog.SetCanceledOnTouchOutside(false);
                activity._Dialog.Show();

                // The task is created unstarted and started only after the dialog is visible. Its
                // result comes back through RunOnUIThread rather than through this method's return
                // value.
                Task task = new Task(() =>
                {
                    // On failure, error, msg and meta are added to this same object. A failed
                    // download leaves bytes unset, so a script should check error before reading
                    // bytes.
                    dynamic jRet = new ExpandoObject();
                    try
                    {
                        try
                        {
                            using WebClient webClient = new WebClient();
                            // DownloadData blocks the task's thread until the whole response is
                            // held as one byte array. Any failure is rethrown with its message
                            // prefixed, and that text ends up in jRet.msg.
                            jRet.bytes = webClient.DownloadData(url);
                        }
                        catch(Exception exDown)
                        {
                            throw new Exception("Não foi possível obter dados da URL. Mensagem: " + exDown.Message);
                        }
                        
                        jRet.error = false;
                        jRet.meta = meta;                        
                    }
                    catch (Exception ex)
                    {
                        if (jRet == null)
                        {
                            jRet = new ExpandoObject();
                        }
                        jRet.error = true;
                        jRet.msg = ex.Message;
                        jRet.meta = meta;
                    }
                    finally
                    {
                        // Each task closes its own dialog, so a later command's dialog is left open.
                        dialog.Dismiss();
                        // Clears the activity's field only when it still refers to this dialog. A
                        // dialog stored there by a newer command therefore stays reachable.
                        if (activity._Dialog == dialog)
                        {
                            activity._Dialog = null;
                        }


                        try
                        {
                            // Both success and error results go to event number 999999002, with -1
                            // as the second argument. jRet.error tells the two apart.
                            RunOnUIThread(() =>
                            {
                                try
                                { 
                                    v.GetController().RunCalculatedFields(999999002, -1, jRet);
                                }
                                catch (Exception ex)
                                {
                                }
                                return true;
                            });
                        }
                        catch(Exception ex)
                        {

                        }
                        
                    }
                });
                // Returns true as soon as the task starts. true means only that the request was
                // accepted; the data arrives later through the event.
                task.Start();

                return true;
            }
            else if (id == "ListEzShareFiles")
            {
                if (cadViewer == null || !(cadViewer is CadViewer))
                {
                    return false;
                }
                CadViewer v = (CadViewer)cadViewer;

                if (v.activity == null || !(v.activity is EditCadActivity))
                {
                    return false;
                }
                EditCadActivity activity = (EditCadActivity)v.activity;
                dynamic meta = null;
                try
                {
                    meta = cmd.meta;
                }
                catch (Exception exInt)
                {

                }

                string pathOrig;

                try
                {
                    pathOrig = cmd.path;
                }
                catch (Exception ex)
                {
                    pathOrig = null;
                }

                // As with url above, a missing path throws to the caller before the dialog
                // appears.
                if (pathOrig == null)
                {
                    throw new Exception("Parâmetro 'path' não fornecido");
                }
                // Both slash styles become %5C, and the dir?dir= prefix is added when it is
                // absent. For example, "a/b\c" becomes "a%5Cb%5Cc" and then "dir?dir=a%5Cb%5Cc".
                string path = pathOrig.Replace("/", "%5C").Replace("\\", "%5C");
                if (!path.StartsWith("dir?"))
                {
                    path = "dir?dir=" + path;
                }

                Dialog dialog = activity._Dialog = new Dialog(activity, Resource.Style.WaitDialogTheme);
                ProgressBar progressBar = new ProgressBar(activity);
                activity._Dialog.SetContentView(progressBar);
                progressBar.Indeterminate = true;
                activity._Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Android.Graphics.Color.Transparent));
                activity._Dialog.SetCancelable(false);
                activity._Dialog.SetCanceledOnTouchOutside(false);
                activity._Dialog.Show();

                Task task = new Task(() =>
                {
                    // The result shape matches the download branch. Success carries filenames and
                    // fileuris, failure carries error and msg, and meta is present in both.
                    dynamic jRet = new ExpandoObject();
                    try
                    { 
                        try
                        {
                            bool isUnix = true;
                            string dir = path.Substring("dir?dir=".Length);
                            dir = dir.Replace("%5C", "/");
                            // isUnix turns false as soon as the raw path holds any backslash. For
                            // example, "C:\data" gives false and "/data" gives true.
                            if(pathOrig.Contains("\\"))
                            {
                                isUnix = false;
                            }
                            List<string> filenames = new List<string>();
                            List<Android.Net.Uri> fileuris = new List<Android.Net.Uri>();

                            // The listing is asked for with pathOrig, the raw script value, not
                            // the encoded path; isUnix tells whether it uses backslashes.
                            MobileFileUtils.GetDirectoryEntries(activity, pathOrig, isUnix, out filenames, out fileuris);

                            jRet.filenames = filenames;
                            // The Uri list is copied into a List<object> before it is stored in
                            // the dynamic result.
                            jRet.fileuris = new List<object>(fileuris);
                        }
                        catch (Exception exIndex)
                        {
                            throw new Exception("Não foi possível obter arquivos do diretório do servidor. Mensagem: " + exIndex.Message);
                        }
                        
                        jRet.error = false;
                        jRet.meta = meta;
                    }
                    catch (Exception ex)
                    {
                        // Unlike the download branch, failure starts from a fresh ExpandoObject.
                        // Any fields set before the exception are not passed on.
                        jRet = new ExpandoObject();
                        jRet.error = true;
                        jRet.msg = ex.Message;
                        jRet.meta = meta;
                    }
                    finally
                    { 
                        // Each task closes its own dialog, so a later command's dialog is left open.
                        dialog.Dismiss();
                        if (activity._Dialog == dialog)
                        {
                            activity._Dialog = null;
                        }

                        try
                        {
                            RunOnUIThread(() =>
                            {
                                try
                                {
                                    // The event number here comes from
                                    // WebHostEvent.ListEzShareFilesResult instead of a literal.
                                    v.GetController().RunCalculatedFields((int)WebHostEvent.ListEzShareFilesResult, -1, jRet);
                                }
                                catch (Exception ex)
                                {
                                }
                                return true;
                            });
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                });
                task.Start();

                return true;
            }
            else if (id == "PickDir"){
                if (cadViewer == null || !(cadViewer is CadViewer))
                {
                    return false;
                }
                CadViewer v = (CadViewer)cadViewer;

                if (v.activity == null || !(v.activity is EditCadActivity))
                {
                    return false;
                }
                EditCadActivity activity = (EditCadActivity)v.activity;

                //open android file selector
                Intent intent = new Intent(Intent.ActionOpenDocumentTree);
                intent.AddCategory(Intent.CategoryDefault);
                // This request code tags the picker's reply. The callback below does nothing for
                // results that carry any other code.
                int READ_REQUEST_CODE = 9999;
                // Launches the system directory-tree picker inside a chooser titled "Choose
                // directory". The choice comes back through activity.callOnActivityResult, which
                // is assigned just below.
                activity.StartActivityForResult(Intent.CreateChooser(intent, "Choose directory"), READ_REQUEST_CODE);

                // Assigning the callback replaces any handler stored earlier. Only the handler
                // from the most recent PickDir sees the activity result.
                activity.callOnActivityResult = (int requestCode, Android.App.Result resultCode, Android.Content.Intent data) =>
                {

                    try
                    {
                        if (requestCode == READ_REQUEST_CODE)
                        {
                            dynamic jRet = new ExpandoObject();

                            // Three outcomes reach event 999999005. "cancelled" is sent for a
                            // non-Ok result, "exception" with msg when Ok comes with no data, and
                            // "ok" otherwise. The success object carries dirUri, while the other
                            // two set uri to null.
                            if (resultCode != Android.App.Result.Ok)
                            { 
                                RunOnUIThread(() =>
                                {
                                    jRet.result = "cancelled";
                                    jRet.uri = null;
                                    try
                                    {
                                        v.GetController().RunCalculatedFields(999999005, -1, jRet);
                                    }
                                    catch (Exception ex)
                                    {

                                    }
                                    return true;
                                });
                            }
                            else
                            {
                                Android.Net.Uri dirUri = null;
                                if (data == null)
                                {
                                    RunOnUIThread(() =>
                                    {
                                        jRet.result = "exception";
                                        jRet.msg = "Data is null";
                                        jRet.uri = null;
                                        try
                                        {
                                            v.GetController().RunCalculatedFields(999999005, -1, jRet);
                                        }
                                        catch (Exception ex)
                                        {

                                        }
                                        return true;
                                    });    
                                }
                                else
                                {
                                    dirUri = data.Data;
                                    // Takes a persistable read and write grant on the chosen tree,
                                    // so access can outlive this activity instance. If this call
                                    // throws, the outer catch swallows the exception and no result
                                    // event is sent.
                                    activity.ContentResolver.TakePersistableUriPermission(dirUri, ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
                                    

                                    RunOnUIThread(() =>
                                    {
                                        jRet.result = "ok";
                                        jRet.dirUri = dirUri;
                                        try
                                        {
                                            v.GetController().RunCalculatedFields(999999005, -1, jRet);
                                        }
                                        catch (Exception ex)
                                        {

                                        }
                                        return true;
                                    }); 
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }

                    // The callback returns true whatever happened, including for request codes it
                    // ignores.
                    return true;
                };
               
                
            }            
            else if (id == "ListDirFiles")
            {
                if (cadViewer == null || !(cadViewer is CadViewer))
                {
                    return false;
                }
                CadViewer v = (CadViewer)cadViewer;

                if (v.activity == null || !(v.activity is EditCadActivity))
                {
                    return false;
                }
                EditCadActivity activity = (EditCadActivity)v.activity;
                
                // cmd.dirUri must already be an Android Uri, such as the dirUri sent by PickDir.
                // The listing runs on the calling thread with isUnix set to true, and its lists
                // are written back onto cmd.
                Android.Net.Uri dirUri = cmd.dirUri;

                List<string> filenames;
                List<Android.Net.Uri> fileuris;
                MobileFileUtils.GetDirectoryEntries(activity, dirUri, true, out filenames, out fileuris);
                cmd.filenames = filenames;
                cmd.fileuris = new List<object>(fileuris);
            }
            else if (id == "GetFileFromUri")
            {
                if (cadViewer == null || !(cadViewer is CadViewer))
                {
                    return false;
                }
                CadViewer v = (CadViewer)cadViewer;

                if (v.activity == null || !(v.activity is EditCadActivity))
                {
                    return false;
                }
                EditCadActivity activity = (EditCadActivity)v.activity;

                Android.Net.Uri uri = cmd.uri;
                // Reads the content behind uri synchronously through MobileFileUtils. The result
                // is handed back in cmd.bytes.
                cmd.bytes = MobileFileUtils.GetFileFromUri(activity, uri);
            }
            else if (id == "FireEvent")
            {
                if (cadViewer == null || !(cadViewer is CadViewer))
                {
                    return false;
                }
                CadViewer v = (CadViewer)cadViewer;

                // Both values are read before the task starts, so a missing member throws to the
                // caller rather than inside the task.
                int EventID = cmd.EventID;
                dynamic EventParams = cmd.EventParams;
                
                // The event is raised from a separate task that posts to RunOnUIThread, not from
                // inside this call. The command returns true before the controller handles the
                // event.
                Task task = new Task(() =>
                {
                    try
                    {
                        RunOnUIThread(() =>
                        {
                            try
                            {
                                v.GetController().RunCalculatedFields(EventID, -1, EventParams);
                            }
                            catch (Exception ex)
                            {
                            }
                            return true;
                        });
                    }
                    catch (Exception ex)
                    {

                    }
                });
                task.Start();

                return true;
            }
            else if (id == "SetCadPhoto")
            {
                if (cadViewer == null || !(cadViewer is CadViewer))
                {
                    return false;
                }
                CadViewer v = (CadViewer)cadViewer;

                if (v.activity == null || !(v.activity is EditCadActivity))
                {
                    return false;
                }
                EditCadActivity activity = (EditCadActivity)v.activity;
                
                // get the params
                int codcontrato = cmd.codcontrato;
                // codcadastro must convert to long and codcontrato to int. fileuri must already be
                // an Android Uri. meta is required here, unlike in the download and listing
                // branches.
                long codcadastro = cmd.codcadastro;
                string filename = cmd.filename;
                Android.Net.Uri fileuri = cmd.fileuri;
                dynamic meta = cmd.meta;

                Task task = new Task(() =>
                {
                    try
                    {
                        DateTime dateTakenUTC;
                        // SendPhotoToServer blocks the task's thread and outputs dateTakenUTC. Any
                        // exception it throws goes to the catch below, which reports "exception"
                        // with the message prefixed. Both outcomes use event number 999999010.
                        MobileFileUtils.SendPhotoToServer(activity, codcontrato, codcadastro, filename, fileuri, out dateTakenUTC);
                        RunOnUIThread(() =>
                        {
                            dynamic jRet = new ExpandoObject();
                            jRet.result = "ok";
                            jRet.dateTakenUTC = dateTakenUTC;
                            jRet.meta = meta;
                            try
                            {
                                v.GetController().RunCalculatedFields(999999010, -1, jRet);
                            }
                            catch (Exception ex)
                            {

                            }
                            return true;
                        });
                    }
                    catch(Exception ex)
                    {
                        RunOnUIThread(() =>
                        {
                            dynamic jRet = new ExpandoObject();
                            jRet.result = "exception";
                            jRet.msg = "Unable to send picture. " + ex.Message;
                            jRet.meta = meta;
                            try
                            {
                                v.GetController().RunCalculatedFields(999999010, -1, jRet);
                            }
                            catch (Exception ex)
                            {

                            }
                            return true;
                        });
                    }
                });
                task.Start();

                return true;
            }

            else if (id == "GetNextPage")
            {
                // Uses the static controller rather than cadViewer. With current point 2, next is
                // 3; if GetTotalPoints returns 4, MasterItemInstances[3] is returned. At current
                // point 3, next equals 4 and the branch returns false.
                int current = (int)controller.GetCurrPoint();
                int next = current + 1;
                if (next >= controller.GetTotalPoints())
                {
                    return false;
                }
                cmd.nextPageContainer = controller.Cd.MasterItemInstances[next];
                return true;
            }

            else if (id == "OpenCameraStream")
            {
                int itemid = cmd.itemid;
                if (cadViewer != null && cadViewer is CadViewer v)
                {
                    Item item = v.GetItem(itemid);
                    if (item == null || !(item is ItemFoto))
                    {
                        return false;
                    }
                    ItemFoto photoItem = (ItemFoto)item;
                    CadItemInstance ii = cmd.c;
                    // itemid serves both as the viewer item id for GetItem and as the sibling's
                    // type code. The sibling is passed to OpenCameraStream as it was found.
                    CadItemInstance cItemInstance = CadController.FirstOrDefaultBrotherItemInstance(ii, (_ii) => _ii.Item.CodItemType == itemid);
                    photoItem.OpenCameraStream(cItemInstance);
                }
                else
                {
                    return false;
                }
            }

            else if (id == "CloseCameraStream")
            {
                int itemid = cmd.itemid;
                if (cadViewer != null && cadViewer is CadViewer v)
                {
                    Item item = v.GetItem(itemid);
                    if (item == null || !(item is ItemFoto))
                    {
                        return false;
                    }
                    ItemFoto photoItem = (ItemFoto)item;
                    CadItemInstance ii = cmd.c;
                    CadItemInstance cItemInstance = CadController.FirstOrDefaultBrotherItemInstance(ii, (_ii) => _ii.Item.CodItemType == itemid);
                    photoItem.CloseCameraStream();
                }
                else
                {
                    return false;
                }
            }
            else if (id == "CloseUSBCamera")
            {
                int itemid = cmd.itemid;
                if (cadViewer != null && cadViewer is CadViewer v)
                {
                    Item item = v.GetItem(itemid);
                    if (item == null || !(item is ItemUSBCamera))
                    {
                        return false;
                    }
                    ItemUSBCamera usbCameraItem = (ItemUSBCamera)item;
                    // CloseCamera's outcome is not reported; the branch reaches the final return
                    // true. OpenUSBCamera below returns OpenCamera's bool directly instead.
                    usbCameraItem.CloseCamera();                    
                }
                else
                {
                    return false;
                }
            }
            else if (id == "OpenUSBCamera")
            {
                int itemid = cmd.itemid;
                if (cadViewer != null && cadViewer is CadViewer v)
                {
                    Item item = v.GetItem(itemid);
                    if (item == null || !(item is ItemUSBCamera))
                    {
                        return false;
                    }
                    ItemUSBCamera usbCameraItem = (ItemUSBCamera)item;
                    return usbCameraItem.OpenCamera();
                }
                return false;
            }
            else if (id == "TakePicture")
            {
                int width = cmd.width;
                int height = cmd.height;
                string filename = cmd.filename;
                // A null or empty filename gets a generated name from the user code and a new
                // Guid. For example, user 17 yields "17_" followed by the Guid and ".png".
                if (filename == null || filename == "")
                {
                    filename = string.Format("{0}_{1}.png", CommonData.UserCredentials.CodUsuario.ToString(), Guid.NewGuid());
                }
                CadItemInstance ii = cmd.c;
                int cameraitemid = cmd.cameraitemid;
                // The camera sibling only has to exist among cmd.c's siblings. The picture itself
                // is taken through the viewer item found with the same cameraitemid.
                CadItemInstance brother = CadController.FirstOrDefaultBrotherItemInstance(ii, (_ii) => _ii.Item.CodItemType == cameraitemid);
                if(brother == null)
                {
                    return false;
                }
                int photoitemid = cmd.photoitemid;
                // The photo sibling is the instance that receives the saved picture. If it is
                // missing the command returns false before the viewer is checked.
                CadItemInstance brotherPhoto = CadController.FirstOrDefaultBrotherItemInstance(ii, (_ii) => _ii.Item.CodItemType == photoitemid);
                if (brotherPhoto == null)
                {
                    return false;
                }
                if (cadViewer == null || !(cadViewer is CadViewer v))
                {
                    return false;
                }
                Item item = v.GetItem(cameraitemid);
                if (item == null || !(item is ItemUSBCamera))
                {
                    return false;
                }
                ItemUSBCamera usbCameraItem = (ItemUSBCamera)item;
                // Saves the capture into the photo sibling at the requested width and height,
                // under the filename chosen above.
                usbCameraItem.TakePictureAndSaveToItem(brotherPhoto, width, height, filename);
                
            }
            else if (id == "TakePictureAndGetBytes")
            {
                int width = cmd.width;
                int height = cmd.height;
                CadItemInstance ii = cmd.c;
                int itemid = cmd.itemid;
                CadItemInstance brother = CadController.FirstOrDefaultBrotherItemInstance(ii, (_ii) => _ii.Item.CodItemType == itemid);
                if (brother == null)
                {
                    return false;
                }
                if (cadViewer == null || !(cadViewer is CadViewer v))
                {
                    return false;
                }
                Item item = v.GetItem(itemid);
                if (item == null || !(item is ItemUSBCamera))
                {
                    return false;
                }
                ItemUSBCamera usbCameraItem = (ItemUSBCamera)item;
                // Uses the same checks as TakePicture, but one itemid fills both the sibling and
                // the viewer role. The bytes are returned in cmd.pictureBytes instead of being
                // saved into an item.
                cmd.pictureBytes = usbCameraItem.TakePictureAsByteArray(width, height);

            }
            else if (id == "IsCameraOpened")
            {
                CadItemInstance ii = cmd.c;
                int cameraitemid = cmd.cameraitemid;
                CadItemInstance brother = CadController.FirstOrDefaultBrotherItemInstance(ii, (_ii) => _ii.Item.CodItemType == cameraitemid);
                if (brother == null)
                {
                    return false;
                }
                if (cadViewer == null || !(cadViewer is CadViewer v))
                {
                    return false;
                }
                Item item = v.GetItem(cameraitemid);
                if (item == null || !(item is ItemUSBCamera))
                {
                    return false;
                }
                ItemUSBCamera usbCameraItem = (ItemUSBCamera)item;
                // Returns the camera's own state directly. A false here can mean either a failed
                // prerequisite or a camera that is not open.
                return usbCameraItem.IsCameraOpened();
            }


            // Reached by unknown commands and by every branch without its own return. Here true
            // does not confirm that the command did anything.
            return true;
            
        }
    }
}
