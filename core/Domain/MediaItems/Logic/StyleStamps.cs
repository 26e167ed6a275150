using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

/// <summary>The style a linked picture was made in.</summary>
public static class StyleStamps
{
    /// <summary>The storyboard's style as it is now (the base prompt's style and colour rule), keeping the tool the
    /// file was made with.</summary>
    public static StyleStamp For(MediaItem row, Storyboard storyboard) =>
        new(row.StyleStamp?.MadeWith, storyboard.BasePrompt.Style, storyboard.BasePrompt.ColourRule);
}
