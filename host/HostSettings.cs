using System.Collections;

namespace TELTATRO.VideoProducerContext.Host;

/// <summary>
/// The start's settings: the data folder, the media folder, and optionally the chat's project and a presentation.
/// Each is read from its command-line option, else from its environment setting.
/// </summary>
/// <param name="DataFolder">--data or VIDEO_PRODUCER_DATA: where the JSON records are kept.</param>
/// <param name="MediaFolder">--media or VIDEO_PRODUCER_MEDIA: the media root every media path is relative to.</param>
/// <param name="ProjectID">--project or VIDEO_PRODUCER_PROJECT: the chat's own project; none runs the chat-project tools.</param>
/// <param name="Title">--title or VIDEO_PRODUCER_TITLE: the project's title when its record is created.</param>
/// <param name="PresentationID">--presentation or VIDEO_PRODUCER_PRESENTATION: the presentation whose brief is read and changed.</param>
public sealed record HostSettings(string DataFolder, string MediaFolder, Guid? ProjectID, string Title, Guid? PresentationID)
{
    public static HostSettings Read(string[] args, IDictionary environment)
    {
        string? Setting(string option, string variable)
        {
            var at = Array.IndexOf(args, "--" + option);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : environment[variable] as string;
        }

        Guid? Id(string option, string variable) =>
            Setting(option, variable) is { Length: > 0 } text
                ? Guid.TryParse(text, out var id) ? id : throw new ArgumentException($"--{option} \"{text}\" is not an id such as {Guid.Empty}.")
                : null;

        var data = Setting("data", "VIDEO_PRODUCER_DATA")
            ?? throw new ArgumentException("Give the data folder with --data <folder> (or VIDEO_PRODUCER_DATA).");
        var media = Setting("media", "VIDEO_PRODUCER_MEDIA")
            ?? throw new ArgumentException("Give the media folder with --media <folder> (or VIDEO_PRODUCER_MEDIA).");
        var project = Id("project", "VIDEO_PRODUCER_PROJECT");
        return new HostSettings(
            Path.GetFullPath(data),
            Path.GetFullPath(media),
            project,
            Setting("title", "VIDEO_PRODUCER_TITLE") ?? (project is null ? "" : $"Project {project}"),
            Id("presentation", "VIDEO_PRODUCER_PRESENTATION"));
    }
}
