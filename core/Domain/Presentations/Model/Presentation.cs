/*
 * Holds a presentation's brief as a mutable class whose fields, apart from the id and status, may
 * all be left null, with the statuses a presentation can have.
 */
namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

/// <summary>A presentation's brief.</summary>
public sealed class Presentation
{
    public Guid _id { get; set; }
    public string? Prospect { get; set; }
    public string? Purpose { get; set; }
    public string? Audience { get; set; }
    public DateOnly? DueDate { get; set; }
    public double? TargetSeconds { get; set; }
    public string? Hook { get; set; }
    public PresentationStatus Status { get; set; }
}

public enum PresentationStatus { Planned, InProduction, Delivered, Won, Lost }
