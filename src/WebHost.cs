using System.Net.Http;
using Project.Utils.Cad;

namespace Project.WebHost
{
    /// <summary>Events the platform raises in a form's calculated fields.</summary>
    public enum WebHostEvent
    {
        TimerTick = 999999003,
        ListEzShareFilesResult = 999999004,
    }
}

namespace Project.WebHost.Web
{
    public static class ServerURLUtils
    {
        /// <summary>The form service's address, from the app's form_server_url setting.</summary>
        public static string GetUnsafeFormURL() =>
            Android.App.Application.Context.Resources.GetString(NorroLix.Droid.Resource.String.form_server_url);
    }

    public static class WebUtils
    {
        static readonly HttpClient client = new HttpClient();

        /// <summary>The body of the answer to a GET; throws on a failed request.</summary>
        public static string GET(string url)
        {
            using HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}

namespace Project.WebHost.Cad.Common.GenericProvider
{
    public static class GenericProviderUtils
    {
        /// <summary>The ID of the container's timestamp textbox: its child whose Setup flags it; -1 if none.</summary>
        public static int GetTimestampTextboxID_From_ItemsContainerIDAsDecimal(decimal itemsContainerID)
        {
            if (!CadItem.Loaded.TryGetValue((int)itemsContainerID, out CadItem container))
                return -1;
            for (int i = 0; i < container.ItemCount; i++)
                if (container.GetItem(i).Setup?.Contains("<isTimestamp>1</isTimestamp>") == true)
                    return container.GetItem(i).CodItemType;
            return -1;
        }
    }
}
