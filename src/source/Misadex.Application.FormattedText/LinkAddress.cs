namespace Misadex.Application.FormattedText;

/// <summary>Whether a hyperlink address may be offered.</summary>
/// <remarks>
/// The formatted-text editor takes link URIs from its users, and the result
/// is stored and shown to other people.  This decides which addresses are
/// allowed:
/// <list type="bullet">
/// <item><description>A scheme, when one is written, must be on a small
/// list; <c>javascript:</c>, <c>data:</c> and anything else cannot be named
/// and are refused.</description></item>
/// <item><description>A scheme-less reference that is plainly local &#8212;
/// <c>#top</c>, <c>/report</c>, <c>?page=2</c> &#8212; is allowed.</description></item>
/// <item><description>Protocol-relative addresses (<c>//host/page</c>) are
/// refused: they are a scheme-less reference that leaves this site behind,
/// which is exactly the case the rule above must not let through.</description></item>
/// </list>
/// </remarks>
public static class LinkAddress {
	/// <summary>The schemes an address may carry.</summary>
	public static IReadOnlySet<string> SafeSchemes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
		"http",
		"https",
		"mailto",
		"tel",
	};

	/// <summary>
	/// Whether the address may be offered.  See the class summary.
	/// </summary>
	/// <param name="href">The address as typed, or absent.</param>
	/// <returns><c>true</c> when the address may be used.</returns>
	public static bool IsSafe(string? href) {
		return IsSafe(href, SafeSchemes);
	}

	/// <summary>
	/// Whether the address may be offered, with the given scheme list.
	/// See the class summary.
	/// </summary>
	/// <param name="href">The address as typed, or absent.</param>
	/// <param name="schemes">The permitted schemes.</param>
	/// <returns><c>true</c> when the address may be used.</returns>
	public static bool IsSafe(string? href, IReadOnlySet<string> schemes) {
		ArgumentNullException.ThrowIfNull(schemes);
		// Browsers drop tabs and newlines inside an address, so a split name such as "java", a
		// tab, then "script:" could still act as a scheme; any such character refuses the whole
		// address.
		if (string.IsNullOrEmpty(href) || href.Any(character => char.IsWhiteSpace(character) || char.IsControl(character))) return false;
		// A browser reads a backslash as a slash, so "/\host" and "\\host" leave this site just as
		// "//host" does.
		if (href.StartsWith("//", StringComparison.Ordinal) || href.StartsWith("/\\", StringComparison.Ordinal) || href.StartsWith('\\')) return false;

		// A fragment, a query or a path is a reference to somewhere on this site.
		if (href[0] is '#' or '/' or '?') return true;

		int colon = href.IndexOf(':');
		int boundary = href.IndexOfAny(['/', '?', '#']);
		// A colon after the first slash, "?" or "#" does not end a scheme, so "docs/a:b" (slash at
		// 4, colon at 6) is a local path; an address with no colon is local too.
		if (colon < 0 || (boundary >= 0 && boundary < colon)) return true;

		string scheme = href[..colon];
		if (!schemes.Contains(scheme)) return false;
		return Uri.TryCreate(href, UriKind.Absolute, out _);
	}
}
