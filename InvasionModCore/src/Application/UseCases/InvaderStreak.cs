using System;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Cuenta las invasiones ganadas seguidas. Vive en este mundo, o sea: si el
    /// invasor se muda a otro mundo, vuelve a cero como si nunca hubiera ganado.
    /// </summary>
    public sealed class InvaderStreak
    {
        private readonly IStreakStore _store;

        public InvaderStreak(IStreakStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public int Current => _store.Read();

        /// <summary>
        /// Every victory adds one to the stored count and writes it straight back, so Current
        /// always reflects the store.
        /// </summary>
        public void OnVictory() => _store.Write(_store.Read() + 1);

        /// <summary>
        /// A defeat resets the streak to zero; it does not subtract.
        /// </summary>
        public void OnDefeat() => _store.Write(0);
    }
}
