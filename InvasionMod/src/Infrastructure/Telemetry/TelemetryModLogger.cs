/*
 * Wraps another IModLogger. Info and warnings go only to the inner logger, while errors go to the
 * inner logger and also to the telemetry channel.
 */
using System;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Telemetry
{
    /// <summary>
    /// Reenvía todos los mensajes al log local habitual y, además, los errores
    /// al canal anónimo.
    /// </summary>
    internal sealed class TelemetryModLogger : IModLogger
    {
        private readonly IModLogger _inner;
        private readonly ITelemetry _telemetry;

        public TelemetryModLogger(IModLogger inner, ITelemetry telemetry)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        }

        public void Info(string message) => _inner.Info(message);

        public void Warning(string message) => _inner.Warning(message);

        public void Error(string message)
        {
            // The local log is written first, so the error is recorded there even if the telemetry
            // call throws.
            _inner.Error(message);
            _telemetry.Error(message);
        }
    }
}
