namespace TELTATRO.VideoProducerContext.AgentTools.Hosting;

/// <summary>
/// Which presentation a presentation tool targets for one call.
/// </summary>
/// <param name="presentationID">The presentation being read and edited.</param>
public sealed class PresentationToolTarget(Guid presentationID)
{
    /// <summary>
    /// Get-only, so the target stays fixed for the whole call.
    /// </summary>
    public Guid PresentationID { get; } = presentationID;
}
