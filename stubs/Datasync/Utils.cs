// Stand-in for Microsoft.Datasync.Client.Utils (SolbeZo only imports the namespace): the Newtonsoft JSON helpers
// the store uses. Default contract resolver, so the rows' [JsonProperty] names are the stored and wire names;
// dates are not parsed out of strings, so string fields round-trip unchanged.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client.Utils;

internal static class Json
{
    private static readonly JsonSerializerSettings Settings = new() { DateParseHandling = DateParseHandling.None };
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

    public static JObject ToObject<T>(T item) => JObject.FromObject(item!, Serializer);
    public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings)!;
    public static string Text(JToken token) => token.ToString(Formatting.None);
    public static JArray ParseArray(string json) => JsonConvert.DeserializeObject<JArray>(json, Settings) ?? [];

    public static JObject? TryParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonConvert.DeserializeObject<JToken>(json, Settings) as JObject; }
        catch (JsonException) { return null; }
    }

    private static JProperty? IdProperty(JObject row) => row.Property("id", StringComparison.OrdinalIgnoreCase);
    public static string? IdOf(JObject row) => (string?)IdProperty(row)?.Value;
    public static void SetId(JObject row, string id)
    {
        if (IdProperty(row) is { } p) p.Value = id; else row["id"] = id;
    }
}
