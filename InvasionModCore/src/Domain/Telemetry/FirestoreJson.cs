/*
 * Builds and reads the few JSON and form texts the telemetry upload exchanges, with no JSON
 * library. RefreshForm makes the URL-encoded body of a token refresh. ReadString scans a reply for
 * one top-level value. Commit writes a Firestore documents:commit body with one update per
 * telemetry line. Reading walks the text one character at a time: ReadQuoted decodes strings and
 * ReadValue takes bare numbers. Writing appends to one StringBuilder through Field and Quote,
 * which escape every value. The methods share no state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace InvasionMod.Core.Domain.Telemetry
{
    /// <summary>
    /// The few texts the telemetry backend speaks: the token refresh form, reading one value out of
    /// an identity reply, and the Firestore commit that stores a batch of lines.
    /// </summary>
    public static class FirestoreJson
    {
        /// <summary>The collection that receives one document per line.</summary>
        public const string Collection = "telemetry";

        public static string RefreshForm(string refreshToken)
        {
            // Uri.EscapeDataString percent-encodes the token, so characters such as & or = cannot
            // split the form. A null token gives an empty refresh_token value instead of an
            // exception.
            return "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken ?? string.Empty);
        }

        /// <summary>
        /// The value of a key of the top-level object, when it is a string or a number; else null.
        /// </summary>
        public static string ReadString(string json, string key)
        {
            // A null or empty reply or key yields null without scanning.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
            {
                return null;
            }

            // depth counts the braces and brackets opened outside strings, so depth 1 means
            // directly inside the outermost object. A key nested deeper, such as id in
            // {"user":{"id":1}}, is seen at depth 2 and ignored.
            int depth = 0;
            int i = 0;
            while (i < json.Length)
            {
                char c = json[i];
                if (c == '"')
                {
                    // Every string, whether key or value, is consumed whole, so braces or quotes
                    // inside it never change depth. ReadQuoted leaves i just past the closing
                    // quote.
                    string text = ReadQuoted(json, ref i);
                    if (text == null)
                    {
                        // An unclosed string ends the whole scan with null.
                        return null;
                    }

                    // A string counts as a key only when the next non-space character is a colon.
                    // A string value equal to the key is passed over, because a comma or brace
                    // follows it.
                    int colon = SkipSpace(json, i);
                    if (depth == 1 && text == key && colon < json.Length && json[colon] == ':')
                    {
                        // For {"expires_in": 3600} and the key expires_in, this returns the text
                        // "3600".
                        return ReadValue(json, SkipSpace(json, colon + 1));
                    }

                    // continue skips the i++ below, since ReadQuoted has already moved i past the
                    // string.
                    continue;
                }

                if (c == '{' || c == '[')
                {
                    depth++;
                }
                else if (c == '}' || c == ']')
                {
                    depth--;
                }

                i++;
            }

            return null;
        }

        /// <summary>
        /// The body of documents:commit: one write per line, each a new document of Collection
        /// named by newId, carrying the run's uid, session and version with the line itself.
        /// </summary>
        public static string Commit(string projectId, string uid, string session, string version,
            IReadOnlyList<TelemetryEntry> batch, Func<string> newId)
        {
            // Every document name shares this path. Each call to newId supplies the last segment,
            // so each line becomes its own document.
            string root = "projects/" + projectId + "/databases/(default)/documents/" + Collection + "/";
            StringBuilder body = new StringBuilder("{\"writes\":[");
            // A null or empty batch still gives a well-formed body with an empty writes array:
            // {"writes":[]}.
            for (int i = 0; i < (batch?.Count ?? 0); i++)
            {
                TelemetryEntry entry = batch[i];
                // Every write after the first is preceded by a comma.
                body.Append(i > 0 ? ",{\"update\":{\"name\":" : "{\"update\":{\"name\":");
                Quote(body, root + newId());
                body.Append(",\"fields\":{");
                // Field writes a typed Firestore value, stringValue or nullValue for null text. It
                // returns the builder so the separator can be chained.
                Field(body, "uid", uid).Append(',');
                Field(body, "session", session).Append(',');
                Field(body, "version", version).Append(',');
                Field(body, "level", entry.Level).Append(',');
                Field(body, "event", entry.EventName).Append(',');
                // The message field's closing brace is followed directly by the time field, which
                // is a timestampValue rather than a string field.
                Field(body, "message", entry.Message).Append(",\"time\":{\"timestampValue\":");
                // The invariant culture keeps digits and separators fixed on every machine. The Z
                // is a literal, so entry.Utc is written with no time-zone conversion.
                Quote(body, entry.Utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
                // Closes, in order, the timestamp value, the fields object, the update object and
                // the write object.
                body.Append("}}}}");
            }

            return body.Append("]}").ToString();
        }

        private static StringBuilder Field(StringBuilder body, string name, string value)
        {
            Quote(body, name);
            // A null value becomes an explicit nullValue, so Quote never receives null text from
            // here.
            if (value == null)
            {
                return body.Append(":{\"nullValue\":null}");
            }

            body.Append(":{\"stringValue\":");
            Quote(body, value);
            return body.Append('}');
        }

        private static void Quote(StringBuilder body, string text)
        {
            body.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': body.Append("\\\""); break;
                    case '\\': body.Append("\\\\"); break;
                    case '\n': body.Append("\\n"); break;
                    case '\r': body.Append("\\r"); break;
                    case '\t': body.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            body.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            body.Append(c);
                        }

                        break;
                }
            }

            body.Append('"');
        }

        private static int SkipSpace(string json, int i)
        {
            // Returns the index of the first non-whitespace character at or after i, or
            // json.Length when only whitespace remains.
            while (i < json.Length && char.IsWhiteSpace(json[i]))
            {
                i++;
            }

            return i;
        }

        private static string ReadValue(string json, int i)
        {
            if (i >= json.Length)
            {
                return null;
            }

            // A quoted value is decoded by ReadQuoted, with escapes resolved.
            if (json[i] == '"')
            {
                return ReadQuoted(json, ref i);
            }

            int end = i;
            // A bare token runs up to a comma, a closing brace or bracket, or whitespace.
            while (end < json.Length && json[end] != ',' && json[end] != '}' && json[end] != ']' && !char.IsWhiteSpace(json[end]))
            {
                end++;
            }

            string token = json.Substring(i, end - i);
            // The token is returned only when it starts with a minus or a digit, so true, false,
            // null, objects and arrays all yield null.
            return token.Length > 0 && (token[0] == '-' || char.IsDigit(token[0])) ? token : null;
        }

        /// <summary>Reads the string that opens at i and leaves i after it; null if it never closes.</summary>
        private static string ReadQuoted(string json, ref int i)
        {
            StringBuilder text = new StringBuilder();
            // The scan starts one past i, which points at the opening quote.
            for (int j = i + 1; j < json.Length; j++)
            {
                char c = json[j];
                if (c == '"')
                {
                    i = j + 1;
                    return text.ToString();
                }

                // A backslash that is the last character of the text is kept literally.
                if (c != '\\' || j + 1 >= json.Length)
                {
                    text.Append(c);
                    continue;
                }

                // The short escapes map to their control characters. \", \\ and \/ fall to default
                // and add the escaped character itself.
                char escaped = json[++j];
                switch (escaped)
                {
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'u':
                        if (j + 4 < json.Length &&
                            int.TryParse(json.Substring(j + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                        {
                            text.Append((char)code);
                            j += 4;
                        }

                        break;
                    default: text.Append(escaped); break;
                }
            }

            // Reaching the end without a closing quote returns null and leaves i unchanged.
            return null;
        }
    }
}
