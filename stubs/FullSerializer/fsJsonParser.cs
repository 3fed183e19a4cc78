// Stand-in for FullSerializer, which no registry serves: only the members the launcher calls,
// handing the parsing on to System.Text.Json.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace FullSerializer
{
    public class fsData
    {
        private readonly JsonElement _element;

        public fsData(JsonElement element)
        {
            _element = element;
        }

        public List<fsData> AsList => _element.EnumerateArray().Select(e => new fsData(e)).ToList();

        public string AsString => _element.GetString();
    }

    public static class fsJsonParser
    {
        public static fsData Parse(string input)
        {
            return new fsData(JsonDocument.Parse(input).RootElement);
        }
    }
}
