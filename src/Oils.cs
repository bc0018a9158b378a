using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Weapon oils. A bottle used with a weapon in hand is rubbed into it over ApplyTime seconds;
    /// the weapon then adds a share of its own damage as the oil's element until the oil runs out.
    /// The weapon carries the oil as one record, "prefab|expiry|world|seconds", the expiry on the
    /// world clock (Now); a record from another world keeps its seconds and starts them again here.
    /// </summary>
    public static class Oils
    {
        public const string Key = "pt.oil";
        private const float Seconds = 180f, Rub = 3f;

        /// <summary>One oil: its bottle prefab and the element it adds.</summary>
        public sealed class Kind
        {
            public string Id, Element;
            public HitData.DamageType Type;
            /// <summary>The bottle's own name in the current language.</summary>
            public string Shown
            {
                get
                {
                    var shared = ObjectDB.instance?.GetItemPrefab(Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    return shared != null && Localization.instance != null ? Localization.instance.Localize(shared.m_name) : Id;
                }
            }
            public Color Tint => OilAppearance.Hue(Element);
        }

        private static readonly Kind[] kinds =
        {
            new Kind { Id = "PT_OilFire", Element = "fire", Type = HitData.DamageType.Fire },
            new Kind { Id = "PT_OilFrost", Element = "frost", Type = HitData.DamageType.Frost },
            new Kind { Id = "PT_OilLightning", Element = "lightning", Type = HitData.DamageType.Lightning },
            new Kind { Id = "PT_OilPoison", Element = "poison", Type = HitData.DamageType.Poison },
            new Kind { Id = "PT_OilSpirit", Element = "spirit", Type = HitData.DamageType.Spirit },
        };

        private static Kind Find(string prefab)
        {
            foreach (var k in kinds) if (k.Id == prefab) return k;
            return null;
        }

        /// <summary>The oil clock: the world's own time, so an oil does not run out while the world is closed.</summary>
        public static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        private static string World => ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "";

        private static StatSet Stats => Progress.Current?.Stats;

        /// <summary>Seconds a bottle takes to rub in; faster with oil application speed.</summary>
        public static float ApplyTime => Rub / Mathf.Max(0.1f, 1f + (Stats?.Get(Stat.OilApplySpeedPct) ?? 0f));

        private static void Write(ItemDrop.ItemData item, Kind kind, double expiry, float length)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[Key] = kind.Id + "|" + expiry.ToString("0", CultureInfo.InvariantCulture) + "|" + World
                + "|" + length.ToString("0", CultureInfo.InvariantCulture);
        }

        private static bool Read(ItemDrop.ItemData item, out Kind kind, out double expiry)
        {
            kind = null;
            expiry = 0d;
            if (item?.m_customData == null || !item.m_customData.TryGetValue(Key, out string record) || string.IsNullOrEmpty(record)) return false;
            string[] f = record.Split('|');
            if (f.Length < 2 || (kind = Find(f[0])) == null
                || !double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out expiry)) { kind = null; return false; }
            // Another world's clock means nothing here: the oil starts its seconds again.
            if (f.Length >= 4 && f[2] != World && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float length))
            {
                expiry = Now + length;
                Write(item, kind, expiry, length);
            }
            return true;
        }

        /// <summary>Seconds the oil on the item has left (0 without one).</summary>
        public static float Left(ItemDrop.ItemData item)
            => Read(item, out _, out double expiry) ? (float)Math.Max(0d, expiry - Now) : 0f;

        /// <summary>The oil working on the item and what it adds to a hit; (null, 0) without one.</summary>
        public static (Kind id, float amount) On(ItemDrop.ItemData item)
            => Read(item, out Kind kind, out double expiry) && expiry > Now ? (kind, Amount(item)) : ((Kind)null, 0f);

        /// <summary>Element an oiled weapon adds to a hit: a share of its damage, raised by the
        /// brewer's potency kept on the weapon and by applied oil effect.</summary>
        public static float Amount(ItemDrop.ItemData item)
        {
            if (!Read(item, out _, out double expiry) || expiry <= Now || item.m_shared == null) return 0f;
            float power = 1f + Crafting.Stamped(item, Brewing.OilPowerKey) + (Stats?.Get(Stat.AppliedOilEffectPct) ?? 0f);
            return Tunables.Of("oil.share") * item.GetDamage().GetTotalDamage() * Mathf.Max(0f, power);
        }

        /// <summary>Adds the weapon's oil to a hit.</summary>
        public static void AddTo(HitData hit, ItemDrop.ItemData weapon)
        {
            if (hit == null || !Read(weapon, out Kind kind, out _)) return;
            float a = Amount(weapon);
            if (a <= 0f) return;
            switch (kind.Type)
            {
                case HitData.DamageType.Fire: hit.m_damage.m_fire += a; break;
                case HitData.DamageType.Frost: hit.m_damage.m_frost += a; break;
                case HitData.DamageType.Lightning: hit.m_damage.m_lightning += a; break;
                case HitData.DamageType.Poison: hit.m_damage.m_poison += a; break;
                case HitData.DamageType.Spirit: hit.m_damage.m_spirit += a; break;
            }
        }

        /// <summary>A staff: its spells carry the oil (Runic Grease lets it take one).</summary>
        public static bool StaffOil(ItemDrop.ItemData item)
            => item?.m_shared != null && (item.m_shared.m_skillType == Skills.SkillType.ElementalMagic
                || item.m_shared.m_skillType == Skills.SkillType.BloodMagic);

        /// <summary>Whether the weapon (null: bare hands) takes oil, and why not.</summary>
        public static bool Takes(ItemDrop.ItemData item, out string why)
        {
            why = null;
            var s = Stats;
            if (item?.m_shared == null || item.m_shared.m_skillType == Skills.SkillType.Unarmed)
            {
                if (s != null && s.Has(Stat.OilOnFists)) return true;
                why = L.Id("ui.oils.hands-hold-no-oil", "Bare hands hold no oil");
                return false;
            }
            if (StaffOil(item))
            {
                if (s != null && s.Has(Stat.MasteryOils3)) return true;
                why = L.Id("ui.oils.staff-holds-no-oil", "A staff holds no oil");
                return false;
            }
            switch (WeaponAffixes.TreeSkill(item))
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Pickaxes:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Polearms:
                    return true;
                case Skills.SkillType.Clubs:
                    if (s != null && s.Has(Stat.OilOnClubs)) return true;
                    why = L.Id("ui.oils.club-holds-no-oil", "A club holds no oil");
                    return false;
            }
            why = L.Id("ui.oils.blade-haft-or-axe", "Oil goes on a blade, a haft or an axe");
            return false;
        }

        /// <summary>The look variant an ailment of this element takes: the one its oil bottle names.</summary>
        public static short VariantFor(HitData.DamageType type)
        {
            foreach (var k in kinds)
                if (k.Type == type)
                {
                    var shared = ObjectDB.instance?.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    return shared != null ? (short)shared.m_hitVariant : (short)-1;
                }
            return -1;
        }

        /// <summary>The look of spirit flames: the spirit oil's variant.</summary>
        public static short SpiritFlameVariant() => VariantFor(HitData.DamageType.Spirit);

        // The bottle being rubbed in, on which weapon, and until when.
        private sealed class Rubbing
        {
            public ItemDrop.ItemData Weapon, Bottle;
            public Kind Kind;
            public float Done;
            public Vector3 At;
        }
        private static Rubbing rubbing;

        private static void Start(Player p, ItemDrop.ItemData bottle, Kind kind)
        {
            var weapon = p.GetCurrentWeapon();
            if (!Takes(weapon, out string why)) { p.Message(MessageHud.MessageType.Center, why); return; }
            rubbing = new Rubbing { Weapon = weapon, Bottle = bottle, Kind = kind, Done = Time.time + ApplyTime, At = p.transform.position };
            p.Message(MessageHud.MessageType.Center, L.Id("ui.oils.rubbing", "Rubbing the oil in..."));
        }

        /// <summary>Each frame: finishes the bottle being rubbed in, and keeps the weapon's glow.</summary>
        public static void Tick(Player p)
        {
            var r = rubbing;
            if (r != null)
            {
                // Putting the weapon away, or walking off without Oil on the Move, spills the work.
                bool moved = Vector3.Distance(p.transform.position, r.At) > 0.5f && !(Stats?.Has(Stat.OilOnMove) ?? false);
                if (p.GetCurrentWeapon() != r.Weapon || moved || !p.GetInventory().ContainsItem(r.Bottle))
                {
                    rubbing = null;
                    p.Message(MessageHud.MessageType.Center, L.Id("ui.oils.interrupted", "The oil was not rubbed in"));
                }
                else if (Time.time >= r.Done)
                {
                    rubbing = null;
                    float length = Seconds * EffectDuration.Local((Stats?.Get(Stat.AppliedOilDurationPct) ?? 0f) + Brewing.Keep(r.Bottle));
                    Write(r.Weapon, r.Kind, Now + length, length);
                    Brewing.Write(r.Weapon, Brewing.OilPowerKey, Brewing.Power(r.Bottle));
                    p.GetInventory().RemoveItem(r.Bottle, 1);
                    p.Message(MessageHud.MessageType.Center, L.Id("ui.oils.applied", "The oil is on the weapon"));
                }
            }
            Glow.Refresh(p, false);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static class UseBottle
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                var p = __instance as Player;
                var kind = item?.m_dropPrefab != null ? Find(item.m_dropPrefab.name) : null;
                if (p == null || p != Player.m_localPlayer || kind == null) return true;
                Start(p, item, kind);
                return false;
            }
        }

        /// <summary>The oil's effect worn on the weapon in hand.</summary>
        public static class Glow
        {
            private static ItemDrop.ItemData dressed;
            private static Kind dressedKind;
            private static readonly List<GameObject> worn = new List<GameObject>();

            /// <summary>Dresses the held weapon in its oil, or strips it; force redresses.</summary>
            public static void Refresh(Player p, bool force)
            {
                var item = p != null ? p.GetCurrentWeapon() : null;
                var kind = On(item).id;
                if (!force && item == dressed && kind == dressedKind) return;
                Strip();
                var eq = kind != null ? p.GetComponent<VisEquipment>() : null;
                // The held weapon's model may come a frame later: until then it is tried again.
                if (kind != null && (eq == null || eq.m_rightItemInstance == null)) return;
                dressed = item;
                dressedKind = kind;
                if (kind == null) return;
                OilWeaponVisuals.TryDress(eq.m_rightItemInstance.transform, kind.Type, worn,
                    WeaponAffixes.KindForSkill(item.m_shared.m_skillType));
            }

            private static void Strip()
            {
                foreach (var g in worn) if (g != null) UnityEngine.Object.Destroy(g);
                worn.Clear();
                dressed = null;
                dressedKind = null;
            }

            /// <summary>The world closes: nothing dressed is kept.</summary>
            public static void ClearWorld()
            {
                Strip();
                rubbing = null;
            }
        }
    }
}
