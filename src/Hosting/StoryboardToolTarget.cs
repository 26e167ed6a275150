namespace TELTATRO.VideoProducerContext.AgentTools.Hosting;

/// <summary>
/// The record the tools act on when a call names no project: the chat's own project and its storyboard, or none.
/// </summary>
public sealed class StoryboardToolTarget
{
    private readonly Action<Guid>? _keep;
    private Guid? _storyboardID;

    /// <param name="projectID">The chat's own project.</param>
    /// <param name="storyboardID">The storyboard the project shows now, if any.</param>
    /// <param name="keep">Called with a storyboard newly set on the record, so the project's record keeps it.</param>
    public StoryboardToolTarget(Guid projectID, Guid? storyboardID, Action<Guid>? keep = null)
    {
        ProjectID = projectID;
        _storyboardID = storyboardID;
        _keep = keep;
    }

    private StoryboardToolTarget()
    {
    }

    /// <summary>A target with no record of its own: every call must name its project.</summary>
    public static StoryboardToolTarget NoRecord() => new();

    public Guid? ProjectID { get; }

    public bool HasRecord => ProjectID is not null;

    /// <summary>The record's storyboard; setting it also sets it on the project's record.</summary>
    public Guid? StoryboardID
    {
        get => _storyboardID;
        set
        {
            _storyboardID = value;
            if (value is Guid id)
                _keep?.Invoke(id);
        }
    }
}
