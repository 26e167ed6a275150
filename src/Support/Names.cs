namespace TELTATRO.VideoProducerContext.AgentTools.Support;

/// <summary>
/// Tolerant string-to-enum for tool arguments: case-insensitive, with spaces, hyphens and
/// underscores ignored.
///
/// Failures throw <c>ModelContextProtocol.McpException</c> so the message, which lists the
/// valid names, reaches the agent.
/// </summary>
public static class Names
{
    public static TEnum Parse<TEnum>(string text, string field) where TEnum : struct, Enum
    {
        // Null becomes empty. For example, "start-image" and "Start Image" both compact to
        // "startimage", which matches StartImage when case is ignored.
        var compact = new string((text ?? "").Where(letter => letter is not (' ' or '-' or '_')).ToArray());
        // TryParse also accepts digits; IsDefined turns away a number that names no member.
        if (Enum.TryParse(compact, ignoreCase: true, out TEnum parsed) && Enum.IsDefined(parsed))
            return parsed;
        // The message quotes the text as given, not the compacted form.
        throw new ModelContextProtocol.McpException($"{field} \"{text}\" is not one of: {string.Join(", ", Enum.GetNames<TEnum>())}.");
    }

    /// <summary>Blank is "leave it"; anything non-blank must name a value.</summary>
    public static TEnum? ParseOrNull<TEnum>(string text, string field) where TEnum : struct, Enum =>
        string.IsNullOrWhiteSpace(text) ? null : Parse<TEnum>(text, field);
}
