namespace Misadex.Application.FormattedText;

/// <summary>A hyperlink found in a piece of text.</summary>
/// <param name="Start">The index in the text where the link begins.</param>
/// <param name="Length">The length of the link text, in characters; never zero.</param>
/// <param name="Href">The address the link opens.</param>
/// <param name="Words">
/// The accessible name to give a screen reader, when the visible text reads
/// differently from the link.  Absent when the visible text says all there
/// is to say.
/// </param>
/// <param name="OpensInNewTab">Whether the link opens a second browsing context when clicked.</param>
public sealed record TextLink(
	int Start,
	int Length,
	string Href,
	string? Words = null,
	bool OpensInNewTab = false);

/// <summary>Finds the hyperlinks in a piece of text.</summary>
/// <param name="text">The text to search; will not be null.</param>
/// <returns>The links found, in the order they appear, none overlapping.</returns>
public delegate IReadOnlyList<TextLink> TextLinker(string text);
