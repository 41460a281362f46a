using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Dónde está cada pieza de la invasión, en un estado solo.
    ///
    /// Evalúa <see cref="Domain.Visit.InvasionStatus"/> con la sesión de
    /// visita y el contexto. No decide nada: el que actúa es
    /// <see cref="KeepInvasionPvp"/>, y el panel solo pregunta y muestra.
    ///
    /// Guarda lo calculado durante el frame: varios llamadores lo piden dentro
    /// del mismo frame, y sin caché la misma información se recalcularía.
    /// </summary>
    public sealed class InvasionStatusProvider
    {
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly IClock _clock;

        /// <summary>
        /// The value -1 makes the first read always evaluate, as long as the clock's frame is never
        /// -1.
        /// </summary>
        private long _frame = -1;
        private InvasionStatus _status = InvasionStatus.Idle;

        public InvasionStatusProvider(VisitSession session, ISessionContext context, IClock clock)
        {
            _session = session;
            _context = context;
            _clock = clock;
        }

        /// <summary>El estado evaluado en este frame.</summary>
        public InvasionStatus Current
        {
            get
            {
                var frame = _clock.Frame;
                // The status is evaluated once per frame. Session changes made later in the same
                // frame are not seen until the next frame.
                if (frame != _frame)
                {
                    _frame = frame;
                    // Every caller in the frame gets this same instance. This keeps the panel and
                    // the PvP logic agreeing within a frame.
                    _status = InvasionStatus.Evaluate(_session, _context);
                }
                return _status;
            }
        }

        public bool InProgress => Current.InProgress;
        public string BlockReason => Current.BlockReason;

        /// <summary>Por qué el panel no puede usarse ahora, o null.</summary>
        public string PanelBlockReason => Current.PanelBlockReason;

        /// <summary>
        /// Si el PvP tiene que estar prendido por una invasión.
        /// </summary>
        public bool IsPvpForced => _session.IsPvpForced(Current);

        /// <summary>
        /// Si hay invasores. A diferencia de <see cref="IsPvpForced"/> no
        /// pasa por la sesión de visita.
        /// </summary>
        public bool InvasionActive => Current.ForcesPvp;
    }
}
