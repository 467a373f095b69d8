/*
 * Wraps System.Text.Json with one shared options object. Its string enum converter writes and
 * reads enums by name, for example "ResponseStates_None" rather than 0.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CytaTro.Server.DraroTec
{
    public static class SharedUtils
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            Converters = { new JsonStringEnumConverter() }
        };

        public static string Serialize(object? value)
        {
            return JsonSerializer.Serialize(value, Options);
        }

        public static T? Deserialize<T>(string text)
        {
            return JsonSerializer.Deserialize<T>(text, Options);
        }
    }
}
