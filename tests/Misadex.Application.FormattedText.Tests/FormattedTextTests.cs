/*
 * Tests that run FormattedTextSanitiser, FormattedTextTo.PlainText and LinkAddress.IsSafe on whole
 * inputs and compare exact output strings. Most facts use the shared default sanitiser. Others
 * build one from FormattedTextRules.Default with a single property replaced through a `with` copy,
 * so every other bound stays at its default. The expected strings fix attribute order, the rgba
 * form colours are written back in, and which text survives when its element is dropped.
 */
namespace Misadex.Application.FormattedText.Tests;

/// <summary>Each job of the library as a caller makes it, then the rules those jobs rest on.</summary>
public class FormattedTextTests
{
    /// <summary>
    /// The attributes a link opened in a new tab gains; assertions concatenate this so they also
    /// fix the attributes' order and spacing.
    /// </summary>
    private const string NewTab = " target=\"_blank\" rel=\"noopener noreferrer\"";

    /// <summary>
    /// Facts that need other bounds build their own sanitiser rather than changing this one.
    /// </summary>
    private static readonly FormattedTextSanitiser Sanitiser = FormattedTextSanitiser.Default;

    [Fact]
    public void Sanitise_drops_what_is_not_allowed_and_keeps_the_words()
    {
        // The script loses its content, the blink element is unwrapped to its text, onclick is
        // dropped, and the font colour becomes a span style.
        string html = "<p>Hi<script>alert(1)</script> <blink>there</blink> <b onclick=\"steal()\">bold</b> <font color=\"red\">red</font></p>";

        Assert.Equal("<p>Hi there <b>bold</b> <span style=\"color: rgba(255, 0, 0, 1)\">red</span></p>", Sanitiser.Sanitise(html));
        // Input that is only whitespace gives an empty string.
        Assert.Equal(string.Empty, Sanitiser.Sanitise(" \n "));
    }

    [Fact]
    public void Sanitise_keeps_safe_links_and_small_data_pictures_only()
    {
        // The expected output shows the javascript and the protocol-relative links reduced to
        // their text, the https link kept, the small png data picture kept, and both the https
        // picture and the svg data picture dropped.
        string html = "<a href=\"javascript:alert(1)\">bad</a> <a href=\"//elsewhere/page\">far</a> <a href=\"https://example.org/a\">ok</a>"
            + "<img src=\"data:image/png;base64,iVBORw0KGgo=\" alt=\"dot\"><img src=\"https://example.org/x.png\"><img src=\"data:image/svg+xml;base64,PHN2Zz4=\">";

        Assert.Equal(
            "bad far <a href=\"https://example.org/a\"" + NewTab + ">ok</a><img src=\"data:image/png;base64,iVBORw0KGgo=\" alt=\"dot\">",
            Sanitiser.Sanitise(html));
    }

    [Fact]
    public void Sanitise_with_a_linker_links_the_pieces_it_names()
    {
        // The linker finds the first place each piece occurs and sets OpensInNewTab per piece, so
        // only the "#12" link gets the new-tab attributes.
        TextLinker linker = text => new[] { ("#12", "/issues/12", true), ("docs", "https://example.org/docs", false), ("trap", "javascript:alert(1)", false) }
            .Where(piece => text.Contains(piece.Item1, StringComparison.Ordinal))
            .Select(piece => new TextLink(text.IndexOf(piece.Item1, StringComparison.Ordinal), piece.Item1.Length, piece.Item2, OpensInNewTab: piece.Item3))
            .ToList();

        // The "trap" piece stays text because its address fails the scheme check, and the "#12"
        // already inside a link is not linked again.
        Assert.Equal(
            "<p>See <a href=\"/issues/12\"" + NewTab + ">#12</a>, the <a href=\"https://example.org/docs\">docs</a> and the trap. <a href=\"/x\"" + NewTab + ">Not #12</a></p>",
            Sanitiser.Sanitise("<p>See #12, the docs and the trap. <a href=\"/x\">Not #12</a></p>", linker));
    }

    [Fact]
    public void SanitiseForShowing_marks_new_tab_links_and_hands_colours_to_the_stylesheet()
    {
        // ColoursAsProperties moves color to --formatted-text-ink and background-color to
        // --formatted-text-mark, leaving other properties as they were.
        FormattedTextShowing showing = new() { NewTabMark = new NewTabMark("icon-new-tab", "visually-hidden", "opens in a new tab"), ColoursAsProperties = true };
        string html = "<a href=\"https://example.org\">site</a> <span style=\"color: red; background-color: yellow; font-weight: bold\">note</span>";

        Assert.Equal(
            "<a href=\"https://example.org\"" + NewTab + ">site<i class=\"icon-new-tab\" aria-hidden=\"true\"></i><span class=\"visually-hidden\"> (opens in a new tab)</span></a> "
            + "<span style=\"--formatted-text-ink: rgba(255, 0, 0, 1); --formatted-text-mark: rgba(255, 255, 0, 1); font-weight: bold\">note</span>",
            Sanitiser.SanitiseForShowing(html, showing));
    }

    [Fact]
    public void A_callers_own_rules_bound_what_survives()
    {
        // Only Schemes is replaced, so the mailto link is unwrapped to its text while the default
        // keeps it.
        FormattedTextSanitiser webOnly = new(FormattedTextRules.Default with { Schemes = new HashSet<string> { "https" } });
        string html = "<a href=\"mailto:someone@example.org\">write</a> <a href=\"https://example.org\">site</a>";

        Assert.Contains("mailto:", Sanitiser.Sanitise(html));
        Assert.Equal("write <a href=\"https://example.org\"" + NewTab + ">site</a>", webOnly.Sanitise(html));
    }

    [Fact]
    public void PlainText_sets_blocks_lists_and_tables_down_as_lines()
    {
        // Spaces in the paragraph collapse, numbering starts at 3, the nested item is indented
        // three spaces with a dash, and cells join with " | ". The pre keeps its spacing, br
        // starts a line, the picture gives its alt text, and the script disappears.
        string html = "<h1>Title</h1><p>One   two</p><ol start=\"3\"><li>a<ul><li>b</li></ul></li><li>c</li></ol>"
            + "<table><tr><td>x</td><td>y</td></tr></table><pre>a   b\n  c</pre><p>l1<br>l2 <img src=\"data:image/png;base64,AAAA\" alt=\"pic\"></p><script>bad()</script>";

        Assert.Equal("Title\nOne two\n3. a\n   - b\n4. c\nx | y\na   b\n  c\nl1\nl2 pic", FormattedTextTo.PlainText(html));
        Assert.Equal(string.Empty, FormattedTextTo.PlainText(""));
    }

    [Fact]
    public void IsSafe_allows_listed_schemes_and_local_references_only()
    {
        Assert.All(new[] { "https://example.org", "mailto:someone@example.org", "#top", "/report", "?page=2" }, href => Assert.True(LinkAddress.IsSafe(href), href));
        // A space inside the address or an empty address fails as well.
        Assert.All(new[] { "javascript:alert(1)", "data:text/html,x", "//host/page", "https://example.org/a b", "" }, href => Assert.False(LinkAddress.IsSafe(href), href));
    }

    [Fact]
    public void Neutral_colours_are_stripped_and_the_rest_kept()
    {
        // Black, near-white, a dark grey with alpha, a dark rgb, zero alpha, transparent and white
        // all count as neutral in both properties.
        foreach (string neutral in new[] { "#000", "#eeeeee", "#11111180", "rgb(20, 20, 20)", "rgba(255, 0, 0, 0)", "transparent", "white" })
        {
            Assert.Equal("t", Sanitiser.Sanitise($"<span style=\"color: {neutral}; background-color: {neutral}\">t</span>"));
        }

        // A dark grey shows as text but not behind it; a mid grey and a hue show as both.
        Assert.Equal("<span style=\"color: rgba(100, 100, 100, 1)\">t</span>", Sanitiser.Sanitise("<span style=\"color: #646464; background-color: #646464\">t</span>"));
        Assert.Equal(
            "<span style=\"color: rgba(128, 128, 128, 1); background-color: rgba(32, 0, 0, 1)\">t</span>",
            Sanitiser.Sanitise("<span style=\"color: #808080; background-color: #200000\">t</span>"));

        // A colour whose alpha is no number is not neutral, and is kept.
        Assert.Equal("<span style=\"color: rgba(0,0,0,var(--a)\">t</span>", Sanitiser.Sanitise("<span style=\"color: rgba(0,0,0,var(--a)\">t</span>"));
    }

    [Fact]
    public void Attributes_and_styles_keep_only_what_the_rules_allow()
    {
        // Allowing background-image does not keep a url value: the styled span disappears
        // entirely.
        FormattedTextSanitiser pictures = new(FormattedTextRules.Default with { CssProperties = new HashSet<string> { "background-image" } });

        // start is not allowed on li, and position is not in CssProperties.
        Assert.Equal(
            "<ol start=\"3\"><li style=\"text-align: center\">a</li></ol>",
            Sanitiser.Sanitise("<ol start=\"3\"><li start=\"2\" style=\"text-align: center; position: absolute\">a</li></ol>"));
        Assert.Equal("t", pictures.Sanitise("<span style=\"background-image: url(https://example.org/x.png)\">t</span>"));
    }

    [Fact]
    public void A_data_picture_is_kept_up_to_the_size_bound()
    {
        // With a bound of 3, "AAAA" decodes to 3 bytes and is kept, while "AAAAAA==" decodes to 4
        // bytes and is dropped with nothing left.
        FormattedTextSanitiser small = new(FormattedTextRules.Default with { MaxImageBytes = 3 });

        Assert.Equal("<img src=\"data:image/png;base64,AAAA\">", small.Sanitise("<img src=\"data:image/png;base64,AAAA\">"));
        Assert.Equal(string.Empty, small.Sanitise("<img src=\"data:image/png;base64,AAAAAA==\">"));
    }
}
