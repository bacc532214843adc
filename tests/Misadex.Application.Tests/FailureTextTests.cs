/*
 * Checks how a failure's code and arguments turn into the words a person reads through
 * IFailureText. The catalogue's words for a code are filled from the error's arguments. A missing
 * argument, or a code the catalogue lacks with no fallback, reads as one general sentence.
 * Fallbacks added with AddFailureTextFallback are asked in the order they were added; one
 * answering null lets the next one answer.
 */
using Misadex.Application.Example;
using Misadex.Application.Failures;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Results;

namespace Misadex.Application.Tests;

public sealed class FailureTextTests
{
    /// <summary>
    /// The text expected whenever the words can't be filled or no words are found.
    /// </summary>
    private const string General = "Something went wrong; nothing was changed.";

    /// <summary>
    /// A business-rule code that the catalogue has no words for.
    /// </summary>
    private static readonly ResultError Unknown = ResultError.BusinessRule("Posters.Faded", "The poster faded.");

    [Fact]
    public void A_failure_reads_in_the_catalogue_s_words_with_its_arguments_put_in()
    {
        var text = new Composed().Get<IFailureText>();

        // The profile argument fills the catalogue's words, so Auditor appears in the sentence
        // asserted below.
        var said = text.TextFor(ResultError.Validation(GrantedAccessFailures.UnknownProfile, "No such profile.", "Profile",
            new Dictionary<string, object?> { ["profile"] = "Auditor" }));

        Assert.Equal("There is no access profile called Auditor.", said);
    }

    [Fact]
    public void A_failure_without_the_argument_its_words_need_or_without_words_reads_as_the_general_text()
    {
        var text = new Composed().Get<IFailureText>();

        // Same code as above but with no arguments: the words can't be filled, so the general text
        // is given instead.
        Assert.Equal(General, text.TextFor(ResultError.Validation(GrantedAccessFailures.UnknownProfile, "No such profile.")));
        Assert.Equal(General, text.TextFor(Unknown));
    }

    [Fact]
    public void A_code_the_catalogue_lacks_is_offered_to_the_fallbacks_in_order()
    {
        var text = new Composed(services => services.AddFailureTextFallback<Silent>().AddFailureTextFallback<Speaking>())
            .Get<IFailureText>();

        // Silent, added first, answers null for Posters.Faded, so Speaking, added second, supplies
        // the text.
        Assert.Equal("Speaking of Posters.Faded", text.TextFor(Unknown));
        // A code the catalogue has is answered from the catalogue, even with Speaking registered,
        // which would otherwise have answered.
        Assert.Equal("You may not do that.", text.TextFor(ResultError.Unauthorized(ExampleHost.NotPermitted, "No.")));
    }

    private sealed class Silent : IFailureTextFallback
    {
        public string? TextFor(ResultError error) => null;
    }

    private sealed class Speaking : IFailureTextFallback
    {
        public string? TextFor(ResultError error) => "Speaking of " + error.Code;
    }
}
