using UnityEngine;

namespace PassiveTree;

public static partial class Impale
{
    // Takes up to n barbs out of the target and returns how many came out; the rest keep their window.
    public static int Consume(Character target, int n)
    {
        int have = On(target);
        int took = Mathf.Min(have, Mathf.Max(0, n));
        if (took <= 0) return 0;
        var id = target.GetZDOID();
        if (!marks.TryGetValue(id, out var state) || Time.time >= state.Until)
            marks[id] = state = new State { Until = Time.time + Window(S, null, target) };
        state.Stacks = have - took;
        Publish(target, state.Stacks, state.Until - Time.time);
        return took;
    }

    // Drives one barb in without a roll, up to the cap, as a landed Strike does.
    public static void Stack(Character target)
    {
        var s = S;
        if (target == null || target.IsDead()) return;
        Sweep();
        var id = target.GetZDOID();
        if (!marks.TryGetValue(id, out var state) || Time.time >= state.Until)
            marks[id] = state = new State();
        int have = Shared(target, out var shared) ? Mathf.Max(shared, state.Stacks) : state.Stacks;
        state.Stacks = Mathf.Min(LimitOf(s), have + 1);
        state.Until = Time.time + Window(s, null, target);
        Publish(target, state.Stacks, Window(s, null, target));
    }
}
