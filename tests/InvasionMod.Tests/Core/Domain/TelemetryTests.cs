/*
 * Checks the text handling of telemetry. Scrub removes user names from a message. FirestoreJson
 * reads single top-level fields from a JSON reply and builds a commit body in which each entry
 * becomes one document with an id from the supplied function.
 */
using System;
using InvasionMod.Core.Domain.Telemetry;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class TelemetryTextTests
    {
        [Fact]
        public void The_users_names_are_scrubbed_in_any_case()
        {
            string text = TelemetryText.Scrub(@"at C:\Users\Erik\AppData by erik", new[] { @"C:\Users\Erik", "Erik" });
            // Both the path and the lower-case "erik" are gone, so each given string is removed
            // regardless of case.
            Assert.DoesNotContain("rik", text);
            Assert.Null(TelemetryText.Scrub(null, new[] { "Erik" }));
        }
    }

    public class FirestoreJsonTests
    {
        [Fact]
        public void Reads_top_level_strings_and_numbers_only()
        {
            // The nested idToken must be skipped, the escaped quote in "a\"b" must be unescaped,
            // the number must come back as text, and a JSON null must give null.
            const string json = "{\"nested\":{\"idToken\":\"inner\"}, \"idToken\" : \"a\\\"b\", \"expiresIn\": 3600, \"user\": null}";
            Assert.Equal("a\"b", FirestoreJson.ReadString(json, "idToken"));
            Assert.Equal("3600", FirestoreJson.ReadString(json, "expiresIn"));
            Assert.Null(FirestoreJson.ReadString(json, "user"));
            Assert.Null(FirestoreJson.ReadString(json, "missing"));
        }

        [Fact]
        public void A_commit_writes_one_escaped_document_per_line()
        {
            TelemetryEntry line = new TelemetryEntry(new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc), "error", null, "bad \"quote\"\n");
            int ids = 0;
            // The id function is called once per entry, giving id0 and then id1, so two entries
            // leave the counter at 2.
            string body = FirestoreJson.Commit("proj", "uid1", "s1", "0.9.8", new[] { line, line }, () => "id" + ids++);
            Assert.Contains("projects/proj/databases/(default)/documents/telemetry/id1", body);
            // The quotes and the newline in the message are escaped again in the body, a null
            // event becomes a nullValue field, and the time is written in UTC with milliseconds
            // and a Z.
            Assert.Contains("\"message\":{\"stringValue\":\"bad \\\"quote\\\"\\n\"}", body);
            Assert.Contains("\"event\":{\"nullValue\":null}", body);
            Assert.Contains("2024-05-01T12:00:00.000Z", body);
            Assert.Equal(2, ids);
        }
    }
}
