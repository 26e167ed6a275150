using System.Text.Json;
using TELTATRO.VideoProducerContext.Core.Http;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>A removal the app asks the person to confirm; nothing is deleted until they do.</summary>
public sealed class DeleteRequest
{
    private static readonly JsonSerializerOptions Json = VideoProducerHttpJson.Apply(new JsonSerializerOptions());

    /// <summary>What is to be removed: storyboard, cards, scenes, characterSheets, ...</summary>
    public string Kind { get; set; } = "";
    public Guid StoryboardID { get; set; }
    public List<DeleteRequestItem> Items { get; set; } = [];
    /// <summary>Always true: the request waits for the person.</summary>
    public bool AwaitingConfirmation { get; set; } = true;

    public static DeleteRequest For(string kind, Guid storyboardID, IEnumerable<DeleteRequestItem> items) =>
        new() { Kind = kind, StoryboardID = storyboardID, Items = [.. items] };

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}

/// <summary>One thing a delete request names, labelled for the person.</summary>
public sealed class DeleteRequestItem
{
    public Guid ID { get; set; }
    public Guid? OwnerID { get; set; }
    public string Label { get; set; } = "";
}
