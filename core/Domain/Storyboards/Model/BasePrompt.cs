namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>The style every image prompt starts from, with the film's defaults and automation settings.</summary>
public sealed class BasePrompt
{
    private int? _creditBudget;
    private int _maxDrafts = 3;
    private int _takesPerDraft = 1;

    public string? Style { get; set; }
    public string? Subject { get; set; }
    public string? Action { get; set; }
    public string? Setting { get; set; }
    public string? Lighting { get; set; }
    public string? Mood { get; set; }
    public string? Negative { get; set; }
    public ColourRuleMode ColourRule { get; set; }
    public CameraControl CameraControl { get; set; } = new();
    public string? VideoMadeWith { get; set; }
    public int HeadroomPercent { get; set; }
    public AutomationLevel Level { get; set; }
    public Guid? StyleReferenceMediaItemID { get; set; }

    /// <summary>The older face of Level: true when Level is not Manual; setting true raises Manual to Assisted, false sets Manual.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AutomaticMode
    {
        get => Level != AutomationLevel.Manual;
        set => Level = !value ? AutomationLevel.Manual : Level > AutomationLevel.Assisted ? Level : AutomationLevel.Assisted;
    }

    /// <summary>The most credits the film may spend; 0 or less stores none.</summary>
    public int? CreditBudget
    {
        get => _creditBudget;
        set => _creditBudget = value is > 0 ? value : null;
    }

    /// <summary>The most drafts for one clip, held to 1..10.</summary>
    public int MaxDrafts
    {
        get => _maxDrafts;
        set => _maxDrafts = Math.Clamp(value, 1, 10);
    }

    /// <summary>Takes of one draft per round, held to 1..3.</summary>
    public int TakesPerDraft
    {
        get => _takesPerDraft;
        set => _takesPerDraft = Math.Clamp(value, 1, 3);
    }
}
