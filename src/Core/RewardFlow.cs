/*
 * Tracks one battle from its start to its result, then hands out a single victory ticket whose
 * affix count applies only to reward entries bound to eligible characters. Begin records the
 * battle, and Finish closes it and creates the ticket. Bind links at most one queue entry per
 * character, and CountFor answers lookups against those links. Clear, or Cancel with the current
 * ticket, drops the identity, the ticket and every binding together.
 */
using System;
using System.Collections.Generic;

namespace BetterRiskRewardLoot.Core {
    internal sealed class RewardFlow {
        private BattleIdentity identity;
        private object battle;
        private bool awaitingResult;
        private Victory granted;

        internal void Begin(BattleIdentity context, object battle) {
            // A repeated Begin for the same identity and battle keeps the current state instead of
            // resetting it.
            if (IsAwaiting(context, battle)) return;

            Clear();
            if (!context.Valid || battle == null) return;
            identity = context;
            this.battle = battle;
            awaitingResult = true;
        }

        internal bool IsAwaiting(BattleIdentity context, object observedBattle) {
            return awaitingResult && identity.Matches(context) && battle == observedBattle;
        }

        internal Victory Finish(BattleIdentity context, object battle, bool won,
            long affixes, IEnumerable<object> recipients) {
            if (!IsAwaiting(context, battle)) return null;

            // Awaiting ends even on defeat or zero affixes, so a second Finish for the same battle
            // returns null.
            awaitingResult = false;
            this.battle = null;
            if (!won || affixes <= 0 || recipients == null) return null;

            Victory victory = new Victory(affixes, recipients);
            // A ticket with no non-null recipients is discarded and leaves any earlier granted
            // ticket in place. Otherwise it replaces the granted ticket.
            return victory.Eligible.Count == 0 ? null : granted = victory;
        }

        internal bool CanBind(BattleIdentity context, Victory victory,
            object character) {
            return victory != null && granted == victory && identity.Matches(context)
                && character != null && victory.Eligible.Contains(character);
        }

        internal bool Bind(BattleIdentity context, Victory victory,
            object character, object entry) {
            if (entry == null || !CanBind(context, victory, character) || entries.ContainsKey(entry))
                return false;

            entries.Add(entry, character);
            // Removing the character makes its next CanBind fail, so each character binds at most
            // one entry per ticket.
            victory.Eligible.Remove(character);
            return true;
        }

        internal long CountFor(BattleIdentity context, object character, object entry) {
            object recipient;
            // Returns zero unless the entry was bound to this exact character under a matching
            // identity. Otherwise it returns the ticket's full affix count, not a share of it.
            return granted == null || !identity.Matches(context) || entry == null
                || !entries.TryGetValue(entry, out recipient) || recipient != character
                ? 0 : granted.Affixes;
        }

        internal void Cancel(Victory victory) {
            if (victory != null && granted == victory) Clear();
        }

        internal void Clear() {
            identity = default(BattleIdentity);
            awaitingResult = false;
            battle = null;
            granted = null;
            entries.Clear();
        }

        private readonly Dictionary<object, object> entries
            = new Dictionary<object, object>(RefComparer.Instance);

        internal sealed class Victory {
            internal readonly long Affixes;
            internal readonly HashSet<object> Eligible
                = new HashSet<object>(RefComparer.Instance);

            internal Victory(long affixes, IEnumerable<object> recipients) {
                Affixes = affixes;
                foreach (object recipient in recipients)
                    if (recipient != null) Eligible.Add(recipient);
            }
        }
    }
}
