/*
 * Reports whether every counted roster participant is dead. It counts only participants that are
 * local or that the loaded callback accepts, and it stops at the first living one.
 */
namespace Multibonk.Modules.Session
{
    public static class SessionParticipation
    {
        public static bool AllActiveParticipantsDead(
            System.Collections.Generic.IEnumerable<LobbyPlayer> roster,
            System.Func<ushort, bool> loaded)
        {
            var anyParticipant = false;

            foreach (var player in roster)
            {
                // Because of the short-circuit, the callback runs only for remote participants.
                if (!player.IsParticipant || (!player.IsLocal && !loaded(player.Uuid)))
                {
                    continue;
                }

                anyParticipant = true;

                if (!player.IsDead)
                {
                    return false;
                }
            }

            // An empty roster, or one where every player is skipped, returns false.
            return anyParticipant;
        }
    }
}
