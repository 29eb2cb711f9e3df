using System.Text;
using System.Text.RegularExpressions;

namespace IxveLor.Infrastructure.Logging;

/// <summary>Single source for masking sensitive tokens in log lines and targeted debug dumps.
/// <para>
/// <see cref="Sanitize" /> performs a masking pass over an arbitrary string. It is idempotent on already-masked text,
/// so a caller can pass text that already contains <c>***</c> tokens.
/// </para>
/// </summary>
public static class LogMasking
{
	private const string Mask = "***";

	public static string MaskProductKey(string productKey)
	{
		// Under 8 characters the 4+4 ends would expose the whole key, so it is fully masked.
		if (string.IsNullOrEmpty(productKey) || productKey.Length < 8)
		{
			return Mask;
		}

		return productKey.Substring(0, 4) + Mask + productKey.Substring(productKey.Length - 4);
	}

	public static string MaskFingerprint(string fingerprint)
	{
		if (string.IsNullOrEmpty(fingerprint) || fingerprint.Length < 16)
		{
			// Short fingerprints are returned unmasked.
			return fingerprint;
		}

		return fingerprint.Substring(0, 8) + Mask + fingerprint.Substring(fingerprint.Length - 8);
	}

	/// <summary>Masks an email to its first character of the local part plus the full domain
	/// (<c>j***@example.com</c>). Non-email or empty input yields <c>***</c> / <c>[empty]</c> so the result is
	/// safe to log.</summary>
	public static string MaskEmail(string email)
	{
		if (string.IsNullOrWhiteSpace(email))
		{
			return "[empty]";
		}

		var at = email.IndexOf('@');
		// at <= 0 covers both no "@" and an empty local part.
		if (at <= 0)
		{
			return Mask;
		}

		var local = email.Substring(0, at);
		var domain = email.Substring(at + 1);
		if (local.Length > 1)
		{
			return string.Format("{0}***@{1}", local[0], domain);
		}

		return "***@" + domain;
	}

	public static string MaskId(string id)
	{
		if (string.IsNullOrEmpty(id))
		{
			return id;
		}

		if (id.Length > 8)
		{
			return id.Substring(0, 8) + "...";
		}

		return id;
	}

	/// <summary>
	/// Masks an arbitrary diagnostic string, idempotent on already-redacted runs. Product keys and e-mail addresses are replaced,
	/// auth-bearing URL parameters are redacted through <see cref="RedactUrl" />, and Basic/Bearer tokens are masked.
	/// </summary>
	public static string Sanitize(string line)
	{
		if (string.IsNullOrEmpty(line))
		{
			return line ?? string.Empty;
		}

		// Product keys are replaced before e-mails and URLs so a key inside a URL is already
		// masked when RedactUrl runs.
		var masked = ProductKeyPattern.Replace(line, "BGG-****-****-****-****");
		masked = EmailPattern.Replace(masked, "***@***");
		// The URL match stops at whitespace or quotes, so only the URL itself is rewritten.
		masked = UrlPattern.Replace(masked, m => RedactUrl(m.Value));
		// Group 1 keeps the scheme and optional "Authorization:" prefix; only the token text is
		// masked.
		masked = AuthTokenPattern.Replace(masked, m => m.Groups[1].Value + Mask);
		return masked;
	}

	/// <summary>Masks known auth-bearing query string parameters in a URL, leaving the rest of the URL intact for context.
	/// Idempotent and safe on already-redacted URLs.</summary>
	public static string RedactUrl(string url)
	{
		if (string.IsNullOrEmpty(url))
		{
			return url ?? string.Empty;
		}

		try
		{
			var qIdx = url.IndexOf('?');
			if (qIdx < 0)
			{
				return url;
			}

			var prefix = url.Substring(0, qIdx + 1);
			var rest = url.Substring(qIdx + 1);
			var hashIdx = rest.IndexOf('#');
			string query;
			string hash;
			if (hashIdx >= 0)
			{
				query = rest.Substring(0, hashIdx);
				hash = rest.Substring(hashIdx);
			}
			else
			{
				query = rest;
				hash = string.Empty;
			}

			if (query.Length == 0)
			{
				return url;
			}

			var pairs = query.Split('&');
			var sb = new StringBuilder();
			for (var i = 0; i < pairs.Length; i++)
			{
				if (i > 0)
				{
					sb.Append('&');
				}

				var p = pairs[i];
				var eq = p.IndexOf('=');
				if (eq < 0)
				{
					// Parameters without "=" carry no value and are kept verbatim.
					sb.Append(p);
					continue;
				}

				var name = p.Substring(0, eq);
				if (IsRedactedKey(name))
				{
					sb.Append(name).Append('=').Append(Mask);
				}
				else
				{
					sb.Append(p);
				}
			}

			// The fragment is kept unchanged, so tokens in a fragment are not masked here.
			return prefix + sb + hash;
		}
		catch
		{
			return url ?? string.Empty;
		}
	}

	private static bool IsRedactedKey(string key)
	{
		foreach (var candidate in RedactedKeys)
		{
			if (string.Equals(key, candidate, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}

		return false;
	}

	private static readonly string[] RedactedKeys = new[]
	{
		"access_token",
		"refresh_token",
		"id_token",
		"token",
		"code",
		"client_secret",
		"password",
		"api_key",
		"key",
		"sig",
	};

	private static readonly Regex ProductKeyPattern = new Regex(
		@"\bBGG(?:-[0-9A-Fa-f]{4}){4}\b",
		RegexOptions.Compiled | RegexOptions.CultureInvariant
	);

	private static readonly Regex EmailPattern = new Regex(
		@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b",
		RegexOptions.Compiled | RegexOptions.CultureInvariant
	);

	private static readonly Regex AuthTokenPattern = new Regex(
		@"((?:Authorization\s*[:=]\s*)?(?:Bearer|Basic)\s+)[A-Za-z0-9\-._~+/=]+",
		RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant
	);

	private static readonly Regex UrlPattern = new Regex(
		@"\b[A-Za-z][A-Za-z0-9+.-]*://[^\s""'<>]+",
		RegexOptions.Compiled | RegexOptions.CultureInvariant
	);
}
