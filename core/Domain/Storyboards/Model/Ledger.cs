namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>The credits spent on generations, in the order they were recorded.</summary>
public sealed class CreditLedger
{
    public List<CreditSpend> Spends { get; set; } = [];

    /// <summary>All credits recorded.</summary>
    public int Total => Spends.Sum(spend => spend.Credits);

    /// <summary>Adds a spend at the end and returns it.</summary>
    public CreditSpend Record(int credits, string what, DateTimeOffset at, int balanceBefore, int balanceAfter)
    {
        var spend = new CreditSpend
        {
            Credits = credits, What = what, At = at, BalanceBefore = balanceBefore, BalanceAfter = balanceAfter,
        };
        Spends.Add(spend);
        return spend;
    }

    /// <summary>What is left of the budget (below 0 when it is overspent); null with no budget.</summary>
    public int? Left(int? budget) => budget - Total;

    /// <summary>Whether spending these credits would take the total past the budget; never with no budget.</summary>
    public bool WouldPass(int? budget, int credits) => budget is int limit && Total + credits > limit;
}

/// <summary>One recorded spend with the connector's balance before and after it.</summary>
public sealed class CreditSpend
{
    public int Credits { get; set; }
    public string What { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public int BalanceBefore { get; set; }
    public int BalanceAfter { get; set; }
}
