/*
 * Implements IModLogger by passing each message to Jotunn's logger at the matching level, with a
 * fixed prefix so the mod's lines stand out.
 */
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Services
{
    internal sealed class JotunnModLogger : IModLogger
    {
        private const string Prefix = "[InvasionMod] ";

        public void Info(string message)
        {
            Jotunn.Logger.LogInfo(Prefix + message);
        }

        public void Warning(string message)
        {
            Jotunn.Logger.LogWarning(Prefix + message);
        }

        public void Error(string message)
        {
            Jotunn.Logger.LogError(Prefix + message);
        }
    }
}
