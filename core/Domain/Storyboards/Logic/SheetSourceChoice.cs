using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>What a character sheet is drawn from: its own starter image or another character's sheet, one at a time.</summary>
public static class SheetSourceChoice
{
    /// <summary>Links the starter image (null empties it). A starter chosen makes it the sheet's source, so the sheet is
    /// no longer redrawn from another character's sheet.</summary>
    public static void SetStarter(CharacterSheet sheet, Guid? mediaItemID)
    {
        sheet.StarterMediaItemID = mediaItemID;
        if (mediaItemID is not null)
            sheet.SheetSourceCharacterSheetID = null;
    }
}
