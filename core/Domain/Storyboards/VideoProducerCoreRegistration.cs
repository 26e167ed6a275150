using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Repositories;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Repositories;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Repositories;
using TELTATRO.VideoProducerContext.Core.Infrastructure.Bins;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards;

/// <summary>Dependency-injection wiring for the Core: the JSON-file stores, the media folder on disk and its
/// reconciler, the error log and the clock.</summary>
public static class VideoProducerCoreRegistration
{
    /// <summary>Registers the Core's services: the stores keep their files under <paramref name="dataFolder"/>, and
    /// media paths are relative to <paramref name="mediaRoot"/>. A logger or clock registered first is kept; the
    /// picture source is looked up when the storyboard store is first made, so one registered later counts.</summary>
    public static IServiceCollection AddVideoProducerCore(this IServiceCollection services, string dataFolder, string mediaRoot)
    {
        services.AddSingleton<IFileLocalPaths>(new DiskFileLocalPaths(mediaRoot));
        services.TryAddSingleton<IErrorLogger>(_ => new StandardErrorLogger());
        services.TryAddSingleton(TimeProvider.System);

        services.AddSingleton(provider => new JsonStoryboardStore(
            dataFolder,
            provider.GetService<IPictureChangeSource>() ?? PictureChangeSource.Screen,
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<IFileLocalPaths>()));
        services.AddSingleton<IStoryboardQueries>(provider => provider.GetRequiredService<JsonStoryboardStore>());
        services.AddSingleton<IStoryboardCommands>(provider => provider.GetRequiredService<JsonStoryboardStore>());

        services.AddSingleton(provider => new JsonMediaItemStore(
            dataFolder,
            provider.GetRequiredService<JsonStoryboardStore>(),
            provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IMediaItemQueries>(provider => provider.GetRequiredService<JsonMediaItemStore>());
        services.AddSingleton<IMediaItemCommands>(provider => provider.GetRequiredService<JsonMediaItemStore>());
        services.AddSingleton<IMediaTakeCommands>(provider => provider.GetRequiredService<JsonMediaItemStore>());
        services.AddSingleton<IMediaStyleStampCommands>(provider => provider.GetRequiredService<JsonMediaItemStore>());

        services.AddSingleton(_ => new JsonPresentationStore(dataFolder));
        services.AddSingleton<IPresentationQueries>(provider => provider.GetRequiredService<JsonPresentationStore>());
        services.AddSingleton<IPresentationCommands>(provider => provider.GetRequiredService<JsonPresentationStore>());

        services.AddSingleton<MediaFolderScanner>();
        services.AddSingleton<IMediaReconciler, MediaReconciler>();
        return services;
    }
}
