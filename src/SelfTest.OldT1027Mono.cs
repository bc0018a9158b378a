/*
 * Runs one self-test as a resumable state machine: Resume runs the step selected by afmz, and each
 * step either hands a wait object to Pause along with the state to resume at, or returns false to
 * finish. The run places a rune monolith in front of p, plants a won siege in its ZDO and renews
 * it. It then checks the generation, the cleared siege record, a second character's stale memory,
 * late and legacy outcomes, the guard rise, and the corrupted elites with their drop piles. Next
 * it moves to the nearest crypt or troll cave to check when a Great Rune of Awakening is kept,
 * spent or refunded. Helpers such as LateOutcomes, GuardRise and WatchRenewal poll by pausing into
 * a state that bumps a counter and calls the same helper again, so all shared progress lives in
 * the fields and in afnb.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;

namespace PassiveTree
{
    /// <summary>
    /// Issue self-tests. t1027 verifies the monolith renewal after a won siege
    /// (Renew, the guard rise, the corrupted elites).
    /// </summary>
    public static partial class SelfTest
    {
        private sealed partial class cfl : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Returns whatever Resume returns. If Resume throws, finished is still false, so
            /// Dispose runs before the exception leaves MoveNext; a normal true or false return
            /// skips it.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool finished = false;
                try
                {
                    bool more = this.Resume();
                    finished = true;
                    return more;
                }
                finally
                {
                    if (!finished)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            /// <summary>
            /// Every suspension goes through here: it stores the wait object in afna and the state
            /// to resume at in afmz. It returns true so MoveNext reports another step. WatchLease
            /// passes a null wait.
            /// </summary>
            private bool Pause(object wait, int state)
            {
                this.afna = wait;
                this.afmz = state;
                return true;
            }

            /// <summary>
            /// All five outputs of Read are discarded, so this is called only for what Read itself
            /// does at afnb.at; that position must already be set.
            /// </summary>
            private void ReadOutcome()
            {
                MonolithGuards.Read(this.afnb.at, out _, out _, out _, out _, out _);
            }

            /// <summary>
            /// Each case is the stretch between two pauses. A case first sets afmz to a negative
            /// value, so if the step ends without reaching Pause, the next MoveNext falls to
            /// default and stops. From state 2 on, a case sets -3, -4 or -5 instead of -1, by
            /// phase. Helper methods are called directly from a case and always end in Pause or a
            /// final return false.
            /// </summary>
            private bool Resume()
            {
                switch (this.afmz)
                {
                    case 0:
                        this.afmz = -1;
                        this.afnb = new uf();
                        this.afnb.p = this.p;
                        // Every path that ends the run prints the bad count and ErrStop's result,
                        // so ErrStart opens that span before any check runs.
                        ErrStart();
                        this.afnb.bad = 0;
                        Clear(this.afnb.p);
                        Rows();
                        this.afnb.p.SetGodMode(true);
                        // ToArena's return value is the wait object; the run resumes at state 1.
                        return this.Pause(ToArena(this.afnb.p), 1);
                    case 1:
                    {
                        this.afmz = -1;
                        Line("  -- a) monolith renewal after a won siege");
                        GameObject prefab = ZNetScene.instance.GetPrefab("PT_RuneMonolith");
                        // The spot is 10 units ahead of p. Its y becomes the solid ground height
                        // only when GetSolidHeight finds one; otherwise it keeps p's height.
                        this.afnb.at = this.afnb.p.transform.position + this.afnb.p.transform.forward * 10f;
                        float y;
                        if (ZoneSystem.instance.GetSolidHeight(this.afnb.at, out y))
                        {
                            this.afnb.at.y = y;
                        }
                        // afnc stays null when the prefab is missing, which makes afnd null in
                        // state 2 and ends the run there.
                        this.afnc = ((prefab != null) ? UnityEngine.Object.Instantiate<GameObject>(prefab, this.afnb.at, Quaternion.identity) : null);
                        return this.Pause(W(1.5f), 2);
                    }
                    case 2:
                        this.afmz = -1;
                        // Looks for the component under the spawned object first and falls back to
                        // RuneMonolith.At at the same spot.
                        this.afnd = ((this.afnc != null) ? (this.afnc.GetComponentInChildren<RuneMonolith>() ?? RuneMonolith.At(this.afnb.at)) : null);
                        this.afnb.qbw(this.afnd != null && this.afnd.View != null && this.afnd.View.IsValid(), "monolith placed and networked");
                        // Every later step reads or writes the stone's ZDO, so the run stops here
                        // when there is no valid view.
                        if (this.afnd == null || this.afnd.View == null || !this.afnd.View.IsValid())
                        {
                            Clear(this.afnb.p);
                            Line("  t1027mono: " + this.afnb.bad.ToString() + " problem(s)");
                            Line("  errors: " + ErrStop());
                            return false;
                        }
                        this.afnb.at = this.afnd.transform.position;
                        // Position is re-read from the stone itself. For example, a stone at x
                        // 123.6, z -45.2 gives place "124_-45", which state 3 uses to build the
                        // memory keys.
                        this.afnb.place = Mathf.RoundToInt(this.afnb.at.x).ToString() + "_" + Mathf.RoundToInt(this.afnb.at.z).ToString();
                        this.afne = this.afnd.View.GetZDO();
                        this.afmz = -3;
                        // Makes this client the ZDO owner before the siege fields below are
                        // written.
                        this.afnd.View.ClaimOwnership();
                        // Plants a won siege: state 2, a participant set holding only p's player
                        // id, and a siege id one minute in the past. At 1000.5 s of game time that
                        // is 1000500 - 60000 = 940500 ms. LateOutcomes needs that id again, so it
                        // is kept in afnm.
                        this.afne.Set("pt_mono_state", 2);
                        this.afne.Set("pt_mono_who", DomeExit.Join(new HashSet<long>
                        {
                            this.afnb.p.GetPlayerID()
                        }));
                        this.afnm = (long)(ZNet.instance.GetTimeSeconds() * 1000.0) - 60000L;
                        this.afne.Set("pt_mono_sid", this.afnm);
                        // Read runs before the preconditions so that Won and Drain see the planted
                        // record.
                        this.ReadOutcome();
                        this.afnb.qbw(MonolithGuards.Won(this.afnb.p, this.afnb.at), "precondition: the stored victory is recorded for the participant");
                        this.afnb.qbw(Monoliths.Drain(this.afnb.p, this.afnb.at) && Monoliths.Drained(this.afnb.p, this.afnb.at), "precondition: the stone is drained");
                        // Generation and point count are captured before Renew; state 3 compares
                        // against both.
                        this.afnn = Monoliths.Generation(this.afnb.at);
                        this.afno = Monoliths.Count(this.afnb.p);
                        this.afnb.qbw(Monoliths.Renew(this.afnb.p, this.afnb.at, false), "Renew returns true");
                        // If a siege is live after renewal, it is dropped and the participant list
                        // is emptied, which the record check in state 3 expects.
                        if (MonolithGuards.Live)
                        {
                            MonolithGuards.Drop();
                            this.afne.Set("pt_mono_who", "");
                        }
                        return this.Pause(W(1.5f), 3);
                    case 3:
                    {
                        this.afmz = -3;
                        // Runs Read again after the pause, so the checks below see its result on
                        // the renewed stone.
                        this.ReadOutcome();
                        // Renewal must raise the generation by exactly one, e.g. 2 -> 3. The
                        // stone's own ZDO must carry that same value under GenKey.
                        this.afnb.qbw(Monoliths.Generation(this.afnb.at) == this.afnn + 1, string.Format("generation {0} -> {1}", this.afnn, Monoliths.Generation(this.afnb.at)));
                        this.afnb.qbw(this.afne.GetInt("pt_mono_state", 0) == 0 && this.afne.GetString("pt_mono_who", "") == "", string.Format("the stone's siege record is cleared (state {0}, who '{1}')", this.afne.GetInt("pt_mono_state", 0), this.afne.GetString("pt_mono_who", "")));
                        this.afnb.qbw(!Monoliths.Drained(this.afnb.p, this.afnb.at), "renewed stone is not drained");
                        this.afnb.qbw(!MonolithGuards.Won(this.afnb.p, this.afnb.at), "renewed stone is not won again by Read (t1881/t1888)");
                        this.afnb.qbw(this.afne.GetInt(Monoliths.GenKey, 0) == this.afnn + 1, string.Format("the stone's ZDO carries generation {0} (expected {1})", this.afne.GetInt(Monoliths.GenKey, 0), this.afnn + 1));
                        this.afnb.qbw(Monoliths.Count(this.afnb.p) == this.afno, string.Format("monolith points kept after renewal ({0} -> {1})", this.afno, Monoliths.Count(this.afnb.p)));
                        // The try block plays a second character B whose memory still holds the
                        // old generation. oldKey is B's remembered generation and worldKeyAt is
                        // B's world-level victory. Their current values are read first so the
                        // finally block can put them back.
                        string oldKey = "pov_mono_gen_" + this.afnb.place;
                        string worldKeyAt = MonolithGuards.WorldKeyAt(this.afnb.at);
                        string oldGen;
                        WorldKeys.Get(oldKey, out oldGen);
                        string oldWorld;
                        WorldKeys.Get(worldKeyAt, out oldWorld);
                        bool somebodyElses = WorldKeys.Has(worldKeyAt);
                        // Generation 0 carries no suffix; generation 2 gives "#2", so newKey reads
                        // like "pt.mono.124_-45#2". These are the victory stamps B would hold for
                        // the old generation.
                        string suffix = (this.afnn > 0) ? ("#" + this.afnn.ToString()) : "";
                        string newKey = "pt.mono." + this.afnb.place + suffix;
                        string legacyKey = MonolithGuards.KeyAt(this.afnb.at) + suffix;
                        // Records whether each stamp was already present, so the finally block
                        // removes only the stamps this run adds.
                        bool hadNew = this.afnb.p.m_uniques.Contains(newKey);
                        bool hadLegacy = this.afnb.p.m_uniques.Contains(legacyKey);
                        try
                        {
                            // Values are written as key, a space, then the value. Generation 0 is
                            // stored as the key's absence, so it is removed instead.
                            if (this.afnn > 0)
                            {
                                WorldKeys.Set(oldKey + " " + this.afnn.ToString());
                            }
                            else
                            {
                                WorldKeys.Remove(oldKey);
                            }
                            WorldKeys.Set(worldKeyAt + " " + this.afnn.ToString());
                            this.afnb.p.m_uniques.Add(newKey);
                            this.afnb.p.m_uniques.Add(legacyKey);
                            // The generation must come from the stone (afnn + 1), not from B's
                            // remembered afnn.
                            this.afnb.qbw(Monoliths.Generation(this.afnb.at) == this.afnn + 1, string.Format("B: generation read from the stone {0} (B's own memory {1})", Monoliths.Generation(this.afnb.at), this.afnn));
                            this.afnb.qbw(!Monoliths.Drained(this.afnb.p, this.afnb.at), "B: the renewed stone is not drained for B");
                            this.afnb.qbw(!MonolithGuards.Won(this.afnb.p, this.afnb.at), "B: the renewed stone is not won for B (B's old victory belongs to generation " + this.afnn.ToString() + ")");
                            // Rewrites the world key with no generation, the legacy form; WorldWon
                            // must not count it for the renewed stone.
                            WorldKeys.Set(worldKeyAt);
                            this.afnb.qbw(!MonolithGuards.WorldWon(this.afnb.at), "B: a legacy victory without a generation does not hold the renewed stone");
                            this.afnb.qbw(Monoliths.Count(this.afnb.p) == this.afno, string.Format("B: points from the old drain stay ({0})", Monoliths.Count(this.afnb.p)));
                            // Seeing the stone must overwrite B's memory with the stone's
                            // generation: with afnn 2, oldKey must then read "3".
                            Monoliths.Remember(this.afnb.at);
                            string stored;
                            bool remembered = WorldKeys.Get(oldKey, out stored) && stored == (this.afnn + 1).ToString();
                            this.afnb.qbw(remembered, "B: seeing the stone stores generation " + stored + " in B's memory");
                        }
                        finally
                        {
                            // The finally block runs even if a check throws, so B's stamps and
                            // keys never outlive this step.
                            if (!hadNew)
                            {
                                this.afnb.p.m_uniques.Remove(newKey);
                            }
                            if (!hadLegacy)
                            {
                                this.afnb.p.m_uniques.Remove(legacyKey);
                            }
                            // A null oldGen means the key did not exist before, so it is removed
                            // rather than rewritten.
                            if (oldGen != null)
                            {
                                WorldKeys.Set(oldKey + " " + oldGen);
                            }
                            else
                            {
                                WorldKeys.Remove(oldKey);
                            }
                            // somebodyElses was taken before any write. If the key existed, it is
                            // restored with its old value attached, unless that value was empty.
                            if (somebodyElses)
                            {
                                WorldKeys.Set(worldKeyAt + ((oldWorld == null || oldWorld == "") ? "" : (" " + oldWorld)));
                            }
                            else
                            {
                                WorldKeys.Remove(worldKeyAt);
                            }
                        }
                        this.afnb.qbw(!Monoliths.Drained(this.afnb.p, this.afnb.at) && !MonolithGuards.Won(this.afnb.p, this.afnb.at), "A's renewed state restored");
                        // Replants a won siege with the original siege id afnm. pt_mono_ogen names
                        // the pre-renewal generation, so LateOutcomes can feed late outcomes of
                        // the old generation to Read.
                        this.afne.Set("pt_mono_state", 2);
                        this.afne.Set("pt_mono_who", DomeExit.Join(new HashSet<long>
                        {
                            this.afnb.p.GetPlayerID()
                        }));
                        this.afne.Set("pt_mono_sid", this.afnm);
                        this.afne.Set("pt_mono_ogen", this.afnn);
                        // afnq counts the late reads done by LateOutcomes.
                        this.afnq = 0;
                        return this.LateOutcomes();
                    }
                    case 4:
                        this.afmz = -3;
                        // Loop-back point for LateOutcomes: counts one more read, then calls it
                        // again.
                        this.afnq++;
                        return this.LateOutcomes();
                    case 5:
                    {
                        this.afmz = -3;
                        // Loop-back point for GuardRise: fetches the guards at the stone and
                        // counts one more poll.
                        List<Character> risen = GuardsAt(this.afnb.at);
                        this.afnq++;
                        return this.GuardRise(risen);
                    }
                    case 6:
                        this.afmz = -3;
                        // Resumes after GuardRise's one-second pause and starts the corrupted
                        // siege.
                        return this.CorruptSiege();
                    case 7:
                    {
                        this.afmz = -3;
                        // Loop-back point for CorruptRise, polling the same way as state 5.
                        List<Character> risen = GuardsAt(this.afnb.at);
                        this.afnq++;
                        return this.CorruptRise(risen);
                    }
                    case 8:
                    {
                        this.afmz = -3;
                        List<Character> guards = GuardsAt(this.afnb.at);
                        // The guards are fetched again here, because CorruptRise only decides when
                        // to stop polling and passes nothing on.
                        this.afnb.qbw(guards.Count > 0, string.Format("corrupted guards rose: {0}", guards.Count));
                        foreach (Character character in guards)
                        {
                            // Counts as full health when within 0.5 of max and above 1.5:
                            // 299.6/300 passes, 299/300 fails. The guard must also be blighted.
                            bool full = character.GetHealth() >= character.GetMaxHealth() - 0.5f && character.GetHealth() > 1.5f;
                            this.afnb.qbw(full && BlightMist.IsBlighted(character), string.Format("live guard {0} lvl {1} blighted {2} hp {3:0.0}/{4:0.0}", new object[]
                            {
                                Utils.GetPrefabName(character.gameObject),
                                character.GetLevel(),
                                BlightMist.IsBlighted(character),
                                character.GetHealth(),
                                character.GetMaxHealth()
                            }));
                        }
                        // The siege is dropped before the elites spawn beside the stone.
                        MonolithGuards.Drop();
                        return this.Pause(W(1f), 9);
                    }
                    case 9:
                        this.afmz = -3;
                        return this.Elites();
                    case 10:
                    {
                        this.afmz = -4;
                        // After the half-second pause, each elite that still exists must keep more
                        // than 1.5 hp.
                        foreach (Character character2 in this.afnp)
                        {
                            if (character2 != null)
                            {
                                this.afnb.qbw(character2.GetHealth() > 1.5f, string.Format("a moment later {0} still has {1:0.0} hp", Utils.GetPrefabName(character2.gameObject), character2.GetHealth()));
                            }
                        }
                        Line("  -- c) corrupted guard pile has no vanilla table");
                        // Drops is fetched by reflection and called as a static method taking a
                        // CharacterDrop. It returns rows of prefab name and count.
                        MethodInfo pileDrops = AccessTools.Method(typeof(MonolithGuards), "Drops", null, null);
                        foreach (Character character3 in this.afnp)
                        {
                            CharacterDrop component = (character3 != null) ? character3.GetComponent<CharacterDrop>() : null;
                            if (!(component == null))
                            {
                                List<KeyValuePair<string, int>> pile = (List<KeyValuePair<string, int>>)pileDrops.Invoke(null, new object[]
                                {
                                    component
                                });
                                // Every elite spawned in Elites must yield an empty pile.
                                this.afnb.qbw(pile.Count == 0, Utils.GetPrefabName(character3.gameObject) + " pile rows: " + ((pile.Count == 0) ? AgNone : string.Join(AgComma, pile.Select((KeyValuePair<string, int> r) => r.Key + " x" + r.Value.ToString()))));
                            }
                        }
                        GameObject prefab;
                        if ((prefab = ZNetScene.instance.GetPrefab("Seeker")) == null)
                        {
                            Line("  SKIP no Seeker prefab for the control");
                        }
                        else
                        {
                            // The control Seeker spawns 6 units on the opposite side (-x) of the
                            // stone, 0.5 up. It is added to afnp like the elites.
                            Character control = UnityEngine.Object.Instantiate<GameObject>(prefab, this.afnb.at + new Vector3(-6f, 0.5f, 0f), Quaternion.identity).GetComponent<Character>();
                            this.afnp.Add(control);
                            CorruptZone corruptZone = CorruptZones.At(control.transform.position);
                            // If the control landed inside a corrupt zone, both its transform and
                            // its rigidbody are moved 30 units beyond the zone's Max along +x from
                            // the zone center. The log line reports whether that point is outside
                            // every zone.
                            if (corruptZone != null && corruptZone.Shape != null)
                            {
                                Vector3 outside = corruptZone.Shape.Center + Vector3.right * (corruptZone.Shape.Max + 30f);
                                control.transform.position = outside;
                                if (control.m_body != null)
                                {
                                    control.m_body.position = outside;
                                }
                                Line(string.Format("  info control Seeker moved out of the blight mist (mist rule t1869): {0}", CorruptZones.At(outside) == null));
                            }
                            int rowCount = 0;
                            string rowText = "";
                            // Rolls the control's table up to eight times and stops at the first
                            // non-empty result; the check fails only if all eight rolls come back
                            // empty.
                            for (int i = 0; i < 8 && rowCount == 0; i++)
                            {
                                List<KeyValuePair<string, int>> rolled = (List<KeyValuePair<string, int>>)pileDrops.Invoke(null, new object[]
                                {
                                    control.GetComponent<CharacterDrop>()
                                });
                                rowCount = rolled.Count;
                                rowText = string.Join(AgComma, rolled.Select((KeyValuePair<string, int> r) => r.Key + " x" + r.Value.ToString()));
                            }
                            this.afnb.qbw(rowCount > 0, "control: an unmarked Seeker still rolls its table (" + rowText + ")");
                        }
                        this.afnu();
                        this.afnp = null;
                        this.afnt();
                        return this.Pause(W(1f), 11);
                    }
                    case 11:
                    {
                        this.afmz = -1;
                        Line("  -- d) Great Rune of Awakening from the bag");
                        // Three runes are given, enough for the kept, spent and refunded cases
                        // that follow.
                        this.afnf = ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening");
                        this.afnb.runeName = this.afnf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                        Give(this.afnb.p, "PT_GreatRuneOfAwakening");
                        Give(this.afnb.p, "PT_GreatRuneOfAwakening");
                        Give(this.afnb.p, "PT_GreatRuneOfAwakening");
                        // afng holds the qby value before each use, and the following check
                        // compares qby against it.
                        this.afng = this.afnb.qby();
                        // At the arena no dungeon entrance is in reach, so using the rune must
                        // leave the count unchanged.
                        this.afnb.qbw(DungeonReawaken.EntranceNear(this.afnb.p) == null, "arena: no dungeon entrance in reach");
                        this.afnb.p.UseItem(null, this.afnb.qbz(), false);
                        this.afnb.qbw(this.afnb.qby() == this.afng, string.Format("nothing in reach: rune kept ({0} -> {1})", this.afng, this.afnb.qby()));
                        this.afnh = ZoneSystem.instance;
                        this.afnb.best = default(ZoneSystem.LocationInstance);
                        float nearest = float.MaxValue;
                        bool found = false;
                        // Picks the nearest location whose prefab name starts with SunkenCrypt,
                        // Crypt or TrollCave, by horizontal distance. SunkenCrypt distances are
                        // scaled by 0.66, so a sunken crypt 300 m away scores 198 and beats a
                        // troll cave 250 m away.
                        foreach (ZoneSystem.LocationInstance locationInstance in this.afnh.m_locationInstances.Values)
                        {
                            string prefabName = ((locationInstance.m_location != null) ? locationInstance.m_location.m_prefabName : null) ?? "";
                            if (prefabName.StartsWith("SunkenCrypt") || prefabName.StartsWith("Crypt") || prefabName.StartsWith("TrollCave"))
                            {
                                float distance = Utils.DistanceXZ(locationInstance.m_position, this.afnb.p.transform.position);
                                if (prefabName.StartsWith("SunkenCrypt"))
                                {
                                    distance *= 0.66f;
                                }
                                if (distance < nearest)
                                {
                                    nearest = distance;
                                    this.afnb.best = locationInstance;
                                    found = true;
                                }
                            }
                        }
                        // With no candidate the run ends here, reporting OK if no check has failed
                        // so far.
                        if (!found)
                        {
                            Line("  SKIP no dungeon in this world");
                            Clear(this.afnb.p);
                            Line("  t1027mono: " + ((this.afnb.bad == 0) ? "OK" : (this.afnb.bad.ToString() + " problem(s)")));
                            Line("  errors: " + ErrStop());
                            return false;
                        }
                        Line(string.Format("  dungeon {0} at {1}", this.afnb.best.m_location.m_prefabName, this.afnb.best.m_position));
                        // Teleports 2 units above the location. afno is reset and from here counts
                        // polls rather than monolith points.
                        this.afnb.p.TeleportTo(this.afnb.best.m_position + Vector3.up * 2f, Quaternion.identity, true);
                        this.afno = 0;
                        return this.ReachDungeon();
                    }
                    case 12:
                        this.afmz = -1;
                        // Loop-back point for ReachDungeon.
                        this.afno++;
                        return this.ReachDungeon();
                    case 13:
                    {
                        this.afmz = -1;
                        Bounds bounds;
                        // InteriorOf also yields the dungeon's key in afnj, which states 16 and 17
                        // use as the world key for the cleared flag.
                        this.afni = Dungeons.InteriorOf(this.afnb.best.m_position, out bounds, out this.afnj);
                        // Keeps only teleports below y 1000, orders them by qca and takes the
                        // first as the entrance.
                        this.afnk = UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).Where((Teleport t) => t != null && t.transform.position.y < 1000f).OrderBy<Teleport, float>(this.afnb.qca).FirstOrDefault<Teleport>();
                        this.afnb.qbw(this.afni != null && this.afnk != null, string.Format("interior {0}, entrance {1}", this.afni != null, this.afnk != null));
                        // The rest of the run needs both the interior and the entrance, so it
                        // stops here if either is missing.
                        if (this.afni == null || this.afnk == null)
                        {
                            Clear(this.afnb.p);
                            Line("  t1027mono: " + this.afnb.bad.ToString() + " problem(s)");
                            Line("  errors: " + ErrStop());
                            return false;
                        }
                        // The stand point lies 5 m past the entrance along the horizontal line
                        // from the location center. With the entrance at center + (3, 0, 4), the
                        // direction is (0.6, 0, 0.8) and the stand point is entrance + (3, 0, 4).
                        Vector3 away = this.afnk.transform.position - this.afnb.best.m_position;
                        away.y = 0f;
                        // If the entrance is within 0.1 m of the center horizontally, that
                        // direction is meaningless, so the spot behind the entrance is used
                        // instead.
                        if (away.sqrMagnitude < 0.01f)
                        {
                            away = -this.afnk.transform.forward;
                        }
                        Vector3 stand = this.afnk.transform.position + away.normalized * 5f;
                        float ground;
                        if (this.afnh.GetSolidHeight(stand, out ground))
                        {
                            stand.y = ground + 0.2f;
                        }
                        // The rotation faces the entrance from the stand point.
                        this.afnb.p.TeleportTo(stand, Quaternion.LookRotation(this.afnk.transform.position - stand), true);
                        this.afno = 0;
                        return this.WaitTeleport();
                    }
                    case 14:
                        this.afmz = -1;
                        // Loop-back point for WaitTeleport.
                        this.afno++;
                        return this.WaitTeleport();
                    case 15:
                        this.afmz = -1;
                        Line(string.Format("  standing {0:0.0} m from the entrance, reach {1:0}, in interior {2}", Vector3.Distance(this.afnb.p.transform.position, this.afnk.transform.position), DungeonReawaken.Reach, this.afnb.p.InInterior()));
                        this.afnb.qbw(DungeonReawaken.EntranceNear(this.afnb.p) == this.afnk, "the entrance is found from the bag");
                        // The wait object comes from Shot; the run resumes at state 16.
                        return this.Pause(Shot("t1027mono-entrance", 0.3f), 16);
                    case 16:
                        this.afmz = -1;
                        // afnl records whether the dungeon's key was set before the run. Removing
                        // the key makes the dungeon count as not cleared, so the rune must stay.
                        this.afnl = WorldKeys.Has(this.afnj);
                        this.afmz = -5;
                        if (this.afnl)
                        {
                            WorldKeys.Remove(this.afnj);
                        }
                        this.afng = this.afnb.qby();
                        this.afnb.p.UseItem(null, this.afnb.qbz(), false);
                        this.afnb.qbw(this.afnb.qby() == this.afng, string.Format("not cleared: rune kept ({0} -> {1})", this.afng, this.afnb.qby()));
                        // Sets the key, so the next use in state 17 sees a cleared dungeon.
                        WorldKeys.Set(this.afnj);
                        return this.Pause(W(0.3f), 17);
                    case 17:
                        this.afmz = -5;
                        this.afng = this.afnb.qby();
                        this.afnb.p.UseItem(null, this.afnb.qbz(), false);
                        // In a cleared dungeon exactly one rune must be spent, e.g. 3 -> 2.
                        this.afnb.qbw(this.afnb.qby() == this.afng - 1, string.Format("cleared: one rune spent on the request ({0} -> {1})", this.afng, this.afnb.qby()));
                        this.afnr = false;
                        this.afno = 0;
                        return this.WatchLease();
                    case 18:
                        this.afmz = -5;
                        // Loop-back point for WatchLease: records whether the interior reports
                        // Renewing.
                        this.afnr = DungeonReawaken.Renewing(this.afni);
                        this.afno++;
                        return this.WatchLease();
                    case 19:
                        this.afmz = -5;
                        // Loop-back point for WatchRenewal.
                        this.afno++;
                        return this.WatchRenewal();
                    case 20:
                    {
                        this.afmz = -5;
                        // Renewal must have ended, and the count must still be one below the state
                        // 17 snapshot, meaning no refund.
                        this.afnb.qbw(!DungeonReawaken.Renewing(this.afni) && this.afnb.qby() == this.afng - 1, string.Format("renewal ran (lease seen {0}) and finished; runes now {1} (refund would mean the owner refused)", this.afnr, this.afnb.qby()));
                        // Sets the interior's renew-until 30 s ahead, so the direct Send below
                        // finds a renewal apparently in progress and the request should be refused
                        // and refunded.
                        this.afni.m_nview.GetZDO().Set("pt.dungeon.renew-until", (float)ZNet.instance.GetTimeSeconds() + 30f);
                        this.afng = this.afnb.qby();
                        // Sends a clone of the rune's item data with stack 1 and its drop prefab
                        // set.
                        ItemDrop.ItemData itemData = this.afnf.GetComponent<ItemDrop>().m_itemData.Clone();
                        itemData.m_dropPrefab = this.afnf;
                        itemData.m_stack = 1;
                        // Send is reached by reflection with p, the interior, the entrance
                        // position and the item; its bool result is kept in afns for WaitRefund.
                        this.afns = (bool)AccessTools.Method(typeof(DungeonReawaken), "Send", null, null).Invoke(null, new object[]
                        {
                            this.afnb.p,
                            this.afni,
                            this.afnk.transform.position,
                            itemData
                        });
                        this.afno = 0;
                        return this.WaitRefund();
                    }
                    case 21:
                        this.afmz = -5;
                        // Loop-back point for WaitRefund.
                        this.afno++;
                        return this.WaitRefund();
                    default:
                        // Any negative or unknown state ends the enumeration.
                        return false;
                }
            }

            /// <summary>
            /// The first four calls (afnq 0 to 3) each run Read and pause into state 4, which bumps
            /// afnq. The fifth call runs the checks, each changing the siege id or old generation
            /// in the ZDO and reading again.
            /// </summary>
            private bool LateOutcomes()
            {
                if (this.afnq < 4)
                {
                    this.ReadOutcome();
                    return this.Pause(W(0.3f), 4);
                }
                // afnm is older than the stale mark, so this outcome must not win the stone.
                this.afnb.qbw(!MonolithGuards.Won(this.afnb.p, this.afnb.at), string.Format("a late stale outcome (siege {0} <= stale mark {1}) does not re-win the renewed stone", this.afnm, MonolithGuards.StaleMark(this.afnb.p, this.afnb.at)));
                // The siege id is now 500 ms past the stale mark, but ogen still names the old
                // generation, so it must still not win.
                this.afne.Set("pt_mono_sid", MonolithGuards.StaleMark(this.afnb.p, this.afnb.at) + 500L);
                this.ReadOutcome();
                this.afnb.qbw(!MonolithGuards.Won(this.afnb.p, this.afnb.at), "an outcome of the previous generation does not count even with a fresh siege number (another character's late record)");
                // A siege id of 0 is the legacy form with no number.
                this.afne.Set("pt_mono_sid", 0L);
                this.ReadOutcome();
                this.afnb.qbw(!MonolithGuards.Won(this.afnb.p, this.afnb.at), "a legacy outcome (no siege number) does not re-win the renewed stone");
                // ogen now names the current generation and the siege id is 1000 ms past the mark.
                // This must win, showing that Read can record a victory and the refusals above are
                // not a blanket no.
                this.afne.Set("pt_mono_ogen", Monoliths.Generation(this.afnb.at));
                this.afne.Set("pt_mono_sid", MonolithGuards.StaleMark(this.afnb.p, this.afnb.at) + 1000L);
                this.ReadOutcome();
                this.afnb.qbw(MonolithGuards.Won(this.afnb.p, this.afnb.at), "a victory of a later siege is recorded");
                // The value under pt.mono.stale.all is saved first and restored afterwards, or
                // removed if it was absent.
                string text = "pt.mono.stale.all";
                string value;
                this.afnb.p.m_customData.TryGetValue(text, out value);
                MonolithGuards.MarkAllStale(this.afnb.p);
                // Passes when the mark is no more than 2000 ms behind the current game time in ms.
                this.afnb.qbw((MonolithGuards.StaleMark(this.afnb.p, this.afnb.at) >= (long)(ZNet.instance.GetTimeSeconds() * 1000.0) - 2000L), "MarkAllStale moves the stale mark to now (Refill)");
                if (value != null)
                {
                    this.afnb.p.m_customData[text] = value;
                }
                else
                {
                    this.afnb.p.m_customData.Remove(text);
                }
                // Returns the stone to a plain renewed state: no siege, no participants, no world
                // victory, no unique stamp. The guard check then starts from an unwon stone.
                this.afne.Set("pt_mono_state", 0);
                this.afne.Set("pt_mono_who", "");
                if (WorldKeys.Has(MonolithGuards.WorldKeyAt(this.afnb.at)))
                {
                    WorldKeys.Remove(MonolithGuards.WorldKeyAt(this.afnb.at));
                }
                this.afnb.p.m_uniques.Remove(Monoliths.Stamp(MonolithGuards.KeyAt(this.afnb.at)));
                this.afnb.qbw(!MonolithGuards.Won(this.afnb.p, this.afnb.at), "reset to renewed for the guard check");
                // The hover text is logged with rich-text tags stripped and lines joined by " | ".
                string hover = Regex.Replace(this.afnd.GetHoverText(), "<[^>]+>", "").Replace("\n", " | ");
                Line("  hover: " + hover);
                // With guards off, the run goes straight to the corrupted part, which also skips
                // its guard checks.
                if (!MonolithGuards.On)
                {
                    Line("  SKIP guards are off in this config (monolith guard count 0) - guard rise not checked");
                    return this.CorruptSiege();
                }
                // afnq is reused as the poll counter. The empty list makes GuardRise pause and
                // poll at least once.
                this.afnb.qbw(MonolithGuards.Wake(this.afnb.p, this.afnb.at), "Wake starts the siege at the renewed stone");
                this.afnq = 0;
                return this.GuardRise(new List<Character>());
            }

            /// <summary>
            /// Polls through state 5, every half second, until GuardsAt returns any guard or 80
            /// polls pass; the check then fails only if none rose. Guards are logged and dropped,
            /// and the run moves on to state 6.
            /// </summary>
            private bool GuardRise(List<Character> risen)
            {
                if (this.afnq < 80 && risen.Count == 0)
                {
                    return this.Pause(W(0.5f), 5);
                }
                this.afnb.qbw(risen.Count > 0, string.Format("guards rose: {0}", risen.Count));
                foreach (Character character4 in risen)
                {
                    Line(string.Format("    {0} lvl {1} hp {2:0}/{3:0}", new object[]
                    {
                        Utils.GetPrefabName(character4.gameObject),
                        character4.GetLevel(),
                        character4.GetHealth(),
                        character4.GetMaxHealth()
                    }));
                }
                MonolithGuards.Drop();
                return this.Pause(W(1f), 6);
            }

            /// <summary>
            /// Toggle is called only when the stone is not corrupt, so the stone ends up corrupted
            /// either way. With guards off the run goes straight to Elites, and state 8 never runs.
            /// </summary>
            private bool CorruptSiege()
            {
                Line("  -- b) corrupted monolith elites spawn at full health");
                if (!MonolithRunes.IsCorrupt(this.afnd.gameObject))
                {
                    MonolithRunes.Toggle(this.afnd.gameObject);
                }
                this.afnb.qbw(MonolithRunes.IsCorrupt(this.afnd.gameObject), "stone is corrupted");
                if (!MonolithGuards.On)
                {
                    return this.Elites();
                }
                this.afnb.qbw(MonolithGuards.Wake(this.afnb.p, this.afnb.at), "Wake starts the corrupted siege");
                this.afnq = 0;
                return this.CorruptRise(new List<Character>());
            }

            /// <summary>
            /// Polls through state 7 like GuardRise. Both exits pause into state 8, which fetches
            /// the guards itself.
            /// </summary>
            private bool CorruptRise(List<Character> risen)
            {
                if (this.afnq < 80 && risen.Count == 0)
                {
                    return this.Pause(W(0.5f), 7);
                }
                return this.Pause(W(0.5f), 8);
            }

            /// <summary>
            /// Spawns one Mistlands creature per slot from RunicBiomeKin.For with seed 7u, raises
            /// each to level 3 at full health with a 0.4 ward, and keeps them in afnp. State 10
            /// re-checks them and reads their piles.
            /// </summary>
            private bool Elites()
            {
                this.afnp = new List<Character>();
                this.afmz = -4;
                RunicBiomeKin.Slot[] slots = new RunicBiomeKin.Slot[]
                {
                    RunicBiomeKin.Slot.Common,
                    RunicBiomeKin.Slot.Brute,
                    RunicBiomeKin.Slot.Special
                };
                for (int index = 0; index < slots.Length; index++)
                {
                    RunicBiomeKin.Slot slot = slots[index];
                    GameObject mistPrefab = RunicBiomeKin.For(Heightmap.Biome.Mistlands, slot, 7u);
                    if (mistPrefab == null)
                    {
                        Line("    no mist prefab for " + slot.ToString());
                    }
                    else
                    {
                        // The z offset grows with the number already spawned, so three spawns sit
                        // at 0, 3 and 6, and a missing prefab leaves no gap.
                        Vector3 spot = this.afnb.at + new Vector3(6f, 0f, 3f * (float)this.afnp.Count);
                        float ground;
                        if (ZoneSystem.instance.GetSolidHeight(spot, out ground))
                        {
                            spot.y = ground + 0.15f;
                        }
                        GameObject spawned = UnityEngine.Object.Instantiate<GameObject>(mistPrefab, spot, Quaternion.identity);
                        Character elite = spawned.GetComponent<Character>();
                        this.afnp.Add(elite);
                        RunicBiomeKin.Reroll(spawned);
                        BlightMist.MarkMist(elite, spot);
                        // Health is read before SetLevel and Ensure, so it is the prefab's own
                        // value, reported as prefab hp.
                        float health = elite.m_health;
                        elite.SetLevel(3);
                        EnemyDifficulty.Ensure(elite);
                        // SetHealth runs after Ensure, so health matches the final maximum.
                        elite.SetHealth(elite.GetMaxHealth());
                        RuneWard.Give(elite, 0.4f, false);
                        RuneWard ward = RuneWard.Of(elite);
                        // The health factor is max over Max(1, prefab hp * 3 * 0.6): prefab 100
                        // with max 270 gives 270 / 180 = 1.50. The Max(1, …) prevents dividing by
                        // zero for a zero prefab value.
                        this.afnb.qbw(elite.GetHealth() >= elite.GetMaxHealth() - 0.5f && elite.GetHealth() > 1.5f, string.Format("elite {0} lvl {1}: hp {2:0.0}/{3:0.0}, ward {4:0.0}/{5:0.0}, prefab hp {6:0}, health factor ~{7:0.00}", new object[]
                        {
                            Utils.GetPrefabName(spawned),
                            elite.GetLevel(),
                            elite.GetHealth(),
                            elite.GetMaxHealth(),
                            ward?.Current,
                            ward?.Max,
                            health,
                            elite.GetMaxHealth() / Mathf.Max(1f, health * 3f * 0.6f)
                        }));
                    }
                }
                return this.Pause(W(0.5f), 10);
            }

            /// <summary>
            /// Polls through state 12, up to 80 times, while p is teleporting or the interior is
            /// not found. Either way it then pauses two seconds into state 13, which reports a
            /// missing interior.
            /// </summary>
            private bool ReachDungeon()
            {
                Bounds bounds;
                string key;
                if (this.afno < 80 && (this.afnb.p.IsTeleporting() || Dungeons.InteriorOf(this.afnb.best.m_position, out bounds, out key) == null))
                {
                    return this.Pause(W(0.5f), 12);
                }
                return this.Pause(W(2f), 13);
            }

            /// <summary>
            /// Polls through state 14, up to 20 times, while p is teleporting, then pauses one
            /// second into state 15.
            /// </summary>
            private bool WaitTeleport()
            {
                if (this.afno < 20 && this.afnb.p.IsTeleporting())
                {
                    return this.Pause(W(0.5f), 14);
                }
                return this.Pause(W(1f), 15);
            }

            /// <summary>
            /// Gives the lease up to four passes with a null wait, through state 18, to show
            /// Renewing. It stops as soon as afnr turns true, and state 20 reports whether it ever
            /// did.
            /// </summary>
            private bool WatchLease()
            {
                if (this.afno < 4 && !this.afnr)
                {
                    return this.Pause(null, 18);
                }
                this.afno = 0;
                return this.WatchRenewal();
            }

            /// <summary>
            /// Polls through state 19, up to 120 times a quarter second apart, until Renewing turns
            /// false, then pauses into state 20.
            /// </summary>
            private bool WatchRenewal()
            {
                if (this.afno < 120 && DungeonReawaken.Renewing(this.afni))
                {
                    return this.Pause(W(0.25f), 19);
                }
                return this.Pause(W(1f), 20);
            }

            /// <summary>
            /// Polls through state 21, up to 20 times, while the count still equals the snapshot
            /// taken before Send. It passes only if Send returned true and the count rose by
            /// exactly one. Renew-until is reset to 0 after the check.
            /// </summary>
            private bool WaitRefund()
            {
                if (this.afno < 20 && this.afnb.qby() == this.afng)
                {
                    return this.Pause(W(0.25f), 21);
                }
                this.afnb.qbw(this.afns && this.afnb.qby() == this.afng + 1, string.Format("refused request refunds the rune ({0} -> {1})", this.afng, this.afnb.qby()));
                this.afni.m_nview.GetZDO().Set("pt.dungeon.renew-until", 0f);
                this.afnv();
                Clear(this.afnb.p);
                Line("  t1027mono: " + ((this.afnb.bad == 0) ? "OK" : (this.afnb.bad.ToString() + " problem(s)")));
                Line("  errors: " + ErrStop());
                return false;
            }
        }
    }
}
