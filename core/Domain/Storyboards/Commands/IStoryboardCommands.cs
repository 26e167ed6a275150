using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;

public interface IStoryboardCommands
{
    /// <summary>Saves the whole storyboard and returns the stored copy. A new one gets its _id, FriendlyID and
    /// BinFolder. Throws <see cref="StoryboardChangedException"/> when the stored one changed since this copy was loaded.</summary>
    Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default);

    /// <summary>Saves one card into its storyboard (a new card goes at the end) and returns the stored card.</summary>
    Task<Keyframe> SaveKeyframe(Keyframe card, CancellationToken token = default);

    /// <summary>Moves a card to a 0-based index; past the end puts it last, and the others keep their order.</summary>
    Task MoveKeyframe(Guid cardID, int index, CancellationToken token = default);
}

/// <summary>The stored storyboard changed since the copy being saved was loaded.</summary>
public sealed class StoryboardChangedException : Exception
{
    public StoryboardChangedException()
        : base("The storyboard was changed by someone else since it was read, so this change was not saved. Read it again and redo the change.")
    {
    }
}
