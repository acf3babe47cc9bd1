/*
 * Attaches remote-API callbacks to a CadController and loads an HTTP directory listing into
 * calculated fields. Most callbacks first find the brother item instance whose item type code
 * equals the given ID. They then filter or rebuild that item's choice table through the
 * controller's GetItemChoicesVR and UpdateItemChoicesVR hooks, and re-set the value so it stays
 * among the remaining choices. The barcode listening methods do nothing here. The listing method
 * parses anchor lines from a page on a background task and passes the entries or an error message,
 * with the caller's meta, to the controller on the UI thread.
 */
using System;
using System.Data;
using System.Globalization;
using System.Collections.Generic;
using System.Threading.Tasks;
using Project.Utils.Cad;
using System.Linq;
using System.Security.Cryptography;
using System.Dynamic;
using Project.WebHost.Cad.View;
using Project.WebHost.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Project.WebHost.Cad.Utils
{
	public partial class CadPlatformSpecificUtils
	{
		/// <summary>
		/// Only the relay and the four DICT functions are stored on the controller, so SetValue and
		/// the combined remover are reached only through them.
		/// </summary>
		public static void InitRemoteAPI(Project.Utils.Cad.CadController controller)
		{

			// Returns false when no brother instance has that type code; otherwise the value is
			// set against the form item instance that the controller resolves.
			Func<int, string, CadItemInstance, bool> SetValue = (ID, value, formItemInstance) =>
			{
				CadItemInstance itemInstance = CadController.FirstOrDefaultBrotherItemInstance(formItemInstance, _ii => _ii.Item.CodItemType == ID);
				if (itemInstance is null)
					return false;
				var _formItemInstance = controller.GetFormItemInstance(formItemInstance);
				controller.SetValue(itemInstance, value, _formItemInstance);

				return true;
			};

			// With removeAllExceptVALUES false, rows whose VALUE is in VALUES are deleted; with
			// true, rows whose VALUE is not in VALUES are deleted. It returns false with no change
			// when the item, the list, the getter or the table is missing.
			Func<int, List<String>, CadItemInstance, bool, bool> RemoveViewDICTEntries_Or_RemoveAllDICTEntriesExcept = (ID, VALUES, formItemInstance, removeAllExceptVALUES) =>
			{
				CadItemInstance itemInstance = CadController.FirstOrDefaultBrotherItemInstance(formItemInstance, _ii => _ii.Item.CodItemType == ID);
				if (itemInstance is null)
					return false;

				if (VALUES.Count == 0)
					return false;

				// Quotes are doubled so each value is a valid filter literal, and null becomes an
				// empty string, e.g. O'Neil and A give 'O''Neil','A'.
				List<string> _VALUES = new List<string>();
				foreach (String VALUE in VALUES)
					_VALUES.Add(VALUE?.Replace("'", "''") ?? "");

				String VALUES_str = "'" + String.Join("','",_VALUES) + "'";
				if (controller.GetItemChoicesVR is null)
					return false;

				DataTable dt = controller.GetItemChoicesVR(itemInstance.Item);
				if (dt is null)
					return false;

				// Matching rows are gathered first and removed in a second loop, so the table is
				// not changed while it is being searched.
				DataRow[] rwsOrig = dt.Select(String.Format("VALUE {0} ({1})", removeAllExceptVALUES ? "not in" : "in", VALUES_str));
				DataRowCollection rows = dt.Rows;
				foreach (DataRow rw in rwsOrig)
					rows.Remove(rw);

				if (controller.UpdateItemChoicesVR != null)
					controller.UpdateItemChoicesVR(itemInstance.Item, dt);

				// The current value is kept if it still exists; otherwise the first remaining row
				// is used, or null when no rows remain, e.g. current B with A and C left after
				// removing B sets A.
				if (rows is not null && rows.Count > 0)
				{
					string valueEscaped = itemInstance.Value?.Replace("'", "''") ?? "";
					DataRow rw = dt.Select(String.Format("VALUE = '{0}'", valueEscaped)).FirstOrDefault();
					if (rw is null)
					{
						String firstValue = rows[0]["VALUE"].ToString();
						SetValue(ID, firstValue, formItemInstance);
					}
					else
						SetValue(ID, itemInstance.Value, formItemInstance);
				}
				else
					SetValue(ID, null, formItemInstance);

				return true;
			};

			// An empty JArray is returned when the item, getter or table is missing; otherwise all
			// rows are converted by the controller.
			Func<int, CadItemInstance, object> GetViewDICT = (ID, formItemInstance ) =>
			{
				CadItemInstance itemInstance = CadController.FirstOrDefaultBrotherItemInstance(formItemInstance, _ii => _ii.Item.CodItemType == ID);
				if (itemInstance is null)
					return new JArray();

				if (controller.GetItemChoicesVR is null)
					return new JArray();

				DataTable dt = controller.GetItemChoicesVR(itemInstance.Item);
				if (dt is null)
					return new JArray();

				DataRow[] rws = dt.Select();

				return controller.GetJsonFromRows(rws);
			};

			Func<int, List<String>, CadItemInstance, bool> RemoveViewDICTEntries = (ID, VALUES, formItemInstance) =>
			{
				return RemoveViewDICTEntries_Or_RemoveAllDICTEntriesExcept(ID, VALUES, formItemInstance, false);
			};

			Func<int, List<String>, CadItemInstance, bool> RemoveAllDICTEntriesExcept = (ID, VALUES, formItemInstance) =>
			{
				return RemoveViewDICTEntries_Or_RemoveAllDICTEntriesExcept(ID, VALUES, formItemInstance, true);
			};

			// The choice table is rebuilt from the instance's own entries; when there are none, an
			// empty clone of controller.ItemChoices keeps the schema.
			Func<int, CadItemInstance, bool> RestoreAllDICTEntries = (ID, formItemInstance) =>
			{
				CadItemInstance itemInstance = CadController.FirstOrDefaultBrotherItemInstance(formItemInstance, _ii => _ii.Item.CodItemType == ID);
				if (itemInstance is null)
					return false;

				DataRow[] rows = controller.GetItemInstanceDICTEntriesAsRows(itemInstance, true);
				DataTable dt;
				if (rows == null || rows.Length == 0)
					dt = controller.ItemChoices.Clone();
				else
				{
					// Clone copies only the schema, and rows are added by ItemArray because a row
					// that belongs to one table cannot be added to another.
					dt = rows[0].Table.Clone();
					DataRowCollection rws = dt.Rows;
					foreach (DataRow row in rows)
						rws.Add(row.ItemArray);
				}
				if(controller.UpdateItemChoicesVR != null)
					controller.UpdateItemChoicesVR(itemInstance.Item, dt);


				// This is the same value reconciliation as in removal; the fallback reads the
				// first source row, which holds the same values as the first row of dt.
				if (rows != null && rows.Length != 0)
				{
					var valueEscaped = itemInstance.Value?.Replace("'", "''")??"";
					DataRow rw = dt.Select(String.Format("VALUE = '{0}'", valueEscaped)).FirstOrDefault();
					if (rw is null)
					{
						String firstValue = rows[0]["VALUE"].ToString();
						SetValue(ID, firstValue, formItemInstance);
					}
					else
						SetValue(ID, itemInstance.Value, formItemInstance);
				}
				else
					SetValue(ID, null, formItemInstance);

				return true;
			};

			// Integers are formatted with two decimals in the invariant culture, e.g. 5 becomes
			// "5.00"; values of other types pass through unchanged.
			controller.SetValue_RELAY = (ID, formItemInstance, value) =>
			{
				if (value is null)
					value = "";
				else if (value is long || value is int)
					value = Convert.ToDecimal(value).ToString("F02", CultureInfo.InvariantCulture);//WARN force double as string, preserving up to 2 decimals

				return SetValue(ID, value, formItemInstance);
			};

			controller.RemoveAllDICTEntriesExcept = RemoveAllDICTEntriesExcept;
			controller.RemoveViewDICTEntries = RemoveViewDICTEntries;
			controller.RestoreAllDICTEntries = RestoreAllDICTEntries;
			controller.GetViewDICT = GetViewDICT;
		}

		public static void StartListeningForBarCode(Project.Utils.Cad.CadController controller, bool listenToFingerPrintTouch)
		{
		}

		public static void StopListeningForBarCode(Project.Utils.Cad.CadController controller)
		{
		}

		/// <summary>
		/// Because the method is async void, callers cannot await it; results are delivered only
		/// through the controller call in the finally block.
		/// </summary>
		public static async void GetEzShareFilesRecursivelly(string path, string pathOrig, dynamic meta, NorroLix.EditCadActivity activity, CadViewer v)
		{
			await Task.Run(() =>
			{
				dynamic jRet = null;
				try
				{
					String response = null;
					try
					{
						// A request failure is rethrown with a user message and becomes error true
						// in the outer catch.
						response = Project.WebHost.Web.WebUtils.GET($"http://ezshare.card/{path}");
					}
					catch (Exception ex)
					{
						throw new Exception($"Não foi possível obter dados do cartão EZShare. Verifique se está conectado ao mesmo via WiFi. Mensagem: {ex.Message}");
					}

					int REF_length = "<a href=\"".Length;
					int greaterThan_length = "\">".Length;
					int end_length = "</a>".Length;

					jRet = new ExpandoObject();
					jRet.files = new Newtonsoft.Json.Linq.JArray();

					// Only the text after <pre> is parsed; without it the result is an error.
					int index = response.IndexOf("<pre>");
					if (index < 0)
						throw new Exception($"Nenhum arquivo encontrado em '{pathOrig}'.");
					response = response.Substring(index + "<pre>".Length);

					// Each pass consumes one anchor: the text before it holds the date and, for
					// directories, the escaped DIR marker. The loop ends when no anchor is left.
					while (true)
					{
						index = response.IndexOf("<a href=\"");
						if (index < 0)
							break;
						//parse DATE and DIR via begin line
						String lineStart = response.Substring(0, index);
						bool isDir = lineStart.Contains("&lt;DIR&gt;");
						// The date is the text before the first run of five spaces; the DIR marker
						// or size after it is dropped.
						int index1 = lineStart.IndexOf("     ");
						if (index1 < 0)
							throw new Exception($"Could not remove the DIR or FILE_SIZE portion of '{lineStart}'");

						lineStart = lineStart.Substring(0, index1).Trim();
						// The replacements turn space-padded fields into zero-padded ones for the
						// exact parse, e.g. "- 1" becomes "-01" and ": 3" becomes ":03".
						lineStart = lineStart.Replace("   ", " ").Replace("- ", "-0").Replace(": ", ":0").Replace("  ", " 0");
						if (!DateTime.TryParseExact(lineStart, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
							throw new Exception($"Could not parse '{lineStart}' to DateTime");

						//parse HREF
						String fromHref = response.Substring(index + REF_length);
						index1 = fromHref.IndexOf("\">");
						if (index1 < 0)
							throw new Exception($"Could not extract href from '{fromHref}'");

						string href = fromHref.Substring(0, index1);
						//parse FILENAME
						String fromFileName = fromHref.Substring(index1 + greaterThan_length);
						index1 = fromFileName.IndexOf("</a>");
						if (index1 < 0)
							throw new Exception($"Could not extract filename from '{fromFileName}'");
						string fileName = fromFileName.Substring(0, index1).Trim();

						dynamic o = new JObject();
						o.date = date;
						o.isDir = isDir;
						// Directories keep the href as a path to list further, and files keep it
						// as a url; the other field is null.
						if (isDir)
						{
							o.url = null;
							o.path = href;
						}
						else
						{
							o.url = href;
							o.path = null;
						}
						o.name = fileName;
						jRet.files.Add(o);

						// The text is cut after the first </a>, which closes the anchor just
						// parsed.
						response = response.Substring(response.IndexOf("</a>") + end_length);
					}

					jRet.error = false;
				}
				catch (Exception ex)
				{
					// jRet is still null when the request or the <pre> check fails before it is
					// created.
					if (jRet is null)
						jRet = new ExpandoObject();
					jRet.error = true;
					jRet.msg = ex.Message;
				}
				finally
				{
					// The finally block runs on success and failure, so meta is attached and the
					// dialog is dismissed either way.
					jRet.meta = meta;

					if (activity._Dialog != null)
					{
						activity._Dialog.Dismiss();
						activity._Dialog = null;
					}

					try
					{
						// Exceptions from the dispatch and from RunCalculatedFields are discarded,
						// so neither produces any feedback.
						RunOnUIThread(() =>
						{
							try
							{
								v.GetController().RunCalculatedFields(999999001, -1, jRet);
							}
							catch (Exception)
							{

							}

							return true;
						});
					}
					catch (Exception)
					{

					}

				}
			});
		}
	}

}
