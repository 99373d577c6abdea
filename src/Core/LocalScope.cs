/*
 * Keeps a per-thread current T, and Push installs a new value and returns a lease whose Dispose
 * restores the earlier one, so nested pushes must be disposed in reverse order.
 */
using System;

namespace BetterRiskRewardLoot.Core {
    internal static class LocalScope<T> where T : class {
        [ThreadStatic] private static T current;

        internal static T Current { get { return current; } }

        internal static IDisposable Push(T next) {
            Lease lease = new Lease(current);
            current = next;
            return lease;
        }

        private sealed class Lease : IDisposable {
            private readonly T previous;
            private bool disposed;

            internal Lease(T previous) { this.previous = previous; }

            public void Dispose() {
                // A second dispose is ignored, so it cannot overwrite a value pushed later.
                if (disposed) return;
                current = previous;
                disposed = true;
            }
        }
    }
}
