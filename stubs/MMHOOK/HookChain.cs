// Stand-in for MMHOOK's hook plumbing (no registry serves it): nests On.* hook handlers around the original method.
using System;

namespace StandIn
{
    public static class HookChain
    {
        // Wraps orig in every handler of the hook event's delegate, last subscribed outermost.
        // bind(handler, next) returns an orig-typed delegate that calls handler with next as its orig.
        // Usage inside an On.* class: HookChain.Nest(X, orig, (h, next) => (self, a) => h(next, self, a))(self, a);
        public static TOrig Nest<TOrig, THook>(THook hooks, TOrig orig, Func<THook, TOrig, TOrig> bind)
            where TOrig : Delegate where THook : Delegate
        {
            if (hooks == null) return orig;
            foreach (Delegate d in hooks.GetInvocationList()) orig = bind((THook)d, orig);
            return orig;
        }
    }
}
