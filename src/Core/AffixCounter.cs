using System;
using System.Collections.Generic;

namespace BetterRiskRewardLoot.Core
{
    /// Unique-enemy affix counter: each enemy counts once, and repeated
    /// GUIDs on one enemy count once.
    internal sealed class AffixCounter
    {
        internal long Total { get; private set; }

        internal void Add(object actor, IEnumerable<Guid> affixes)
        {
            // An enemy already added is skipped entirely.
            if (actor == null || affixes == null || !enemies.Add(actor)) return;
            var unique = new HashSet<Guid>();
            foreach (var affix in affixes)
                if (affix != Guid.Empty && unique.Add(affix)) ++Total;
        }

        /// <summary>
        /// The reference comparison keeps distinct enemies separate even if they compare equal.
        /// </summary>
        readonly HashSet<object> enemies = new HashSet<object>(RefComparer.Instance);
    }
}
