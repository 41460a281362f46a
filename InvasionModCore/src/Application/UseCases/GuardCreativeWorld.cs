/*
 * On the host, reports whether the world has ever had one of the creative modifiers on, and makes
 * that answer permanent with a world mark. Clients always get false.
 */
using InvasionMod.Core.Domain.Visit;
using InvasionMod.Core.Domain.World;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Core.Application.UseCases
{
    public sealed class GuardCreativeWorld
    {
        readonly IWorldModifiers _world;
        readonly ISessionContext _context;
        readonly IModLogger _log;
        public GuardCreativeWorld(IWorldModifiers world, ISessionContext context, IModLogger log)
        {
            _world = world ?? throw new System.ArgumentNullException("world");
            _context = context ?? throw new System.ArgumentNullException("context");
            _log = log ?? throw new System.ArgumentNullException("log");
        }
        /// <summary>True when the current world was ever Building (hammer or creative).</summary>
        public bool Execute()
        {
            if (!_context.IsHost)
            {
                return false;
            }
            // The mark is checked first, so a modifier that is later switched off still yields
            // true.
            if (_world.IsMarked("invasionmod_creative_used"))
            {
                return true;
            }
            // Gives the name of the first active modifier, or null when none is on; the name goes
            // into the warning.
            string enabled = CreativeModifiers.FirstActive(_world);
            if (enabled == null)
            {
                return false;
            }
            // The world is marked once; later calls return at the mark check without logging
            // again.
            _world.Mark("invasionmod_creative_used");
            _log.Warning("Este mundo tiene el modificador " + enabled + " (modo martillo o creativo): queda marcado con invasionmod_creative_used y ya no se puede abrir a invasiones, aunque el modificador se apague.");
            return true;
        }
    }
}
