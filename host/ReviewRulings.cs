using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Host;

/// <summary>The person's rulings on earlier reviews, read from the media store: the findings they marked Not a
/// problem on the project's earlier takes of the same kind.</summary>
public sealed class ReviewRulings(StoryboardToolbox toolbox) : IReviewRulingsSource
{
    public async Task<IReadOnlyList<string>> For(Guid? projectID, ReviewSubjectKind kind, CancellationToken token = default)
    {
        var storyboard = await toolbox.Load(projectID, token);
        var target = kind == ReviewSubjectKind.Clip ? TakeTargetKind.Clip : TakeTargetKind.Keyframe;
        return (await toolbox.Media.UnderFolder(storyboard.BinFolder, token))
            .Where(row => row.Take?.Target.Kind == target && row.Take.Review is not null)
            .SelectMany(row => row.Take!.Review!.Findings)
            .Where(finding => finding.DismissedAt is not null)
            .Select(finding => finding.Text)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
