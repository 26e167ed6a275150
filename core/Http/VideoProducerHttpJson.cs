using System.Text.Json;
using System.Text.Json.Serialization;

namespace TELTATRO.VideoProducerContext.Core.Http;

/// <summary>The JSON conventions of the app's HTTP clients: camelCase names and enums as their names.</summary>
public static class VideoProducerHttpJson
{
    public static JsonSerializerOptions Apply(JsonSerializerOptions options)
    {
        options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        options.PropertyNameCaseInsensitive = true;
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}
