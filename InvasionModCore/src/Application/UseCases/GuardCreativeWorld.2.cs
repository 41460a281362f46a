using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.World;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Solo en el host: un mundo con un modificador creativo activo (<see cref="CreativeModifiers"/>)
    /// queda marcado para siempre y ya no se puede abrir a invasiones, aunque el modificador se apague.
    /// Devuelve true si el mundo ya estaba marcado o se acaba de marcar.
    /// </summary>
    public sealed class GuardCreativeWorld
    {
        private readonly IWorldModifiers _world;
        private readonly ISessionContext _context;
        private readonly IModLogger _log;

        public GuardCreativeWorld(IWorldModifiers world, ISessionContext context, IModLogger log)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public bool Execute()
        {
            // Non-hosts never mark anything and always report false.
            if (!_context.IsHost)
            {
                return false;
            }
            // The mark is checked first, so a world marked once stays blocked even after every
            // creative modifier is turned off.
            if (_world.IsMarked("invasionmod_creative_used"))
            {
                return true;
            }
            // A null result means no creative modifier is active, and the world stays open.
            string modifier = CreativeModifiers.FirstActive(_world);
            if (modifier == null)
            {
                return false;
            }
            // The persistent mark is written before logging; later calls return true from the
            // check above.
            _world.Mark("invasionmod_creative_used");
            _log.Warning("Este mundo tiene el modificador " + modifier
                + " (modo martillo o creativo): queda marcado con invasionmod_creative_used"
                + " y ya no se puede abrir a invasiones, aunque el modificador se apague.");
            return true;
        }
    }
}
