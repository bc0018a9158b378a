using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree;

public static partial class SelfTest
{
    sealed partial class VeinStrike
    {
        public (Player p, UnityEngine.Vector3 fwd) abmu;
        public MineRock5 rock;

        public IEnumerator StrikeWith(string tool)
        {
            Clear(abmu.p);
            ItemDrop.ItemData g = Give(abmu.p, tool);
            if (g != null) abmu.p.EquipItem(g, false);
            yield return W(ArenaBumpsMax);
            // the first hit area still standing.
            MineRock5.HitArea hit = rock.m_hitAreas.FirstOrDefault(a => a != null && a.m_health > 0f && a.m_collider != null);
            HitData h = new() { m_point = hit != null ? hit.m_collider.bounds.center : rock.transform.position, m_dir = abmu.fwd, m_toolTier = 0 };
            h.m_damage.m_pickaxe = 60f;
            h.m_hitCollider = hit?.m_collider;
            h.SetAttacker(abmu.p);
            ItemDrop.ItemData w0 = abmu.p.GetCurrentWeapon();
            Line($"  t1426 striking with {w0?.m_shared?.m_name} (prefab {w0?.m_dropPrefab?.name ?? AgNone}, chisel {RuneVein.ChiselOf(w0) != null})");
            HeldStrike.Hand(rock, h, abmu.p);
            yield return W(0.6f);
        }
    }

    sealed class NewBread
    {
        public HashSet<ItemDrop> before;
        public bool IsNew(ItemDrop x) => !before.Contains(x) && x.m_itemData?.m_dropPrefab?.name == "Bread";
    }

    sealed class NodeMods
    {
        public int bad;
        public Dictionary<string, Node> nodes;
        public void OK(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : " ! FAIL")); }
        public List<Mod> ModsOf(string[] ids) => ids.SelectMany(i => nodes[i].Mods).ToList();
    }

    sealed class TabState
    {
        public int bad;
        public Player p;
        public CraftingStation st;
        public InventoryGui gui;
        public void OK(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        public IEnumerator OpenMap()
        {
            for (var i = 0; i < 6; i++)
            {
                p.SetCraftingStation(st);
                if (!InventoryGui.IsVisible()) gui.Show(null, 1);
                yield return W(0.6f);
                if (InventoryGui.IsVisible() && p.GetCurrentCraftingStation() == st) yield break;
            }
            Line($"  ! window did not stay open: visible {InventoryGui.IsVisible()}, station {p.GetCurrentCraftingStation()?.m_name}, teleporting {p.IsTeleporting()}");
        }
    }

    sealed class HitPair
    {
        public Character a;
        public Character t;
        public UnityEngine.Vector3 fwd;
        public Player p;
        public float x;
        public float y;
        public IEnumerator StrikeBoth(HitData.DamageTypes d, HitData.DamageModifier grade, Action<float, float> got, float wait = 0.4f)
        {
            // the pair starts at full health.
            foreach (var x in new[] { a, t })
            {
                x.SetHealth(x.GetMaxHealth());
                var m = x.m_damageModifiers;
                m.m_lightning = grade; m.m_spirit = grade; m.m_poison = grade;
                x.m_damageModifiers = m;
            }
            yield return W(0.2f);
            float ha = CuHp(a), ht = CuHp(t);
            foreach (var x in new[] { a, t })
            {
                var h = new HitData { m_point = x.GetCenterPoint(), m_dir = fwd, m_damage = d };
                h.SetAttacker(p);   // the player struck.
                Combat.Echo.Mark(h);
                x.Damage(h);
            }
            yield return W(wait);
            got(ha - CuHp(a), ht - CuHp(t));
        }
        public void Take(float u, float v) { x = u; y = v; }
    }

    sealed class ChildComponent
    {
        public float[] h0;
        public String Gap(Character f, int i) => (h0[i] - (f?.GetHealth() ?? 0)).ToString("0");
    }

    sealed class Hollow
    {
        public UnityEngine.Vector3 origin;
        public UnityEngine.Vector3 facing;
        public List<Character> far;
        public List<Character> near;
        public float Span(float distance, float minimum) => UnityEngine.Vector3.ProjectOnPlane(Ravens.RavenPool.TurnPoint(origin, origin + facing * distance, facing, minimum) - origin, UnityEngine.Vector3.up).magnitude;
    }

    private struct Obj { public Player p; }

    sealed class Pair
    {
        public UnityEngine.Vector3 from;
        public int firstHits;
        public float first;
        public float firstRaw;
        public int secondHits;
        public float second;
        public float secondRaw;
        public Hollow hollow;

        public void Place(Character c, float u, ref Obj a) { var off = c.GetCenterPoint() - c.transform.position; Move(c, Ravens.RavenPool.ReturnPoint(from, a.p, u) - off); }
        public void Out(Character c, float raw, float loss)
        {
            if (c == hollow.far[0]) { firstHits++; first += loss; firstRaw += raw; }
            if (c == hollow.near[0]) { secondHits++; second += loss; secondRaw += raw; }
        }
    }

    sealed class SpellEnv
    {
        public Player p;
        public List<Character> born;
    }

    sealed class SpellCast
    {
        public Character foe;
        public ItemDrop.ItemData raiser;
        public ItemDrop.ItemData embers;
        public SpellEnv env;
        public IEnumerator ReleaseExternal(bool sameFrame, string what)
        {
            var before = new HashSet<Character>(Character.GetAllCharacters());
            int fc0 = global::PassiveTree.Gems.StaffSpells.ForeignCasts;
            env.p.AddEitr(600); env.p.AddStamina(500);
            SpAim(env.p, foe);
            if (sameFrame)                    // equip and the first attack in the same tick.
            { env.p.EquipItem(raiser, true); env.p.StartAttack(null, false); }
            else env.p.StartAttack(null, false);
            yield return SpWait(() => global::PassiveTree.Gems.StaffSpells.ForeignCasts > fc0, 3f);
            yield return SpWait(() => !env.p.InAttack(), 4f);
            yield return W(2f);
            var orphans = Character.GetAllCharacters().Where(c => c != null && !before.Contains(c) && !c.IsPlayer()).ToList();
            env.born.AddRange(orphans);
            Ac(global::PassiveTree.Gems.StaffSpells.ForeignCasts == fc0 + 1 && orphans.Count == 0,
                $"{what}: the Fireball cast {(global::PassiveTree.Gems.StaffSpells.ForeignCasts - fc0)} (want 1), the staff's own call {orphans.Count} (want 0: {string.Join(AgComma, orphans.Select(c => c.m_name))}), attack {(global::PassiveTree.Gems.StaffSpells.OfAttack(raiser.m_shared.m_attack)?.Id ?? "own")}");
        }
        public bool RaiserCloned() => AltAttacks.Borrowed(raiser.m_shared.m_attack);
        public bool EmbersCloned() => PassiveTree.Gems.StaffSpells.Is(embers.m_shared.m_attack) && !AltAttacks.Borrowed(embers.m_shared.m_attack);
    }

    sealed class StatArmour
    {
        public Mod[] With(Mod[] extra) { var all = new List<Mod>(flat); all.AddRange(extra); return [.. all]; }
        public Player p;
        public Mod[] flat;
        public float Armour() => p.GetBodyArmor();
        public float EvasionRating() => Evasion.Rating(p, Progress.Current?.Stats);
    }

    sealed class Stock
    {
        public int bad;
        public Player p;
        public void OK(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        public int Count(string id) => p.GetInventory().GetAllItems().Where(x => x.m_dropPrefab != null && x.m_dropPrefab.name == id).Sum(x => x.m_stack);
    }

    sealed class SpareFill
    {
        public string[] fill;
        public int i;
        public Stock stock;
        public bool Elsewhere(ItemDrop.ItemData x) =>
            x.m_dropPrefab != null && x.m_dropPrefab.name == fill[i] && !ReferenceEquals(PassiveTree.Gear.Cells.At(stock.p, (PassiveTree.Gear.Slot)(13 + i)), x);
    }

    sealed class FillList
    {
        public string[] fill;
        public string Name(int i) => fill[i];
    }

    sealed class FillMatch
    {
        public int i;
        public FillList list;
        public bool Matches(ItemDrop.ItemData x) => x.m_dropPrefab != null && x.m_dropPrefab.name == list.fill[i];
    }

    sealed class Spent
    {
        public int[] before;
        public int[] after;
        public string Row(string f, int i) => $"{f} -{before[i] - after[i]}";
    }

    sealed class Greylings
    {
        public int bad;
        public Player p;
        public UnityEngine.Vector3 fwd;
        public List<Character> made;
        public void OK(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        public Character Spawn(float dist)
        {
            Character c = Mob(p, "Greyling", p.transform.position + fwd * dist);
            if (c == null) return null;
            var ai = c.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
            c.SetMaxHealth(50000f);
            c.SetHealth(50000f);
            made.Add(c);
            return c;
        }
        public void Cleanup()
        {
            foreach (var c in made)
                if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
            made.Clear();
        }
        public IEnumerator Swing()
        {
            p.AddStamina(999f);
            for (float t = 0f; t < 2f && (p.InAttack() || p.m_currentAttack != null && !p.m_currentAttack.IsDone()); t += 0.1f)
                yield return W(0.1f);
            RcLook(p, fwd);
            p.StartAttack(null, false);
        }
    }

    sealed class PierceRamp
    {
        public float ramp;
        public float Factor(int k) => UnityEngine.Mathf.Min(Tunables.Of("pierce.ramp-cap"), UnityEngine.Mathf.Pow(1f + ramp, k));
    }

    sealed class RampCheck
    {
        public List<float> want;
        public float d0;
        public bool Matches((Character, float, float) b, int k) => UnityEngine.Mathf.Abs(b.Item2 - want[k]) < 0.001f;
        public string Show((Character, float, float) b) => b.Item3.ToString("0.#") + (d0 > 0f ? $" ({b.Item3 / d0:0.##})" : "");
    }

    sealed class Approach
    {
        public int bad;
        public Player p;
        public UnityEngine.Vector3 fwd;
        public void OK(bool ok, string t) { if (!ok) bad++; Line("  " + t + (ok ? "" : "  ! FAIL")); }
        public IEnumerator StrikeAt(Character mob)
        {
            for (float t = 0f; t < 2f && p.InAttack(); t += 0.1f)
                yield return W(0.1f);
            if (mob != null)
            {
                var dir = mob.transform.position - p.transform.position;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = fwd;
                dir.Normalize();
                var at = mob.transform.position - dir * (mob.GetRadius() + 1f);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h, 1000)) at.y = h;
                p.transform.position = at;
                p.m_body.position = at;
                p.m_body.linearVelocity = UnityEngine.Vector3.zero;
                p.SetLookDir(dir, 0f);
                p.transform.rotation = p.m_body.rotation = UnityEngine.Quaternion.LookRotation(dir);
            }
            yield return null;
            p.AddStamina(999f);
            p.StartAttack(null, false);
            yield return W(1f);
        }
        public bool AreaClear(UnityEngine.Vector3 at)
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || c.IsPlayer()) continue;
                if ((c.transform.position - at).sqrMagnitude < 49f || (c.transform.position - p.transform.position).sqrMagnitude < 49f) return false;
            }
            return true;
        }
    }

    sealed partial class GemArena
    {
        public List<Character> foes;
        public Character Foe(float ahead, float side)
        {
            Character c = GbFoe(P, ahead, side);
            if (c != null) foes.Add(c);
            return c;
        }
        public void Kill()
        {
            foreach (var c in foes) GbKill(new Character[] { c });
            foes.Clear();
        }
    }

    sealed class GemCell
    {
        public PassiveTree.Gems.Cell c0;
        public GemArena arena;
        public IEnumerator Socket(string id)
        {
            PassiveTree.Gems.GemPlayer.TestSet(GbBoard(new[] { (c0.Id, id) }));
            PassiveTree.Gems.GemPlayer.Invalidate();
            PassiveTree.Gems.GemRuntime.SchemeChanged();
            AltAttacks.Refresh();
            yield return W(ArenaBumpsMax);
        }
        public IEnumerator Cast(string id, Character aim)
        {
            yield return Socket(id);
            arena.P.AddEitr(9999f);
            PassiveTree.Gems.SpellGems.TestAim = aim;
            if (aim != null) SpAim(arena.P, aim);
            if (!PassiveTree.Gems.SpellGems.TestCast(arena.P))
                Line("  ! could not cast " + id + ": " + PassiveTree.Gems.SpellGems.WhyNot(arena.P, out PassiveTree.Gems.GemEvent _));
        }
    }

    sealed class NearTarget
    {
        public Character a;
        public float Distance(CreatedTarget x) => UnityEngine.Vector3.Distance(x.transform.position, a.transform.position);
    }

    sealed class BombCount
    {
        public int b0;
        public int b1;
        public bool FirstBurst() => PassiveTree.Gems.DropSpells.BombBursts > b0;
        public bool SecondBurst() => PassiveTree.Gems.DropSpells.BombBursts > b1;
    }

    sealed class SpreadCount
    {
        public int sp0;
        public bool Spread() => PassiveTree.Gems.DropSpells.Spreads > sp0;
    }

    sealed class SpikeCount
    {
        public int l0;
        public bool Loosed() => PassiveTree.Gems.DropSpells.SpikesLoosed > l0;
    }

    sealed class CometCount
    {
        public int m0;
        public int h0;
        public bool Fell() => PassiveTree.Gems.DropLooks.Meteors > m0;
        public bool Hit() => PassiveTree.Gems.DropSpells.CometHits > h0;
        public bool HitTwice() => PassiveTree.Gems.DropSpells.CometHits - h0 >= 2;
    }

    sealed class LanternRun
    {
        public int bad;
        public void OK(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        public IEnumerator Lantern(string label, float more)
        {
            Rows(more > 0f ? new Mod[] { new Mod(Stat.TorchLightPct, more, false) } : new Mod[0]);
            yield return W(3.5f);
            float lo = float.MaxValue, hi = 0f, driven = 0f, bas = 0f;
            int lights = 0;
            for (float t = 0f; t < 3f; t += 0.1f)
            {
                lights = 0;
                foreach ((UnityEngine.Light light, float d, float b) in Conveniences.TorchLight.Shown())
                {
                    if (!light.enabled) continue;
                    lights++;
                    lo = UnityEngine.Mathf.Min(lo, light.range);
                    hi = UnityEngine.Mathf.Max(hi, light.range);
                    driven = d;
                    bas = b;
                }
                yield return W(0.1f);
            }
            OK(lights > 0 && hi > 0f && hi - lo < 0.05f * hi && UnityEngine.Mathf.Abs(driven - bas * (1f + more)) < 0.01f * UnityEngine.Mathf.Max(1f, bas),
                $"t1424 lantern in hand, {label}: lit {lights}, range {lo:0.##}..{hi:0.##} over 3 s, driven to {driven:0.##} of base {bas:0.##} (expected steady, base x{1f + more:0.##})");
        }
    }

    sealed class DummyRun
    {
        public List<Character> made;
        public Player p;
        public Character Spawn(float ahead)
        {
            var before = new HashSet<Character>(Character.GetAllCharacters().Where(x => x != null));
            Dummy.SpawnAround("Draugr", ahead, 0f);
            Character c = Character.GetAllCharacters().Where(x => x != null && Dummy.Is(x) && !before.Contains(x)).FirstOrDefault();
            if (c != null) made.Add(c);
            return c;
        }
        public void Kill()
        {
            foreach (var c in made) GbKill(new Character[] { c });
            made.Clear();
        }
        public IEnumerator Swing() => Act(() => p.StartAttack(null, false));
        public IEnumerator Secondary() => Act(() => { if (!p.StartAttack(null, true)) PassiveTree.Gems.SpellGems.TestCast(p); });
        public bool Idle() => !p.InAttack();
    }

    sealed class StaffRun
    {
        public ItemDrop.ItemData staff;
        public Character dm;
        public PassiveTree.Gems.Node magma;
        public PassiveTree.Gems.Node mire;
        public DummyRun run;
        public bool IsSpell() => PassiveTree.Gems.StaffSpells.Is(staff.m_shared.m_attack);
        public IEnumerator Burn() => Act(() => DamagingAilments.Apply(Subject.Burning, dm, run.p, 400f, null, -1));
        public PassiveTree.Gems.GemEvent Event(Character c) => new PassiveTree.Gems.GemEvent { Kind = PassiveTree.Gems.TriggerEvent.Hit, Target = c, Pos = c.transform.position, Weapon = staff, HasHit = true };
        public IEnumerator Twice() => DupSpell(run.p, magma, Event(dm), 0.2f, magma, Event(dm));
        public IEnumerator Mixed() => DupSpell(run.p, magma, Event(dm), 0.1f, mire, Event(dm));
        public IEnumerator Scorch() => Act(() => DamagingAilments.Apply(Subject.Burning, dm, run.p, 40000f, null, -1));
    }

    sealed class TabResult
    {
        public int bad;
        public int w;
        public Inventory inv;
        public Player p;

        public void OK(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        public ItemDrop.ItemData Fill(string prefab, int slot)
        {
            var cell = new Vector2i(w - 4 + slot, 0);
            var old = inv.GetItemAt(cell.x, cell.y);
            if (old != null) inv.RemoveItem(old);
            var it = inv.AddItem(prefab, 1, 2, 0, p.GetPlayerID(), p.GetPlayerName(), cell, false, false, true);
            if (it != null) it.m_customData.Remove("pt.unid");
            return it;
        }
    }

    sealed partial class T1248Run
    {
        public ItemDrop.ItemData chest;
        public ItemDrop.ItemData sword;
        public UnityEngine.Vector3 fwd;
        public float wear;
        public ItemDrop.ItemData living;
        public Character blade;
        public TabResult tab;
        public float ChestWear()
        {
            chest.m_durability = chest.GetMaxDurability() * 0.5f;
            var m0 = chest.m_durability;
            var hit = new HitData(); hit.m_damage.m_blunt = 100f;
            tab.p.DamageArmorDurability(hit);
            return m0 - chest.m_durability;
        }
    }
}
