using TELTATRO.VideoProducerContext.Core.Http;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Support;

/// <summary>
/// The JSON conventions the MCP tools reply with: the same ones the app's HTTP clients use.
/// </summary>
public static class ToolJson
{
    /// <summary>
    /// Built once and shared; the options cannot be changed after their first use in serializing.
    /// </summary>
    private static readonly JsonSerializerOptions _options = Build();

    public static string Of(object value) => JsonSerializer.Serialize(value, _options);

    public static JsonObject Node(object value) => JsonSerializer.SerializeToNode(value, _options)!.AsObject();

    public static T? Read<T>(string json) => JsonSerializer.Deserialize<T>(json, _options);

    /// <remarks>
    /// Nulls are left out of the replies, and every property of type PictureBaseline is never serialized.
    /// </remarks>
    private static JsonSerializerOptions Build()
    {
        // Starts from the HTTP clients' settings, then changes null handling. Setting
        // TypeInfoResolver replaces any resolver Apply had set.
        JsonSerializerOptions options = VideoProducerHttpJson.Apply(new JsonSerializerOptions());
        options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        options.TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { HidePictureBaseline }
        };

        return options;
    }

    /// <summary>
    /// Runs for each type's contract. It matches only properties declared exactly as
    /// PictureBaseline, not a derived type.
    /// </summary>
    private static void HidePictureBaseline(JsonTypeInfo type)
    {
        foreach (JsonPropertyInfo property in type.Properties.Where(property => property.PropertyType == typeof(PictureBaseline)))
            property.ShouldSerialize = (_, _) => false;
    }
}
