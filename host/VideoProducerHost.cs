using Microsoft.Extensions.DependencyInjection;
using TELTATRO.VideoProducerContext.AgentTools;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards;
using TELTATRO.VideoProducerContext.Host.Stubs;

namespace TELTATRO.VideoProducerContext.Host;

/// <summary>The start's service registration: the Core stores, the project records, the tools and the stand-ins.
/// The program adds the stdio transport to what this returns.</summary>
public static class VideoProducerHost
{
    public static IMcpServerBuilder Register(IServiceCollection services, HostSettings settings)
    {
        services.AddVideoProducerCore(settings.DataFolder, settings.MediaFolder);
        var projects = new JsonProjectStore(settings.DataFolder);
        services.AddSingleton(projects);
        services.AddSingleton<IProjectStoryboardLookup>(projects);

        if (settings.ProjectID is Guid projectID)
        {
            // The chat's own project: its record is created when missing, and a storyboard created on it is kept
            // on the record, so the next start finds it.
            var link = projects.Ensure(projectID, settings.Title);
            services.AddSingleton(new StoryboardToolTarget(projectID, link.StoryboardID, id => projects.Keep(projectID, id)));
            services.AddVideoProducerAgentTools();
        }
        else
        {
            services.AddVideoProducerProjectAgentTools();
        }

        services.AddSingleton<IClipMeasurer, ClipCheckerStandIn>();
        services.AddSingleton<IReviewRulingsSource, ReviewRulings>();

        var server = services.AddMcpServer();
        server = settings.ProjectID is null
            ? server.WithVideoProducerProjectTools()
            : server.WithVideoProducerTools().WithVideoProducerReadTools();

        if (settings.PresentationID is Guid presentationID)
        {
            // The presentation's record is created when missing, the first time its tools are used.
            services.AddSingleton(provider =>
            {
                if (provider.GetRequiredService<IPresentationQueries>().ByID(presentationID).GetAwaiter().GetResult() is null)
                    provider.GetRequiredService<IPresentationCommands>().Save(new Presentation { _id = presentationID }).GetAwaiter().GetResult();
                return new PresentationToolTarget(presentationID);
            });
            server = server.WithPresentationBriefTool();
        }

        return server.WithVideoProducerTakeReviewer<ReviewerStandIn>();
    }
}
