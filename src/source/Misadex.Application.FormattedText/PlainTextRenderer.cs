using AngleSharp.Dom;

namespace Misadex.Application.FormattedText;

/// <summary>Plain-text rendering of a formatted-text fragment.</summary>
public static class FormattedTextTo {
	/// <summary>
	/// Renders an HTML fragment as the plain text it holds.  Blocks become
	/// lines, list items are marked, breaks and image alternatives are
	/// honoured, table rows are set down as cells separated by <c>|</c>, and
	/// runs of white space collapse to single spaces.  The input is cleaned
	/// to the allowed set first, so a forbidden element contributes nothing.
	/// </summary>
	/// <param name="html">The fragment, or absent content.</param>
	/// <returns>The plain text; the empty string for absent content.</returns>
	public static string PlainText(string html) {
		return PlainText(html, FormattedTextSanitiser.Default);
	}

	/// <summary>
	/// Renders an HTML fragment as the plain text it holds, cleaning it with
	/// the given sanitiser.  See <see cref="PlainText(string)"/>.
	/// </summary>
	/// <param name="html">The fragment, or absent content.</param>
	/// <param name="sanitiser">The sanitiser to clean the fragment with.</param>
	/// <returns>The plain text; the empty string for absent content.</returns>
	public static string PlainText(string? html, FormattedTextSanitiser sanitiser) {
		ArgumentNullException.ThrowIfNull(sanitiser);
		if (string.IsNullOrWhiteSpace(html)) return string.Empty;

		PlainTextWriter writer = new();
		writer.Children(sanitiser.SanitisedBody(html));
		return writer.Text();
	}

	private sealed class PlainTextWriter {
		private const string CellSeparator = " | ";

		private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase) {
			"p", "div", "h1", "h2", "h3", "h4", "h5", "h6",
			"blockquote", "pre",
			"table", "thead", "tbody", "tfoot", "caption",
			"ul", "ol",
			"hr",
		};

		private static readonly HashSet<string> BlankWhenEmpty = new(StringComparer.OrdinalIgnoreCase) {
			"p", "div", "h1", "h2", "h3", "h4", "h5", "h6",
		};

		private readonly System.Text.StringBuilder output = new();
		private readonly List<ListLevel> lists = [];
		private string indent = string.Empty;
		private string? pendingMark;
		private bool lineStarted;
		private int cellDepth;
		private int preDepth;

		public string Text() {
			// Non-breaking spaces become plain spaces here so the trim below removes them at line
			// ends.
			IEnumerable<string> lines = output.ToString()
				.Replace('\u00A0', ' ')
				.Split('\n')
				.Select(static line => line.TrimEnd());

			List<string> collapsed = [];
			foreach (string line in lines) {
				// Runs of blank lines shrink to one and leading blanks go; "a\n\n\n\nb" becomes
				// "a\n\nb".
				if (line.Length == 0 && (collapsed.Count == 0 || collapsed[^1].Length == 0)) continue;
				collapsed.Add(line);
			}

			while (collapsed.Count > 0 && collapsed[^1].Length == 0) collapsed.RemoveAt(collapsed.Count - 1);
			return string.Join('\n', collapsed);
		}

		public void Children(INode node) {
			foreach (INode child in node.ChildNodes) {
				switch (child) {
					case IText text:
						Words(text.Data);
						break;
					case IElement element:
						Element(element);
						break;
				}
			}
		}

		private void Element(IElement element) {
			string name = element.LocalName;

			switch (name) {
				case "br":
					LineBreak();
					return;
				case "img":
					// An image is not text: its alternative is what survives.
					string? alternative = element.GetAttribute("alt");
					if (alternative is { Length: > 0 }) Words(alternative);
					return;
				case "li":
					ListItem(element);
					return;
				case "tr":
					Row(element);
					return;
				case "td":
				case "th":
					Cell(element);
					return;
			}

			if (Blocks.Contains(name)) {
				// A block starts and ends its own line; EndLine writes nothing when no line is
				// open, so nested blocks add no blank lines.
				EndLine();
				int before = output.Length;
				bool isList = name is "ul" or "ol";
				if (isList) lists.Add(new ListLevel(name == "ol", StartOf(element)));
				if (name == "pre") preDepth++;
				Children(element);
				if (name == "pre") preDepth--;
				if (isList) lists.RemoveAt(lists.Count - 1);

				// An empty paragraph still stands where it stood on the page.
				if (output.Length == before && BlankWhenEmpty.Contains(name) && cellDepth == 0 && element.QuerySelector("img") is null) output.Append('\n');

				EndLine();
				return;
			}

			Children(element);
		}

		private void ListItem(IElement item) {
			EndLine();
			ListLevel? list = lists.Count > 0 ? lists[^1] : null;
			// Numbering follows the innermost list and counts on from its start attribute, so <ol
			// start="3"> gives "3. " then "4. "; an item outside any list gets "- ".
			string marker = list is { Numbered: true } ? $"{list.Next++}. " : "- ";

			string outer = indent;
			pendingMark = outer + marker;
			// Continuation lines line up under the item's text: "- " indents by two spaces, "10. "
			// by four.
			indent = outer + new string(' ', marker.Length);
			Children(item);
			// Cleared so that an item that wrote nothing leaves no marker behind for the line
			// after it.
			pendingMark = null;
			indent = outer;

			EndLine();
		}

		private void Row(IElement row) {
			EndLine();

			bool first = true;
			// Only direct td and th children become cells; anything else in the row is skipped.
			foreach (IElement cell in row.Children.Where(static c => c.LocalName is "td" or "th")) {
				if (!first) {
					// A cell's trailing space must not stand before the separator.
					while (lineStarted && output.Length > 0 && output[^1] == ' ') output.Length--;
					Raw(CellSeparator);
				}
				first = false;
				Cell(cell);
			}

			EndLine();
		}

		private void Cell(IElement cell) {
			// While inside a cell, line ends and breaks become spaces, so a whole row stays on one
			// line.
			cellDepth++;
			Children(cell);
			cellDepth--;
		}

		private void EndLine() {
			if (cellDepth > 0) {
				Space();
				return;
			}

			if (lineStarted) {
				output.Append('\n');
				lineStarted = false;
			}
		}

		private void LineBreak() {
			if (cellDepth > 0) {
				Space();
				return;
			}

			// Unlike EndLine, a break writes a newline even on an empty line, so two breaks leave
			// a blank line.
			output.Append('\n');
			lineStarted = false;
		}

		private void Space() {
			if (lineStarted && output.Length > 0 && output[^1] != ' ') output.Append(' ');
		}

		private void Words(string text) {
			if (preDepth > 0) {
				// Preformatted text keeps its lines and its spacing.
				string[] lines = text.ReplaceLineEndings("\n").Split('\n');
				for (int i = 0; i < lines.Length; i++) {
					if (i > 0) LineBreak();
					if (lines[i].Length > 0) Raw(lines[i]);
				}
				return;
			}

			string collapsed = Collapsed(text);
			// A space is never written at a line start or after another space: "a " followed by "
			// b" gives "a b".
			if (!lineStarted || (output.Length > 0 && output[^1] == ' ')) collapsed = collapsed.TrimStart(' ');
			if (collapsed.Length > 0) Raw(collapsed);
		}

		private void Raw(string text) {
			if (!lineStarted) {
				output.Append(pendingMark ?? indent);
				pendingMark = null;
				lineStarted = true;
			}

			output.Append(text);
		}

		private static string Collapsed(string text) {
			System.Text.StringBuilder builder = new(text.Length);
			bool space = false;
			foreach (char character in text) {
				// Only these five characters collapse; a non-breaking space survives collapsing
				// and becomes a plain space only in Text.
				bool isSpace = character is ' ' or '\t' or '\n' or '\r' or '\f';
				if (isSpace) {
					if (!space) builder.Append(' ');
					space = true;
				} else {
					builder.Append(character);
					space = false;
				}
			}

			return builder.ToString();
		}

		private static int StartOf(IElement list) {
			return int.TryParse(list.GetAttribute("start"), out int start) ? start : 1;
		}

		private sealed class ListLevel {
			public ListLevel(bool numbered, int next) {
				Numbered = numbered;
				Next = next;
			}

			public bool Numbered { get; }
			public int Next { get; set; }
		}
	}
}
