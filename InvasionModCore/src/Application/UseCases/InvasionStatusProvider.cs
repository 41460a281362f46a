using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// El estado de la invasion en los tres sentidos, calculado una vez por
    /// cuadro y guardado. Se calcula perezosamente porque los parches y este
    /// mismo calculo se llaman varias veces por cuadro.
    /// </summary>
    public sealed class InvasionStatusProvider
    {
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly IClock _clock;
        /// <summary>
        /// Starting at -1 makes the first read evaluate the status for any non-negative frame
        /// number.
        /// </summary>
        private long _frame = -1;
        private InvasionStatus _status = InvasionStatus.Idle;

        public InvasionStatusProvider(VisitSession session, ISessionContext context, IClock clock)
        {
            _session = session;
            _context = context;
            _clock = clock;
        }

        public InvasionStatus Current
        {
            get
            {
                var frame = _clock.Frame;
                // Evaluates at most once per frame. Every caller in the same frame gets the same
                // status, even if the session changes later in that frame.
                if (frame != _frame)
                {
                    _frame = frame;
                    _status = InvasionStatus.Evaluate(_session, _context);
                }
                return _status;
            }
        }

        public bool InProgress => Current.InProgress;

        public string BlockReason => Current.BlockReason;

        public string PanelBlockReason => Current.PanelBlockReason;

        public bool IsPvpForced => _session.IsPvpForced(Current);

        public bool InvasionActive => Current.ForcesPvp;
    }
}
