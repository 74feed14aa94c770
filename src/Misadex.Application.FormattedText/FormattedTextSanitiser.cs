/*
 * Cleans untrusted HTML into a fragment whose elements, attributes, CSS properties and addresses
 * are limited by the rules, and then optionally reshapes it for display. The fragment is parsed as
 * a whole document so it lands in the body. Colourful fonts are turned into spans before the
 * HtmlSanitizer pass. Tidy then narrows attributes element by element, because the sanitizer only
 * knows one global attribute list. After that, SanitiseForShowing adds links, then new-tab marks,
 * then colour custom properties, all on the cleaned tree, and serialises only the body's children.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Css.Dom;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using Ganss.Xss;

namespace Misadex.Application.FormattedText;

/// <summary>Cleans rich text the system did not write itself.
/// What survives is bounded by <see cref="Rules"/>.</summary>
public sealed partial class FormattedTextSanitiser
{
    private const string BodyPrefix = "<!DOCTYPE html><html><head></head><body>";

    private readonly HtmlSanitizer sanitizer;

    /// <summary>
    /// A shared instance built with FormattedTextRules.Default.
    /// </summary>
    public static FormattedTextSanitiser Default { get; } = new();

    public FormattedTextSanitiser(FormattedTextRules? rules = null)
    {
        Rules = rules ?? FormattedTextRules.Default;

        // The attribute set is the union over all elements plus the shared ones, so an attribute
        // allowed on one element passes here on any element until Tidy removes it. "data" is added
        // to the schemes only so that data addresses reach Filtered, which then decides them per
        // element.
        HtmlSanitizerOptions options = new()
        {
            AllowedTags = new HashSet<string>(Rules.Elements.Keys, StringComparer.OrdinalIgnoreCase),
            AllowedAttributes = new HashSet<string>(Rules.Elements.Values.SelectMany(attributes => attributes).Concat(FormattedTextRules.SharedAttributes), StringComparer.OrdinalIgnoreCase),
            AllowedCssProperties = new HashSet<string>(Rules.CssProperties, StringComparer.OrdinalIgnoreCase),
            AllowedSchemes = new HashSet<string>(Rules.Schemes.Append("data"), StringComparer.OrdinalIgnoreCase),
            UriAttributes = new HashSet<string>(new[] { "href", "src" }, StringComparer.OrdinalIgnoreCase),
            UriListAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            AllowedAtRules = new HashSet<CssRuleType>(),
            AllowedCssClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            AllowDataAttributes = false,
            AllowCssCustomProperties = false,
        };

        // KeepChildNodes makes a removed tag leave its children in place, which is why the
        // RemovingTag handler below has to clear the content of tags that must vanish entirely.
        sanitizer = new HtmlSanitizer(options)
        {
            KeepChildNodes = true,
            DisallowCssPropertyValue = DisallowedCssValue(),
        };

        sanitizer.RemovingTag += (_, removing) =>
        {
            if (DroppedWithContent.Contains(removing.Tag.LocalName) || DroppedWithContent.Contains(removing.Tag.NodeName))
            {
                // Clearing the text first means the sanitizer has no children left to keep, so the
                // tag disappears together with its content.
                removing.Tag.TextContent = string.Empty;
            }
        };
        // Every href or src the sanitizer checks is decided by Filtered; a null result drops the
        // attribute.
        sanitizer.FilterUrl += (_, filtering) => filtering.SanitizedUrl = Filtered(filtering.Tag, filtering.OriginalUrl);
    }

    public FormattedTextRules Rules { get; }

    /// <summary>Cleans <paramref name="html"/>; an absent or empty value gives empty text.</summary>
    public string Sanitise(string? html) => Sanitise(html, links: null);

    /// <summary>Cleans <paramref name="html"/> and wraps each piece the linker names in a link to its address.</summary>
    public string Sanitise(string? html, TextLinker? links) => SanitiseForShowing(html, new FormattedTextShowing { Links = links });

    /// <summary>Cleans <paramref name="html"/> for the way it will be shown.</summary>
    public string SanitiseForShowing(string? html, FormattedTextShowing showing)
    {
        ArgumentNullException.ThrowIfNull(showing);
        // Whitespace-only input also gives empty text, without parsing anything.
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        IElement body = SanitisedBody(html);
        // New nodes must be created by the document that owns the body, so the helpers receive it.
        IDocument document = body.Owner!;

        if (showing.Links is { } linker)
        {
            AddLinks(document, body, linker);
        }

        // This runs after AddLinks so that generated links opening in a new tab are marked as
        // well. It also marks every sanitised link with an href, since Tidy gives each of those
        // target _blank.
        if (showing.NewTabMark is { } mark)
        {
            AddNewTabMarks(document, body, mark);
        }

        // This runs last and after sanitising, because the custom properties it writes would be
        // rejected by the sanitizer, which disallows them.
        if (showing.ColoursAsProperties)
        {
            HandColoursToTheStylesheet(body);
        }

        StringBuilder output = new();
        // Only the body's children are written, so the wrapper from BodyPrefix never reaches the
        // output.
        foreach (INode node in body.ChildNodes)
        {
            output.Append(node.ToHtml(sanitizer.OutputFormatter));
        }

        return output.ToString();
    }

    internal IElement SanitisedBody(string html)
    {
        IHtmlDocument document = sanitizer.HtmlParserFactory().ParseDocument(BodyPrefix + html);
        // Fonts are converted before sanitising so their colour is judged by the sanitizer as a
        // style declaration, against the CSS property list and the value filter.
        WithFontsAsSpans(document);
        sanitizer.SanitizeDom(document, document.Body!);

        var body = document.Body!;
        // Tidy must follow SanitizeDom because it relies on disallowed tags and addresses already
        // being gone.
        Tidy(body);
        return body;
    }

    /// <summary>A font with a colour becomes a span that carries the colour in its style.</summary>
    private static void WithFontsAsSpans(IDocument document)
    {
        // The list is a snapshot, because each replacement changes the live tree. A font without a
        // colour is left for the sanitizer to judge.
        foreach (IElement font in document.QuerySelectorAll("font").ToList())
        {
            string? colour = font.GetAttribute("color");
            if (string.IsNullOrWhiteSpace(colour))
            {
                continue;
            }

            IElement span = document.CreateElement("span");
            string? style = font.GetAttribute("style");
            // The colour is written first, so a color in the font's own style follows it in the
            // declaration.
            span.SetAttribute("style", string.IsNullOrWhiteSpace(style) ? "color: " + colour.Trim() : "color: " + colour.Trim() + "; " + style);
            while (font.FirstChild is { } child)
            {
                span.AppendChild(child);
            }

            font.Replace(span);
        }
    }

    /// <summary>
    /// Adds an aria-hidden glyph and a words span to the end of each link that opens in a new tab.
    /// </summary>
    private static void AddNewTabMarks(IDocument document, IElement body, NewTabMark mark)
    {
        foreach (IElement anchor in body.QuerySelectorAll("a[target=_blank]").ToList())
        {
            IElement glyph = document.CreateElement("i");
            glyph.SetAttribute("class", mark.GlyphClass);
            glyph.SetAttribute("aria-hidden", "true");

            IElement words = document.CreateElement("span");
            words.SetAttribute("class", mark.WordsClass);
            // With Words "new tab", the link text gains " (new tab)".
            words.TextContent = " (" + mark.Words + ")";

            anchor.AppendChild(glyph);
            anchor.AppendChild(words);
        }
    }

    /// <summary>Moves inline colours into the custom properties the container's stylesheet reads.</summary>
    private void HandColoursToTheStylesheet(IElement body)
    {
        foreach (IElement element in body.QuerySelectorAll("[style]").ToList())
        {
            ICssStyleDeclaration style = element.GetStyle();
            string ink = style.GetPropertyValue("color") ?? string.Empty;
            string mark = style.GetPropertyValue("background-color") ?? string.Empty;
            if (ink.Length == 0 && mark.Length == 0)
            {
                continue;
            }

            style.RemoveProperty("color");
            style.RemoveProperty("background-color");
            List<string> declarations = new();
            if (ink.Length > 0)
            {
                declarations.Add(FormattedTextShowing.InkProperty + ": " + ink);
            }

            if (mark.Length > 0)
            {
                declarations.Add(FormattedTextShowing.MarkProperty + ": " + mark);
            }

            // Whatever declarations remain are kept after the two custom properties.
            if (style.Length > 0)
            {
                declarations.Add(style.ToCss(sanitizer.StyleFormatter));
            }

            element.SetAttribute("style", string.Join("; ", declarations));
        }
    }

    /// <summary>
    /// Tags removed together with everything inside them rather than unwrapped; matched on local or
    /// node name without regard to case.
    /// </summary>
    private static readonly HashSet<string> DroppedWithContent = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "iframe", "object", "embed", "svg", "math", "template", "noscript",
        "title", "textarea", "select", "frame", "frameset", "noembed", "noframes", "xmp", "plaintext", "head",
    };

    /// <summary>
    /// Rejects a CSS value that contains an angle bracket or a url(, expression( or image-set(
    /// call, with any spacing before the parenthesis.
    /// </summary>
    [GeneratedRegex(@"[<>]|url\s*\(|expression\s*\(|image-set\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DisallowedCssValue();

    /// <summary>
    /// Accepts only a base64 data address with an image media type, captured as "type".
    /// </summary>
    [GeneratedRegex("^data:(?<type>image/[a-z0-9.+-]+);base64,", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DataPicture();

    private string? Filtered(IElement element, string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        // A picture is kept only as an embedded data image, never as an external address.
        if (string.Equals(element.LocalName, "img", StringComparison.OrdinalIgnoreCase))
        {
            return IsKeptPicture(url) ? url : null;
        }

        if (string.Equals(element.LocalName, "a", StringComparison.OrdinalIgnoreCase))
        {
            return LinkAddress.IsSafe(url, Rules.Schemes) ? url : null;
        }

        // An address on any element other than img or a is dropped.
        return null;
    }

    private bool IsKeptPicture(string url)
    {
        Match match = DataPicture().Match(url);
        // The media type must also appear in FormattedTextRules.ImageTypes.
        if (!match.Success || !FormattedTextRules.ImageTypes.Contains(match.Groups["type"].Value))
        {
            return false;
        }

        ReadOnlySpan<char> encoded = url.AsSpan(match.Length).Trim();
        int padding = encoded.EndsWith("==") ? 2 : encoded.EndsWith("=") ? 1 : 0;
        // The decoded size is length × 3 / 4 minus padding; 8 characters ending "==" give 8*3/4-2
        // = 4 bytes. Long arithmetic keeps a huge payload from overflowing before the comparison
        // with MaxImageBytes.
        return encoded.Length * 3L / 4L - padding <= Rules.MaxImageBytes;
    }

    private void Tidy(IElement body)
    {
        foreach (IElement element in body.QuerySelectorAll("*").ToList())
        {
            string name = element.LocalName;
            // Elements not named in the rules are skipped here.
            if (!Rules.Elements.TryGetValue(name, out IReadOnlySet<string>? attributes))
            {
                continue;
            }

            foreach (IAttr attribute in element.Attributes.ToList())
            {
                // Here each element keeps only its own listed attributes and the shared ones.
                if (!attributes.Contains(attribute.Name) && !FormattedTextRules.SharedAttributes.Contains(attribute.Name))
                {
                    element.RemoveAttribute(attribute.Name);
                }
            }

            WithoutNeutralColours(element);

            // An img whose src was dropped by Filtered is removed, since it would show nothing.
            if (name == "img" && !element.HasAttribute("src"))
            {
                element.Remove();
            }
            else if (name == "a")
            {
                if (element.HasAttribute("href"))
                {
                    // Every surviving link is forced to open in a new tab without an opener or
                    // referrer; a link whose href was dropped becomes plain content.
                    element.SetAttribute("target", "_blank");
                    element.SetAttribute("rel", "noopener noreferrer");
                }
                else
                {
                    Unwrap(element);
                }
            }
            else if (name == "span" && element.Attributes.Length == 0)
            {
                Unwrap(element);
            }
        }
    }

    /// <summary>
    /// Strips a text or background colour that <see cref="NeutralColour"/> calls neutral, and drops a style
    /// left empty.
    /// </summary>
    private void WithoutNeutralColours(IElement element)
    {
        if (element.GetAttribute("style") is null)
        {
            return;
        }

        ICssStyleDeclaration style = element.GetStyle();
        bool stripped = false;
        string? ink = style.GetPropertyValue("color");
        if (ink is { Length: > 0 } && NeutralColour.IsNeutralText(ink))
        {
            style.RemoveProperty("color");
            stripped = true;
        }

        string? mark = style.GetPropertyValue("background-color");
        if (mark is { Length: > 0 } && NeutralColour.IsNeutralBackground(mark))
        {
            style.RemoveProperty("background-color");
            stripped = true;
        }

        // A style emptied here is removed rather than left as an empty attribute.
        if (style.Length == 0)
        {
            element.RemoveAttribute("style");
        }
        else if (stripped)
        {
            // The attribute is rewritten from the declaration only when something was stripped.
            element.SetAttribute("style", style.ToCss(sanitizer.StyleFormatter));
        }
    }

    /// <summary>
    /// Wraps each piece of a text node that the linker names in a link, one text node at a time. Text
    /// already inside a link is left alone.
    /// </summary>
    private static void AddLinks(IDocument document, IElement body, TextLinker linker)
    {
        List<IText> texts = new();
        // All text nodes are gathered first, because splitting them changes the tree during the
        // walk.
        Collect(body, texts);

        foreach (IText text in texts)
        {
            string content = text.Data;
            // Links outside the text, empty ones and ones whose address LinkAddress rejects are
            // discarded.
            List<TextLink> links = linker(content)
                .Where(link => link.Start >= 0 && link.Length > 0 && link.Start + link.Length <= content.Length && LinkAddress.IsSafe(link.Href))
                .OrderBy(link => link.Start)
                .ToList();
            if (links.Count == 0)
            {
                continue;
            }

            INode? parent = text.Parent;
            int consumed = 0;
            foreach (TextLink link in links)
            {
                // A link that overlaps one already placed is skipped, so the earliest start wins.
                if (link.Start < consumed)
                {
                    continue;
                }

                if (link.Start > consumed)
                {
                    // For "go to x now" with a link at 6 of length 1, this inserts "go to ", then
                    // the anchor "x", and finally " now" before the original node is removed.
                    parent!.InsertBefore(document.CreateTextNode(content[consumed..link.Start]), text);
                }

                IElement anchor = document.CreateElement("a");
                anchor.SetAttribute("href", link.Href);
                if (link.OpensInNewTab)
                {
                    anchor.SetAttribute("target", "_blank");
                    anchor.SetAttribute("rel", "noopener noreferrer");
                }

                // Words, when given, replaces the matched text as the link's caption.
                anchor.TextContent = link.Words ?? content.Substring(link.Start, link.Length);
                parent!.InsertBefore(anchor, text);

                consumed = link.Start + link.Length;
            }

            if (consumed < content.Length)
            {
                parent!.InsertBefore(document.CreateTextNode(content[consumed..]), text);
            }

            text.Remove();
        }
    }

    /// <summary>
    /// Does not descend into anchors, so text that is already linked is never wrapped again.
    /// </summary>
    private static void Collect(INode node, List<IText> texts)
    {
        foreach (INode child in node.ChildNodes)
        {
            if (child is IText text)
            {
                texts.Add(text);
            }
            else if (child is IElement element && !string.Equals(element.LocalName, "a", StringComparison.OrdinalIgnoreCase))
            {
                Collect(element, texts);
            }
        }
    }

    /// <summary>
    /// Moves the children out in order before the element itself, then removes the now-empty
    /// element.
    /// </summary>
    private static void Unwrap(IElement element)
    {
        INode parent = element.Parent!;
        while (element.FirstChild is { } child)
        {
            parent.InsertBefore(child, element);
        }

        element.Remove();
    }
}
