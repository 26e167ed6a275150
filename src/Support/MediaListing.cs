/*
 * Filters, orders and pages a storyboard's media items into a JSON reply for an agent tool, or
 * counts them by kind and folder instead. Reply drives the work: Filtered applies every optional
 * filter in one pass, When supplies the date used both by the since filter and by newest-first
 * ordering, and FolderOf gives the folder relative to the media folder, used by both the folder
 * filter and the summary counts. An unknown shot or an unreadable since value throws McpException
 * when Reply first enumerates the filtered rows.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Repositories;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Repositories;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Services;
using TELTATRO.VideoProducerContext.Core.Infrastructure.Bins;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace TELTATRO.VideoProducerContext.AgentTools.Support;

/// <summary>The shared paging, filtering, and listing of the media pool.</summary>
public sealed record MediaListing
  (bool Summary = false,
   string? Folder = null,
   string? Kind = null,
   string? Shot = null,
   bool? Used = null,
   string? Since = null,
   bool NewestFirst = false,
   int? Offset = null,
   int? Limit = null)
{
  /// <summary>
  /// LimitHelp repeats these two numbers as text, so change both together.
  /// </summary>
  public const int DefaultPageSize = 40;
  public const int MaxPageSize = 200;

  public const string SummaryHelp =
    "true replies with counts only: the number of files by kind and by folder " +
    "(folders relative to the media folder; \".\" is the media folder itself). " +
    "Use it first on a large pool.";

  public const string FolderHelp =
    "Only files in this folder or below it, relative to the media folder (such as " +
    "renders or clips/scene-2).";

  public const string KindHelp =
    "Only files of this kind: Image, Video, Audio, Document, PDF or Other.";

  public const string ShotHelp =
    "Only files of one shot: the card's _id or its shot name. Matches the shot's " +
    "linked files and every take made for it.";

  public const string UsedHelp =
    "true for only the files the plan uses (isUsed), false for only the unused ones.";

  public const string SinceHelp =
    "Only files made or changed on or after this date (yyyy-MM-dd, or a full ISO " +
    "date and time).";

  public const string NewestFirstHelp =
    "true orders the files newest first (by when the take was made, else when the " +
    "file changed).";

  public const string OffsetHelp =
    "Paging: skip this many files (the nextOffset of the previous reply).";

  public const string LimitHelp =
    "Paging: at most this many files (default 40, at most 200).";

  /// <summary>Whether every parameter was left at its default, so the listing is of
  /// the whole pool in stored order.</summary>
  public bool IsPlain => !Summary && string.IsNullOrWhiteSpace(Folder) &&
                         string.IsNullOrWhiteSpace(Kind) && string.IsNullOrWhiteSpace(Shot) &&
                         Used is null && string.IsNullOrWhiteSpace(Since) && !NewestFirst &&
                         Offset is null && Limit is null;

  public JsonObject Reply(Storyboard storyboard, IEnumerable<MediaItem> rows)
  {
    // Materializing once lets the count, the summary grouping and the paging all use the same
    // rows, and it is where any filter exception surfaces.
    List<MediaItem> matching = [.. Filtered(storyboard, rows)];
    // OrderByDescending is a stable sort, so files with equal dates keep their stored order.
    if (NewestFirst)
      matching = [.. matching.OrderByDescending(When)];

    var reply = new JsonObject
    {
      ["folder"] = storyboard.BinFolder,
      ["total"] = matching.Count,
    };

    if (Summary)
    {
      reply["byKind"] = Counts(matching.GroupBy(row => row.Kind.ToString()));
      reply["byFolder"] = Counts(matching.GroupBy(row => FolderOf(row, storyboard)));
      return reply;
    }

    // A negative offset becomes 0, and a limit of 0 or 500 becomes 1 or 200. With 95 matches,
    // offset 0 and the default limit give 40 items and nextOffset 40; offset 80 gives 15 items and
    // no nextOffset, since 80 + 15 is not below 95.
    int offset = Math.Max(0, Offset ?? 0);
    int limit = Math.Clamp(Limit ?? DefaultPageSize, 1, MaxPageSize);
    List<MediaItem> page = [.. matching.Skip(offset).Take(limit)];

    reply["offset"] = offset;
    // The items array is deep-cloned because a JsonNode that already has a parent cannot be added
    // to another object.
    reply["items"] = ToolJson.Node(new { items = page.Select(row => MediaSummary.Of(row, storyboard)).ToList() })["items"]!.DeepClone();
    if (offset + page.Count < matching.Count)
      reply["nextOffset"] = offset + page.Count;

    return reply;
  }

  IEnumerable<MediaItem> Filtered(Storyboard storyboard, IEnumerable<MediaItem> rows)
  {
    var kind = Names.ParseOrNull<FileKind>(Kind, "kind");
    var since = SinceDate();

    // Slashes are trimmed at both ends so that "/renders/" compares as "renders", matching the
    // form FolderOf returns.
    string? folder = string.IsNullOrWhiteSpace(Folder)
      ? null
      : RelativePath.Normalize(Folder.Trim()).Trim('/');

    HashSet<Guid>? shotFiles = string.IsNullOrWhiteSpace(Shot)
      ? null
      : FilesOfShot(storyboard, FindShot(storyboard, Shot));

    foreach (MediaItem row in rows)
    {
      if (kind is not null && row.Kind != kind)
        continue;

      if (folder is not null && !IsInFolder(row, storyboard, folder))
        continue;

      // A row belongs to the shot if its own id is linked from the card, or if it is a take whose
      // subject is in the set.
      if (shotFiles is not null && !shotFiles.Contains(row._id) &&
          (row.Take?.Target.SubjectID is not Guid take || !shotFiles.Contains(take)))
        continue;

      if (Used is { } used && MediaSummary.IsUsed(row, storyboard) != used)
        continue;

      if (since is not null && When(row) < since)
        continue;

      yield return row;
    }
  }

  /// <summary>Every file a shot touches by its own links: the card's own image, the
  /// end card's image, the recorded asset, the saved still, and the file it was
  /// regenerated from. The takes made for the shot are matched by their subject.</summary>
  static HashSet<Guid> FilesOfShot(Storyboard storyboard, Keyframe card)
  {
    // The card's own _id is included so that takes whose subject is the card itself are matched by
    // the shot filter.
    var files = new HashSet<Guid> { card._id };

    foreach (Guid? linked in new[]
    {
      card.ImageMediaItemID, card.EndImageMediaItemID, card.AssetMediaItemID,
      card.CardImageMediaItemID, card.MadeFromMediaItemID,
    })
    {
      if (linked is Guid id)
        files.Add(id);
    }

    return files;
  }

  internal static Keyframe FindShot(Storyboard storyboard, string shot)
  {
    string wanted = shot.Trim();

    // A match on _id is tried first, then a case-insensitive match on shot name; if two cards
    // share a name, the first in storyboard order wins.
    return storyboard.Keyframes.FirstOrDefault(card => Guid.TryParse(wanted, out Guid id) && card._id == id)
           ?? storyboard.Keyframes.FirstOrDefault(card => card.ShotName().Equals(wanted, StringComparison.OrdinalIgnoreCase))
           ?? throw new McpException($"There is no shot \"{shot}\": give the card's _id or its shot name from get_storyboard.");
  }

  /// <summary>
  /// A take's creation time wins, then the modification time, and the creation time is the last
  /// fallback.
  /// </summary>
  static DateTimeOffset When(MediaItem row) =>
    row.Take?.MadeAt ?? row.DateModified ?? row.DateCreated;

  DateTimeOffset? SinceDate()
  {
    if (string.IsNullOrWhiteSpace(Since)) return null;

    // A date with no offset, such as one written as yyyy-MM-dd, is read as midnight UTC.
    if (DateTimeOffset.TryParse(Since.Trim(), CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal, out DateTimeOffset value))
      return value;

    throw new McpException($"since \"{Since}\" is not a date: write it as yyyy-MM-dd.");
  }

  static bool IsInFolder(MediaItem row, Storyboard storyboard, string folder)
  {
    string rowFolder = FolderOf(row, storyboard);
    // The folder + '/' check keeps a filter of "clip" from matching rows under "clips".
    return rowFolder.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
           rowFolder.StartsWith(folder + '/', StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>The folder a file sits in, relative to the media folder, with "." the
  /// media folder itself.</summary>
  static string FolderOf(MediaItem row, Storyboard storyboard)
  {
    // With a media folder of "media", a parent of "media/clips" gives "clips" and a parent of
    // "media" gives "."; a parent outside the media folder is returned unchanged.
    string parent = RelativePath.Parent(RelativePath.Normalize(row.RelativePath));
    string bin = RelativePath.Normalize(storyboard.BinFolder).TrimEnd('/');

    if (parent.Equals(bin, StringComparison.OrdinalIgnoreCase))
      return ".";

    return parent.StartsWith(bin + '/', StringComparison.OrdinalIgnoreCase)
      ? parent[(bin.Length + 1)..]
      : parent;
  }

  static JsonObject Counts(IEnumerable<IGrouping<string, MediaItem>> groups)
  {
    var counts = new JsonObject();
    // Keys are sorted case-insensitively, so the counts come out in the same order on every call,
    // whatever the stored order.
    foreach (IGrouping<string, MediaItem> group in groups.OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
      counts[group.Key] = group.Count();

    return counts;
  }
}
