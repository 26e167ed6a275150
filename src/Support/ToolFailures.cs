using System;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using ModelContextProtocol;

namespace TELTATRO.VideoProducerContext.AgentTools.Support;

/// <summary>
/// The one place an MCP tool's machinery is turned into a message an agent can act on.
/// </summary>
public static class ToolFailures
{
    /// <summary>
    /// Runs a tool's work, keeping everything the service already said and logging the rest.
    /// </summary>
    /// <remarks>
    /// McpException is already worded for an agent, so it passes through as it is.
    /// StoryboardChangedException is worded to match, so its message is returned as an McpException.
    /// Anything else is logged with the failure it belongs to and returned as that failure and its message.
    /// </remarks>
    /// <param name="logger">Where unexpected failures are logged.</param>
    /// <param name="failure">Names the tool and its intent, e.g. "Could not update the storyboard".</param>
    /// <param name="work">The tool's body.</param>
    public static async Task<string> Run(IErrorLogger logger, string failure, Func<Task<string>> work)
    {
        // McpException must be caught before Exception; otherwise an agent-worded message would be
        // logged and prefixed a second time.
        try
        {
            return await work();
        }
        catch (McpException)
        {
            throw;
        }
        catch (StoryboardChangedException blocked)
        {
            // A changed storyboard is an expected outcome, so it is passed on without being
            // logged.
            throw new McpException(blocked.Message);
        }
        catch (Exception exception)
        {
            logger.AddToErrorLog(exception, failure);
            // The agent gets the failure and its message, e.g. "Could not update the storyboard: "
            // followed by the exception's text.
            throw new McpException($"{failure}: {exception.Message}");
        }
    }
}
