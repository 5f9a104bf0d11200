// FullSerializer replacement: the members of fsData and fsJsonParser that LauncherUI calls, parsing with System.Text.Json.
using System.Text.Json;

namespace FullSerializer
{
    public class fsData
    {
        private readonly JsonElement _element;

        public fsData(JsonElement element) { _element = element; }

        public List<fsData> AsList => _element.EnumerateArray().Select(item => new fsData(item)).ToList();

        public string AsString => _element.GetString();
    }

    public static class fsJsonParser
    {
        public static fsData Parse(string input) => new fsData(JsonDocument.Parse(input).RootElement.Clone());
    }
}
