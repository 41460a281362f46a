// Stand-in for the telemetry backend the plugin ships to (its sign-up, token and document
// services), answered in-process so nothing leaves the machine. Sign-up issues a new user id
// with an id token and a refresh token; the token service checks a refresh token it issued and
// issues a new id token; documents:commit checks the bearer id token and appends the committed
// documents to the store file, one JSON line each. Issued refresh tokens are kept beside it
// (StorePath + ".accounts"), so a saved identity still refreshes in a later run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TelemetryBackend
{
    public static class TelemetryService
    {
        private const string SignUpHost = "identitytoolkit.googleapis.com";
        private const string TokenHost = "securetoken.googleapis.com";
        private const string DocumentsHost = "firestore.googleapis.com";
        private const int TokenLifetimeSeconds = 3600;

        /// <summary>
        /// Id tokens are kept only in this process's memory, so after a restart a saved id token
        /// gets 401 until it is refreshed; the real service issues signed tokens that stay valid
        /// for their hour.
        /// </summary>
        private static readonly Dictionary<string, (string uid, DateTime expires)> IdTokens = new Dictionary<string, (string, DateTime)>();

        /// <summary>
        /// The file the committed documents are appended to: the environment variable
        /// INVASIONMOD_TELEMETRY_STORE, else telemetry-documents.jsonl in the current folder.
        /// Whoever hosts the stand-ins may point it elsewhere (the game folder).
        /// </summary>
        public static string StorePath { get; set; } =
            Environment.GetEnvironmentVariable("INVASIONMOD_TELEMETRY_STORE") is string set && set.Length > 0 ? set : "telemetry-documents.jsonl";

        /// <summary>True for the hosts this backend answers for.</summary>
        public static bool Serves(string host)
        {
            return host == SignUpHost || host == TokenHost || host == DocumentsHost;
        }

        /// <summary>Answers one HTTP request: its status code and response body.</summary>
        public static (long status, string body) Handle(string method, Uri url, IReadOnlyDictionary<string, string> headers, byte[] body)
        {
            lock (IdTokens)
            {
                string text = Encoding.UTF8.GetString(body ?? new byte[0]);
                string path = Uri.UnescapeDataString(url.AbsolutePath);
                if (method != "POST") return Error(405, "Only POST is served.");
                if (url.Host == SignUpHost && path == "/v1/accounts:signUp") return SignUp(url, text);
                if (url.Host == TokenHost && path == "/v1/token") return Refresh(url, text);
                const string prefix = "/v1/projects/", suffix = "/databases/(default)/documents:commit";
                if (url.Host == DocumentsHost && path.StartsWith(prefix) && path.EndsWith(suffix) && path.Length > prefix.Length + suffix.Length)
                    return Commit(path.Substring(prefix.Length, path.Length - prefix.Length - suffix.Length), headers, text);
                return Error(404, "No such method: " + path);
            }
        }

        private static (long, string) SignUp(Uri url, string text)
        {
            // Any non-empty key is accepted here; the real service rejects an API key it does not
            // know.
            if (string.IsNullOrEmpty(Query(url.Query, "key"))) return Error(400, "API key missing.");
            if (!TryParse(text, out JsonElement request) || request.ValueKind != JsonValueKind.Object) return Error(400, "The body is not a JSON object.");
            string uid = NewToken(), refresh = NewToken();
            Append(AccountsPath, refresh + " " + uid + "\n");
            // The id token is a random hex string, not the signed JWT the real service returns, so
            // no uid or expiry can be read out of it.
            string idToken = IssueIdToken(uid);
            return (200, "{\"idToken\":\"" + idToken + "\",\"refreshToken\":\"" + refresh + "\",\"expiresIn\":\"" + TokenLifetimeSeconds + "\",\"localId\":\"" + uid + "\"}");
        }

        private static (long, string) Refresh(Uri url, string text)
        {
            if (string.IsNullOrEmpty(Query(url.Query, "key"))) return Error(400, "API key missing.");
            string refresh = Query(text, "refresh_token");
            if (Query(text, "grant_type") != "refresh_token" || string.IsNullOrEmpty(refresh)) return Error(400, "Expected grant_type=refresh_token and a refresh_token.");
            string uid = File.Exists(AccountsPath)
                ? File.ReadLines(AccountsPath).Select(l => l.Split(' ')).Where(p => p.Length == 2 && p[0] == refresh).Select(p => p[1]).FirstOrDefault()
                : null;
            if (uid == null) return Error(401, "Unknown refresh token.");
            string idToken = IssueIdToken(uid);
            return (200, "{\"id_token\":\"" + idToken + "\",\"refresh_token\":\"" + refresh + "\",\"expires_in\":\"" + TokenLifetimeSeconds + "\",\"user_id\":\"" + uid + "\"}");
        }

        private static (long, string) Commit(string project, IReadOnlyDictionary<string, string> headers, string text)
        {
            string auth = headers.FirstOrDefault(h => string.Equals(h.Key, "Authorization", StringComparison.OrdinalIgnoreCase)).Value;
            string bearer = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
            if (bearer == null || !IdTokens.TryGetValue(bearer, out var owner) || owner.expires <= DateTime.UtcNow) return Error(401, "Missing, unknown or expired id token.");
            if (!TryParse(text, out JsonElement request) || request.ValueKind != JsonValueKind.Object
                || !request.TryGetProperty("writes", out JsonElement writes) || writes.ValueKind != JsonValueKind.Array)
                return Error(400, "Expected a JSON object with a writes array.");
            string documents = "projects/" + project + "/databases/(default)/documents/";
            var lines = new List<string>();
            foreach (JsonElement write in writes.EnumerateArray())
            {
                // Only update writes are accepted; deletes and the other write kinds that
                // Firestore's commit takes get a 400 here, and no security rules are checked for
                // the token's user.
                if (write.ValueKind != JsonValueKind.Object || !write.TryGetProperty("update", out JsonElement update) || update.ValueKind != JsonValueKind.Object
                    || !update.TryGetProperty("name", out JsonElement name) || name.ValueKind != JsonValueKind.String
                    || !name.GetString().StartsWith(documents) || name.GetString().Length == documents.Length)
                    return Error(400, "Each write must update a document of project " + project + ".");
                lines.Add(update.GetRawText());
            }
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);
            // Each write is appended as a new line, so a document written twice shows up twice,
            // where Firestore would replace it.
            Append(StorePath, string.Concat(lines.Select(l => "{\"uid\":\"" + owner.uid + "\",\"commitTime\":\"" + now + "\",\"update\":" + l + "}\n")));
            return (200, "{\"writeResults\":[" + string.Join(",", lines.Select(_ => "{\"updateTime\":\"" + now + "\"}")) + "],\"commitTime\":\"" + now + "\"}");
        }

        private static string AccountsPath => StorePath + ".accounts";

        private static void Append(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.AppendAllText(path, text);
        }

        private static string IssueIdToken(string uid)
        {
            string token = NewToken();
            IdTokens[token] = (uid, DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds));
            return token;
        }

        private static string NewToken() => Guid.NewGuid().ToString("N");

        /// <summary>A value of a query string or a form body (name=value pairs joined by &amp;), or null.</summary>
        private static string Query(string pairs, string name)
        {
            foreach (string pair in pairs.TrimStart('?').Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && Uri.UnescapeDataString(pair.Substring(0, eq).Replace('+', ' ')) == name)
                    return Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return null;
        }

        private static bool TryParse(string text, out JsonElement root)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(text))
                {
                    root = doc.RootElement.Clone();
                    return true;
                }
            }
            catch (JsonException)
            {
                root = default;
                return false;
            }
        }

        private static (long, string) Error(int status, string message)
        {
            return (status, "{\"error\":{\"code\":" + status + ",\"message\":\"" + JsonEncodedText.Encode(message) + "\"}}");
        }
    }
}
