using System;
using System.Collections.Generic;
using System.Globalization;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Telemetry;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Agente de telemetria.
    /// Manda las lineas de log y los eventos de uso a un proyecto de Firestore, para ver que sucede en cada run.
    ///
    /// Es de mejor esfuerzo: nunca lanza excepciones al mod. Si el backend falla, se deja de mandar y el mod queda igual.
    /// </summary>
    public sealed class ShipTelemetry : ITelemetry
    {
        /// <summary>
        /// Segundos entre envios cuando hay poco trafico.
        /// </summary>
        public const float FlushInterval = 30f;

        /// <summary>
        /// Lineas acumuladas que fuerzan un envio antes de que venza el intervalo.
        /// </summary>
        public const int FlushThreshold = 20;

        /// <summary>
        /// No se mandan mas de 20 lineas por lote, nunca
        /// </summary>
        public const int MaxBatch = 20;

        /// <summary>
        /// Sin red, se guardan hasta 100 lineas en espera
        /// </summary>
        public const int MaxQueued = 100;

        /// <summary>
        /// Solo se acepta un tope de 300 lineas por cada sesion
        /// </summary>
        public const int MaxPerSession = 300;

        /// <summary>
        /// Un mismo mensaje de error se acepta hasta 3 veces.
        /// </summary>
        public const int MaxRepeats = 3;

        /// <summary>
        /// Segundos antes del vencimiento del token en que se renueva.
        /// </summary>
        public const float TokenMargin = 120f;

        /// <summary>
        /// Tras el primer fallo se esperan 30 segundos antes de reintentar.
        /// </summary>
        public const float BaseBackoff = 30f;

        /// <summary>
        /// Tope de la espera entre reintentos: 10 minutos.
        /// </summary>
        public const float MaxBackoff = 600f;

        /// <summary>
        /// Tipo de contenido para los cuerpos JSON.
        /// </summary>
        private const string Json = "application/json";

        /// <summary>
        /// Tipo de contenido para renovar el token.
        /// </summary>
        private const string Form = "application/x-www-form-urlencoded";

        private readonly string _apiKey;
        private readonly string _projectId;
        private readonly string _version;
        private readonly ITelemetryTransport _transport;
        private readonly ITelemetryIdentityStore _identity;
        private readonly IModLogger _log;
        private readonly Func<float> _now;
        private readonly Func<DateTime> _utcNow;
        private readonly Func<bool> _enabled;
        private readonly IReadOnlyList<string> _secrets;
        private readonly Func<string> _newId;

        /// <summary>
        /// Cola de lineas pendientes de enviar.
        /// </summary>
        private readonly List<TelemetryEntry> _queue = new List<TelemetryEntry>();

        /// <summary>
        /// Lote en vuelo. Se copia de la cola y las lineas solo se quitan de ella cuando termina el envio,
        /// asi no se pierden si falla.
        /// </summary>
        private readonly List<TelemetryEntry> _batch = new List<TelemetryEntry>(MaxBatch);

        /// <summary>
        /// Cuantas veces salio cada mensaje de error, para que un error repetido no llene
        /// la cola ni el limite por sesion
        /// </summary>
        private readonly Dictionary<string, int> _repeats = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Token con el que se firma el envio
        /// </summary>
        private string _token;
        /// <summary>
        /// Clock time from _now at which the token is treated as expired. It is set TokenMargin
        /// seconds before the real expiry, but always at least 60 s ahead.
        /// </summary>
        private float _tokenExpiresAt;

        /// <summary>
        /// Proximo envio programado.
        /// </summary>
        private float _nextFlush;

        /// <summary>
        /// Momento hasta el que se espera despues de un fallo.
        /// </summary>
        private float _retryAt;
        /// <summary>
        /// Consecutive failures. This drives the doubling backoff, and only the first failure of a
        /// run logs a warning. A successful send or authentication resets it to 0.
        /// </summary>
        private int _failures;
        /// <summary>
        /// Lines accepted this session, checked against MaxPerSession. It never goes down, so
        /// sending lines does not free room.
        /// </summary>
        private int _accepted;
        /// <summary>
        /// The full-queue warning is logged at most once per instance.
        /// </summary>
        private bool _droppedReported;

        /// <summary>
        /// Protege la cola, que se llena desde varios hilos.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// A null version becomes empty. Null secrets means nothing is scrubbed. newId defaults to
        /// a 32-character hex GUID (format "N"). The other arguments are required.
        /// </summary>
        public ShipTelemetry(string apiKey, string projectId, string version, ITelemetryTransport transport,
            ITelemetryIdentityStore identity, IModLogger log, Func<float> now, Func<DateTime> utcNow,
            Func<bool> enabled, IReadOnlyList<string> secrets, string session, Func<string> newId = null)
        {
            _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
            _projectId = projectId ?? throw new ArgumentNullException(nameof(projectId));
            _version = version ?? string.Empty;
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _now = now ?? throw new ArgumentNullException(nameof(now));
            _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
            _enabled = enabled ?? throw new ArgumentNullException(nameof(enabled));
            _secrets = secrets ?? Array.Empty<string>();
            Session = session ?? throw new ArgumentNullException(nameof(session));
            _newId = newId ?? (() => Guid.NewGuid().ToString("N"));
        }

        public string Session { get; }

        public string Uid { get; private set; }

        public int Queued
        {
            get { lock (_gate) return _queue.Count; }
        }

        public int Sent { get; private set; }

        public void Event(string name, string detail)
        {
            Enqueue("info", name, detail);
        }

        /// <summary>
        /// The repeat count is keyed by the raw message, with null folded to empty. The fourth and
        /// later copies of the same text are dropped. A copy is counted even if Enqueue then
        /// refuses it for the session cap, a full queue or disabled telemetry.
        /// </summary>
        public void Error(string message)
        {
            lock (_gate)
            {
                var text = message ?? string.Empty;
                _repeats.TryGetValue(text, out var count);
                if (count >= MaxRepeats) return;
                _repeats[text] = count + 1;
            }
            Enqueue("error", null, message);
        }

        public void FlushSoon()
        {
            _nextFlush = 0f;
        }

        public void Tick()
        {
            // Si el usuario desactiva la telemetria, se descarta la cola
            if (!_enabled())
            {
                // Discarded lines still count toward MaxPerSession.
                lock (_gate) _queue.Clear();
                return;
            }

            // No se manda nada mientras el transporte tenga una peticion en curso
            if (_transport.Busy) return;
            var now = _now();
            
            // Nothing is signed in while the queue is empty, so a session that logs nothing never
            // authenticates.
            if (now < _retryAt || Queued == 0) return;
            // Authenticating and sending happen on separate ticks; the tick after a new token does
            // the send. _nextFlush starts at 0, so the first batch goes out at once.
            if (_token == null || now >= _tokenExpiresAt)
            {
                Authenticate();
            }
            else if (now >= _nextFlush || Queued >= FlushThreshold)
            {
                SendBatch();
            }
        }


        /// <summary>
        /// Coloca una linea en la cola de espera. Se hace justo cuando sucede.
        /// </summary>
        private void Enqueue(string level, string eventName, string message)
        {
            if (!_enabled()) return;

            // The timestamp and scrubbing run on the caller's thread, outside the lock.
            var entry = new TelemetryEntry(
                _utcNow(),
                level,
                eventName,
                TelemetryText.Scrub(message, _secrets));
            lock (_gate)
            {
                // Un bucle de errores no puede mandar lineas sin limite
                if (_accepted >= MaxPerSession) return;

                // New lines are refused instead of old ones being evicted, so a full queue keeps
                // its oldest 100.
                if (_queue.Count >= MaxQueued)
                {
                    if (!_droppedReported)
                    {
                        _droppedReported = true;
                        _log.Warning("Log remoto: la cola esta llena (" + MaxQueued + "), se descartan lineas nuevas.");
                    }
                    return;
                }

                _queue.Add(entry);
                _accepted++;
            }
        }


        /// <summary>
        /// Renueva el token con la identidad guardada o, si no hay, crea una identidad anonima nueva
        /// </summary>
        private void Authenticate()
        {
            // Only the refresh token is stored, so the saved identity is what keeps the same
            // anonymous Uid across runs.
            var saved = _identity.Load();
            if (!string.IsNullOrEmpty(saved))
            {
                _transport.Post(
                    "https://securetoken.googleapis.com/v1/token?key=" + _apiKey,
                    Form,
                    FirestoreJson.RefreshForm(saved),
                    null,
                    OnRefreshed);
            }
            else
            {
                _transport.Post(
                    "https://identitytoolkit.googleapis.com/v1/accounts:signUp?key=" + _apiKey,
                    Json,
                    "{\"returnSecureToken\":true}",
                    null,
                    OnSignedUp);
            }
        }


        private void OnRefreshed(long status, string body)
        {
            if (status == 200)
            {
                Accept(
                    FirestoreJson.ReadString(body, "id_token"),
                    FirestoreJson.ReadString(body, "user_id"),
                    FirestoreJson.ReadString(body, "refresh_token"),
                    FirestoreJson.ReadString(body, "expires_in"));
            }
            // La identidad guardada no vale: se borra y en el proximo turno se crea otra
            else if (status >= 400 && status < 500)
            {
                // No backoff is set here. _token is still null or expired, so the next Tick with
                // queued lines signs up a new identity straight away.
                _identity.Clear();
                _log.Warning("Log remoto: la identidad guardada no vale (" + status + "), se crea una nueva.");
            }
            else
            {
                // Sin red o error del servidor
                Fail("renovar el token", status, body);
            }
        }

        private void OnSignedUp(long status, string body)
        {
            if (status == 200)
            {
                Accept(
                    FirestoreJson.ReadString(body, "idToken"),
                    FirestoreJson.ReadString(body, "localId"),
                    FirestoreJson.ReadString(body, "refreshToken"),
                    FirestoreJson.ReadString(body, "expiresIn"));
            }
            else
            {
                Fail("crear la identidad anonima", status, body);
            }
        }

        /// <summary>
        /// A 200 with no token or uid counts as a failure and backs off. If expiresIn does not
        /// parse, a lifetime of 3600 s is used. For example, "3600" renews after 3600 - 120 = 3480
        /// s; "150" would give 30, which is raised to 60 s.
        /// </summary>
        private void Accept(string token, string uid, string refresh, string expiresIn)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(uid))
            {
                Fail("leer la respuesta de identidad", 200, null);
                return;
            }

            if (!float.TryParse(expiresIn, NumberStyles.Float, CultureInfo.InvariantCulture, out var lifetime))
                lifetime = 3600;

            // Solo se anuncia la conexion cuando cambia el ID
            if (Uid != uid) 
                _log.Info("Log remoto: conectado, ID anonimo " + uid + ", sesion " + Session + ".");

            _token = token;
            Uid = uid;
            _tokenExpiresAt = _now() + Math.Max(lifetime - TokenMargin, 60);
            _failures = 0;
            _retryAt = 0;

            // With no refresh token in the reply, the previously saved identity is kept.
            if (!string.IsNullOrEmpty(refresh)) _identity.Save(refresh);
        }

        /// <summary>
        /// Copia hasta MaxBatch lineas de la cola bajo el lock y las manda fuera de el
        /// </summary>
        private void SendBatch()
        {
            string body;
            lock (_gate)
            {
                _batch.Clear();
                // Lines are copied, not removed. OnSent removes them from the front later, and
                // Enqueue only appends, so lines added while the batch is in flight stay.
                var count = Math.Min(MaxBatch, _queue.Count);
                for (var i = 0; i < count; i++) _batch.Add(_queue[i]);
                // The body is built under the lock, so it matches _batch exactly.
                body = FirestoreJson.Commit(_projectId, Uid, Session, _version, _batch, _newId);
            }

            _transport.Post(
                "https://firestore.googleapis.com/v1/projects/" + _projectId + "/databases/(default)/documents:commit",
                Json,
                body,
                _token,
                OnSent);
        }



        /// <summary>
        /// Respuesta del commit de Firestore
        /// </summary>
        private void OnSent(long status, string body)
        {
            // _batch no cambia hasta el siguiente SendBatch.
            var count = _batch.Count;
            // 200 removes the batch and schedules the next flush. 401 drops the token but keeps
            // the lines and sets no backoff: the next Tick authenticates, and the one after
            // resends the same lines. 400 or 403 drops the batch. Anything else, including status
            // 0, backs off and keeps the lines.
            if (status == 200)
            {
                RemoveSent(count);
                Sent += count;
                _failures = 0;
                // The next send waits FlushInterval unless FlushThreshold lines are already
                // queued.
                _nextFlush = _now() + FlushInterval;
            }
            // Token caducado.
            else if (status == 401)
            {
                // Se pide otro token y el lote se reintenta.
                _token = null;
            }
            else if (status == 400 || status == 403)
            {
                // Firestore rechazo el lote: se descarta para no reintentarlo sin fin
                RemoveSent(count);
                _log.Warning("Log remoto: Firestore rechazo " + count + " linea(s) (" + status + "): " + Snippet(body));
            }
            else
            {
                Fail("mandar el lote", status, body);
            }
        }


        private void RemoveSent(int count)
        {
            lock (_gate)
            {
                // If the queue was cleared while the batch was in flight, only what remains is
                // removed.
                _queue.RemoveRange(0, Math.Min(count, _queue.Count));
            }
        }

        private void Fail(string what, long status, string body)
        {
            if (_failures == 0)
            {
                _log.Warning("Log remoto: no se pudo " + what + " (" +
                    (status == 0 ? "sin respuesta" : status.ToString(CultureInfo.InvariantCulture)) +
                    "). Se reintenta mas tarde. " + Snippet(body));
            }
            _failures++;
            // Waits are 30, 60, 120, 240 and 480 s, then 600 s from the sixth failure on.
            var pause = Math.Min(BaseBackoff * (float)Math.Pow(2, _failures - 1), MaxBackoff);
            _retryAt = _now() + pause;
        }

        private static string Snippet(string body)
        {
            if (string.IsNullOrEmpty(body)) return string.Empty;
            var flat = body.Replace('\n', ' ').Replace('\r', ' ');
            // Bodies are flattened to one line and cut to 200 characters for the log.
            return flat.Length <= 200 ? flat : flat.Substring(0, 200) + "...";
        }
    }
}
