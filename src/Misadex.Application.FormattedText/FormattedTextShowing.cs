namespace Misadex.Application.FormattedText;

/// <summary>How cleaned text will be shown.</summary>
public sealed record FormattedTextShowing
{
    /// <summary>The custom property a text colour becomes when it is handed to the stylesheet.</summary>
    public const string InkProperty = "--formatted-text-ink";

    /// <summary>The custom property a background colour becomes.</summary>
    public const string MarkProperty = "--formatted-text-mark";

    /// <summary>Finds the pieces of text to turn into links, or none.</summary>
    public TextLinker? Links { get; init; }

    /// <summary>The mark added to links that open in a new tab, or none.</summary>
    public NewTabMark? NewTabMark { get; init; }

    /// <summary>
    /// Whether a surviving colour becomes <see cref="InkProperty"/> and <see cref="MarkProperty"/> rather than
    /// an inline declaration, for text a container's stylesheet is already styling.
    /// </summary>
    public bool ColoursAsProperties { get; init; }
}

/// <summary>The glyph class, words class and words added to a link that opens in a new tab.</summary>
public sealed record NewTabMark(string GlyphClass, string WordsClass, string Words);
