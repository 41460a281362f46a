/*
 * Checks remote telemetry. Logged events and errors are queued, scrubbed of the user profile path
 * and user name, and shipped in batches to the store that Steps.Stored reads; switching it off
 * stops queuing and shipping. The second test checks that only the mod's own Unity exceptions
 * ship, and that a failed send is logged and retried later.
 */
using System;
using System.IO;
using System.Linq;
using InvasionMod.Composition;
using InvasionMod.Example;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    [Collection(PluginCollection.Name)]
    public sealed class TelemetryTests
    {
        /// <summary>
        /// The profile folder is put into an error message so the test can see it removed.
        /// </summary>
        private static readonly string Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        [Fact]
        public void EventsAndErrorsAreScrubbedAndShippedAndNothingIsSentWhenSwitchedOff()
        {
            int stored = Steps.Stored().Length;
            try
            {
                Steps.HostWorld("Telemetry");
                ModServices.Log.Error("no se pudo leer " + Path.Combine(Profile, "mundo.db") + " de " + Environment.UserName);
                // 31 × 60 frames run so at least one batch is shipped.
                Start.Frames(31 * 60);
                string[] shipped = Steps.Stored().Skip(stored).ToArray();
                Assert.Contains(shipped, d => d.Contains("\"world_loaded\"") && d.Contains("dia 1, rango Meadows"));
                Assert.Contains(shipped, d => d.Contains("\"error\"") && d.Contains("no se pudo leer <user>"));
                // No shipped record may still contain the profile folder as a path prefix.
                Assert.DoesNotContain(shipped, d => d.Contains(Profile + "/"));

                Steps.Set("Telemetry", "Enabled", false);
                stored = Steps.Stored().Length;
                ModServices.Log.Error("no sale");
                Start.Frames(31 * 60);
                // When switched off, nothing is queued and the store doesn't grow.
                Assert.Equal(0, ModServices.Telemetry.Queued);
                Assert.Equal(stored, Steps.Stored().Length);
            }
            finally { Steps.Set("Telemetry", "Enabled", true); Steps.LeaveWorld(); }
        }

        [Fact]
        public void TheModsOwnUnityExceptionsAreShippedAndAFailedSendBacksOffThenShips()
        {
            string store = TelemetryBackend.TelemetryService.StorePath;
            try
            {
                Steps.HostWorld("Telemetry2");
                Steps.UseStones();
                Steps.Click("Swear", 0);
                Steps.Button("Confirm").onClick.Invoke();
                // Removing the Light under the sworn pact object makes LightFade.Start throw a
                // NullReferenceException inside the mod. The exception logged just after comes
                // from the game and must not ship.
                UnityEngine.Object.DestroyImmediate(Steps.Named("invasionmod_pacto_jurado").Single().GetComponentInChildren<Light>());
                Debug.LogException(new InvalidOperationException("del juego"));
                // Pointing the store at the temp folder makes the send fail, which is logged with
                // a later retry.
                TelemetryBackend.TelemetryService.StorePath = Path.GetTempPath();
                int from = Jotunn.Logger.Lines.Count;
                Start.Frames(31 * 60);
                Assert.Contains("Log remoto: no se pudo mandar el lote (sin respuesta). Se reintenta mas tarde.", Steps.LogSince(from));

                TelemetryBackend.TelemetryService.StorePath = store;
                int stored = Steps.Stored().Length;
                // With the store restored, the next batch ships the held exception.
                Start.Frames(31 * 60);
                string[] shipped = Steps.Stored().Skip(stored).ToArray();
                Assert.Contains(shipped, d => d.Contains("NullReferenceException") && d.Contains("LightFade.Start"));
                Assert.DoesNotContain(shipped, d => d.Contains("del juego"));
            }
            finally { TelemetryBackend.TelemetryService.StorePath = store; Steps.ForgetPact(); Steps.LeaveWorld(); }
        }
    }
}
