/*
 * Deserialisation target for the installer catalogue's "data" array.
 */
using Newtonsoft.Json;

namespace myGPBuddyWidgetManager.Repositories.Data
{
    public class ApplicationVersionInfoData
	{
        [JsonProperty("data")]
		public ApplicationVersionInfoFactory[] Data { get; set; }
    }
}
