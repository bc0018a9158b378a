using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;
namespace PassiveTree
{
    /// A Mead Jarl (<c>meadjarl</c> in the character-build catalogue) test run: the build is applied,
    /// the Drunkard line of the mead class tree is taken and activated, every mead stack is raised to
    /// <see cref="MeadStock"/>, and the player is brought in front of the nearest halls gate whose level
    /// lies from the Black Forest level (at least halls tier 1) up to below the Swamp level.
    public static class MeadJarlTryBuild
    {
        /// every mead stack in the inventory is raised to at least this many
        public const int MeadStock = 300;

        /// site of the gate placed by the last run when no fitting gate was found; null otherwise
        public static string Placed;

        public static bool Running { get; private set; }

        /// The Drunkard line: bottle -> brew -> smash -> bravery, each small node before its full one.
        /// The path to each node is taken too.
        public static readonly string[] Drunkard =
        {
            "mead-bottle-small", "mead-bottle", "mead-brew-small", "mead-brew",
            "mead-smash-small", "mead-smash", "mead-bravery-small", "mead-bravery",
        };

        public static string Last = "";

        /// <summary>
        /// Body runs inside this wrapper because C# does not allow a yield return inside a try that
        /// has a catch. MoveNext is guarded on its own and Current is yielded outside it, so an
        /// exception in Body ends the run with a message instead of escaping the coroutine.
        /// </summary>
        public static IEnumerator Run(Player p, int power, Action<string> say)
        {
            Running = true;
            // Last and Placed are reset on each run so they never carry values over from an
            // earlier run.
            Last = "";
            Placed = null;
            var body = Body(p, power, say);
            try
            {
                while (true)
                {
                    object current;
                    try
                    {
                        if (!body.MoveNext()) break;
                        current = body.Current;
                    }
                    catch (Exception e)
                    {
                        say("pt_try_halls failed: " + e.Message);
                        Plugin.Log?.LogWarning("[TryHalls] " + e);
                        break;
                    }
                    yield return current;
                }
            }
            finally
            {
                // Running is cleared here so a run that throws still lets the command start again.
                Running = false;
            }
        }

        static IEnumerator Body(Player p, int power, Action<string> say)
        {
        var sum = new List<string>();
        var tree = ClassTrees.Of("asc-mead-reaver");
        if (tree == null)
        {
            say("Mead Jarl class tree not loaded - reading the panel's dev shelf...");
            // Polls for up to 20 s in 0.25 s steps. Sums of 0.25 are exact in float, so t reaches
            // 0, 5, 10 and 15 exactly, and FetchNow is called only at those times.
            for (float t = 0; t < 20f && (tree = ClassTrees.Of("asc-mead-reaver")) == null; t += 0.25f)
            {
                if (t == 0f || Mathf.Repeat(t, 5f) < 0.01f) ClassTrees.FetchNow();
                ClassTrees.Tick();
                yield return new WaitForSeconds(0.25f);
            }
            if (tree == null) { say("no Mead Jarl class tree: turn on dev mode or run tools/classes_pull.sh --game, then retry"); yield break; }
        }
        var b = CharBuilds.Find("meadjarl");
        sum.Add(CharBuilds.Apply(p, b, power, "dreng"));
        var c = Subclasses.Find("asc-mead-reaver");
        // The bypass for this subclass is added before Activate below, and it is never removed
        // here.
        Subclasses.Bypass.Add("asc-mead-reaver");
        var want = new List<string>();
        // Each node's whole path is collected in order without duplicates, because paths that
        // share a start repeat the same nodes.
        foreach (var d in Drunkard)
            foreach (var n in tree.PathTo(d))
                if (!want.Contains(n.Local)) want.Add(n.Local);
        var taken = ClassTrees.Normalize(tree, want, ClassTrees.Budget(p, tree));
        // Saved sorted by ordinal and joined with commas, so the same set of nodes always saves
        // the same string.
        p.m_customData[ClassTrees.SaveKey(tree.Key)] = string.Join(",", taken.OrderBy(x => x, System.StringComparer.Ordinal));
        var on = Subclasses.Activate(p, c);
        var notables = tree.Nodes.Where(n => n.Node.Size == NodeSize.Notable && taken.Contains(n.Local))
            .Select(n => L.Id(n.Node.NameKey, n.Node.Name));
        sum.Add($"class {c?.Shown}: {(on ? "active" : "NOT active")}, {taken.Count}/{ClassTrees.Budget(p, tree)} points - {string.Join(", ", notables)}");
        // raise every mead stack to the stock
        var meads = 0;
        foreach (var it in p.GetInventory().GetAllItems())
        {
            if (!MeadJarl.IsMead(it)) continue;
            // Max only raises a stack. A stack already above MeadStock keeps its size, so meads
            // can exceed 300 per stack.
            it.m_stack = Mathf.Max(it.m_stack, MeadStock);
            meads += it.m_stack;
        }
        // The stack sizes were changed directly, so the inventory is told it changed.
        p.GetInventory().Changed();
        var proj = Progress.Get(p)?.Stats;
        var extra = ProjectileMods.OfThrown(proj, Stat.ExtraProjectiles);
        var copy = ProjectileMods.OfThrown(proj, Stat.AdditionalProjectileChance);
        sum.Add($"meads {meads}; thrown: +{extra:0.#} projectiles, {copy * 100f:0}% more-projectile chance, {ThrownAmmo.Chance(Subject.None) * 100f:0}% not to consume ammunition");
        p.SetHealth(p.GetMaxHealth());
        p.AddStamina(p.GetMaxStamina());
        // the gate level runs from the Black Forest level (at least halls tier 1) up to below the
        // Swamp level; with no room between them there is no upper bound
        var levelFrom = Mathf.Max(BiomeLevels.Of(Heightmap.Biome.BlackForest), Mathf.RoundToInt(PassiveTree.Encounters.Halls.HallsDefs.K("halls.tier1")));
        var levelTo = BiomeLevels.Of(Heightmap.Biome.Swamp);
        // For example, with from 12 and to 12 the range would be empty, so any level from 12
        // upward is accepted.
        if (levelTo <= levelFrom) levelTo = int.MaxValue;
        var (at, zdo, level) = Nearest(p.transform.position, levelFrom, levelTo);
        HallsGate gate = null;
        if (at == null)
        {
            // none loaded: put one down in front of the player, and say so rather than letting it look found
            var fwd = p.transform.forward;
            fwd.y = 0;
            // If the player faces almost straight up or down, the flattened vector is near zero
            // and world forward is used.
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            var spot = p.transform.position + fwd * 12f;
            if (ZoneSystem.instance.GetSolidHeight(spot, out var sh)) spot.y = sh;
            // The gate is turned to face back toward the player.
            gate = HallsGate.SpawnAt(spot, Quaternion.LookRotation(-fwd).eulerAngles.y);
            if (gate == null) { say(string.Join("\n", sum) + "\nno halls gate prefab - cannot place one"); yield break; }
            // The placed gate gets the midpoint level, kept within the range. For example, from 10
            // and to 20 gives min(19, 15) = 15, and from 10 and to 11 gives 10. With no upper
            // bound it gets levelFrom.
            gate.GetComponent<ZNetView>().GetZDO().Set("pt.enc.lvl", levelTo == int.MaxValue ? levelFrom : Mathf.Max(levelFrom, Mathf.Min(levelTo - 1, (levelFrom + levelTo) / 2)));
            Placed = gate.Site;
            sum.Add("no Black Forest gate found in this world - placed one 12 m ahead");
        }
        else
        {
            var d = Flat(p.transform.position, at.Value);
            if (d > 40f)
            {
                // far away: teleport there first, onto the terrain height when the gate's ZDO is not known
                var ground = at.Value;
                // Gates known only from world keys have y = 0, so the terrain height is used
                // instead.
                if (zdo == null && WorldGenerator.instance != null) ground.y = WorldGenerator.instance.GetHeight(ground.x, ground.z);
                p.TeleportTo(ground + Vector3.up, p.transform.rotation, true);
                yield return new WaitForSeconds(0.5f);
                // Waits up to about 60 s more while the teleport is still in progress.
                for (float w = 0; w < 60 && p != null && p.IsTeleporting(); w += 0.25f) yield return new WaitForSeconds(0.25f);
                // The player object is fetched again after the teleport, and the run stops if
                // there is none.
                p = Player.m_localPlayer;
                if (p == null) yield break;
            }
            // The gate becomes a loaded object only after its zone streams in, so this waits up to
            // 20 s for one within 40 m.
            for (float w = 0; w < 20 && (gate = GateNear(at.Value, 40f)) == null; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            if (gate == null)
            {
                say(string.Join("\n", sum) + $"\nteleported to {Fmt(at.Value)} but the gate did not load");
                yield break;
            }
            sum.Add($"gate {(int)Mathf.Round(d)} m away");
        }
        // stand 4 m in front of the gate, on the ground, facing it
        var front = gate.transform.position - gate.transform.forward * 4f;
        if (ZoneSystem.instance.GetSolidHeight(front, out var fh)) front.y = fh;
        // The 0.3 m lift keeps the player from being placed inside the ground.
        front += Vector3.up * 0.3f;
        p.transform.position = front;
        var rb = p.GetComponent<Rigidbody>();
        // The rigidbody is moved too and its velocity zeroed, so physics does not carry the player
        // back or onward.
        if (rb != null) { rb.position = front; rb.velocity = Vector3.zero; }
        var face = gate.transform.position - front;
        face.y = 0;
        if (face.sqrMagnitude > 0.01f) { p.transform.rotation = Quaternion.LookRotation(face); p.SetLookDir(face.normalized); }
        // clear the gate's rest cooldown: directly on the server, else ask for it and wait up to 5 s
        var rested = HallsCooldown.Resting(gate);
        if (rested)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) HallsCooldown.Wake(gate.Zdo);
            else
            {
                var done = false;
                // The callback only ends the wait. Whether the rest was cleared is read again from
                // the gate afterwards.
                HallsCooldown.AskReset(p, gate, ok => done = true);
                for (float w = 0; w < 5f && !done; w += 0.1f) yield return new WaitForSeconds(0.1f);
            }
        }
        var tier = gate.Tier;
        // Resting is checked a second time, so the report shows whether the reset actually took
        // effect.
        sum.Add($"at {PassiveTree.Encounters.Halls.HallsDefs.Name} level {gate.Level}, tier {PassiveTree.Encounters.Halls.HallsDefs.TierRoman(tier)} {PassiveTree.Encounters.Halls.HallsDefs.TierName(tier)}: {PassiveTree.Encounters.Halls.Route.FloorsOf(tier)} floors; rest {(rested ? HallsCooldown.Resting(gate) ? "NOT cleared" : "cleared" : "none")}; you stand at {Fmt(p.transform.position)}");
        sum.Add("E at the gate to enter; Alt+E - a new run");
        Last = string.Join("\n", sum);
        say(Last);
        }

        static float Flat(Vector3 a, Vector3 b) { a.y = 0; b.y = 0; return Vector3.Distance(a, b); }

        static string Fmt(Vector3 v) => Mathf.RoundToInt(v.x) + ", " + Mathf.RoundToInt(v.z);

        static HallsGate GateNear(Vector3 at, float r) =>
            UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                .Where(g => g != null && g.Zdo != null && Flat(g.transform.position, at) < r)
                .OrderBy(g => Flat(g.transform.position, at)).FirstOrDefault();

        /// Nearest gate whose level is at least <paramref name="levelFrom"/> and below
        /// <paramref name="levelTo"/>: the gate ZDOs first, then the world keys for gates not among them.
        static (Vector3? at, ZDO zdo, int level) Nearest(Vector3 from, int levelFrom, int levelTo)
        {
            var found = new List<(Vector3 at, ZDO zdo, int level)>();
            if (ZDOMan.instance != null)
            {
                var zs = new List<ZDO>();
                int ix = 0;
                // The iterative call collects ZDOs in batches and returns true once all of them
                // have been gathered.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_HallsGate", zs, ref ix)) { }
                foreach (var z in zs)
                {
                    var l = z.GetInt("pt.enc.lvl");
                    // A ZDO with no stored level, or a level of zero or less, takes the encounter
                    // level at its position.
                    if (l <= 0) l = PassiveTree.Encounters.Encounter.LevelAt(z.GetPosition());
                    found.Add((z.GetPosition(), z, l));
                }
            }
            foreach (var k in WorldKeys.Names("pov_hallsgate_"))
            {
                if (!WorldKeys.Get(k, out var v) || string.IsNullOrEmpty(v)) continue;
                var part = v.Split('_');
                // A key value has the form x_z_level. The coordinates are parsed with the
                // invariant culture, and the level is parsed with the default int parsing.
                if (part.Length < 3
                    || !float.TryParse(part[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    || !float.TryParse(part[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
                    || !int.TryParse(part[2], out var l)) continue;
                var at = new Vector3(x, 0, z);
                // A key within 20 m of a gate already found is treated as that same gate and
                // skipped.
                if (!found.Any(g => Flat(g.at, at) < 20f)) found.Add((at, null, l));
            }
            // There is a single pass, so the nearest gate whose level falls in [levelFrom,
            // levelTo) is returned.
            foreach (var pass in new Func<int, bool>[] { l => l >= levelFrom && l < levelTo })
            {
                var ok = found.Where(g => pass(g.level)).OrderBy(g => Flat(g.at, from)).ToList();
                if (ok.Count > 0) return (ok[0].at, ok[0].zdo, ok[0].level);
            }

            return (null, null, 0);
        }

        /// <summary>pt_try_halls [power 1-5 = 4], also pt_meadhalls - runs <see cref="Run"/> for the
        /// local character, unless a run is already going.</summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class Register
        {
            static void Postfix()
            {
                // InitTerminal can run more than once, so the commands are registered only once.
                if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_try_halls")) return;
                Terminal.ConsoleEvent run = a =>
                {
                    var p = Player.m_localPlayer;
                    var t = a.Context;
                    if (p == null) { t?.AddString("no character"); return; }
                    if (Running) { t?.AddString("pt_try_halls is already running"); return; }

                    // Power defaults to 4 when it is missing or not a number, and it is clamped to
                    // the range 1 to 5.
                    var power = a.Length > 1 && int.TryParse(a[1], out var v) ? Mathf.Clamp(v, 1, 5) : 4;
                    p.StartCoroutine(Run(p, power, s =>
                    {
                        t?.AddString(s);
                        UnityEngine.Debug.Log("[PassiveTree] " + s);
                    }));
                };
                new Terminal.ConsoleCommand("pt_try_halls", "[power 1-5 = 4] - a finished Mead Jarl (drunkard line) build and a teleport to a Halls of Oaths gate, its rest cleared", run);
                new Terminal.ConsoleCommand("pt_meadhalls", "same as pt_try_halls", run);
            }
        }
    }
}
