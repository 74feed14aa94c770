using System.Globalization;
using System.Text.RegularExpressions;

namespace Misadex.Application.FormattedText;

/// <summary>Whether a colour declaration adds nothing but the author's preference.</summary>
/// <remarks>
/// Document text carries a colour a browser fills in when it draws a style
/// sheet-defined element: heading text, list markers, table separators,
/// preformatted code.  An inline colour almost always fails somewhere
/// &#8212; in another theme, in forced-colours mode, or simply by being dark
/// or light on a background no longer in use.  A colour that is black,
/// white, transparent or a grey near either end is none of those visibly and
/// carries no intent.  Anything that names a hue is the author's choice and is kept.
/// </remarks>
internal static partial class NeutralColour {
	/// <summary>How far the strongest and weakest channel may sit apart before a colour names a hue.</summary>
	internal const int GreyChroma = 16;

	/// <summary>The deepest foreground lightness, as a fraction, that shows on a near-white background.</summary>
	internal const double DarkTextLightness = 0.31;

	/// <summary>The lightest foreground lightness, as a fraction, that shows on a near-black background.</summary>
	internal const double LightTextLightness = 0.85;

	/// <summary>The lightest background lightness, as a fraction, that shows behind dark text.</summary>
	internal const double LightBackgroundLightness = 0.85;

	/// <summary>The darkest background lightness, as a fraction, that shows behind light text.</summary>
	internal const double DarkBackgroundLightness = 0.46;

	internal static bool IsNeutralText(string value) {
		if (Read(value) is not { } colour) return false;
		// Full transparency is neutral whatever the channels; otherwise only a grey at either end
		// counts, so #333 (0.2) is dropped and #777 (about 0.47) is kept.
		return colour.Alpha is 0 || (colour.IsGrey && (colour.Lightness <= DarkTextLightness || colour.Lightness >= LightTextLightness));
	}

	internal static bool IsNeutralBackground(string value) {
		if (Read(value) is not { } colour) return false;
		// Backgrounds take the opposite ends to text: 0.85 and above, or 0.46 and below.
		return colour.Alpha is 0 || (colour.IsGrey && (colour.Lightness >= LightBackgroundLightness || colour.Lightness <= DarkBackgroundLightness));
	}

	private static Colour? Read(string value) {
		string text = value.Trim().ToLowerInvariant();

		switch (text) {
			case "black":
				return new Colour(0, 0, 0, 1);
			case "white":
				return new Colour(255, 255, 255, 1);
			case "transparent":
				return new Colour(0, 0, 0, 0);
		}

		if (Hex().Match(text) is { Success: true } hex) {
			string digits = hex.Groups[1].Value;
			// Short forms double each digit: "#f0a" becomes "ff00aa", and four digits become eight
			// with alpha.
			if (digits.Length is 3 or 4) digits = string.Concat(digits.Select(digit => new string(digit, 2)));

			int red = Convert.ToInt32(digits[..2], 16);
			int green = Convert.ToInt32(digits.Substring(2, 2), 16);
			int blue = Convert.ToInt32(digits.Substring(4, 2), 16);
			double alpha = digits.Length is 8 ? Convert.ToInt32(digits.Substring(6, 2), 16) / 255.0 : 1;
			return new Colour(red, green, blue, alpha);
		}

		if (Functional().Match(text) is { Success: true } functional) {
			string[] parts = functional.Groups[1].Value.Split([',', ' ', '/'], StringSplitOptions.RemoveEmptyEntries);
			// Only the alpha may be a percentage; "rgb(50%, 0, 0)" fails here, and any colour not
			// read is treated as a choice and kept.
			if (parts.Length is 3 or 4 && parts.Take(3).All(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) && (parts.Length is 3 || double.TryParse(parts[3].EndsWith('%') ? parts[3][..^1] : parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out _))) {
				int[] channels = parts.Take(3).Select(part => (int) Math.Round(double.Parse(part, CultureInfo.InvariantCulture))).ToArray();
				double alpha = 1;
				if (parts.Length is 4)
					alpha = parts[3].EndsWith('%') ? double.Parse(parts[3][..^1], CultureInfo.InvariantCulture) / 100 : double.Parse(parts[3], CultureInfo.InvariantCulture);
				return new Colour(channels[0], channels[1], channels[2], alpha);
			}
		}

		return null;
	}

	[GeneratedRegex(@"^#([0-9a-f]{3,4}|[0-9a-f]{6}|[0-9a-f]{8})$", RegexOptions.CultureInvariant)]
	private static partial Regex Hex();

	[GeneratedRegex(@"^rgba?\(([^)]*)\)$", RegexOptions.CultureInvariant)]
	private static partial Regex Functional();

	private readonly record struct Colour(int Red, int Green, int Blue, double Alpha) {
		/// <summary>
		/// The channel spread decides greyness: (40, 50, 56) spreads 16 and is grey; (40, 50, 57)
		/// spreads 17 and names a hue.
		/// </summary>
		public bool IsGrey => Math.Max(Red, Math.Max(Green, Blue)) - Math.Min(Red, Math.Min(Green, Blue)) <= GreyChroma;
		/// <summary>
		/// This is HSL lightness, the mean of the strongest and weakest channel: #333 gives (51 +
		/// 51) / 2 / 255 = 0.2.
		/// </summary>
		public double Lightness => (Math.Max(Red, Math.Max(Green, Blue)) + Math.Min(Red, Math.Min(Green, Blue))) / 2.0 / 255;
	}
}
