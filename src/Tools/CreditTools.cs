using System.ComponentModel;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>
/// Keeps the credit ledger: the credits spent on generations, the budget they
/// are counted against and what is left of it. Before a generation with a cost
/// ask whether it still fits the budget with <see cref="CheckCreditBudget"/>;
/// afterwards record the spend with the connector's balance before and after it
/// through <see cref="RecordCreditSpend"/>.
/// </summary>
[McpServerToolType]
public sealed class CreditTools
{
    private readonly StoryboardToolbox _toolbox;
    private readonly TimeProvider _clock;

    public CreditTools(StoryboardToolbox toolbox, TimeProvider? clock = null)
    {
        _toolbox = toolbox;
        // Without a clock, the system clock is used. Every spend's timestamp comes from it.
        _clock = clock ?? TimeProvider.System;
    }

    [McpServerTool(Name = "check_credit_budget"), Description(
        "Asks whether a spend of this many credits fits the storyboard's credit budget, " +
        "before you start the generation. Answers \"fits\", \"would pass\" (with what is " +
        "left) or \"no budget\". On \"would pass\", do not generate: stop and ask the " +
        "person with one Open Question that says what is left to do and what it would " +
        "cost. Changes nothing.")]
    public Task<string> CheckCreditBudget(
        [Description("The credits the generation is estimated to cost, a whole number of 0 or more.")] int credits,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
        => _toolbox.Read("check the credit budget", async () =>
        {
            // 0 is allowed, and then the answer is about the budget as it stands.
            if (credits < 0)
                throw new McpException("credits must be 0 or more.");

            var storyboard = await _toolbox.Load(projectID, token);
            return ToolJson.Of(Answer(storyboard, credits));
        });

    [McpServerTool(Name = "record_credit_spend"), Description(
        "Records credits you spent on a generation, right after it, with the connector's " +
        "balance from before and after it. Saves at once and returns the entry, the total " +
        "spent and what is left of the budget. Say so in your reply when the total differs " +
        "from what the connector's balance shows: the ledger counts only what is recorded.")]
    public Task<string> RecordCreditSpend(
        [Description("The credits the generation used, a whole number above 0.")] int credits,
        [Description("What the credits were spent on, in a few words (for example \"draft of 1B\").")] string what,
        [Description("The connector's credit balance before the generation.")] int balanceBefore,
        [Description("The connector's credit balance after the generation.")] int balanceAfter,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
        => _toolbox.Write("record the credit spend", projectID, async () =>
        {
            // Unlike the budget check, a spend of 0 credits is refused.
            if (credits <= 0)
                throw new McpException("credits must be a whole number above 0.");
            if (string.IsNullOrWhiteSpace(what))
                throw new McpException("Say what the credits were spent on.");

            var (storyboard, spend, unrecorded) = await Save(projectID, credits, what.Trim(),
                balanceBefore, balanceAfter, token);

            // The spend counts as recorded only once it reads back from the store.
            var stored = await ReadStored(storyboard._id, token);
            // Matching on these three values works because At is taken once, before any retry, so
            // the stored entry carries the same time.
            if (!stored.CreditLedger.Spends.Any(entry
                    => entry.Credits == spend.Credits
                        && entry.What == spend.What
                        && entry.At == spend.At))
                throw new McpException("The spend was not kept: the store did not return it on a read back (the storyboard itself was saved). Tell the person the credit count is not being kept.");

            // Answer is called with 0 credits only for its budget, total and left. They come from
            // the read-back copy, so they include this spend.
            var answer = Answer(stored, 0);
            // Example: the previous entry ended at 500 and this one starts at 480, so unrecorded
            // is 20 and the line names 480 + 20 = 500.
            return ToolJson.Of(new
            {
                spend,
                answer.Budget,
                answer.Spent,
                answer.Left,
                unrecordedCredits = unrecorded,
                line = unrecorded == 0
                    ? "Recorded."
                    : $"Recorded. The previous entry ended at balance {balanceBefore + unrecorded}, " +
                      $"so {unrecorded} credits were spent without being recorded; say so in your reply."
            });
        });

    /// <summary>
    /// Records the spend on the freshly loaded storyboard and saves it; when the
    /// save is refused because the storyboard changed meanwhile, loads it again
    /// and records the spend once more.
    /// </summary>
    private async Task<(Storyboard Storyboard, CreditSpend Spend, int Unrecorded)> Save(
        Guid? projectID, int credits, string what, int balanceBefore, int balanceAfter, CancellationToken token)
    {
        // The time is taken once, outside the loop, so a retry records the spend with the same
        // time.
        var at = _clock.GetUtcNow();
        // The loop runs at most twice. The catch only takes a change on the first attempt, and a
        // second one reaches the caller.
        for (var attempt = 1; ; attempt++)
        {
            // The storyboard is reloaded on each attempt, so a retry records the spend on the
            // current storyboard, not on the copy that failed to save.
            var storyboard = await _toolbox.Load(projectID, token);
            // How many credits were spent without being recorded: the previous
            // entry ended at another balance than this one starts from.
            var endedWith = storyboard.CreditLedger.Spends.LastOrDefault()?.BalanceAfter;
            // With no earlier entry, unrecorded is 0. A balance above where the last entry ended,
            // such as 520 after 500, also counts as 0 rather than going negative.
            var unrecorded = endedWith is int last ? Math.Max(0, last - balanceBefore) : 0;

            var spend = storyboard.CreditLedger.Record(credits, what, at, balanceBefore, balanceAfter);
            try
            {
                return (await _toolbox.StoryboardCommands.Save(storyboard, token), spend, unrecorded);
            }
            catch (StoryboardChangedException) when (attempt == 1)
            {
                // The storyboard changed under this save: load it again and retry once.
            }
        }
    }

    /// <summary>The storyboard read back from the store, with a diagnosable error instead of a null.</summary>
    private async Task<Storyboard> ReadStored(Guid storyboardID, CancellationToken token)
        => await _toolbox.Storyboards.ByID(storyboardID, token)
            ?? throw new McpException("The storyboard was not found after saving. It may have been deleted.");

    private static CreditAnswer Answer(Storyboard storyboard, int credits)
    {
        var budget = storyboard.BasePrompt.CreditBudget;
        var ledger = storyboard.CreditLedger;
        var left = ledger.Left(budget);

        // With no budget, Budget and Left go out as null and only the total is reported.
        if (budget is not int)
            return new(
                "no budget",
                null,
                ledger.Total,
                null,
                credits,
                $"No credit budget is set, so nothing can pass it. {ledger.Total} credits are recorded as spent so far.");

        // Example: with 30 left and 20 credits asked for, a "fits" line reads "leave 10 of the
        // budget".
        if (!ledger.WouldPass(budget, credits))
            return new(
                "fits",
                budget,
                ledger.Total,
                left,
                credits,
                $"Fits: {credits} credits leave {left - credits} of the budget of {budget}.");

        // The line gives the total the spend would reach, which is the recorded total plus the
        // credits asked for.
        return new(
            "would pass",
            budget,
            ledger.Total,
            left,
            credits,
            $"Would pass: {credits} more credits would take the total to {ledger.Total + credits} of the budget of {budget}, and only {left} are left. " +
            "Do not generate. Stop and add one Open Question with what is left to do and what it would cost.");
    }

    /// <summary>The budget check's answer, shaped for the reply.</summary>
    private sealed record CreditAnswer(
        string Answer,
        int? Budget,
        int Spent,
        int? Left,
        int Credits,
        string Line);
}
