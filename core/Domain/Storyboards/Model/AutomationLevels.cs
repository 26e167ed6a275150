namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>The automation levels the app can run and their names for a person.</summary>
public static class AutomationLevels
{
    /// <summary>Whether the level can be chosen now: only Manual and Assisted can.</summary>
    public static bool IsAvailable(AutomationLevel level) =>
        level is AutomationLevel.Manual or AutomationLevel.Assisted;

    /// <summary>The level's name for a person, such as "Shot autopilot".</summary>
    public static string Label(AutomationLevel level) => level switch
    {
        AutomationLevel.ShotAutopilot => "Shot autopilot",
        AutomationLevel.FilmAutopilot => "Film autopilot",
        _ => level.ToString(),
    };
}

/// <summary>The rule between the automation level and the credit budget.</summary>
public static class CreditBudgets
{
    /// <summary>Why this level cannot stand with this budget, worded for an agent; null when it can. Shot autopilot and
    /// Film autopilot spend without asking, so they need a budget.</summary>
    public static string? Refusal(AutomationLevel level, int? budget) =>
        level is AutomationLevel.ShotAutopilot or AutomationLevel.FilmAutopilot && budget is not > 0
            ? $"{AutomationLevels.Label(level)} needs a credit budget: send creditBudget (a whole number above 0) with it, or choose a lower level."
            : null;
}
