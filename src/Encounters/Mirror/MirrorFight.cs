/*
 * Runs one mirror room's fight as a Unity component. Start reads the room's record: a totem fight
 * splits the remembered creatures into waves by cost, with the strongest alone at the end; a plain
 * fight takes its wave count from the static setting; an altar mirror has no waves. Update then
 * drives the fight each frame, handing totem fights to Event and Send and running plain and altar
 * waves itself, while Hold keeps the mirror's creatures inside the room. Stage, dead count, rest
 * and the places still to come are written to the shared record, so a client that takes over
 * rescans the living bodies and gives back the missing ones. Each placed body is marked,
 * strengthened and watched so its death drops loot. Clearing grants one reward drop, and Left and
 * OnDestroy remove what the fight leaves behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// The fight inside the Looking-Glass. While it lasts, nothing of the mirror may leave the room.
    /// Shapes step out of the fog wave by wave. On a totem, the remembered shapes are given back wave by
    /// wave, with the strongest one last. An altar mirror sends the reflection.
    /// </summary>
    public sealed class MirrorFight : MonoBehaviour
    {
        /// <summary>How many waves a plain fight has.</summary>
        public static int Waves = 3;

        /// <summary>The rest between two waves, in seconds.</summary>
        public static float Pause = 3.5f;

        /// <summary>
        /// Per-fight copy of the static Waves, taken when the component is created; Start sets it
        /// to 0 for an altar mirror or to the number of packed waves for a totem fight.
        /// </summary>
        private int waves = Waves;

        /// <summary>The next totem fight sends every memory in one wave, quickly one after the other.</summary>
        public static bool Rush;

        /// <summary>
        /// Taken from the static one-shot Rush in Start, which is then reset, so only one fight
        /// uses it; under rush every memory goes in one wave and given-back bodies leave 0.6 s
        /// apart instead of 0.16 s.
        /// </summary>
        private bool rush;

        /// <summary>The ZDO key that marks a creature as the mirror's.</summary>
        public const string MobKey = "pt.mirror.of";

        /// <summary>How many wanderers come out in a wave: 3 + 2 per wave, under HORDE 6 + 4 per wave.</summary>
        private int Count(int wave) { return horde ? 6 + wave * 4 : 3 + wave * 2; }

        /// <summary>The next plain fight sends bigger waves with a shorter wait between them.</summary>
        public static bool Horde;

        /// <summary>
        /// Same one-shot pattern as rush: copied from Horde only when wave 1 is sent, and it then
        /// changes Count and shortens the forced wave timeout to 8 s.
        /// </summary>
        private bool horde;
        /// <summary>
        /// Set as m_group on every creature that Mark touches.
        /// </summary>
        public const string Group = "pov-mirror";
        public MirrorRoom Room;
        /// <summary>
        /// Current wave, 0 before the first; totem and altar fights step one past waves for the
        /// final body.
        /// </summary>
        private int stage;

        /// <summary>Whether the room has been cleared.</summary>
        public bool Cleared { get { return cleared; } }

        private bool cleared;
        private int level;
        /// <summary>
        /// Shared state of the encounter; when it is null, progress lives only in this component
        /// and nothing is written anywhere.
        /// </summary>
        private MirrorEncounter record;
        /// <summary>
        /// Whether this client has taken up the running record; it is reset whenever the record
        /// says it does not run here, so the next take-up rescans the room.
        /// </summary>
        private bool ran;

        /// <summary>The last stage told about.</summary>
        private int told;

        /// <summary>Totem only: the strongest memory, sent last.</summary>
        private MirrorTotem.One last;

        /// <summary>The worn shard: its qualities go with the sent memories.</summary>
        public MirrorShard.Mods Shard;

        /// <summary>The totem that gives the memories back; null on a plain fight.</summary>
        private MirrorEventTotem totem;

        /// <summary>Whether this fight is a totem's.</summary>
        private bool OfTotem { get { return last.Prefab != null; } }

        /// <summary>How many bodies the totem gives back in all.</summary>
        private int total;

        /// <summary>
        /// Starts at -1 so the first computed dead count is always written.
        /// </summary>
        private int toldDead = -1;
        /// <summary>
        /// Bodies announced by Coming but not yet placed; they count as still standing, so a wave
        /// is not seen as clear while they are in flight.
        /// </summary>
        private int pending;
        /// <summary>
        /// When the last totem wave was sent, for its timeout.
        /// </summary>
        private float sentAt;

        /// <summary>The ZDO key holding where in the sent order a given-back body stands (place + 1).</summary>
        private const string PlaceKey = "pt.mirror.place";

        /// <summary>
        /// The last string TellBack wrote, so the record is written only when the list changes.
        /// </summary>
        private string backTold;
        /// <summary>
        /// Latest arrival time of any pending body plus Due; once it passes, Prune gives up on
        /// them.
        /// </summary>
        private float pendingDue;
        /// <summary>
        /// Serves both as the grace time in seconds for pending bodies and as the greatest landing
        /// distance from the totem in Landing.
        /// </summary>
        private const float Due = 12f;
        /// <summary>
        /// The reflection placed by this fight; a non-altar pane opens again once it is gone or
        /// dead.
        /// </summary>
        private Character reflection;
        private bool folded;
        /// <summary>
        /// Size of the current plain wave, leftovers included, used as the bar's denominator.
        /// </summary>
        private int waveSize;
        private bool barFed;
        /// <summary>
        /// Bodies to spawn again after a take-up; -1 means the rest was unknown and the wave is
        /// sent anew.
        /// </summary>
        private int back;
        /// <summary>
        /// Next time Hold may run, which limits it to four runs a second.
        /// </summary>
        private float holdAt;
        /// <summary>
        /// Stays -1 until a plain wave is sent, so the wave timeout cannot fire before one.
        /// </summary>
        private float waveAt = -1f;
        /// <summary>
        /// Countdown before the next plain wave once the room is empty: 3 s before the first, then
        /// Pause.
        /// </summary>
        private float wait = 3f;
        /// <summary>
        /// When a totem rest ends; -1 while no rest is running.
        /// </summary>
        private float restAt = -1f;
        /// <summary>
        /// Stays -1 until Event first runs; the first totem wave waits 2.5 s past this time.
        /// </summary>
        private float begunAt = -1f;
        /// <summary>
        /// Set far in the past so the 3.5 s won bar is not shown before a win.
        /// </summary>
        private float wonAt = -99f;
        private float barWonAt = -1f;
        /// <summary>
        /// Starts at -2 so the first rest value, even -1, differs and is written.
        /// </summary>
        private int restTold = -2;

        /// <summary>
        /// Running counts kept across all fights: pulls made by Hold, items dropped at kills, and
        /// rewards granted.
        /// </summary>
        public static int Held;
        public static int ShardsLeft;
        public static int Rewards;

        /// <summary>
        /// Bodies of the current fight still standing; Prune drops dead and lost ones on every
        /// running frame.
        /// </summary>
        private readonly List<Character> alive = new List<Character>();
        /// <summary>
        /// Memories read from the record; Start removes the strongest and then replaces the list
        /// with the raised copies.
        /// </summary>
        private List<MirrorTotem.One> remembered = new List<MirrorTotem.One>();
        /// <summary>
        /// Totem waves in send order; a body's place is its index in this list read flat.
        /// </summary>
        private readonly List<List<MirrorTotem.One>> sent = new List<List<MirrorTotem.One>>();
        /// <summary>
        /// Places of bodies launched but not yet placed, so TellBack can save them too.
        /// </summary>
        private readonly List<int> coming = new List<int>();
        /// <summary>
        /// Ensures m_onDeath is hooked only once per creature.
        /// </summary>
        private readonly HashSet<Character> watched = new HashSet<Character>();

        private void Start()
        {
            // Enters the blight state for this room before anything reads it; OnDestroy leaves it
            // again.
            MirrorBlight.Enter(Room);
            record = MirrorEncounter.Of(Room.Glass);
            // Without a record, the level comes from the room's position.
            level = record != null ? record.Level : MirrorEncounter.LevelFor(Room.Centre);
            if (AltarMirror) waves = 0;
            if (record != null && record.Cleared) cleared = true;
            // Starting told at the record's stage keeps a client that joins mid-fight from
            // announcing a wave it never saw.
            if (record != null) told = record.Stage;
            // Only a non-great record carries memories, and any memory makes this a totem fight,
            // because OfTotem checks the prefab of last.
            if (record != null && !record.Great) remembered = MirrorTotem.Read(record.Roster);
            if (remembered.Count > 0)
            {
                // The strict > keeps the first of several equal weights as the strongest; it is
                // taken out of the list so it comes only in the final wave.
                int strongest = 0;
                for (int i = 1; i < remembered.Count; i++)
                    if (MirrorTotem.Weight(remembered[i]) > MirrorTotem.Weight(remembered[strongest])) strongest = i;
                last = remembered[strongest];
                remembered.RemoveAt(strongest);
                Shard = MirrorShard.Read(record.Gear);
                // Seeded with the record's seed, so every client and every remount rolls the same
                // duplicates.
                System.Random r = new System.Random(record.Seed);
                List<MirrorTotem.One> raised = new List<MirrorTotem.One>();
                foreach (MirrorTotem.One one in remembered)
                {
                    MirrorTotem.One m = one;
                    m.Level += Shard.Levels;
                    // Stars rise by the shard amount but stop at 8, and the outer Max never lowers
                    // a memory that had more: 6 stars with +3 gives 8, while 9 stars stays 9.
                    m.Stars = Mathf.Max(one.Stars, Mathf.Min(8, one.Stars + Shard.Stars));
                    raised.Add(m);
                    // Twice is a percent chance, so at 25 roughly one memory in four is sent
                    // twice.
                    if (Shard.Twice > 0f && r.NextDouble() * 100d < Shard.Twice) raised.Add(m);
                }
                remembered = raised;
                last.Level += Shard.Levels;
                // The strongest also gets StrongestStars on top, under the same cap of 8.
                last.Stars = Mathf.Max(last.Stars, Mathf.Min(8, last.Stars + Shard.Stars + Shard.StrongestStars));
                if (record.Gear.Length > 0) Plugin.Log?.LogInfo("[Mirror] the shard's properties: " + Shard?.ToString());
                // Only a fight not yet cleared consumes the one-shot flag, so a finished room does
                // not waste it.
                if (Rush && !record.Cleared)
                {
                    rush = true;
                    Rush = false;
                }
                // Sorted by ascending weight, so the weakest come in the first waves.
                remembered.Sort((a, b) => MirrorTotem.Weight(a).CompareTo(MirrorTotem.Weight(b)));
                // Budget per wave is at least 1; under rush it has no limit, which gives a single
                // wave of all memories before the final one.
                float budget = rush ? float.MaxValue : Mathf.Max(1f, Tunables.Of("mirror.totem.wave"));
                float cost = 0f;
                List<MirrorTotem.One> wave = new List<MirrorTotem.One>();
                foreach (MirrorTotem.One one in remembered)
                {
                    float c = MirrorTotem.Cost(one, level);
                    // A wave always takes its first memory, even when that one alone is over
                    // budget, and 0.001 absorbs rounding; with budget 10 and costs 4, 4, 3 the
                    // waves are [4, 4] and [3].
                    if (wave.Count > 0 && cost + c > budget + 0.001f)
                    {
                        sent.Add(wave);
                        wave = new List<MirrorTotem.One>();
                        cost = 0f;
                    }
                    wave.Add(one);
                    cost += c;
                }
                if (wave.Count > 0) sent.Add(wave);
                // The final wave holds the strongest plus StrongestMore copies of it.
                List<MirrorTotem.One> final = new List<MirrorTotem.One> { last };
                for (int i = 0; i < Shard.StrongestMore; i++) final.Add(last);
                sent.Add(final);
                // waves and total include the final wave: wave sizes 3, 2 and 1 give 3 waves and 6
                // bodies.
                waves = sent.Count;
                foreach (List<MirrorTotem.One> w in sent) total += w.Count;
            }
            // Sound, whispers and sky are set up only once per game object, and that object is
            // moved to the room centre.
            if (GetComponent<MirrorWhispers>() == null)
            {
                MirrorSound.Loop(MirrorSound.Far, transform);
                MirrorWhispers whispers = gameObject.AddComponent<MirrorWhispers>();
                whispers.Voice = MirrorSound.FarVoice;
                whispers.Least = 7f;
                whispers.Most = 16f;
                whispers.Around = MirrorRoom.Radius - 3f;
                transform.position = Room.Centre;
                // The sky sits 2.5 m below the glass centre's height, measured from the room
                // centre, or level with the centre when there is no glass.
                MirrorSky.Raise(gameObject, Room.Centre + Vector3.up * (Room.Glass != null ? Room.Glass.Centre.y - Room.Centre.y - 2.5f : 0f), MirrorRoom.Radius);
            }
            if (record != null && record.Great && !record.Cleared) GreatAnvil.Raise(Room, record);
            // The totem stands on the ground 10 m out from the glass along its normal, and only on
            // a client that is not headless.
            if (OfTotem && totem == null && !Env.Headless && Room.Glass != null)
            {
                Vector3 at = Room.Glass.transform.position + Room.Glass.Normal * 10f;
                float y;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out y)) at.y = y;
                totem = MirrorEventTotem.Create(transform, at, Room.Glass.transform.position, record, level);
            }
        }

        /// <summary>How many bodies the first n waves hold.</summary>
        private int SentThrough(int n)
        {
            // With wave sizes 3, 2, 1, SentThrough(2) is 5; an n beyond the waves stops at
            // sent.Count.
            int count = 0;
            for (int i = 0; i < n && i < sent.Count; i++) count += sent[i].Count;
            return count;
        }

        /// <summary>The memory at a place in the sent order.</summary>
        private bool HeldAt(int place, out MirrorTotem.One one)
        {
            one = default(MirrorTotem.One);
            // Walks the waves subtracting their sizes: with sizes 3, 2, 1, place 4 skips 3 and
            // lands on the second body of wave 2; places past the end give false.
            if (place < 0) return false;
            foreach (List<MirrorTotem.One> wave in sent)
            {
                if (place < wave.Count)
                {
                    one = wave[place];
                    return true;
                }
                place -= wave.Count;
            }
            return false;
        }

        /// <summary>Writes the places of the bodies still coming or standing to the record, so a fresh mount can give them back.</summary>
        private void TellBack()
        {
            // Starts with the bodies still in flight, whose places were noted when they were
            // launched.
            List<int> places = new List<int>(coming);
            foreach (Character c in alive)
            {
                if (c != null && c.m_nview != null && c.m_nview.IsValid())
                {
                    // Places are stored as place + 1, so 0 marks a body without a place and is
                    // skipped.
                    int place = c.m_nview.GetZDO().GetInt(PlaceKey, 0);
                    if (place > 0) places.Add(place - 1);
                }
            }
            // Sorting makes the same set always give the same string, so an unchanged set writes
            // nothing.
            places.Sort();
            string told = string.Join(",", places);
            if (told != backTold)
            {
                backTold = told;
                record.SetBack(told);
            }
        }

        /// <summary>Gives back the held bodies the record still names.</summary>
        private int ComeBack()
        {
            // A comma list of places written by TellBack, such as 0,3,4.
            string places = record.Back;
            if (string.IsNullOrEmpty(places)) return 0;
            int count = 0;
            foreach (string part in places.Split(','))
            {
                int place;
                MirrorTotem.One one;
                // Unparsable or out-of-range entries are skipped; each valid one is relaunched
                // with the same stagger as Send and counted as pending.
                if (int.TryParse(part, out place) && HeldAt(place, out one))
                {
                    float after = count++ * (rush ? 0.6f : 0.16f);
                    Coming(after);
                    coming.Add(place);
                    StartCoroutine(Come(one, Landing(), rush && MirrorTotem.IsBoss(one.Prefab), after, place));
                }
            }
            if (count > 0) Plugin.Log?.LogInfo(string.Format("[Mirror] event taken up at wave {0} of {1}: {2} of the held ones come again", stage, waves, count));
            return count;
        }

        private string BarTitle(int dead)
        {
            // The wave shown is the record's stage kept within 1 and waves, and the wave part is
            // left out of a single-wave fight.
            return L.Id("enc.mirror.event.bar", "The totem gives back") + "  " + dead.ToString() + " / " + total.ToString()
                + (waves > 1 ? "   ·   " + string.Format(L.Id("ui.monolith-guard-bar.wave-0-of-1", "wave {0} of {1}"), Mathf.Clamp(record.Stage, 1, waves), waves) : "");
        }

        /// <summary>The totem's event: waves of given-back memories, the strongest last.</summary>
        private void Event(Player pl)
        {
            // Nothing happens until the record is running.
            if (!record.Running) return;
            if (begunAt < 0f)
            {
                begunAt = Time.time;
                // The wake line and bells play only on a fresh event, not on a take-up at a later
                // stage.
                if (record.Stage == 0)
                {
                    Say(L.Id("enc.mirror.event.begin", "The totem wakes. The glass behind you is gone"));
                    MirrorSound.Play(MirrorSound.Wake, Room.Centre, 1f, 1f, 0f);
                    MirrorSound.Play(MirrorSound.WakeBell, Room.Centre, 1f, 1f, 0.7f);
                }
            }
            MirrorBar.Feed(BarTitle(record.Dead), record.Dead, total, waves, false);
            // This client is not the one running the record, so it only follows it: it wins when
            // the record is cleared and announces any stage it has not told yet.
            if (!record.Runs)
            {
                ran = false;
                if (record.Cleared) Won(pl);
                else
                {
                    int were = record.Stage;
                    if (were != told && were > 0)
                    {
                        told = were;
                        TellEvent(were);
                    }
                }
                return;
            }
            // On the first frame of running here, the living bodies are rebuilt from every
            // character this record sent near the room; if none stand in a started fight, the
            // places the record saved are relaunched.
            if (!ran)
            {
                ran = true;
                stage = record.Stage;
                alive.Clear();
                pending = 0;
                sentAt = Time.time;
                restAt = -1f;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c != null && !c.IsDead() && MirrorRules.SentBy(c, record) && Utils.DistanceXZ(c.transform.position, Room.Centre) < MirrorRoom.Radius + 8f) Add(c);
                }
                if (alive.Count == 0 && stage > 0) ComeBack();
            }
            Prune();
            TellBack();
            // Dead is what was sent minus what still stands or flies, kept between the record's
            // count and total so it never goes back; sizes 3, 2, 1 at stage 2 with 1 standing and
            // 1 pending give 5 - 1 - 1 = 3.
            int dead = Mathf.Clamp(SentThrough(stage) - alive.Count - pending, record.Dead, total);
            if (dead != record.Dead && dead != toldDead)
            {
                toldDead = dead;
                record.SetDead(dead);
            }
            // A wave is clear only when nothing stands and nothing is still in flight.
            bool clear = alive.Count == 0 && pending == 0;
            if (stage == 0)
            {
                if (Time.time - begunAt > 2.5f) Send(pl);
            }
            else if (stage < waves)
            {
                // Any body in the room cancels the rest; the first clear frame starts the rest and
                // plays a sound.
                if (!clear) restAt = -1f;
                else if (restAt < 0f)
                {
                    restAt = Time.time + Mathf.Max(0f, Tunables.Of("mirror.event.rest"));
                    MirrorSound.Play(MirrorSound.WaveDown, Room.Centre, 1f, 1f, 0f);
                }
                // The next wave comes when the rest ends, or on a timeout even with bodies still
                // up; under rush the timeout is 4 s plus 0.6 s per body of the last wave, so 10
                // bodies give 10 s.
                if ((restAt >= 0f && Time.time >= restAt) || Time.time - sentAt >= (rush ? 4f + 0.6f * sent[stage - 1].Count : Mathf.Max(5f, Tunables.Of("mirror.event.every")))) Send(pl);
            }
            else if (clear)
            {
                // Once the final wave is clear, the dead count is filled, the reward is given and
                // the record is marked cleared.
                record.SetDead(total);
                Won(pl);
                record.MarkCleared();
            }
        }

        /// <summary>Sends the next wave of the totem.</summary>
        private void Send(Player pl)
        {
            // The stage is raised first, so sent[stage - 1] is the wave to launch.
            stage++;
            restAt = -1f;
            sentAt = Time.time;
            List<MirrorTotem.One> wave = sent[stage - 1];
            int count = 0;
            // Places continue after every body of the earlier waves, so they match what HeldAt
            // reads.
            int first = SentThrough(stage - 1);
            foreach (MirrorTotem.One one in wave)
            {
                int place = first + count;
                float after = count++ * (rush ? 0.6f : 0.16f);
                Coming(after);
                coming.Add(place);
                // Only boss prefabs under rush use the boss flight.
                StartCoroutine(Come(one, Landing(), rush && MirrorTotem.IsBoss(one.Prefab), after, place));
            }
            TellEvent(stage);
            // told is set to the stage so this wave is not announced a second time.
            told = stage;
            record.SetStage(stage);
            List<string> live = new List<string>();
            foreach (Character c in alive)
            {
                if (c != null)
                    live.Add(string.Format("{0} hp {1:0} active {2} dead {3} {4:0} m", c.name, c.GetHealth(), c.gameObject.activeInHierarchy, c.IsDead(), Utils.DistanceXZ(c.transform.position, Room.Centre)));
            }
            Plugin.Log?.LogInfo(string.Format("[Mirror] event: wave {0} of {1}, {2} given back; {3} still live{4}", stage, waves, wave.Count, alive.Count, live.Count > 0 ? ": " + string.Join("; ", live) : ""));
        }

        private IEnumerator ComeReflection(Player pl)
        {
            // The reflection counts as pending during its flight, so the room does not look clear.
            Coming(0f);
            // The reflection lands on the ground 6 m from the room centre, against the glass
            // normal.
            Vector3 to = Room.Glass != null ? Room.Centre + Room.Glass.Normal * -6f : Room.Centre;
            float y;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to, out y)) to.y = y;
            Spat("PoV_MirrorBoss", to, true);
            yield return new WaitForSeconds(2f);
            pending = Mathf.Max(0, pending - 1);
            // After the 2 s flight the reflection is placed without spawn effects, unless the room
            // is being left or there is no player.
            if (Room != null && !Room.Leaving && pl != null) Place("PoV_MirrorBoss", to, pl, true, null, false);
        }

        private IEnumerator Come(MirrorTotem.One one, Vector3 to, bool boss, float after, int place)
        {
            // The stagger delay comes before the flight, so the bodies leave one by one.
            if (after > 0f) yield return new WaitForSeconds(after);
            Spat(one.Prefab, to, boss);
            yield return new WaitForSeconds(boss ? 2f : 1.35f);
            pending = Mathf.Max(0, pending - 1);
            Player pl = Player.m_localPlayer;
            if (Room != null && !Room.Leaving && pl != null)
            {
                // Bodies turn to face the local player, and the stamped place lets TellBack and
                // ComeBack find them; if the room is being left, the place stays in coming until
                // Prune gives up.
                Character c = Place(one.Prefab, to, pl, boss, one, false);
                if (c != null) c.m_nview.GetZDO().Set(PlaceKey, place + 1);
                coming.Remove(place);
            }
        }

        /// <summary>Where a given-back body lands: around the totem, inside the room.</summary>
        private Vector3 Landing()
        {
            Vector3 from = totem != null ? totem.transform.position : Room.Centre;
            // Makes up to 12 random tries on a ring 4 to 12 m around the totem, rejecting points
            // within 5 m of the room's edge; the room centre is the fallback.
            for (int i = 0; i < 12; i++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                float distance = UnityEngine.Random.Range(4f, Due);
                Vector3 at = from + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                if (Utils.DistanceXZ(at, Room.Centre) > MirrorRoom.Radius - 5f) continue;
                float y;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out y)) at.y = y;
                return at;
            }
            return Room.Centre;
        }

        private void Coming(float after)
        {
            // pendingDue only ever moves later: a body launched with a 0.32 s delay at time 100
            // keeps the pending ones counted until 112.32.
            pending++;
            pendingDue = Mathf.Max(pendingDue, Time.time + after + Due);
        }

        private void Spat(string prefab, Vector3 to, bool boss)
        {
            // With a record the flight goes through it; without one it plays only here. A failure
            // is logged once and does not stop the spawn.
            try
            {
                if (record != null) record.Spit(prefab, to, boss);
                else SeeSpit(prefab, to, boss);
            }
            catch (Exception ex)
            {
                LogOnce.Say("[Mirror]", "a body's flight out of the totem: " + ex.Message, true);
            }
        }

        /// <summary>Drops dead bodies and bodies lost out of the room; lets go of bodies that never came.</summary>
        private void Prune()
        {
            // Dead and destroyed bodies go first, and the loop then runs backwards so each removal
            // keeps the remaining indices valid.
            alive.RemoveAll(c => c == null || c.IsDead());
            for (int i = alive.Count - 1; i >= 0; i--)
            {
                Character c = alive[i];
                if (!Lost(c)) continue;
                alive.RemoveAt(i);
                Plugin.Log?.LogInfo(string.Format("[Mirror] a body of the fight is lost and goes: {0} {1:0} m from the centre, at {2:0} m", c.name, Utils.DistanceXZ(c.transform.position, Room.Centre), c.transform.position.y));
                // A lost body always leaves the fight, but only its owner destroys it.
                if (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner()) ZNetScene.instance.Destroy(c.gameObject);
            }
            // Once the grace time has passed, bodies still in flight are given up so the wave can
            // end.
            if (pending > 0 && Time.time > pendingDue)
            {
                Plugin.Log?.LogWarning(string.Format("[Mirror] {0} on their way never came - let go", pending));
                pending = 0;
                coming.Clear();
            }
        }

        private bool Lost(Character c)
        {
            Vector3 at = c.transform.position;
            // A body is lost when it is more than 15 m past the room's edge, or more than 5 m
            // under the ground where it stands.
            if (Utils.DistanceXZ(at, Room.Centre) > MirrorRoom.Radius + 15f) return true;
            float y;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out y) && at.y < y - 5f;
        }

        public void SeeSpit(string prefab, Vector3 to, bool boss)
        {
            // The totem is copied into a local so the callback below sees the same one.
            MirrorEventTotem t = totem;
            if (t != null) t.Spat(boss);
            MirrorEncounter great = record != null && record.Great ? record : null;
            // The starting point comes through a callback that falls back from the totem mouth to
            // the forge mouth, then the glass centre, then 1.5 m above the room centre, and
            // finally the landing point.
            MirrorSink.Play(prefab, to, () => t != null ? t.Mouth
                : great != null ? great.ForgeMouth
                : Room != null && Room.Glass != null ? Room.Glass.Centre
                : Room != null ? Room.Centre + Vector3.up * 1.5f
                : to, boss, null, true, 1f, -1f);
        }

        private void TellEvent(int stage)
        {
            // The final wave has its own line and sound, and wave 1 gets the opening line.
            Say(stage == waves ? L.Id("enc.mirror.event.wave-last", "The totem gives back its strongest")
                : stage == 1 ? L.Id("enc.mirror.event.wave-first", "The totem gives back what it took")
                : L.Id("enc.mirror.event.wave", "More of them pour out of the totem"));
            Vector3 at = totem != null ? totem.transform.position : Room.Centre;
            MirrorSound.Play(stage == waves ? MirrorSound.WaveLast : MirrorSound.Wave, at, 1f, 1f, 0f);
        }

        private void Won(Player pl)
        {
            // cleared makes this run only once, even when both the running branch and the
            // following branch reach it.
            if (cleared) return;
            cleared = true;
            wonAt = Time.time;
            Reward(pl);
            Say(L.Id("enc.mirror.event.cleared", "The totem is empty. The Looking-Glass stands again"));
        }

        /// <summary>Whether the pane is shut.</summary>
        public bool Folded { get { return folded; } }

        /// <summary>Shuts or opens the pane of a mirror without a record.</summary>
        public void Fold(bool shut)
        {
            // A call with the current state does nothing.
            if (shut == folded) return;
            folded = shut;
            // With a record only the flag changes; the pane and its sound move only for a mirror
            // without a record.
            if (record != null || Room == null || Room.Glass == null) return;
            MirrorFloat f = Room.Glass.GetComponent<MirrorFloat>();
            if (f == null) return;
            f.Open = shut ? 0f : 1f;
            MirrorSound.Play(shut ? MirrorSound.Fold : MirrorSound.Unfold, Room.Glass.Centre, 1f, 1f, 0f);
        }

        private void Update()
        {
            // A great record runs a forge instead of waves: while it is closed, creatures are held
            // and the forge bar is fed; once it is cleared, the won bar is fed.
            if (record != null && record.Great)
            {
                if (Room == null || Room.Leaving) return;
                if (record.Closed) { Hold(); record.FeedForge(); return; }
                if (record.Cleared) record.FeedWon();
                return;
            }
            // An altar pane stays shut while its fight is on; any other pane reopens once the
            // reflection that shut it is gone or dead.
            if (AltarMirror) Fold(!cleared && !record.Cleared && Room != null && !Room.Leaving);
            else if (folded && !OfTotem) { if (reflection == null || reflection.IsDead()) Fold(false); }
            // For 3.5 s after a win, the bar shows the totem fight as full and done.
            if (OfTotem && cleared && Time.time - wonAt < 3.5f) MirrorBar.Feed(L.Id("enc.mirror.event.won", "The totem is empty"), total, total, waves, true);
            if (Plain && cleared && barFed)
            {
                // The plain won bar starts timing on the first cleared frame, and only if the bar
                // was shown during the fight.
                if (barWonAt < 0f) barWonAt = Time.time;
                if (Time.time - barWonAt < 3.5f) MirrorBar.Feed(L.Id("enc.mirror.bar.won", "The fog is empty"), 1, 1, waves, true);
            }
            // Past this point the code runs only for an unfinished fight in a room that is not
            // being left, on a client with a local player.
            if (Room == null || Room.Leaving || cleared) return;
            Player pl = Player.m_localPlayer;
            if (pl == null) return;
            Hold();

            if (OfTotem && record != null)
            {
                Event(pl);
                return;
            }

            PlainBar();

            // Another client runs the record, so this one only follows its stage and clear state.
            if (record != null && !record.Runs)
            {
                ran = false;
                if (record.Cleared)
                {
                    cleared = true;
                    Reward(pl);
                    Say(L.Id("enc.mirror.cleared", "The Looking-Glass is still. Walk back out"));
                    return;
                }
                int were = record.Stage;
                if (were != told && were > 0) { told = were; Tell(were); }
                return;
            }

            if (record != null && !ran)
            {
                ran = true;
                stage = record.Stage;
                alive.Clear();
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c != null && !c.IsDead() && MirrorRules.SentBy(c, record) && Utils.DistanceXZ(c.transform.position, Room.Centre) < MirrorRoom.Radius + 8f) Add(c);
                }
                // When no body is found in a started fight, a negative rest means the count was
                // unknown, so the stage steps back and the whole wave is sent again; otherwise
                // rest bodies come back.
                if (alive.Count == 0 && stage > 0)
                {
                    int rest = record.Rest;
                    if (rest < 0) { stage--; back = -1; }
                    else back = rest;
                }
                Plugin.Log?.LogInfo("[Mirror] the fight taken up at wave " + stage + " of " + waves + ": " + alive.Count + " standing, " + back + " to come again");
            }

            Prune();
            TellRest();

            // A wave is due on a timeout even while bodies stand: after 8 s under horde, otherwise
            // after the tunable with a 5 s floor, and never before the first wave or after the
            // last.
            bool due = stage > 0 && stage < waves && waveAt >= 0f && Time.time - waveAt >= (horde ? 8f : Mathf.Max(5f, Tunables.Of("mirror.event.every")));
            // When no wave is due, the next one waits for an empty room and then for wait to run
            // out.
            if ((alive.Count > 0 || pending > 0) && !due) return;
            if (!due)
            {
                wait -= Time.deltaTime;
                if (wait > 0f) return;
            }
            Heightmap.Biome biome = Heightmap.FindBiome(Room.Centre);
            // Bodies owed from a take-up come first: for an altar past its waves that is the
            // reflection, otherwise random creatures from the roster.
            if (back > 0)
            {
                if (AltarMirror && stage > waves) StartCoroutine(ComeReflection(pl));
                else
                {
                    string[] roster = MirrorBlight.Roster(Room) ?? MirrorDwellers.Of(biome);
                    for (int i = 0; i < back; i++) Spawn(roster[UnityEngine.Random.Range(0, roster.Length)], pl, false);
                }
                back = 0;
                waveAt = Time.time;
                Tell(stage);
                told = stage;
                wait = Pause;
                return;
            }
            if (stage < waves)
            {
                stage++;
                back = 0;
                if (OfTotem)
                {
                    foreach (MirrorTotem.One one in sent[stage - 1]) Spawn(one.Prefab, pl, false, one);
                }
                else
                {
                    string[] roster = MirrorBlight.Roster(Room) ?? MirrorDwellers.Of(biome);
                    // Each player inside beyond the first adds two bodies, so wave 2 for three
                    // players is 3 + 4 + 4 = 11, or 6 + 8 + 4 = 18 under horde.
                    int extra = record != null ? Mathf.Max(0, record.InsideCount - 1) : 0;
                    if (stage == 1 && Horde)
                    {
                        horde = true;
                        Horde = false;
                    }
                    for (int i = 0; i < Count(stage) + extra * 2; i++) Spawn(roster[UnityEngine.Random.Range(0, roster.Length)], pl, false);
                    // Plain spawns are placed at once, so the wave size is whatever is pending
                    // plus every living body that is not the reflection, leftovers included.
                    waveSize = pending;
                    foreach (Character c in alive)
                    {
                        if (c != null && !c.IsDead() && !MirrorBoss.IsImage(c)) waveSize++;
                    }
                    if (record != null) record.SetSize(waveSize);
                }
                waveAt = Time.time;
                Tell(stage);
                told = stage;
                if (record != null) record.SetStage(stage);
                wait = Pause;
                return;
            }
            // Totem and altar fights have one stage past the waves for the strongest or the
            // reflection; an altar has 0 waves, so its first step lands here.
            if (stage == waves && (OfTotem || AltarMirror))
            {
                stage++;
                back = 0;
                if (OfTotem) Spawn(last.Prefab, pl, true, last);
                else StartCoroutine(ComeReflection(pl));
                Tell(stage);
                told = stage;
                if (record != null) record.SetStage(stage);
                wait = Pause;
                return;
            }
            // Reached once every wave, and the extra stage where there is one, has been sent and
            // the room is empty with wait run out.
            cleared = true;
            Reward(pl);
            if (record != null) record.MarkCleared();
            Say(L.Id("enc.mirror.cleared", "The Looking-Glass is still. Walk back out"));
        }

        /// <summary>A plain fog fight: a record that is neither a forge, a totem nor an altar mirror.</summary>
        private bool Plain { get { return record != null && !record.Great && !OfTotem && !AltarMirror; } }

        /// <summary>The plain fight's bar: the share of the year done, over all waves.</summary>
        private void PlainBar()
        {
            // Only a plain fight that has waves shows this bar.
            if (!Plain || waves <= 0) return;
            bool runs = record.Runs;
            // The running client uses its own stage and counts, while the others read stage, size
            // and rest from the record.
            int at = Mathf.Clamp(runs ? stage : record.Stage, 0, waves);
            int size, left;
            if (runs)
            {
                size = waveSize > 0 ? waveSize : record.Size;
                left = pending + Mathf.Max(0, back);
                foreach (Character c in alive)
                {
                    if (c != null && !c.IsDead() && !MirrorBoss.IsImage(c)) left++;
                }
            }
            else
            {
                size = record.Size;
                left = record.Rest;
            }
            // An unknown rest counts as the whole wave, and size is at least 1 and at least left,
            // so down is never negative and the division is always defined.
            if (left < 0) left = size;
            size = Mathf.Max(1, size, left);
            int down = at > 0 ? size - left : 0;
            // The share is the finished waves plus the part of the current one: 3 waves, wave 2,
            // size 10 and 4 left give (1 + 0.6) / 3 ≈ 0.53, fed as 533 of 1000.
            float share = at > 0 ? (at - 1 + (float)down / size) / waves : 0f;
            MirrorBar.Feed(L.Id("enc.mirror.bar", "Shapes out of the fog")
                + (at > 0 ? "  " + down.ToString() + " / " + size.ToString() + "   ·   " + string.Format(L.Id("ui.monolith-guard-bar.wave-0-of-1", "wave {0} of {1}"), at, waves) : ""),
                Mathf.RoundToInt(share * 1000f), 1000, waves, false);
            barFed = true;
        }

        /// <summary>Writes how many of the wave are still to beat to the record.</summary>
        private void TellRest()
        {
            // While bodies owed from a take-up are still to come, the record's rest is left
            // unchanged.
            if (record == null || back != 0) return;
            int rest = pending;
            foreach (Character c in alive)
            {
                if (c != null && !c.IsDead() && !MirrorBoss.IsImage(c)) rest++;
            }
            if (rest != restTold)
            {
                restTold = rest;
                record.SetRest(rest);
            }
        }

        /// <summary>Pulls the mirror's own creatures that stray past the room's edge back inside.</summary>
        private void Hold()
        {
            // Runs at most once every 0.25 s.
            if (Room == null || Time.time < holdAt) return;
            holdAt = Time.time + 0.25f;
            MirrorHunt.Tick(Room);
            float edge = MirrorRoom.Radius - 1.5f;
            float inside = MirrorRoom.Radius - 3f;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Only living mirror creatures owned by this client are moved, so each body is
                // moved by its owner alone.
                if (c == null || c is Player || c.IsDead() || !MirrorRules.OfMirror(c) || !c.m_nview.IsOwner()) continue;
                Vector3 off = c.transform.position - Room.Centre;
                off.y = 0f;
                float distance = off.magnitude;
                // Bodies inside the edge are left alone, and so are those more than 30 m past the
                // radius.
                if (distance <= edge || distance > MirrorRoom.Radius + 30f) continue;
                // A stray is set back 3 m inside the edge, along its own direction from the
                // centre.
                Vector3 to = Room.Centre + off / distance * inside;
                to.y = c.transform.position.y;
                float y;
                // The new height is never below the ground there and at most 2 m lower than
                // before: a body at 10 m over ground at 9 goes to 9.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to, out y)) to.y = Mathf.Max(y, to.y - 2f);
                c.transform.position = to;
                Rigidbody body = c.GetComponent<Rigidbody>();
                if (body != null) body.linearVelocity = Vector3.zero;
                Held++;
            }
        }

        private void Tell(int stage)
        {
            Vector3 at = Room != null ? Room.Centre : transform.position;
            // A stage past the waves means the reflection has come.
            if (stage > waves)
            {
                Say(L.Id("enc.mirror.boss", "Your Reflection has found you"));
                MirrorSound.Play(MirrorSound.Boss, at, 1f, 1f, 0f);
                MirrorSound.Play(MirrorSound.BossBreath, Room != null && Room.Glass != null ? Room.Glass.Centre : at, 1f, 1f, 0.9f);
                return;
            }
            Say(stage == 1 ? L.Id("enc.mirror.wave-first", "The shapes in the fog come for you")
                : stage == waves ? L.Id("enc.mirror.wave-last", "The fog empties itself at you")
                : L.Id("enc.mirror.wave", "More of them step out of the fog"));
            float angle = UnityEngine.Random.value * Mathf.PI * 2f;
            // The wave sound plays at a random point 4 m inside the edge.
            MirrorSound.Play(stage == waves ? MirrorSound.WaveLast : MirrorSound.Wave, at + new Vector3(Mathf.Cos(angle), 0.1f, Mathf.Sin(angle)) * (MirrorRoom.Radius - 4f), 1f, 1f, 0f);
        }

        private void Spawn(string id, Player pl, bool boss, MirrorTotem.One? memory = null)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            // If neither the id nor the biome's first dweller resolves to a prefab, nothing is
            // spawned.
            if ((scene.GetPrefab(id) ?? scene.GetPrefab(MirrorDwellers.Of(Heightmap.FindBiome(Room.Centre))[0])) == null) return;
            MirrorDwellers dwellers = Room.Glass != null ? Room.Glass.GetComponent<MirrorDwellers>() : null;
            // A dweller spot chosen from the player's position is used when there is one;
            // otherwise the body appears at a random point 15 m from the centre.
            Vector3? taken = dwellers != null ? dwellers.Take(pl.transform.position) : null;
            Vector3 at;
            if (taken.HasValue) at = taken.Value;
            else
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                at = Room.Centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 15f;
            }
            // The strongest always appears 6 m from the room centre, against the glass normal.
            if (boss) at = Room.Centre + Room.Glass.Normal * -6f;
            float y;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out y)) at.y = y;
            Place(id, at, pl, boss, memory, true);
        }

        private Character Place(string id, Vector3 at, Player pl, bool boss, MirrorTotem.One? memory, bool fx)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            GameObject prefab = scene.GetPrefab(id) ?? scene.GetPrefab(MirrorDwellers.Of(Heightmap.FindBiome(Room.Centre))[0]);
            if (prefab == null) return null;
            Vector3 look = pl.transform.position - at;
            look.y = 0f;
            // The body appears 0.2 m up, turned toward the player on the flat plane; a look vector
            // too short to use keeps the default rotation.
            GameObject go = Instantiate(prefab, at + Vector3.up * 0.2f, look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : Quaternion.identity);
            Character c = go.GetComponent<Character>();
            // A prefab without a Character is removed at once.
            if (c == null)
            {
                Destroy(go);
                return null;
            }
            ZNetView view = c.m_nview;
            if (view == null || !view.IsValid()) return null;
            Mark(c);
            // The record's id is stamped on the body's ZDO.
            if (record != null) view.GetZDO().Set("pt.mirror.by", record.Id);
            Look(Room, go);
            // Shard life and damage go on as multipliers for bodies that are not memories, so Life
            // 50 gives 1.5; memories receive the shard through Restore instead.
            if (Shard != null && !memory.HasValue)
            {
                if (Shard.Life > 0f) view.GetZDO().Set("pt.mirror.hp", 1f + Shard.Life / 100f);
                if (Shard.Damage > 0f) view.GetZDO().Set("pt.mirror.dmg", 1f + Shard.Damage / 100f);
            }
            if (memory.HasValue)
            {
                MirrorMemory.Restore(c, memory.Value, Shard);
                if (boss) go.transform.localScale *= 1.2f;
            }
            else if (MirrorBoss.Is(id))
            {
                MirrorBoss.Strengthen(c, level, Shard);
                if (AltarMirror && record.Stars > 0) c.SetLevel(Mathf.Max(c.GetLevel(), record.Stars + 1));
                // A reflection from a non-altar mirror shuts the pane, and Update opens it again
                // once this reflection is gone.
                if (!AltarMirror) Fold(true);
                reflection = c;
            }
            else
            {
                Lift(c, level, boss);
                if (boss) go.transform.localScale *= 1.2f;
            }
            // Shard elements go on every kind of body.
            if (Shard != null && !Shard.Elements.Empty) ContentRules.Give(c, Shard.Elements);
            EnemyDifficulty.Ensure(c);
            Hunts(c, false);
            if (fx)
            {
                Fx(boss ? "vfx_DraugrSpawn" : "vfx_spawn_small", at);
                if (boss) Fx("sfx_DraugrSpawn", at);
            }
            Add(c);
            return c;
        }

        internal static void Mark(Character c)
        {
            // MobKey and the group together mark the creature as the mirror's.
            c.m_nview.GetZDO().Set(MobKey, 1);
            c.m_group = Group;
        }

        internal static void Look(MirrorRoom room, GameObject go)
        {
            // The blight's look takes precedence, and the other look applies only when the blight
            // does not dress the body.
            if (!MirrorBlight.Dress(room, go) && MirrorLooks.Current > 0) MirrorLooks.Dress(go);
        }

        internal static void Lift(Character c, int level, bool strongest)
        {
            CreatureLevels.Set(c, level, MirrorEncounter.NativeLevel(c), c.IsBoss());
            if (strongest)
            {
                // The strongest gets at least level 3 and skips the star roll.
                c.SetLevel(Mathf.Max(c.GetLevel(), 3));
                return;
            }
            RarityRoll.RollStars(c, 3);
        }

        internal static void Hunts(Character c, bool alert)
        {
            MonsterAI ai = c.GetComponent<MonsterAI>();
            if (ai == null) return;
            ai.SetHuntPlayer(true);
            // Hunting creatures stay out during the day and leave the player's buildings alone.
            ai.m_despawnInDay = false;
            ai.m_attackPlayerObjects = false;
            if (alert) ai.SetAlerted(true);
        }

        public static void Minion(Character c, int level, MirrorRoom room)
        {
            // Brings a creature made outside this class under the fight's rules, at full health
            // and alerted.
            ZNetView view = c != null ? c.m_nview : null;
            if (view == null || !view.IsValid()) return;
            Mark(c);
            Look(room, c.gameObject);
            Lift(c, level, false);
            EnemyDifficulty.Ensure(c);
            c.SetHealth(c.GetMaxHealth());
            Hunts(c, true);
        }

        /// <summary>An altar mirror: only the reflection comes.</summary>
        private bool AltarMirror { get { return record != null && record.BossOnly; } }

        private void Add(Character c)
        {
            alive.Add(c);
            Watch(c);
        }

        private void Watch(Character c)
        {
            // HashSet.Add returns false for a creature already seen, so each one gets a single
            // death handler.
            if (c == null || !watched.Add(c)) return;
            c.m_onDeath += () => Shards(c);
        }

        /// <summary>A kill of the fight drops its loot where the body fell.</summary>
        private void Shards(Character c)
        {
            // Nothing drops for the reflection, a real boss, or a record this client does not run;
            // this == null catches a destroyed component.
            if (this == null || Room == null || c == null || MirrorBoss.Is(c) || CreatureStars.RealBoss(c)
                || (record != null && !record.Runs)) return;
            try
            {
                Vector3 p = c.transform.position;
                // The event id joins the hash of the body's ZDO id, or of its position, with the
                // time to a tenth of a second, and it seeds the loot roll.
                string ev = "mirror-kill:" + ((c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO().m_uid.GetHashCode() : p.GetHashCode()) + ":" + Time.time.ToString("0.0"));
                System.Random r = new System.Random(LootDrops.SeedOf(ev));
                LootDrops.Context c2 = new LootDrops.Context { Source = "mirror", EventId = ev, Pos = p, Level = level, Gate = Player.m_localPlayer,
                    Creature = Utils.GetPrefabName(c.gameObject), Biome = Heightmap.FindBiome(p).ToString() };
                foreach (var item in LootDrops.Materialize(c2, LootDrops.EventRewards("mirror-kill", c2, r), r))
                {
                    ItemDrop.DropItem(item, item.m_stack, p + Vector3.up * 0.8f, Quaternion.identity);
                    ShardsLeft++;
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[Mirror] shards at a kill: " + ex.Message); }
        }

        internal static List<ItemDrop.ItemData> RewardItems(Player pl, long pid, Vector3 centre, double now, int level, bool ofTotem, bool altar)
        {
            // The event key joins the rounded room centre, the network time in whole seconds and
            // the player id, and it seeds the roll.
            string ev = "mirror:" + Mathf.RoundToInt(centre.x).ToString() + ":" + Mathf.RoundToInt(centre.z).ToString() + ":" + now.ToString("0") + ":" + pid.ToString();
            System.Random r = new System.Random(LootDrops.SeedOf(ev));
            LootDrops.Context context = EncounterLoot.Context(pl, ev, centre, level, 0.5f, 0.5f, "dungeon-chest");
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            // A totem fight gets an empty list.
            if (ofTotem) return items;
            items = EncounterLoot.Roll(EncounterLoot.Kind.Mixed, context, 4, r);
            ItemDrop.ItemData coins = EncounterLoot.Coins(level, 1.5f, r);
            // Coins, when rolled, go first in the list.
            if (coins != null) items.Insert(0, coins);
            if (altar)
            {
                MirrorShard.ReflectionRewards(context, items, r);
                items.AddRange(LootDrops.Materialize(context, LootDrops.EventRewards("mirror-perfection", context, r), r));
            }
            return items;
        }

        private void Reward(Player pl)
        {
            // Runs once per win, because each path that calls it sets cleared first.
            Rewards++;
            CellTasks.MirrorBeaten(pl);
            MirrorSound.Play(MirrorSound.Still, Room.Centre, 1f, 1f, 0f);
            List<ItemDrop.ItemData> items = RewardItems(pl, pl.GetPlayerID(), Room.Centre, ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d, level, OfTotem, AltarMirror);
            Vector3 at = Room.Glass != null ? Room.Glass.Centre + Room.Glass.Normal * 2.2f : pl.transform.position;
            float y;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out y)) at.y = y + 0.6f;
            int n = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                // n is raised inside the angle term, so the first item lies at 0° and 0.65 m and
                // the second at 47° and 0.8 m, spreading outward in a spiral.
                Vector3 off = Quaternion.Euler(0f, n++ * 47f, 0f) * Vector3.forward * (0.5f + 0.15f * n);
                ItemDrop.DropItem(item, item.m_stack, at + off, Quaternion.identity);
            }
            Fx("vfx_spawn_large", at);
            Plugin.Log?.LogInfo(string.Format("[Mirror] cleared at level {0}: {1} rewards ({2})", level, items.Count,
                string.Join(", ", items.ConvertAll(it => it != null && it.m_dropPrefab != null ? it.m_dropPrefab.name + (it.m_stack > 1 ? " x" + it.m_stack.ToString() : "") : "?"))));
        }

        /// <summary>The room is left: hands the fight over if others are still inside, else clears away everything of it.</summary>
        public void Left()
        {
            // Something belongs to this room when its saved home lies within 4 m of the room
            // centre.
            bool Here(ZNetView v)
            {
                Vector3 home;
                float radius;
                return v != null && v.IsValid() && MirrorRules.HomeOf(v.GetZDO(), out home, out radius) && Utils.DistanceXZ(home, Room.Centre) < 4f;
            }
            // With other players still inside and the fight not cleared, the fight is handed over
            // and nothing is destroyed.
            if (record != null && record.InsideCount > 1 && !cleared)
            {
                if (Room != null) MirrorRules.HandOver(record, Room.Centre);
                alive.Clear();
                return;
            }
            // Otherwise every living body is claimed and destroyed with a puff, then every mirror
            // creature within 8 m past the edge, then this room's haze and spikes and the nearby
            // ragdolls.
            foreach (Character c in alive)
            {
                if (c != null && !c.IsDead() && c.m_nview != null && c.m_nview.IsValid())
                {
                    Fx("vfx_spawn_small", c.transform.position);
                    c.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
            alive.Clear();
            if (Room != null && ZNetScene.instance != null)
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead() || c is Player || !MirrorRules.OfMirror(c) || Utils.DistanceXZ(c.transform.position, Room.Centre) > MirrorRoom.Radius + 8f) continue;
                    c.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
            if (Room != null && ZNetScene.instance != null)
            {
                // A copy is walked, so destroying haze does not change the list being iterated.
                foreach (MirrorHaze.Haze haze in new List<MirrorHaze.Haze>(MirrorHaze.All))
                {
                    ZNetView view = haze != null ? haze.GetComponent<ZNetView>() : null;
                    if (Here(view))
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(haze.gameObject);
                    }
                }
                foreach (MirrorBoss.Spike spike in FindObjectsByType<MirrorBoss.Spike>(FindObjectsSortMode.None))
                {
                    ZNetView view = spike != null ? spike.GetComponent<ZNetView>() : null;
                    if (Here(view))
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(spike.gameObject);
                    }
                }
            }
            if (Room != null && ZNetScene.instance != null)
            {
                foreach (Ragdoll doll in FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
                {
                    // Networked ragdolls are claimed and destroyed through the scene, and local
                    // ones are destroyed directly.
                    if (doll == null || Utils.DistanceXZ(doll.transform.position, Room.Centre) > MirrorRoom.Radius + 8f) continue;
                    ZNetView view = doll.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(doll.gameObject);
                    }
                    else Destroy(doll.gameObject);
                }
            }
            // A cleared mirror without a record shatters.
            if (cleared && record == null && Room.Glass != null)
            {
                MirrorFloat f = Room.Glass.GetComponent<MirrorFloat>();
                if (f != null) f.Shatter();
            }
        }

        private void OnDestroy()
        {
            MirrorBlight.Leave();
            // While other players are inside, the bodies stay for them.
            if (record != null && record.InsideCount > 1) return;
            foreach (Character c in alive)
            {
                if (c != null && !c.IsDead() && c.m_nview != null && c.m_nview.IsValid() && ZNetScene.instance != null)
                {
                    c.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
        }

        private static void Say(string text)
        {
            // The message shows only on a client with a local player.
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }

        private static void Fx(string prefab, Vector3 at)
        {
            // Effects are local copies of scene prefabs, and an unknown name does nothing.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go != null) Instantiate(go, at, Quaternion.identity);
        }
    }
}
