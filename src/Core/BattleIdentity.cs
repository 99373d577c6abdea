/*
 * Identifies one battle by its root and quest objects plus a session generation. Also supplies the
 * reference-only equality comparer used by this module's sets and dictionaries.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BetterRiskRewardLoot.Core
{
    /// Battle identity: root, quest and session generation, compared by reference.
    internal readonly struct BattleIdentity
    {
        readonly object root, quest;
        readonly int generation;
        internal BattleIdentity(object root, object quest, int generation)
        { this.root = root; this.quest = quest; this.generation = generation; }
        internal bool Valid => root != null && quest != null;
        /// <summary>
        /// An identity with a null root or quest never matches anything, not even a copy of itself.
        /// </summary>
        internal bool Matches(BattleIdentity other) =>
            Valid && generation == other.generation && ReferenceEquals(root, other.root) && ReferenceEquals(quest, other.quest);
    }

    internal sealed class RefComparer : IEqualityComparer<object>
    {
        internal static readonly RefComparer Instance = new RefComparer();
        public bool Equals(object a, object b) => ReferenceEquals(a, b);
        /// <summary>
        /// The identity hash keeps buckets by reference even for objects that override GetHashCode.
        /// </summary>
        public int GetHashCode(object subject) => RuntimeHelpers.GetHashCode(subject);
    }
}
