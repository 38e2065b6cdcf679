/*
 * Holds license and activation data and converts it to and from compact UTF-8 JSON using a small
 * hand-written writer and parser. LicenseRecord.ToJson and ActivationRequest.ToJson build the text
 * field by field through the Json2 append helpers and write the commas between calls themselves.
 * LicenseRecord.FromJson runs the reverse path through Json2.ParseJson and the typed getters,
 * taking a default for each missing or mistyped field. The parser accepts only an object at the
 * top level and only integer numbers. It turns format and overflow errors into a null result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace Licensing
{
	/// <summary>
	/// The defaults set here for MatchLevel (3), Seats (1) and SeatIndex (1) equal the fallbacks
	/// FromJson uses for absent keys. Version and KeyId differ: a parsed record without "v" gets 0,
	/// and one without "kid" gets -1.
	/// </summary>
	internal sealed class LicenseRecord
	{
		internal int Version { get; set; } = 1;

		internal int KeyId { get; set; }

		internal string LicenseId { get; set; } = "";

		internal string Email { get; set; } = "";

		internal string Organization { get; set; } = "";

		internal string Extension { get; set; } = "";

		internal string HardwareId { get; set; } = "";

		internal HardwareFingerprint Parts { get; set; } = HardwareFingerprint.Unavailable;

		internal int MatchLevel { get; set; } = 3;

		internal int Seats { get; set; } = 1;

		internal int SeatIndex { get; set; } = 1;

		internal uint Features { get; set; }

		internal long IssuedAt { get; set; }

		internal long NotBefore { get; set; }

		internal long Expires { get; set; }

		internal int GraceDays { get; set; }

		internal string Product { get; set; } = "";

		internal bool Leased { get; set; }

		internal long Term { get; set; }

		/// <summary>
		/// ExpiresAt and ActivatedAt are read-only aliases of Expires and IssuedAt. The Get methods
		/// below only forward or cast fields, and GetLicenseKey returns the same LicenseId as
		/// GetLicenseId.
		/// </summary>
		internal long ExpiresAt => Expires;

		internal long ActivatedAt => IssuedAt;

		internal string GetLicenseId() => LicenseId;

		internal string GetLicenseKey() => LicenseId;

		internal string GetLicensee() => Organization;

		internal string GetProduct() => Product;

		internal uint GetSeats() => (uint)Seats;

		internal long GetExp() => Expires;

		internal int GetGraceDays() => GraceDays;

		internal int GetMaxSessionHrs() => (int)Term;

		internal bool GetIsTrial() => Leased;

		/// <summary>
		/// Negative GraceDays counts as zero. With IssuedAt 1000 and GraceDays 7 the result is 1000
		/// + 7 × 86400 = 605800. The 86400L literal keeps the multiplication in long.
		/// </summary>
		internal long GetTrialExp() => IssuedAt + Math.Max(GraceDays, 0) * 86400L;

		/// <summary>
		/// Keys are written in a fixed order with commas placed by hand, so a new field needs its
		/// own separator. Optional keys come last and each brings its own leading comma, so the
		/// text stays valid whether or not they appear.
		/// </summary>
		internal byte[] ToJson()
		{
			StringBuilder p = new StringBuilder(256);
			p.Append('{');
			Json2.AppendLongField(p, "v", (long)Version);
			p.Append(',');
			Json2.AppendLongField(p, "kid", (long)KeyId);
			p.Append(',');
			Json2.AppendStringField(p, "lid", LicenseId);
			p.Append(',');
			Json2.AppendStringField(p, "email", Email);
			p.Append(',');
			Json2.AppendStringField(p, "org", Organization);
			p.Append(',');
			Json2.AppendStringField(p, "ext", Extension);
			p.Append(',');
			Json2.AppendStringField(p, "hwid", HardwareId);
			p.Append(',');
			Json2.AppendPartsField(p, "parts", Parts);
			p.Append(',');
			Json2.AppendLongField(p, "match", (long)MatchLevel);
			p.Append(',');
			Json2.AppendLongField(p, "seats", (long)Seats);
			p.Append(',');
			Json2.AppendLongField(p, "seatIdx", (long)SeatIndex);
			p.Append(',');
			Json2.AppendUintField(p, "feat", Features);
			p.Append(',');
			Json2.AppendLongField(p, "iat", IssuedAt);
			p.Append(',');
			Json2.AppendLongField(p, "nbf", NotBefore);
			p.Append(',');
			// An Expires of 0 or below is written as null. FromJson's GetLong maps null back to 0,
			// so a negative value returns as 0.
			if (Expires > 0)
			{
				Json2.AppendLongField(p, "exp", Expires);
			}
			else
			{
				Json2.AppendNullField(p, "exp");
			}
			p.Append(',');
			Json2.AppendLongField(p, "grace", GraceDays);
			if (Product.Length > 0)
			{
				p.Append(',');
				Json2.AppendStringField(p, "product", Product);
			}
			// "lease" is written, as 1, only when Leased is true, and "term" only inside that
			// branch and only when positive. FromJson treats any lease value other than 1 as false
			// and a missing term as 0.
			if (Leased)
			{
				p.Append(',');
				Json2.AppendUintField(p, "lease", 1u);
				if (Term > 0)
				{
					p.Append(',');
					Json2.AppendLongField(p, "term", Term);
				}
			}
			p.Append('}');
			return Encoding.UTF8.GetBytes(p.ToString());
		}
		/// <summary>
		/// Returns null when the bytes are not a single JSON object. Every other field tolerates
		/// absence or a wrong type by taking the default in its getter call, and strings holding
		/// integers are accepted for numeric fields.
		/// </summary>
		internal static LicenseRecord FromJson(byte[] p)
		{
			Dictionary<string, object> q = Json2.ParseJson(Encoding.UTF8.GetString(p));
			if (q == null)
			{
				return null;
			}
			LicenseRecord u = new LicenseRecord();
			u.Version = (int)Json2.GetLong(q, "v", 0L);
			u.KeyId = (int)Json2.GetLong(q, "kid", -1L);
			u.LicenseId = Json2.GetString(q, "lid") ?? "";
			u.Email = Json2.GetString(q, "email") ?? "";
			u.Organization = Json2.GetString(q, "org") ?? "";
			u.Extension = Json2.GetString(q, "ext") ?? "";
			u.HardwareId = Json2.GetString(q, "hwid") ?? "";
			u.MatchLevel = (int)Json2.GetLong(q, "match", 3L);
			u.Seats = (int)Json2.GetLong(q, "seats", 1L);
			u.SeatIndex = (int)Json2.GetLong(q, "seatIdx", 1L);
			// Only the low 32 bits are kept: feat 4294967297 becomes 1, and -1 becomes 4294967295.
			u.Features = (uint)(Json2.GetLong(q, "feat", 0L) & 0xFFFFFFFFu);
			u.IssuedAt = Json2.GetLong(q, "iat", 0L);
			u.NotBefore = Json2.GetLong(q, "nbf", 0L);
			u.Expires = Json2.GetLong(q, "exp", 0L);
			u.GraceDays = (int)Json2.GetLong(q, "grace", 0L);
			u.Product = Json2.GetString(q, "product") ?? "";
			u.Leased = Json2.GetLong(q, "lease", 0L) == 1;
			u.Term = Json2.GetLong(q, "term", 0L);
			LicenseRecord r = u;
			object s;
			// Parts stays Unavailable unless "parts" is an object. Inside it, each missing or
			// non-string member independently gets a string of sixteen zeros.
			if (q.TryGetValue("parts", out s))
			{
				Dictionary<string, object> t = s as Dictionary<string, object>;
				if (t != null)
				{
					r.Parts = new HardwareFingerprint(Json2.GetString(t, "M") ?? "0000000000000000", Json2.GetString(t, "B") ?? "0000000000000000", Json2.GetString(t, "C") ?? "0000000000000000", Json2.GetString(t, "V") ?? "0000000000000000");
				}
			}
			return r;
		}
	}
	/// <summary>
	/// ActivationRequest can only be serialized here, not parsed. Its static helpers normalize
	/// input text, but ToJson does not call them.
	/// </summary>
	internal sealed class ActivationRequest
	{
		internal int Version { get; set; } = 1;

		internal string Email { get; set; } = "";

		internal string Extension { get; set; } = "";

		internal string ExtensionVersion { get; set; } = "";

		internal string HardwareId { get; set; } = "";

		internal HardwareFingerprint Parts { get; set; } = HardwareFingerprint.Unavailable;

		internal string OsName { get; set; } = "";

		internal int[] TiaVersions { get; set; } = Array.Empty<int>();

		internal string EulaVersion { get; set; } = "";

		internal long EulaAcceptedAt { get; set; }

		internal string Nonce { get; set; } = "";

		internal long Timestamp { get; set; }

		internal string Product { get; set; } = "";

		internal string Organization { get; set; } = "";

		internal string Country { get; set; } = "";

		internal const int MaxTextLength = 120;
		/// <summary>
		/// Drops leading and trailing whitespace and control characters and turns each inner run
		/// into one space, so "  a\t\nb  " gives "a b". The flag is set only once output exists, so
		/// leading runs add nothing, and a trailing run is never flushed. Null input gives "", but
		/// collapsed text longer than MaxTextLength gives null, so callers can tell empty from too
		/// long.
		/// </summary>
		internal static string CollapseWhitespace(string p)
		{
			if (p == null)
			{
				return "";
			}
			StringBuilder q = new StringBuilder(p.Length);
			bool r = false;
			string s = p;
			for (int t = 0; t < s.Length; t++)
			{
				char u = s[t];
				if (char.IsWhiteSpace(u) || char.IsControl(u))
				{
					r = q.Length > 0;
					continue;
				}
				if (r)
				{
					q.Append(' ');
					r = false;
				}
				q.Append(u);
			}
			if (q.Length > MaxTextLength)
			{
				return null;
			}
			return q.ToString();
		}
		/// <summary>
		/// Trims and uppercases, then accepts only two ASCII letters: " de " gives "DE", blank
		/// input gives "", and "D1" or "DEU" gives null.
		/// </summary>
		internal static string NormalizeCountryCode(string p)
		{
			string q = (p ?? "").Trim().ToUpperInvariant();
			if (q.Length == 0)
			{
				return "";
			}
			if (q.Length != 2 || q[0] < 'A' || q[0] > 'Z' || q[1] < 'A' || q[1] > 'Z')
			{
				return null;
			}
			return q;
		}
		/// <summary>
		/// Prefers the trimmed reported value. When reported is null, empty or whitespace, p is
		/// returned unchanged and may itself be null.
		/// </summary>
		internal static string ChooseValue(string reported, string p)
		{
			if (!string.IsNullOrWhiteSpace(reported))
			{
				return reported.Trim();
			}
			return p;
		}
		/// <summary>
		/// Uses the same hand-placed comma scheme as LicenseRecord.ToJson. Product, org and country
		/// are left out when empty, while "tia" is always present and is written as [] when
		/// TiaVersions is empty.
		/// </summary>
		internal byte[] ToJson()
		{
			StringBuilder p = new StringBuilder(256);
			p.Append('{');
			Json2.AppendLongField(p, "v", (long)Version);
			p.Append(',');
			Json2.AppendStringField(p, "email", Email);
			p.Append(',');
			Json2.AppendStringField(p, "ext", Extension);
			p.Append(',');
			Json2.AppendStringField(p, "extVer", ExtensionVersion);
			p.Append(',');
			Json2.AppendStringField(p, "hwid", HardwareId);
			p.Append(',');
			Json2.AppendPartsField(p, "parts", Parts);
			p.Append(',');
			Json2.AppendStringField(p, "os", OsName);
			p.Append(',');
			// Written inline as integers joined by commas, so versions 13 and 14 give
			// "tia":[13,14].
			p.Append("\"tia\":[");
			for (int q = 0; q < TiaVersions.Length; q++)
			{
				if (q > 0)
				{
					p.Append(',');
				}
				p.Append(TiaVersions[q].ToString(CultureInfo.InvariantCulture));
			}
			p.Append("],");
			Json2.AppendStringField(p, "eulaVer", EulaVersion);
			p.Append(',');
			Json2.AppendLongField(p, "eulaTs", EulaAcceptedAt);
			p.Append(',');
			Json2.AppendStringField(p, "nonce", Nonce);
			p.Append(',');
			Json2.AppendLongField(p, "ts", Timestamp);
			if (Product.Length > 0)
			{
				p.Append(',');
				Json2.AppendStringField(p, "product", Product);
			}
			if (Organization.Length > 0)
			{
				p.Append(',');
				Json2.AppendStringField(p, "org", Organization);
			}
			if (Country.Length > 0)
			{
				p.Append(',');
				Json2.AppendStringField(p, "country", Country);
			}
			p.Append('}');
			return Encoding.UTF8.GetBytes(p.ToString());
		}
	}
	/// <summary>
	/// A minimal JSON writer and a matching reader. The append helpers insert keys verbatim without
	/// escaping, so keys must be plain literals; values go through AppendEscapedString.
	/// </summary>
	internal static class Json2
	{
		internal static void AppendStringField(StringBuilder p, string q, string r)
		{
			p.Append('"').Append(q).Append("\":");
			AppendEscapedString(p, r);
		}
		internal static void AppendLongField(StringBuilder p, string q, long r)
		{
			p.Append('"').Append(q)
				.Append("\":")
				.Append(r.ToString(CultureInfo.InvariantCulture));
		}
		internal static void AppendUintField(StringBuilder p, string q, uint r)
		{
			p.Append('"').Append(q)
				.Append("\":")
				.Append(r.ToString(CultureInfo.InvariantCulture));
		}
		internal static void AppendNullField(StringBuilder p, string q)
		{
			p.Append('"').Append(q)
				.Append("\":null");
		}
		/// <summary>
		/// Nests four string members, M, B, C and V, which are the same keys FromJson reads back.
		/// </summary>
		internal static void AppendPartsField(StringBuilder p, string q, HardwareFingerprint r)
		{
			p.Append('"').Append(q)
				.Append("\":{");
			AppendStringField(p, "M", r.GetMachineGuid());
			p.Append(',');
			AppendStringField(p, "B", r.GetBaseboardSerial());
			p.Append(',');
			AppendStringField(p, "C", r.GetProcessorId());
			p.Append(',');
			AppendStringField(p, "V", r.GetVolumeSerial());
			p.Append('}');
		}
		private static void AppendEscapedString(StringBuilder p, string q)
		{
			p.Append('"');
			string r = q;
			for (int s = 0; s < r.Length; s++)
			{
				char t = r[s];
				switch (t)
				{
				case '"':
					p.Append("\\\"");
					continue;
				case '\\':
					p.Append("\\\\");
					continue;
				case '\b':
					p.Append("\\b");
					continue;
				case '\f':
					p.Append("\\f");
					continue;
				case '\n':
					p.Append("\\n");
					continue;
				case '\r':
					p.Append("\\r");
					continue;
				case '\t':
					p.Append("\\t");
					continue;
				case '\v':
					break;
				}
				if (t < ' ')
				{
					StringBuilder stringBuilder = p.Append("\\u");
					int u = t;
					stringBuilder.Append(u.ToString("x4", CultureInfo.InvariantCulture));
				}
				else
				{
					p.Append(t);
				}
			}
			p.Append('"');
		}
		/// <summary>
		/// Returns null when the key is missing or its value is not a string, for example a number
		/// parsed as long.
		/// </summary>
		internal static string GetString(Dictionary<string, object> obj, string p)
		{
			if (!obj.TryGetValue(p, out var value))
			{
				return null;
			}
			return value as string;
		}
		/// <summary>
		/// Returns the default q for a missing key, a JSON null, a boolean, an object or array, or
		/// a string that is not an integer; the string "42" gives 42.
		/// </summary>
		internal static long GetLong(Dictionary<string, object> obj, string p, long q)
		{
			if (!obj.TryGetValue(p, out var value) || value == null)
			{
				return q;
			}
			if (value is long)
			{
				return (long)value;
			}
			if (!(value is string text) || !long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
			{
				return q;
			}
			return result;
		}
		/// <summary>
		/// Returns null for malformed text, for trailing characters after the value, or for a
		/// top-level value that is not an object, so "[1]" and "{} x" both give null. Only
		/// FormatException and OverflowException are caught; the parser raises these for syntax
		/// errors and for integers outside the range of long.
		/// </summary>
		internal static Dictionary<string, object> ParseJson(string p)
		{
			try
			{
				JsonParser parser = new JsonParser(p);
				object result = parser.ParseValue();
				parser.SkipWhitespace();
				if (!parser.AtEnd)
				{
					return null;
				}
				return result as Dictionary<string, object>;
			}
			catch (FormatException)
			{
				return null;
			}
			catch (OverflowException)
			{
				return null;
			}
		}
		/// <summary>
		/// A recursive descent over one string with a single cursor, _position, shared by every
		/// method. Each parse method leaves the cursor just past what it consumed. ParseValue has
		/// already consumed the opening character before it calls ParseArray, ParseObject or
		/// ParseString.
		/// </summary>
		private sealed class JsonParser
		{
			private readonly string _text;
			private int _position;
			internal JsonParser(string p)
			{
				_text = p;
			}
			internal bool AtEnd
			{
				get
				{
					return _position >= _text.Length;
				}
			}
			internal void SkipWhitespace()
			{
				while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
				{
					_position++;
				}
			}
			/// <summary>
			/// Running past the end throws FormatException, which is how truncated input such as
			/// {"a": turns into a null result.
			/// </summary>
			private char ReadChar()
			{
				if (_position >= _text.Length)
				{
					throw new FormatException("Unexpected end of JSON.");
				}
				return _text[_position++];
			}
			private void Expect(char p)
			{
				SkipWhitespace();
				if (ReadChar() != p)
				{
					throw new FormatException($"Expected '{p}'.");
				}
			}
			internal object ParseValue()
			{
				SkipWhitespace();
				char c = ReadChar();
				switch (c)
				{
				case '[':
					return ParseArray();
				case '{':
					return ParseObject();
				case '"':
					return ParseString();
				case 'f':
					ExpectLiteral("alse");
					return false;
				case 'n':
					ExpectLiteral("ull");
					return null;
				case 't':
					ExpectLiteral("rue");
					return true;
				default:
					if (c == '-' || (c >= '0' && c <= '9'))
					{
						return ParseNumber(c);
					}
					throw new FormatException("Unexpected JSON token.");
				}
			}
			private void ExpectLiteral(string p)
			{
				string q = p;
				for (int r = 0; r < q.Length; r++)
				{
					char c = q[r];
					if (ReadChar() != c)
					{
						throw new FormatException("Invalid literal.");
					}
				}
			}
			/// <summary>
			/// Keys compare ordinally, so case matters, and a repeated key keeps its last value. A
			/// trailing comma, as in {"a":1,}, reaches the break because '}' is not a quote, and
			/// ends in the "Expected object key" exception.
			/// </summary>
			private Dictionary<string, object> ParseObject()
			{
				Dictionary<string, object> dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
				SkipWhitespace();
				if (_position < _text.Length && _text[_position] == '}')
				{
					_position++;
					return dictionary;
				}
				while (true)
				{
					SkipWhitespace();
					if (ReadChar() != '"')
					{
						break;
					}
					string key = ParseString();
					Expect(':');
					dictionary[key] = ParseValue();
					SkipWhitespace();
					char c = ReadChar();
					if (c == '}')
					{
						return dictionary;
					}
					if (c != ',')
					{
						throw new FormatException("Expected ',' or '}'.");
					}
				}
				throw new FormatException("Expected object key.");
			}
			/// <summary>
			/// A trailing comma, as in [1,], fails in ParseValue because ']' is not a value token.
			/// </summary>
			private List<object> ParseArray()
			{
				List<object> list = new List<object>();
				SkipWhitespace();
				if (_position < _text.Length && _text[_position] == ']')
				{
					_position++;
					return list;
				}
				while (true)
				{
					list.Add(ParseValue());
					SkipWhitespace();
					char c = ReadChar();
					if (c == ']')
					{
						break;
					}
					if (c != ',')
					{
						throw new FormatException("Expected ',' or ']'.");
					}
				}
				return list;
			}
			/// <summary>
			/// Called after the opening quote. Raw control characters are copied through unchecked;
			/// only the listed escapes are allowed, and any other escape throws.
			/// </summary>
			private string ParseString()
			{
				StringBuilder stringBuilder = new StringBuilder();
				while (true)
				{
					char c = ReadChar();
					if (c == '"')
					{
						return stringBuilder.ToString();
					}
					if (c != '\\')
					{
						stringBuilder.Append(c);
						continue;
					}
					char c2 = ReadChar();
					switch (c2)
					{
					// 'u' leaves the switch to reach the hex loop below; every other accepted
					// escape continues the outer loop.
					case 'u':
						break;
					case 'r':
						stringBuilder.Append('\r');
						continue;
					case '"':
						stringBuilder.Append('"');
						continue;
					case '/':
						stringBuilder.Append('/');
						continue;
					case '\\':
						stringBuilder.Append('\\');
						continue;
					case 'b':
						stringBuilder.Append('\b');
						continue;
					case 'f':
						stringBuilder.Append('\f');
						continue;
					case 'n':
						stringBuilder.Append('\n');
						continue;
					case 't':
						stringBuilder.Append('\t');
						continue;
					default:
						throw new FormatException("Invalid escape sequence.");
					}
					char c3;
					int num = 0;
					for (int i = 0; i < 4; i++)
					{
						c3 = ReadChar();
						num <<= 4;
						if (c3 >= '0' && c3 <= '9')
						{
							num |= c3 - 48;
							continue;
						}
						if (c3 >= 'a' && c3 <= 'f')
						{
							num |= c3 - 97 + 10;
							continue;
						}
						if (c3 >= 'A' && c3 <= 'F')
						{
							num |= c3 - 65 + 10;
							continue;
						}
						throw new FormatException("Invalid \\u escape.");
					}
					stringBuilder.Append((char)num);
				}
			}
			/// <summary>
			/// Receives the first char already read. Digits build up a positive magnitude under
			/// checked arithmetic, so "123" goes 1, 12, 123, and a minus sign is applied by
			/// negating at the end. As a result "-" alone gives 0, leading zeros are accepted, and
			/// -9223372036854775808 overflows because its magnitude exceeds long.MaxValue. A '.',
			/// an exponent or a sign right after the digits throws.
			/// </summary>
			private long ParseNumber(char p)
			{
				checked
				{
					long num = 0L;
					bool flag = p == '-';
					if (!flag)
					{
						num = p - 48;
					}
					while (_position < _text.Length)
					{
						char c = _text[_position];
						if (c >= '0' && c <= '9')
						{
							num = num * 10L + (c - 48);
							_position++;
							continue;
						}
						if (c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-')
						{
							throw new FormatException("Only integer numbers are supported.");
						}
						break;
					}
					if (flag)
					{
						return 0 - num;
					}
					return num;
				}
			}
		}
	}
}
