using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using UnityEngine;
using UnityEngine.Networking;

namespace InvasionMod.Infrastructure.Telemetry
{
    /// <summary>
    /// Destino fijo del canal en Firebase.
    /// </summary>
    internal static class TelemetryTarget
    {
        public const string ApiKey = "YOUR_FIREBASE_API_KEY";
        public const string ProjectId = "YOUR_FIREBASE_PROJECT_ID";

        /// <summary>
        /// Valores locales (carpeta y nombre del usuario) que no deben salir en los eventos.
        /// </summary>
        public static IReadOnlyList<string> Secrets()
        {
            // Holds the user profile path and user name. If a lookup throws, the list keeps
            // whatever was added before the failure, possibly nothing.
            var secrets = new List<string>(2);
            try
            {
                secrets.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                secrets.Add(Environment.UserName);
            }
            catch (Exception)
            {
                // Sin nombre local no hay nada que ocultar.
            }

            return secrets;
        }
    }

    /// <summary>Reenvía las excepciones no recogidas del propio mod.</summary>
    /// <remarks>
    /// El mensaje registrado por IModLogger.Error ya se envía. Esto cubre fallos
    /// dentro de callbacks del motor, que Unity encamina por el mismo registro;
    /// como ahí llegan todos los avisos del juego, se filtra por el nombre del mod.
    /// </remarks>
    internal sealed class UnityErrorRelay
    {
        private readonly ITelemetry _telemetry;
        private bool _attached;

        public UnityErrorRelay(ITelemetry telemetry)
        {
            _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        }

        public void Attach()
        {
            if (_attached)
            {
                // Subscribes at most once, so repeated Attach calls don't send each exception
                // twice.
                return;
            }

            _attached = true;
            UnityEngine.Application.logMessageReceived += OnLog;
        }

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            // Only exceptions whose stack trace contains "InvasionMod" pass. The match is ordinal,
            // so case must match. All other game logs are ignored.
            if (type != LogType.Exception
                || stackTrace == null
                || stackTrace.IndexOf("InvasionMod", StringComparison.Ordinal) < 0)
            {
                return;
            }

            _telemetry.Error(condition + "\n" + stackTrace);
        }
    }

    /// <summary>Transporte HTTP sobre UnityWebRequest.</summary>
    internal sealed class UnityTelemetryTransport : ITelemetryTransport
    {
        private const int TimeoutSeconds = 15;
        private readonly IModLogger _log;

        public UnityTelemetryTransport(IModLogger log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>True mientras una petición está en vuelo.</summary>
        public bool Busy { get; private set; }

        public void Post(
            string url,
            string contentType,
            string body,
            string? bearer,
            Action<long, string?> done)
        {
            UnityWebRequest? request = null;
            try
            {
                // The body is sent as UTF-8, and a null body becomes an empty body.
                request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST)
                {
                    uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body ?? string.Empty)),
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = TimeoutSeconds
                };

                request.SetRequestHeader("Content-Type", contentType);
                if (!string.IsNullOrEmpty(bearer))
                {
                    request.SetRequestHeader("Authorization", "Bearer " + bearer);
                }

                Busy = true;
                UnityWebRequest sent = request;
                // The local copy is what the completion callback captures and disposes.
                sent.SendWebRequest().completed += _ => Complete(sent, done);
            }
            catch (Exception ex)
            {
                // Lo que no llegó a salir se libera y se informa como fallo.
                request?.Dispose();
                Busy = false;
                _log.Warning("Log remoto: no se pudo armar el pedido: " + ex.Message);
                // A request that never left reports status 0 and null text to the callback.
                done(0L, null);
            }
        }

        private void Complete(UnityWebRequest request, Action<long, string?> done)
        {
            long status;
            string? text;

            try
            {
                // The response is read before Dispose. The finally block always frees the request
                // and clears Busy, even if reading throws.
                status = request.responseCode;
                text = request.downloadHandler?.text;
            }
            finally
            {
                request.Dispose();
                Busy = false;
            }

            try
            {
                // Exceptions from the callback are logged here instead of escaping the completion
                // event.
                done(status, text);
            }
            catch (Exception ex)
            {
                _log.Warning("Log remoto: fallo al procesar la respuesta: " + ex);
            }
        }
    }
}
