namespace Misadex.Application.FormattedText;

/// <summary>What may survive in cleaned text.</summary>
public sealed record FormattedTextRules
{
    /// <summary>The rules formatted text is cleaned to unless a caller gives its own.</summary>
    public static FormattedTextRules Default { get; } = new();

    /// <summary>Attributes allowed on every element.</summary>
    public static IReadOnlySet<string> SharedAttributes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "style" };

    /// <summary>The types of a <c>data:</c> picture that are kept.</summary>
    public static IReadOnlySet<string> ImageTypes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "image/png", "image/jpeg", "image/gif", "image/webp",
    };

    /// <summary>Each allowed element, with the attributes allowed on it beside <see cref="SharedAttributes"/>.</summary>
    public IReadOnlyDictionary<string, IReadOnlySet<string>> Elements { get; init; } = WithAttributes(
        ("a", ["href"]), ("img", ["src", "alt"]), ("ol", ["start"]),
        ("p", []), ("div", []), ("h1", []), ("h2", []), ("h3", []), ("h4", []), ("h5", []), ("h6", []),
        ("blockquote", []), ("pre", []), ("table", []), ("thead", []), ("tbody", []), ("tfoot", []), ("caption", []),
        ("ul", []), ("hr", []), ("li", []), ("tr", []), ("td", []), ("th", []), ("br", []), ("span", []),
        ("b", []), ("strong", []), ("i", []), ("em", []), ("u", []), ("s", []), ("sub", []), ("sup", []), ("code", []));

    /// <summary>The CSS properties allowed in a <c>style</c> attribute.</summary>
    public IReadOnlySet<string> CssProperties { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "color", "background-color", "font-weight", "font-style", "text-decoration", "text-align",
    };

    /// <summary>The schemes a link's address may carry.</summary>
    public IReadOnlySet<string> Schemes { get; init; } = LinkAddress.SafeSchemes;

    /// <summary>The largest decoded size, in bytes, of a <c>data:</c> picture that is kept.</summary>
    public long MaxImageBytes { get; init; } = 1024 * 1024;

    /// <summary>
    /// Builds the element table behind Elements. Element names and each element's attribute names
    /// both match regardless of case, so "A" and "a" name the same element.
    /// </summary>
    private static Dictionary<string, IReadOnlySet<string>> WithAttributes(params (string Element, string[] Attributes)[] elements)
    {
        // ToDictionary throws on a repeated key. Under this case-ignoring comparer, names that
        // differ only in case count as repeats, so each element must appear once.
        return elements.ToDictionary(
            element => element.Element,
            element => (IReadOnlySet<string>)new HashSet<string>(element.Attributes, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
    }
}
