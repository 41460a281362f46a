/*
 * Lists the two responses an audit can produce: notifying or kicking.
 */
namespace InvasionMod.Core.Domain.Auditing
{
    public enum AuditAction
    {
        Notify,
        Kick
    }
}
