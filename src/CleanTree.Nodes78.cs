/*
 * Adds a batch of passive-tree nodes in five themed groups (ally links, comfort, bombs, sceptres,
 * weapon oils) by calling Tree.AddNode through local helper functions. The mod helpers layer on
 * one another: plain sets the stat, the value and any subject restrictions; flat and inc then set
 * the Form; fromComfort and gated add a source or a trigger on top. The node helper creates each
 * node and fills in its icon, category and search terms. Several notables are then changed through
 * the returned Node to add tags, a mastery id and a list of selectable options.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Runs straight through with no branching: every helper is a local function, and each node is
    /// added in the order written.
    /// </summary>
    static void Nodes78()
    {
        // The first entry of each terms array is the same string as the matching category constant
        // on the next lines. For example, bombTerms[0] and bombs are both "Bombs".
        string[] linkTerms = { "Ally Links", "Связи с союзниками" };
        string[] comfortTerms = { "Comfort and Rest", "Комфорт и отдых", "comfort" };
        string[] bombTerms = { "Bombs", "Бомбы", "bomb", "with bombs" };
        string[] sceptreTerms = { "Scepters", "Скипетры", "scepter", "with scepters" };
        string[] oilTerms = { "Weapon Oils", "Оружейные масла", "applied oil" };

        const string link = "Ally Links", comfort = "Comfort and Rest", bombs = "Bombs", scepters = "Scepters", oils = "Weapon Oils";
        const string linkIcon = "v2:link", comfortIcon = "v2:comfort", bombsIcon = "v2:bombs", sceptresIcon = "v2:weapon-sceptres", oilsIcon = "v2:oils";

        // Copies head into a new list and then appends the extra words, so every node gets its own
        // list. For example, terms(linkTerms, "stamina") gives three entries: two from linkTerms,
        // then "stamina".
        List<string> terms(string[] head, params string[] more)
        {
            var list = new List<string>(head);
            list.AddRange(more);
            return list;
        }

        // Every mod built by the helpers starts from this one, with the third constructor argument
        // false.
        Mod plain(Stat stat, float value, params Subject[] overs)
        {
            var mod = new Mod(stat, value, false);
            // Overs is assigned only when at least one subject is passed. A call with no subjects
            // keeps whatever the Mod constructor set.
            if (overs.Length > 0) mod.Overs = overs;
            return mod;
        }

        // flat and inc differ only in the Form they set after plain has built the mod.
        Mod flat(Stat stat, float value, params Subject[] overs)
        {
            var mod = plain(stat, value, overs);
            mod.Form = Form.Flat;
            return mod;
        }

        Mod inc(Stat stat, float value, params Subject[] overs)
        {
            var mod = plain(stat, value, overs);
            mod.Form = Form.Inc;
            return mod;
        }

        // Builds on inc, so the result has Form.Inc and no subjects. It also marks the mod as
        // drawn from AffixSource.Comfort, with Per set to 10f.
        Mod fromComfort(Stat stat, float value)
        {
            var mod = inc(stat, value);
            mod.From = AffixSource.Comfort;
            mod.Per = 10f;
            return mod;
        }

        // Replaces any existing Gates with a single gate for the trigger, using Subject.None. It
        // changes the mod passed in and returns that same object, so calls can be nested.
        Mod gated(Mod mod, Trigger trigger, float seconds)
        {
            mod.Gates = new Gate[] { Gate.On(trigger, seconds, Subject.None) };
            return mod;
        }

        // Returns the created Node so callers can set Tags or mastery fields afterwards, either
        // inline or through a variable. The mods params array is copied into a new List before it
        // is handed to AddNode.
        Node node(string id, string name, NodeSize size, Branch branch, float x, float y,
                  string icon, string category, List<string> topicTerms, params Mod[] mods)
        {
            Node n = Tree.AddNode(id, name, size, branch, new Vector2(x, y), new List<Mod>(mods));
            // Extra is set to null after AddNode, so any value AddNode put there is overwritten.
            n.Extra = null;
            n.Icon = icon;
            n.Category = category;
            n.TopicTerms = topicTerms;
            return n;
        }

        // Every option is created with Broken false. Extra carries the option's description text,
        // or null when there is none.
        NodeOption op(string name, string id, string icon, string extra, params Mod[] mods) =>
            new NodeOption { Name = name, Id = id, Icon = icon, Broken = false, Extra = extra,
                             Mods = new List<Mod>(mods) };

        // Builds six options whose ids run from firstId to firstId+5. The calls below use 1974,
        // 1980, 2019 and 2029, giving the id ranges o1974–o1979, o1980–o1985, o2019–o2024 and
        // o2029–o2034, which do not overlap. Each call creates fresh NodeOption and Mod objects,
        // so the notables never share option instances.
        List<NodeOption> bombOptions(int firstId) => new List<NodeOption>
        {
            op("Ударная детонация", "o" + firstId, "v2m:newtry-BombBounceBurst", null, plain(Stat.BombBounceBurst, 1f)),
            op("Липкий заряд", "o" + (firstId + 1), "v2m:newtry-BombSticky", null, plain(Stat.BombSticky, 1f)),
            op("Planted Charge", "o" + (firstId + 2), "v2m:newtry-BombMine", null, flat(Stat.BombMine, 1f)),
            op("Returning Fuse", "o" + (firstId + 3), "v2m:newtry-BombReturnBlast", null, flat(Stat.BombReturnBlast, 1f)),
            op("Carpet Bombing", "o" + (firstId + 4), "v2m:newtry-BombDrop", null, flat(Stat.BombDrop, 1f)),
            op("Прощальный подарок", "o" + (firstId + 5), "v2m:newtry-ThrowInventoryBomb", null,
               gated(plain(Stat.ThrowInventoryBomb, 1f), Trigger.Dodge, 0f)),
        };

        // The small nodes come in mirrored sets. West link and east bomb nodes share the same
        // absolute coordinates, as do west sceptre and east bomb nodes, and south comfort and
        // south oil nodes differ only in the sign of x. For example, own12604 is at (4185, 372)
        // and own12608 is at (-4185, 372).
        node("own12602", "Shared Stamina Regeneration", NodeSize.Small, Branch.West, -4198f, 230f, linkIcon, link,
             terms(linkTerms, "stamina"), flat(Stat.LinkRegenTransferPct, 0.02f, Subject.OfStamina));
        node("own12603", "Comfort", NodeSize.Small, Branch.South, -1770f, -3810f, comfortIcon, comfort,
             terms(comfortTerms), fromComfort(Stat.EvasionRatingPct, 0.0075f));
        node("own12604", "Bombs", NodeSize.Small, Branch.East, 4185f, 372f, bombsIcon, bombs,
             terms(bombTerms), inc(Stat.CritChance, 0.12f, Subject.Bombs));
        node("own12605", "Sceptres", NodeSize.Small, Branch.West, -2415f, 3438f, sceptresIcon, scepters,
             terms(sceptreTerms), flat(Stat.CritDamagePct, 0.08f, Subject.Scepters));
        node("own12606", "Weapon Oils", NodeSize.Small, Branch.South, 1770f, -3810f, oilsIcon, oils,
             terms(oilTerms), plain(Stat.PotencyPct, 0.06f, Subject.AppliedOil));
        // Tags is assigned directly on the Node returned by node(), so no local variable is needed
        // for nodes that only get a tag.
        node("own12607", "Bombs", NodeSize.Small, Branch.East, 2415f, 3438f, bombsIcon, bombs,
             terms(bombTerms), flat(Stat.CritDamagePct, 0.08f, Subject.Bombs))
            .Tags = new List<string> { "bombs" };
        node("own12608", "Shared Stamina Regeneration", NodeSize.Small, Branch.West, -4185f, 372f, linkIcon, link,
             terms(linkTerms, "stamina"), flat(Stat.LinkRegenTransferPct, 0.02f, Subject.OfStamina));
        node("own12609", "Comfort", NodeSize.Small, Branch.South, -1630f, -3760f, comfortIcon, comfort,
             terms(comfortTerms), fromComfort(Stat.AttackSpeedPct, 0.002f));
        node("own12610", "Bombs", NodeSize.Small, Branch.East, 4071f, 468f, bombsIcon, bombs,
             terms(bombTerms), inc(Stat.AttackSpeedPct, 0.02f, Subject.Bombs));
        node("own12611", "Sceptres", NodeSize.Small, Branch.West, -2441f, 3292f, sceptresIcon, scepters,
             terms(sceptreTerms), inc(Stat.CritChance, 0.12f, Subject.Scepters));
        node("own12612", "Weapon Oils", NodeSize.Small, Branch.South, 1630f, -3760f, oilsIcon, oils,
             terms(oilTerms), plain(Stat.DurationPct, 0.08f, Subject.AppliedOil));
        // Two subjects are passed, so Overs holds both Bombs and Ailment. The search terms add
        // "ailment" and its Russian form to the usual bomb words.
        node("own12613", "Bombs", NodeSize.Small, Branch.East, 2441f, 3292f, bombsIcon, bombs,
             terms(bombTerms, "ailment", "недуг"), inc(Stat.AilmentBuildPct, 0.16f, Subject.Bombs, Subject.Ailment))
            .Tags = new List<string> { "bombs" };
        node("own12614", "Forging the Link", NodeSize.Small, Branch.West, -4071f, 468f, linkIcon, link,
             terms(linkTerms), flat(Stat.LinkGraceSeconds, 0.5f));
        node("own12615", "Comfort", NodeSize.Small, Branch.South, -1920f, -3860f, comfortIcon, comfort,
             terms(comfortTerms), fromComfort(Stat.HealthRegenPct, 0.01f));
        node("own12616", "Bombs", NodeSize.Small, Branch.East, 4303f, 267f, bombsIcon, bombs,
             terms(bombTerms), inc(Stat.CritChance, 0.12f, Subject.Bombs));
        node("own12617", "Sceptres", NodeSize.Small, Branch.West, -2383f, 3593f, sceptresIcon, scepters,
             terms(sceptreTerms, "attack", "with attacks"), plain(Stat.CostPct, -0.04f, Subject.Scepters, Subject.Attack));
        node("own12618", "Weapon Oils", NodeSize.Small, Branch.South, 1920f, -3860f, oilsIcon, oils,
             terms(oilTerms), plain(Stat.PotencyPct, 0.06f, Subject.AppliedOil));
        // Uses a literal two-entry list instead of terms(bombTerms), so this node lacks the "bomb"
        // and "with bombs" search words the other bomb nodes carry. The mod has no subject
        // restriction.
        node("own12619", "Bombs", NodeSize.Small, Branch.East, 2383f, 3593f, bombsIcon, bombs,
             new List<string> { "Bombs", "Бомбы" }, flat(Stat.DoubleBlastChance, 0.04f));
        node("own12620", "Shared Stamina Regeneration", NodeSize.Small, Branch.West, -4303f, 267f, linkIcon, link,
             terms(linkTerms, "stamina"), flat(Stat.LinkRegenTransferPct, 0.02f, Subject.OfStamina));

        // This comfort notable gets a Cyrillic tag, a mastery id and two hand-written options,
        // o1783 and o1784. Only the first option has description text.
        Node palisade = node("own12621", "Peace Behind the Palisade", NodeSize.Notable, Branch.South, -1860f, -3950f, comfortIcon, comfort,
             terms(comfortTerms), fromComfort(Stat.HealthRegenPct, 0.025f));
        palisade.Tags = new List<string> { "Комфорт" };
        palisade.MasteryNotable = true;
        palisade.MasteryId = "cat:pov:plan-comfort";
        palisade.Options = new List<NodeOption>
        {
            op("Походный очаг", "o1783", "v2m:plan-comfort-m-fde7f105",
               "Holding a lit torch grants comfort and lets your comfort count outside shelter.", plain(Stat.MasteryComfort1, 1f)),
            op("Уют в строю", "o1784", "v2m:plan-comfort-m-b3a64089", null, plain(Stat.MasteryComfort2, 1f)),
        };

        // Fuse Spark, Double Peal, Demolisher's Hand and Shrapnel Wound all use the mastery id
        // "cat:pov:newtry-bombs". Each gets its own bombOptions list with a different starting id.
        Node fuseSpark = node("own12622", "Fuse Spark", NodeSize.Notable, Branch.East, 4351f, 364f, bombsIcon, bombs,
             terms(bombTerms), inc(Stat.CritChance, 0.3f, Subject.Bombs), inc(Stat.ProjectileSpeedPct, 0.1f, Subject.Bombs));
        fuseSpark.MasteryNotable = true;
        fuseSpark.MasteryId = "cat:pov:newtry-bombs";
        fuseSpark.Options = bombOptions(2029);

        // This notable is not stored in a variable, so it gets no tags, mastery id or options.
        node("own12623", "Runekeeper's Grip", NodeSize.Notable, Branch.West, -2491f, 3586f, sceptresIcon, scepters,
             terms(sceptreTerms, "attack", "with attacks"),
             plain(Stat.CostPct, -0.1f, Subject.Scepters, Subject.Attack), flat(Stat.CritDamagePct, 0.2f, Subject.Scepters));

        // The oil potency bonus is gated on Trigger.Kill for 3 seconds. The node's search terms
        // add "on kill".
        Node victorsGleam = node("own12624", "Victor's Gleam", NodeSize.Notable, Branch.South, 1860f, -3950f, oilsIcon, oils,
             terms(oilTerms, "on kill"), gated(plain(Stat.PotencyPct, 0.6f, Subject.AppliedOil), Trigger.Kill, 3f));
        victorsGleam.MasteryNotable = true;
        victorsGleam.MasteryId = "cat:pov:plan-oils";
        victorsGleam.Options = new List<NodeOption>
        {
            op("Oil on the Move", "o1846", "v2m:plan-oils-m-203cef75", "You can apply weapon oils while moving.", plain(Stat.OilOnMove, 1f)),
            op("Oiled Clubs", "o1847", "v2m:plan-oils-m-24b3378a", "Weapon oils can be applied to clubs.", plain(Stat.OilOnClubs, 1f)),
            op("Oiled Fists", "o1848", "v2m:plan-oils-m-24b3378a-fists", "Weapon oils can be applied to fists.", plain(Stat.OilOnFists, 1f)),
        };

        // Like own12619, this node uses a literal term list and has a single DoubleBlastChance mod
        // with no subject restriction.
        Node doublePeal = node("own12625", "Double Peal", NodeSize.Notable, Branch.East, 2491f, 3586f, bombsIcon, bombs,
             new List<string> { "Bombs", "Бомбы" }, flat(Stat.DoubleBlastChance, 0.1f));
        doublePeal.Tags = new List<string> { "bombs" };
        doublePeal.MasteryNotable = true;
        doublePeal.MasteryId = "cat:pov:newtry-bombs";
        doublePeal.Options = bombOptions(1974);

        node("own12626", "Thread of Vigour", NodeSize.Notable, Branch.West, -4351f, 364f, linkIcon, link,
             terms(linkTerms, "stamina"), flat(Stat.LinkRegenTransferPct, 0.05f, Subject.OfStamina));
        // From here on, each small node combines two mods that earlier small nodes in the same
        // group carry separately. For example, own12627 joins the HealthRegenPct and
        // AttackSpeedPct comfort mods.
        node("own12627", "Comfort", NodeSize.Small, Branch.South, -1770f, -3980f, comfortIcon, comfort,
             terms(comfortTerms), fromComfort(Stat.HealthRegenPct, 0.01f), fromComfort(Stat.AttackSpeedPct, 0.002f));
        node("own12628", "Bombs", NodeSize.Small, Branch.East, 4332f, 457f, bombsIcon, bombs,
             terms(bombTerms), inc(Stat.CritChance, 0.12f, Subject.Bombs), inc(Stat.AttackSpeedPct, 0.02f, Subject.Bombs));
        node("own12629", "Sceptres", NodeSize.Small, Branch.West, -2562f, 3523f, sceptresIcon, scepters,
             terms(sceptreTerms, "attack", "with attacks"),
             plain(Stat.CostPct, -0.04f, Subject.Scepters, Subject.Attack), inc(Stat.CritChance, 0.12f, Subject.Scepters));
        node("own12630", "Weapon Oils", NodeSize.Small, Branch.South, 1770f, -3980f, oilsIcon, oils,
             terms(oilTerms), plain(Stat.PotencyPct, 0.06f, Subject.AppliedOil), plain(Stat.DurationPct, 0.08f, Subject.AppliedOil));
        node("own12631", "Bombs", NodeSize.Small, Branch.East, 2562f, 3523f, bombsIcon, bombs,
             terms(bombTerms, "ailment", "недуг"),
             flat(Stat.DoubleBlastChance, 0.04f), inc(Stat.AilmentBuildPct, 0.16f, Subject.Bombs, Subject.Ailment));
        node("own12632", "Shared Stamina Regeneration", NodeSize.Small, Branch.West, -4332f, 457f, linkIcon, link,
             terms(linkTerms, "stamina"),
             flat(Stat.LinkRegenTransferPct, 0.02f, Subject.OfStamina), flat(Stat.LinkGraceSeconds, 0.5f));

        // Gets the same Cyrillic tag as Peace Behind the Palisade, but none of the mastery fields.
        node("own12633", "Hearth's Vigour", NodeSize.Notable, Branch.South, -1680f, -3960f, comfortIcon, comfort,
             terms(comfortTerms), fromComfort(Stat.AttackSpeedPct, 0.005f))
            .Tags = new List<string> { "Комфорт" };

        Node demolisher = node("own12634", "Demolisher's Hand", NodeSize.Notable, Branch.East, 4269f, 525f, bombsIcon, bombs,
             terms(bombTerms), inc(Stat.AttackSpeedPct, 0.05f, Subject.Bombs), inc(Stat.CostPct, -0.1f, Subject.Bombs));
        demolisher.MasteryNotable = true;
        demolisher.MasteryId = "cat:pov:newtry-bombs";
        demolisher.Options = bombOptions(2019);

        node("own12635", "Sceptre's Sweep", NodeSize.Notable, Branch.West, -2589f, 3435f, sceptresIcon, scepters,
             terms(sceptreTerms), inc(Stat.AttackSpeedPct, 0.05f, Subject.Scepters),
             inc(Stat.AreaPct, 0.1f, Subject.Scepters), inc(Stat.CritChance, 0.3f, Subject.Scepters));
        // Mirrors Victor's Gleam: the same 0.6f size and 3-second gate, but on Trigger.Parry,
        // affecting DurationPct instead of PotencyPct. It is not given mastery options.
        node("own12636", "Oil's Memory", NodeSize.Notable, Branch.South, 1680f, -3960f, oilsIcon, oils,
             terms(oilTerms, "on parry"), gated(plain(Stat.DurationPct, 0.6f, Subject.AppliedOil), Trigger.Parry, 3f));

        Node shrapnel = node("own12637", "Shrapnel Wound", NodeSize.Notable, Branch.East, 2589f, 3435f, bombsIcon, bombs,
             terms(bombTerms, "ailment", "недуг"),
             inc(Stat.AilmentBuildPct, 0.4f, Subject.Bombs, Subject.Ailment), inc(Stat.AttackSpeedPct, 0.05f, Subject.Bombs));
        shrapnel.Tags = new List<string> { "bombs" };
        shrapnel.MasteryNotable = true;
        shrapnel.MasteryId = "cat:pov:newtry-bombs";
        shrapnel.Options = bombOptions(1980);

        Node lastingOath = node("own12638", "Lasting Oath", NodeSize.Notable, Branch.West, -4269f, 525f, linkIcon, link,
             terms(linkTerms), flat(Stat.LinkGraceSeconds, 1.25f));
        lastingOath.MasteryNotable = true;
        lastingOath.MasteryId = "cat:pov:plan-link";
        // Built directly instead of through plain. It passes true as the third constructor
        // argument and restricts the mod to Subject.LinkedAlly, with Form left at the
        // constructor's default.
        Mod allySlow = new Mod(Stat.AttackSpeedPct, -0.5f, true);
        allySlow.Overs = new Subject[] { Subject.LinkedAlly };
        // The first option carries two mods: a 0.25f flat transfer of attack-speed bonuses plus
        // the allySlow mod above. The other three options each carry one mod, and only the last
        // has description text.
        lastingOath.Options = new List<NodeOption>
        {
            op("Разделить темп", "o1852", "v2m:newtry-ModifierTransferPct", null,
               flat(Stat.ModifierTransferPct, 0.25f, Subject.AttackSpeedBonuses), allySlow),
            op("Связь со спутником", "o1853", "v2m:plan-link-m-ed854452", null, flat(Stat.MasteryLink2, 1f)),
            op("Командный трамплин", "o1854", "v2m:plan-link-m-team-launch", null, flat(Stat.MasteryLink3, 1f)),
            op("Адреналин союзников", "o1855", "v2m:newtry-LinkAdrenaline",
               "Действия связанных союзников, дающие адреналин, также дают его носителю. Союзники сохраняют своё начисление; пересылка по цепочке невозможна.",
               plain(Stat.LinkAdrenaline, 1f)),
        };

        // The last three small nodes repeat mods from the first group: AttackSpeedPct 0.002f from
        // comfort, AttackSpeedPct 0.02f for bombs and CritChance 0.12f for sceptres. They sit at
        // new coordinates.
        node("own12639", "Comfort", NodeSize.Small, Branch.South, -1630f, -3870f, comfortIcon, comfort,
             terms(comfortTerms), fromComfort(Stat.AttackSpeedPct, 0.002f));
        node("own12640", "Bombs", NodeSize.Small, Branch.East, 4167f, 523f, bombsIcon, bombs,
             terms(bombTerms), inc(Stat.AttackSpeedPct, 0.02f, Subject.Bombs));
        node("own12641", "Sceptres", NodeSize.Small, Branch.West, -2537f, 3347f, sceptresIcon, scepters,
             terms(sceptreTerms), inc(Stat.CritChance, 0.12f, Subject.Scepters));
    }
}
