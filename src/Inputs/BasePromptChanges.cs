/*
 * These classes carry a partial edit from a tool call and merge it onto the storyboard's domain
 * objects, where a null property means "leave as is". BasePromptChanges.ApplyTo first validates
 * the requested automation level and credit budget against the state they would produce, and only
 * then writes fields, so a refusal leaves the prompt unchanged. It passes the nested camera edit
 * to CameraControlChanges, while AccentChanges is applied on its own to a character's accent.
 */
using System.ComponentModel;

using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

[Description("The base prompt, the style every image starts from. Send only the keys to change; an empty string clears a text key. The style reference image is set with link_media.")]
public sealed class BasePromptChanges
{
  public string? Style { get; set; }
  public string? Subject { get; set; }
  public string? Action { get; set; }
  public string? Setting { get; set; }
  public string? Lighting { get; set; }
  public string? Mood { get; set; }

  [Description("What no image should show.")]
  public string? Negative { get; set; }

  [Description("One of: Automatic, On, Off.")]
  public string? ColourRule { get; set; }

  public CameraControlChanges? CameraControl { get; set; }

  [Description("The default video tool as typed; blank lets the agent pick.")]
  public string? VideoMadeWith { get; set; }

  [Description("Extra length asked of each generation, in percent of the shot; 0 is off.")]
  public int? HeadroomPercent { get; set; }

  [Description("How far the agents go without the person, one of: Manual, Assisted, ShotAutopilot, FilmAutopilot. Manual does one thing per request and asks before each spend. Assisted re-drafts a draft clip on its own up to Max drafts, then asks before upgrading to 1080p, and controls the rough-cut timelines. ShotAutopilot and FilmAutopilot cannot be set yet and are refused. When AutomaticMode is sent too, Level wins.")]
  public string? Level { get; set; }

  [Description("The older way to set the level: true sets Assisted, false sets Manual. Prefer Level.")]
  public bool? AutomaticMode { get; set; }

  [Description("The most drafts the agent makes for one clip on its own, at Assisted or higher, 1 to 10; a value outside that range is held at the nearest end.")]
  public int? MaxDrafts { get; set; }

  [Description("How many takes of the same draft are requested together in one round, at Assisted or higher, 1 to 3; a value outside that range is held at the nearest end. At 1 a round is a single draft.")]
  public int? TakesPerDraft { get; set; }

  [Description("The most credits the film may spend, a whole number above 0; 0 clears it. The agents count every spend against it (check_credit_budget, record_credit_spend). Shot autopilot and Film autopilot need one.")]
  public int? CreditBudget { get; set; }

  public void ApplyTo(BasePrompt prompt)
  {
    //
    // A level the app cannot run yet is refused rather than written.
    //
    AutomationLevel? requestedLevel = Names.ParseOrNull<AutomationLevel>(Level, "level");

    if (requestedLevel is { } chosen && !AutomationLevels.IsAvailable(chosen))
      throw new ModelContextProtocol.McpException($"level \"{Level}\" cannot be set yet: "
        + $"{AutomationLevels.Label(chosen)} is coming in a future update, so only Manual and Assisted can be chosen. "
        + "Nothing was changed.");

    //
    // Judge the finished film, level and budget together, so a set_base_prompt that raises
    // the level or sets no budget is refused before anything is written.
    //
    AutomationLevel resultingLevel = requestedLevel ?? (AutomaticMode is false ? AutomationLevel.Manual : prompt.Level);
    // The budget the film would end up with: nothing sent keeps the current one, 0 or below gives
    // no budget, and any positive number, say 500, gives 500.
    int? resultingBudget = CreditBudget is not { } sent
     ? prompt.CreditBudget
     : sent <= 0
      ? null
      : sent;

    // The pair is checked only when this request touches the level or budget, so an edit to text
    // keys alone is never refused because of the stored state.
    if (requestedLevel is not null || CreditBudget is not null || AutomaticMode is not null)
    {
      string? refusal = CreditBudgets.Refusal(resultingLevel, resultingBudget);

      if (refusal is not null)
        throw new ModelContextProtocol.McpException(refusal + " Nothing was changed.");
    }

    // Only null falls back to the stored value, so an empty string is written as-is, which is how
    // a text key is cleared.
    prompt.Style = Style ?? prompt.Style;
    prompt.Subject = Subject ?? prompt.Subject;
    prompt.Action = Action ?? prompt.Action;
    prompt.Setting = Setting ?? prompt.Setting;
    prompt.Lighting = Lighting ?? prompt.Lighting;
    prompt.Mood = Mood ?? prompt.Mood;
    prompt.Negative = Negative ?? prompt.Negative;
    prompt.VideoMadeWith = VideoMadeWith ?? prompt.VideoMadeWith;

    var rule = Names.ParseOrNull<ColourRuleMode>(ColourRule, "colourRule");

    // ColourRule is parsed, and a parsed value is written only after both refusal checks have
    // passed.
    if (rule is { } colourRule)
      prompt.ColourRule = colourRule;

    if (HeadroomPercent is { } headroom)
      prompt.HeadroomPercent = headroom;

    // AutomaticMode is stored in its own right even when Level is also sent; the level written
    // below comes from Level alone.
    if (AutomaticMode is { } automatic)
      prompt.AutomaticMode = automatic;

    if (requestedLevel is { } level)
      prompt.Level = level;

    // The stored budget is the number as sent, not the resultingBudget computed for the check.
    if (CreditBudget is { } budget)
      prompt.CreditBudget = budget;

    if (MaxDrafts is { } max)
      prompt.MaxDrafts = max;

    if (TakesPerDraft is { } takes)
      prompt.TakesPerDraft = takes;

    // No camera edit leaves the whole camera untouched; otherwise each camera key merges the same
    // way as the text keys.
    CameraControl?.ApplyTo(prompt.CameraControl);
  }
}

[Description("The default camera. Send only the keys to change.")]
public sealed class CameraControlChanges
{
  public string? ShotType { get; set; }
  public string? Angle { get; set; }
  public string? Movement { get; set; }
  public string? Lens { get; set; }

  public void ApplyTo(CameraControl camera)
  {
    // Same rule as the base prompt: null keeps the current value, any other string, including an
    // empty one, replaces it.
    camera.ShotType = ShotType ?? camera.ShotType;
    camera.Angle = Angle ?? camera.Angle;
    camera.Movement = Movement ?? camera.Movement;
    camera.Lens = Lens ?? camera.Lens;
  }
}

[Description("A colour that marks a character. Send only the keys to change.")]
public sealed class AccentChanges
{
  [Description("A hex colour such as #0b93c2.")]
  public string? Colour { get; set; }

  [Description("One of: BehindFigure, Clothing.")]
  public string? Placement { get; set; }

  [Description("With Clothing: the one piece of clothing in the accent colour.")]
  public string? Clothing { get; set; }

  public void ApplyTo(CharacterAccent accent)
  {
    // Colour is copied as text; nothing here checks that it is a hex value.
    accent.Colour = Colour ?? accent.Colour;
    accent.Clothing = Clothing ?? accent.Clothing;

    // Placement is parsed only when sent, with Names.Parse rather than ParseOrNull, and it is
    // written after Colour and Clothing.
    if (Placement != null)
      accent.Placement = Names.Parse<AccentPlacement>(Placement, "placement");
  }
}
