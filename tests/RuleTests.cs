/*
 * Table-driven checks of Calc.TryEval, Units.TryConvert and Matcher.Score. They pin exact values
 * and the relative order of match kinds that ranking rests on.
 */
using Summon.Core;
using Xunit;

namespace Summon.Tests;

/// <summary>The calculator, the unit table and the matcher that every query rests on.</summary>
public class RuleTests
{
    /// <summary>
    /// A percent is taken of the left operand, so 200+10% is 200 plus 20. A comma in thousands
    /// position is dropped, and a trailing = is ignored. ^ groups from the right: 3^2 is 9, then
    /// 2^9 is 512.
    /// </summary>
    [Theory]
    [InlineData("200+10%", 220)]
    [InlineData("200-10%", 180)]
    [InlineData("1,000*2", 2000)]
    [InlineData("2+2=", 4)]
    [InlineData("2^3^2", 512)]
    public void Calc_evaluates(string text, double value) => Assert.Equal(value, Calc.TryEval(text));

    /// <summary>
    /// A bare or parenthesised number gives null, so a plain number is not shown as an answer. So
    /// do a square root with no real result and a comma outside thousands position.
    /// </summary>
    [Theory]
    [InlineData("2025")]
    [InlineData("(5)")]
    [InlineData("hello")]
    [InlineData("sqrt(-1)")]
    [InlineData("1,2+3")]
    [InlineData("round(1234, -2)")]
    public void Calc_refuses(string text) => Assert.Null(Calc.TryEval(text));

    /// <summary>
    /// Units in a row add up: 5 ft 3 in is 63 inches, and times 2.54 that gives 160.02 cm.
    /// </summary>
    [Theory]
    [InlineData("212 F to C", 100)]
    [InlineData("5 ft 3 in to cm", 160.02)]
    [InlineData("3 feet to meters", 0.9144)]
    [InlineData("1 kWh in kJ", 3600)]
    public void Units_convert(string text, double value) => Assert.Equal(value, Units.TryConvert(text)!.Value.Value, 9);

    /// <summary>
    /// Length and time share no dimension, and two temperatures are not added the way feet and
    /// inches are.
    /// </summary>
    [Theory]
    [InlineData("1 m to s")]
    [InlineData("log in to site")]
    [InlineData("20 C 5 F to K")]
    public void Units_decline(string text) => Assert.Null(Units.TryConvert(text));

    /// <summary>
    /// Builds a prepared item with the given name and keywords and scores one query against it.
    /// </summary>
    static int Score(string query, string name, bool typos = false, string keywords = "")
        => Matcher.Score(new Matcher.Query(query), new Item { Name = name, Keywords = keywords }.Prep(), typos);

    [Fact]
    public void Matcher_ranks_exact_prefix_word_initials_and_fuzzy_in_that_order()
    {
        int exact = Score("notepad", "Notepad"), prefix = Score("note", "Notepad"), word = Score("pad", "Note Pad");
        int initials = Score("wxm", "Windows XP Mode"), fuzzy = Score("ntpd", "Notepad");
        // An exact name scores 1000 and a prefix 897. The other kinds only need to fall in order,
        // with initials at least Matcher.Strong and fuzzy below 560.
        Assert.Equal((1000, 897), (exact, prefix));
        Assert.True(prefix > word && word > initials && initials >= Matcher.Strong);
        Assert.InRange(fuzzy, 1, 559);
        // A longer gap between the first and last matched characters scores lower.
        Assert.True(Score("nd", "Notepad") < Score("np", "Notepad"));
    }

    [Fact]
    public void Matcher_fuzzy_needs_a_word_start_and_the_characters_in_order()
    {
        // "otp" starts mid-word and "ntdp" takes its letters out of order, so both score 0, while
        // "pdt" hits word starts.
        Assert.Equal(0, Score("otp", "Notepad"));
        Assert.Equal(0, Score("ntdp", "Notepad"));
        Assert.True(Score("pdt", "Note Pad Tool") > 0);
    }

    [Fact]
    public void Matcher_allows_a_typo_only_when_asked()
    {
        Assert.Equal(0, Score("notpead", "Notepad"));
        // "notpead" swaps two letters of "notepad". It scores 0 unless typos are allowed, and 460
        // when they are.
        Assert.Equal(460, Score("notpead", "Notepad", typos: true));
    }

    [Fact]
    public void Matcher_keyword_start_and_phrase_against_words()
    {
        // The start of a keyword scores 560, and text inside a keyword scores 400.
        Assert.Equal(560, Score("scr", "Lock", keywords: "lock screen"));
        Assert.Equal(400, Score("creen", "Lock", keywords: "lock screen"));
        var phrase = Score("note pad", "Note Pad");
        // Words out of order still match, but below the same words typed as the phrase.
        var words = Score("pad note", "Note Pad");
        Assert.Equal(1000, phrase);
        Assert.InRange(words, 1, phrase - 1);
        Assert.Equal(0, Score("   ", "Note Pad"));
    }
}
