using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.AgentTools.Tools;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ModelContextProtocol.Server;

namespace TELTATRO.VideoProducerContext.AgentTools;

/// <summary>Dependency-injection wiring for the project tools.</summary>
public static class VideoProducerAgentToolsRegistration
{
    /// The author credited on changes no agent identified.
    public const string DefaultPictureAuthor = "Agent Weiss";

    /// Replaces the source of change credits.
    public static IServiceCollection UseVideoProducerPictureSource(
        this IServiceCollection services,
        IPictureChangeSource source)
        => services.Replace(ServiceDescriptor.Singleton(source));

    /// Registers the agent tools' services: one project's toolbox and its picture credits.
    public static IServiceCollection AddVideoProducerAgentTools(this IServiceCollection services)
    {
        // TryAdd keeps any registration the host made first, and calling this twice adds nothing
        // new.
        services.TryAddSingleton<IStoryboardStart, StoryboardStart>();
        services.TryAddSingleton<StoryboardToolbox>();
        // The file paths service is looked up when the renamer is first resolved. Without the
        // files context, the unavailable renamer is used instead of failing.
        services.TryAddSingleton<IMediaFileRenamer>(provider =>
            provider.GetService<TELTATRO.FilesContext.Core.Stores.IFileLocalPaths>()
                is { } paths
                ? new LocalMediaFileRenamer(paths)
                : new UnavailableMediaFileRenamer());
        services.TryAddSingleton<IMediaFileCopier>(provider =>
            provider.GetService<TELTATRO.FilesContext.Core.Stores.IFileLocalPaths>()
                is { } paths
                ? new LocalMediaFileCopier(paths)
                : new UnavailableMediaFileCopier());
        // This registers TimeProvider only when none is registered, so a host can put its own
        // clock in first.
        services.TryAddSingleton(TimeProvider.System);
        AddDefaultPictureSource(services);

        return services;
    }

    /// Adds the agent's picture source unless one other than the screen's is registered.
    static void AddDefaultPictureSource(IServiceCollection services)
    {
        // The last registration of a service is the one resolved, so only that one decides whether
        // the agent's source is needed. A source a host registered before this call is kept unless
        // it is the screen's.
        var registered = services.LastOrDefault(
            descriptor => descriptor.ServiceType == typeof(IPictureChangeSource));
        if (registered is null
            || registered.ImplementationInstance == PictureChangeSource.Screen)
        {
            // This adds a second registration rather than replacing the screen's. Being last, it
            // is the one resolved.
            services.AddSingleton<IPictureChangeSource>(
                new PictureChangeSource(DefaultPictureAuthor));
        }
    }

    /// Registers the agent tools for a whole chat project, aimed at no record of their own unless a target is registered.
    public static IServiceCollection AddVideoProducerProjectAgentTools(
        this IServiceCollection services)
    {
        // This runs before AddVideoProducerAgentTools so that a target registered earlier is kept.
        // The NoRecord target means the tools have no record of their own, so each call must name
        // its project.
        services.TryAddSingleton(StoryboardToolTarget.NoRecord());
        return services.AddVideoProducerAgentTools();
    }

    /// The story editing tools, in menu order.
    public static readonly IReadOnlyList<Type> StoryboardToolTypes =
    [
        typeof(StoryboardReadTools),
        typeof(StoryboardTools),
        typeof(CardTools),
        typeof(SceneTools),
        typeof(CharacterTools),
        typeof(PropTools),
        typeof(LocationTools),
        typeof(MediaTools),
        typeof(PictureCheckTools),
        typeof(CreditTools),
    ];

    /// The whole chat project: the tools reading any project by its own id and the ones for the chat's current record.
    public static readonly IReadOnlyList<Type> ProjectToolTypes =
    [
        typeof(CrossProjectReadTools),
        typeof(StoryboardTools),
        typeof(CardTools),
        typeof(SceneTools),
        typeof(CharacterTools),
        typeof(PropTools),
        typeof(LocationTools),
        typeof(MediaTools),
        typeof(PictureCheckTools),
        typeof(CreditTools),
    ];

    /// The take reviewer's tools.
    public static readonly IReadOnlyList<Type> ReviewToolTypes =
    [
        typeof(TakeReviewTools),
    ];

    /// Registers every media and storyboard tool on an MCP server builder.
    public static IMcpServerBuilder WithVideoProducerTools(this IMcpServerBuilder builder) =>
        builder
            .WithTools<StoryboardReadTools>()
            .WithTools<StoryboardTools>()
            .WithTools<CardTools>()
            .WithTools<SceneTools>()
            .WithTools<CharacterTools>()
            .WithTools<PropTools>()
            .WithTools<LocationTools>()
            .WithTools<MediaTools>()
            .WithTools<PictureCheckTools>()
            .WithTools<CreditTools>();

    /// Registers the project tools for a chat project's session.
    public static IMcpServerBuilder WithVideoProducerProjectTools(this IMcpServerBuilder builder) =>
        builder.WithTools((IEnumerable<Type>)ProjectToolTypes);

    /// Registers a judging implementation as a singleton, and the review tools the first time; without a judging implementation there is no such tool.
    public static IMcpServerBuilder WithVideoProducerTakeReviewer<T>(this IMcpServerBuilder builder)
        where T : class, ITakeReviewer
    {
        // This is read before Replace, because afterwards a reviewer is always registered. The
        // review tools are added only on the first call. A later call only swaps the
        // implementation and adds no second copy of the tools.
        var wasRegistered = builder.Services.HasVideoProducerTakeReviewer();
        builder.Services.Replace(
            ServiceDescriptor.Singleton<ITakeReviewer, T>());
        return wasRegistered
            ? builder
            : builder.WithTools((IEnumerable<Type>)ReviewToolTypes);
    }

    /// Whether a judging implementation is registered.
    public static bool HasVideoProducerTakeReviewer(this IServiceCollection services) =>
        services.Any(descriptor =>
            descriptor.ServiceType == typeof(ITakeReviewer));

    /// Whether the services can judge a take.
    public static bool HasVideoProducerTakeReviewer(this IServiceProvider provider) =>
        provider.GetService<ITakeReviewer>() is not null;

    /// Registers the tools that read any project by its id, for a session not attached to one.
    public static IMcpServerBuilder WithVideoProducerReadTools(this IMcpServerBuilder builder) =>
        builder.WithTools<CrossProjectReadTools>();

    /// Registers the tool that reports the presentation's plan, for the review agent.
    public static IMcpServerBuilder WithPresentationBriefTool(this IMcpServerBuilder builder) =>
        builder.WithTools<PresentationBriefTools>();
}
