using System.Collections.Immutable;
using jalnodor.Core.Utilities;
using jalnodor.Core.Utilities.Validation;

namespace jalnodor.Core.Utilities.Tests;

public class ResultTests
{
    private static Result<int, string> Parse(string text) =>
        int.TryParse(text, out var value) ? value : Result<int, string>.Error($"'{text}' is no number");

    [Fact]
    public void ChainRunsEachStepOnSuccessAndStopsAtTheFirstError()
    {
        var success = Parse("20").Bind(x => Parse("22").Map(y => x + y));
        var failure = Parse("x").Bind(x => Parse("22").Map(y => x + y));

        Assert.Equal(42, success.Either(x => x, _ => -1));
        Assert.Equal("'x' is no number", failure.ForceError());
        Assert.Throws<InvalidOperationException>(() => failure.Force());
        Assert.Equal("'x' is no number", Assert.Throws<InvalidOperationException>(() => failure.Throw()).Message);
        Assert.Equal(7, failure.DefaultValue(7));
        Assert.Equal("E:'x' is no number", failure.MapError(e => "E:" + e).ForceError());
    }

    [Fact]
    public void SequenceStopsEvaluatingAtTheFirstError()
    {
        var evaluated = new List<string>();
        var results = new[] { "1", "x", "3" }.Select(t => { evaluated.Add(t); return Parse(t); });

        Assert.False(results.Sequence().IsSuccess);
        Assert.Equal(new[] { "1", "x" }, evaluated);
        Assert.Equal(new[] { 1, 2, 3 }, new[] { "1", "2", "3" }.Traverse(Parse).Force());
    }

    private static ValidationResult<int, string> Positive(int value) =>
        value > 0 ? value : ValidationResult<int, string>.Error($"{value} is not positive");

    [Fact]
    public void ValidationApplyAndCombineGatherErrorsWhileBindStops()
    {
        Func<int, Func<int, int>> add = x => y => x + y;

        Assert.Equal(5, ValidationResult.Map(add, Positive(2)).Apply(Positive(3)).Force());
        Assert.Equal(new[] { "-1 is not positive", "-2 is not positive" },
            ValidationResult.Map(add, Positive(-1)).Apply(Positive(-2)).Errors);
        Assert.Equal(new[] { "0 is not positive", "-3 is not positive" }, Positive(0).Combine(Positive(-3)).Errors);
        Assert.Equal(3, Positive(1).Combine(Positive(3)).Force());
        Assert.Equal(new[] { "-1 is not positive" }, Positive(-1).Bind(x => Positive(x - 5)).Errors);
        Assert.Equal(new[] { "0 is not positive", "-1 is not positive" }, new[] { 1, 0, -1 }.Select(Positive).Sequence().Errors);
        Assert.Equal(ImmutableList.Create("one error"),
            Positive(-1).Combine(Positive(-2)).MapErrors(_ => ImmutableList.Create("one error")).Errors);
    }
}
