using System.Globalization;
using System.Text;
using Misadex.Application.Results;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace Misadex.Application.Failures;

/// <summary>
/// The interface's text for a failure, looked up in the message resources for the language it
/// is shown in.
/// <para>
/// A failure reaches here as a code and arguments — <see cref="ResultError" />. The code is the
/// key of the text; the arguments are substituted into it.
/// </para>
/// </summary>
public sealed class FailureText : IFailureText
{
    private readonly ILogger<FailureText> logger;
    private readonly IStringLocalizer text;
    private readonly IReadOnlyList<IFailureTextFallback> fallbacks;

    private const string GeneralKey = "General";

    public FailureText(ILogger<FailureText> logger, IStringLocalizer text)
        : this(logger, text, [])
    {
    }

    public FailureText(
        ILogger<FailureText> logger,
        IStringLocalizer text,
        IEnumerable<IFailureTextFallback> fallbacks)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(fallbacks);

        this.logger = logger;
        this.text = text;
        // Copied once here, so the fallbacks are enumerated a single time and later changes to the
        // caller's collection are not seen.
        this.fallbacks = [.. fallbacks];
    }

    public string GeneralText => text[GeneralKey];

    public string TextFor(ResultError error)
    {
        ArgumentNullException.ThrowIfNull(error);

        var recorded = text[error.Code];
        if (!recorded.ResourceNotFound)
        {
            // Compose can still return the general text if an argument is missing.
            return Compose(recorded.Value, error);
        }

        // A code without a resource entry is offered to the fallbacks, in order.
        foreach (var fallback in fallbacks)
        {
            var fallbackText = fallback.TextFor(error);
            // A fallback answering null or empty is passed over, and the next one is asked.
            if (fallbackText is { Length: > 0 })
            {
                // Fallback text is returned as given, with no arguments substituted.
                return fallbackText;
            }
        }

        // Only a code nothing recognises reaches here: the general text is shown and the
        // missing entry logged.
        logger.LogError(
            "No interface text is recorded for failure code {FailureCode} in {Language}. "
            + "The general failure text was shown instead. Add an entry to the failure message "
            + "resources — in every supported language.",
            error.Code, CultureInfo.CurrentUICulture.Name);
        return GeneralText;
    }

    /// <summary>
    /// Substitutes a failure's arguments into its text. `{Name}` names an argument; the
    /// substituted value is formatted for the language being shown in, where it can be.
    /// </summary>
    private string Compose(string template, ResultError error)
    {
        var text = new StringBuilder(template.Length);
        var rest = 0;

        while (rest < template.Length)
        {
            var opening = template.IndexOf('{', rest);
            if (opening < 0)
            {
                text.Append(template, rest, template.Length - rest);
                break;
            }

            var closing = template.IndexOf('}', opening + 1);
            if (closing < 0)
            {
                // A '{' with no later '}' is kept as written, along with all text after it.
                text.Append(template, rest, template.Length - rest);
                break;
            }

            text.Append(template, rest, opening - rest);

            // The name is everything up to the first '}', so "{a{b}" looks up "a{b"; braces cannot
            // be escaped.
            var name = template[(opening + 1)..closing];
            // Only an absent argument shows the general text; a present but null value is
            // substituted as empty text.
            if (error.Arguments is null || !error.Arguments.TryGetValue(name, out var value))
            {
                // The text needs an argument the failure does not carry: the general text is
                // shown rather than a placeholder left in prose.
                logger.LogError(
                    "The interface text for failure code {FailureCode} needs the argument {ArgumentName}, which the failure does not carry. The general failure text was shown instead.",
                    error.Code, name);
                return GeneralText;
            }

            text.Append(Format(value));

            // For example, "Up to {Count} files" with Count = 3 gives "Up to 3 files".
            rest = closing + 1;
        }

        return text.ToString();
    }

    private static string Format(object? value) => value switch
    {
        null => string.Empty,
        // Numbers and dates are formatted for the language being shown in.
        IFormattable formattable => formattable.ToString(null, CultureInfo.CurrentCulture),
        _ => value.ToString() ?? string.Empty
    };
}
