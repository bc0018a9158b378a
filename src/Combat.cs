/*
 * Reacts to combat events for the local player. Harmony patches on blocking, player updates,
 * deaths and scene teardown feed the shared static state here: a list of open wounds, a table of
 * pending thorns responses, a recent-damage tally and a per-frame stagger set. A successful block
 * or parry runs reflect, ailment, heal and area responses inside a nesting counter, so hits those
 * responses cause do not answer again. Wounds gather damage every frame and pay it out about once
 * a second through a network call. Deaths can set off area bursts from open wounds or from a
 * killing thorns hit.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static class Combat
    {
        /// <summary>
        /// Null whenever there is no current progress, and every method that reads it returns early
        /// on null.
        /// </summary>
        static StatSet S => Progress.Current?.Stats;

        // --- player damage received ---
        static float recentLoss, lossFadeAt;
        /// <summary>
        /// Counted only for successful blocks by the local player; parries count in both totals.
        /// </summary>
        internal static int BlockCount,ParryCount;
        // nesting depth of block responses, so a response's own hits do not answer again
        static int responding;
        public static bool BleedTick;
        /// <summary>
        /// Keeps a running total of damage taken that resets once six seconds pass with no new
        /// damage; a later parry can heal part of it back. For example, 30 at t=0 and 20 at t=4
        /// give 50, and a hit at t=11 starts again from that hit alone.
        /// </summary>
        public static void NotePlayerDamage(float amount)
        {
            if (Time.time > lossFadeAt) recentLoss = 0;
            recentLoss += amount;
            lossFadeAt = Time.time + 6f;
        }

        /// <summary>
        /// True only for the local player's own character, so the patches below ignore other
        /// humanoids.
        /// </summary>
        static bool Local(Character c) => c != null && c == Player.m_localPlayer;

        // the one test every damage system passes before it may touch a player
        public static bool PvpOk(Character target, Character from)
        { return target != null && (!target.IsPlayer() || from == null || from==target || !from.IsPlayer() || target.IsPVPEnabled()); }
        // would Character.Damage() drop this hit at the top, touching nothing on the target?
        public static bool GameWillDrop(Character target, HitData hit)
        { if (target == null || hit == null) return true; if(target.IsDebugFlying()) return true;
          // Only the owning peer applies damage, so a character this client does not own counts as
          // dropped.
          if (target.m_nview == null || !target.m_nview.IsOwner()) return true; if (target.GetHealth() <= 0f || target.IsDead() || target.IsTeleporting() || target.InCutscene()) return true;
          if (hit.m_dodgeable && target.IsDodgeInvincible()) return true;
          Character from = hit.GetAttacker(); if (hit.HaveAttacker() && from == null) return true;
          // A player-against-player hit is dropped when the target has PvP off, unless the hit is
          // flagged to ignore PvP.
          return target.IsPlayer() && !target.IsPVPEnabled() && from != null && from.IsPlayer() && !hit.m_ignorePVP; }

        // a true parry is a timed block, raised within the parry window
        internal static bool IsParry(Humanoid h, HitData hit)
        {
            // A ram is never a parry.
            if (h == null || (hit != null && ShieldOps.IsRam(hit))) return false;
            ItemDrop.ItemData b = h.GetCurrentBlocker();
            // A parry needs a blocker with a timed-block bonus above 1, a block timer that is
            // running (not -1), and a timer still below this humanoid's parry window.
            return b != null && b.m_shared.m_timedBlockBonus > 1f && h.m_blockTimer != -1f
                && h.m_blockTimer < ParryWindow.Seconds(h);
        }
        internal static bool IsShield(ItemDrop.ItemData item)
        { return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield; }
        // still present, networked and living
        internal static bool Alive(Character c)
        { return c != null && c.m_nview != null && c.m_nview.IsValid() && !c.IsDead() && c.GetHealth() > 0f; }

        // a parry's area answer: thorns to hostiles around the player, a stagger around the attacker
        static void ParryBurst(Player p, Character attacker, StatSet s, bool stun, bool thorn)
        {
            // The reach is 4 scaled by increased and multiplied area. For example, AreaPct 0.5
            // with a multiplier of 1 gives 6.
            float a = 4f * (1f + s.Get(Stat.AreaPct)) * s.MulOf(Stat.AreaPct);
            if (thorn)
            {
                float dmg = Thorns.Amount(s);
                // A parry with the thorns node still answers for 5 when the tree grants no thorns
                // amount.
                if (dmg <= 0f) dmg = 5f;
                List<Character> hit=new();
                AreaReach.InRange(p.transform.position, a, hit);
                foreach (Character t in hit)
                {
                    // The attacker is skipped here because it gets the stagger and the usual
                    // thorns response elsewhere.
                    if (t == attacker || !Alive(t) || !HitBuilder.Hostile(p, t)) continue;
                    HitData hd = new() { m_point = t.GetCenterPoint() };
                    Thorns.Fill(hd, dmg, s);
                    hd.SetAttacker(p);
                    t.Damage(hd);
                    ThornVisuals.Launch(p, hd.m_point, Thorns.IsPoison(hd));
                }
                // totems in sight take the thorns too
                if (RarityMods3.Totem.All.Count > 0)
                {
                    List<RarityMods3.Totem> totems=new();
                    RarityMods3.TotemsNear(p.transform.position, a, totems);
                    foreach (RarityMods3.Totem t in totems)
                    {
                        // Sight runs from the player's centre to a point 1.2 above the totem,
                        // moved 0.9 horizontally toward the player. When the two stand almost on
                        // the same spot the sideways offset is dropped.
                        Vector3 sight=p.transform.position-t.transform.position; sight.y=0; bool see=RarityMods3.InSight(p.GetCenterPoint(), t.transform.position+Vector3.up*1.2f + (sight.sqrMagnitude>1e-4f?sight.normalized:Vector3.zero)*0.9f);
                        if (!see) continue;
                        HitData hd = new() { m_dir = (t.transform.position - p.transform.position).normalized };
                        Thorns.Fill(hd, dmg, s);
                        hd.SetAttacker(p);
                        // Visuals play only when the totem strike reports that it landed.
                        if (RarityMods3.StrikeTotem(t, hd)) ThornVisuals.Launch(p, hd.m_point, Thorns.IsPoison(hd));
                    }
                }
            }
            // The stagger part needs both characters, so a missing attacker ends the burst after
            // the thorns.
            if (!stun || attacker == null || p == null) return;
            Vector3 pos = attacker.transform.position;
            List<Character> units = new List<Character>();
            AreaReach.InRange(pos,a,units);
            int frame = Time.frameCount;
            // The set of staggered instances resets when the frame changes. Several parries in one
            // frame therefore share it, and no enemy is staggered twice in that frame.
            if (stunFrame != frame) { stunFrame = frame; stunnedThisFrame.Clear(); }
            foreach (Character t in units)
            {
                // Only living, untamed non-player enemies of the player are staggered, never the
                // player or the parried attacker.
                if (t == p || t == attacker || !Alive(t) || t.IsPlayer() || t.IsTamed() || !BaseAI.IsEnemy(p, t)) continue;
                if (!stunnedThisFrame.Add(t.GetInstanceID())) continue; // already staggered this frame
                // Each enemy is pushed away from the attacker's position, not the player's.
                t.Stagger((t.transform.position - pos).normalized);
                WaveFx.Play(WaveFx.Cue.ParryResponse,t.GetCenterPoint(),Vector3.zero,0.6f);
            }
        }
        /// <summary>
        /// Carries facts read in the Prefix, before the game's block logic changes the hit, to the
        /// Postfix through Harmony's __state.
        /// </summary>
        internal struct BlockState
        { public bool IsShield, IsParry; public float Incoming; public HitData.DamageTypes Mix; }
        /// <summary>
        /// Runs the local player's block responses around the game's block method. The Postfix acts
        /// only when the block succeeded.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        static class Humanoid_BlockAttack
        {
            /// <summary>
            /// The state starts at its default, so the Postfix receives zeros when the blocker is
            /// not the local player.
            /// </summary>
            static void Prefix(Humanoid __instance, HitData hit, out BlockState __state)
            { __state=default;
                if (!Local(__instance)) return;
                ItemDrop.ItemData blocker=__instance.GetCurrentBlocker();
                __state.IsShield=IsShield(blocker);
                __state.IsParry=IsParry(__instance, hit);
                // Damage is summed before the block reduces it. The Postfix compares this with the
                // reduced hit to get the amount prevented.
                __state.Incoming=Thorns.Hurtful(hit);
                // A copy of the damage mix, so reflect damage can keep the attacker's damage types
                // later.
                __state.Mix=hit.m_damage.Clone();
            }
            static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result, BlockState __state)
            {
                if (!__result || !Local(__instance)) return;
                StatSet s=S;
                if (s == null) return;
                Player p=Player.m_localPlayer;
                // Nesting is read before the increment. The outermost response sees zero, and any
                // block caused by a response's own hits sees a value above zero.
                bool nested=responding>0;
                bool oldBlocking=Conditions.NowBlocking, oldParrying=Conditions.NowParrying;
                // Stat reads during the response are judged as if blocking, and as parrying only
                // on a true parry. The finally block restores the previous flags.
                Conditions.NowBlocking=true; Conditions.NowParrying=__state.IsParry;
                responding++;
                try
                {
                Events.Mark(Trigger.Block);
                // a ram is not an attack, so it is not defended against here
                if (!nested && !ShieldOps.IsRam(hit)) RavensVeil.Defended(__state.IsParry?Trigger.Parry:Trigger.Block, hit,
                   __state.Incoming-Thorns.Hurtful(hit));
                BlockCount++;
                if (__state.IsParry) { ParryCount++; Events.Mark(Trigger.Parry); ChargedAttacks.Grant(Trigger.Parry, Subjects.None); Tokens.Parried(); }
                // a shield parry readies a riposte on the attacker
                if (__state.IsParry && __state.IsShield && !nested) EnchantZero.ReadyRiposte(p, attacker);
                // parried damage builds ailments on the attacker
                if (__state.IsParry && !nested && Combat.Alive(attacker))
                    Thorns.ParryAilments(attacker,__state.Incoming,s,p);
                // the pending thorns response learns of this block
                Thorns.RecordBlock(hit,__result,__state.IsShield,__state.IsParry,s);
                // Reflect is the ReflectPct share of the pre-block damage, and nested responses
                // reflect nothing. For example, 0.25 of 80 incoming sends 20 back.
                float onBlock=nested ? 0 : s.Get(Stat.ReflectPct)*__state.Incoming;
                if(onBlock>0 && Alive(attacker))
                {
                    HitData hd=new() { m_point=attacker.GetCenterPoint() };
                    hd.m_damage.m_blunt=onBlock;
                    hd.SetAttacker(p);
                    Thorns.Mark(hd);
                    if(s.Has(Stat.MasteryReflect1))
                    {
                        float amount=__state.Mix.GetTotalDamage();
                        if(amount>0f)
                        {
                            // With the mastery, reflect takes the attacker's own damage mix
                            // without chop and pickaxe. It is scaled by onBlock over the mix
                            // total, so slash 60 plus blunt 40 with onBlock 20 becomes slash 12
                            // and blunt 8.
                            hd.m_damage=__state.Mix; hd.m_damage.m_chop=hd.m_damage.m_pickaxe=0f;
                            hd.m_damage.Modify(onBlock/amount);
                        }
                        CriticalHits.NoCrit(hd);
                        // The mastery reflect is also kept from critting and tagged with a hit
                        // flag before it lands.
                        HitFlags.Set(hd,8);
                    }
                    attacker.Damage(hd);
                }
                // a block is an event its nodes can be tuned to fire at
                EventGains.Fire(Trigger.Block,s);
                Auras.Blocked(p);
                // Everything below this line runs only for parries.
                if(!__state.IsParry) return;
                EventGains.Fire(Trigger.Parry,s);
                Cleanse.OnParry(p,s);
                float recover=s.Get(Stat.ParryRecoverPct);
                // Heals the set share of damage taken in the last few seconds, then zeroes the
                // tally so the same loss is not healed twice. For example, 50 lost at 0.4 heals
                // 20.
                if(recover>0 && recentLoss>0) { p.Heal(recentLoss*recover,true); recentLoss=0; }
                bool stun=s.Has(Stat.ParryStunArea), thorn=s.Has(Stat.ParryThorns);
                // The area burst runs only in the outermost response, so a burst's own hits cannot
                // set off another burst.
                if ((stun || thorn) && !nested) ParryBurst(p, attacker, s, stun, thorn);
                }
                catch(System.Exception ex) { Guard.Report("parry: block response",ex); }
                finally { responding--; Conditions.NowBlocking=oldBlocking; Conditions.NowParrying=oldParrying; }
            }
        }

        /// <summary>
        /// Gives zero without stats or a local player. Otherwise it adds the series bonus only when
        /// the blow has a target.
        /// </summary>
        public static float OutgoingBonus(Character target,HitData hit)
        {
            StatSet s=S;
            Player p=Player.m_localPlayer;
            if(s==null || p==null) return 0;
            float b=0;
            if(target!=null) b+=Series.OnHit(hit);
            return b;
        }

        /// <summary>
        /// Adds the flat part of DamagePct only to blows with a target whose attack id from
        /// CriticalHits is nonzero.
        /// </summary>
        public static float OutgoingFlat(Character target,HitData hit)
        {
            StatSet s=S;
            Player p=Player.m_localPlayer;
            if(s==null || p==null) return 0;
            float f=0;
            if(target!=null && CriticalHits.AttackOf(hit)!=0) f+=s.Flat(Stat.DamagePct,Subjects.None);
            return f;
        }
        
        /// <summary>
        /// A wound still open on this character, across every attacker, as the damage it will still take.
        /// Zero when nothing is wounded.
        /// </summary>
        public static float BleedLeft(Character c)
        { float a=0; foreach(Wound w in wounds) if(w.C==c && w.Left>0) a+=w.Remaining; return a; }

        // ---------- blood from a bleed ----------
        // Valheim's own blood splash, scaled and split into several bursts dropped around the
        // body, so it reads as a leak rather than one sphere. Skipped when the effect is missing.
        static GameObject bloodFx;
        /// <summary>
        /// Records that the lookup already ran, so a missing effect is searched for only once and
        /// not every time blood is spilled.
        /// </summary>
        static bool bloodLooked;

        /// <summary>
        /// Valheim's blood hit effect, looked up once.
        /// </summary>
        static GameObject Blood()
        { if(bloodFx!=null || bloodLooked) return bloodFx; bloodLooked=true;
          // Tries the scene's prefab table first, then falls back to scanning every loaded
          // GameObject for the same name.
          ZNetScene scene=ZNetScene.instance; if(scene!=null) bloodFx=scene.GetPrefab("vfx_BloodHit");
          if(bloodFx==null) foreach(GameObject g in Resources.FindObjectsOfTypeAll<GameObject>())
              if(g!=null && g.name=="vfx_BloodHit") { bloodFx=g; break; }
          return bloodFx; }

        /// <summary>
        /// Each requested burst spawns this many effects, so Spill(c,3) places 6.
        /// </summary>
        public const int BleedBursts=2;
        public const float BleedSpread=0.55f;
        public const float BleedSize=1.4f;
        public const float BleedBurstRadius=4f;
        /// <summary>
        /// Spawns the blood effects near the character's centre, scaled up and destroyed after six
        /// seconds. Nothing is drawn on headless runs or when the effect was not found.
        /// </summary>
        static void Spill(Character c,int bursts)
        {
            if(Env.Headless) return;
            GameObject fx=Blood(); if(fx==null || c==null) return;
            Vector3 p=c.GetCenterPoint();
            for(int i=0;i<bursts*BleedBursts;i++)
            {
                Vector3 o=UnityEngine.Random.onUnitSphere; o.y=Mathf.Abs(o.y)*0.6f+0.2f;     // a random direction biased upward, so the blood splashes up and around
                GameObject g=Fx.Local(fx,p+UnityEngine.Random.insideUnitSphere*BleedSpread,Quaternion.LookRotation(o));
                if(g == null) continue;
                g.transform.localScale*=BleedSize;
                Object.Destroy(g,6f);
            }
        }

        /// <summary>
        /// Every character a wound is still open on, whoever opened it.
        /// </summary>
        public static void Wounded(HashSet<Character> into)
        {
            // Only wounds with time left count. Wounds that ran out but have not yet been swept by
            // the tick are ignored.
            foreach(Wound w in wounds) if(w.C!=null && w.Left>0) into.Add(w.C);
        }

        /// <summary>
        /// Whether anyone's wound is still open on this character.
        /// </summary>
        public static bool Bleeding(Character target)
        {
            if (target==null) return false;
            foreach (Wound w in wounds) if (w.C==target && w.Left>0) return true;
            return false;
        }

        /// <summary>
        /// Takes every remaining point of this attacker's wounds on this character and removes them.
        /// </summary>
        public static float ConsumeWounds(Character target, Player from)
        {
            if (target == null) return 0;
            // A missing attacker is keyed as id 0, so only wounds opened without a player match
            // it.
            long attacker = from != null ? from.GetPlayerID() : 0L;
            float spent = 0;
            // Walks backward so RemoveAt does not skip the entry that moves into the freed slot.
            for (int i = wounds.Count - 1; i >= 0; i--)
            {
                if (wounds[i].C != target) continue;
                if (wounds[i].FromId != attacker) continue;
                // Wounds with no time left are left in place for the tick to sweep. Their owed
                // damage is not counted here.
                if (wounds[i].Left <= 0) continue;

                // Remaining covers the rest of the wound and the damage owed but not yet paid, so
                // nothing opened is lost when the wound is consumed.
                spent += wounds[i].Remaining;
                wounds.RemoveAt(i);
            }
            return spent;
        }

        // drop a character's open wounds without paying them out
        public static void CloseWound(Character target)
        { if (target == null) return;
          // Removes wounds from every attacker on this target, and none of their remaining damage
          // is dealt.
          for (int i=wounds.Count-1;i>=0;i--) if (wounds[i].C==target) wounds.RemoveAt(i) ;
          // Refreshes the player's own tile so it stops showing a wound that no longer exists.
          if (target==Player.m_localPlayer) ShowOwnBleed(); }

        /// <summary>
        /// Shared by every character. The Wounded helper keeps at most one entry per target and
        /// attacker id, and the backward loops remove entries from it while iterating.
        /// </summary>
        static readonly List<Wound> wounds=new List<Wound>();
        /// <summary>
        /// Shows the local player's bleed as a status tile: the longest wound as the bar, the
        /// damage still to come as the number.
        /// </summary>
        static void ShowOwnBleed()
        {
            Player p=Player.m_localPlayer; if(p==null) return;
            float longest=0; float left=0; foreach(Wound w in wounds) if (w.C==p && w.Left>0)
                { longest=Mathf.Max(longest,w.Left); left+=w.Remaining; }          // the bar length stays the longest wound; the number is everything still owed
            // The tile is hidden only when one was shown, so the status call is not made every
            // time with nothing to hide.
            if(longest<=0 || p.IsDead())
            { if(ownBleedShown) { TimedStatus.Hide("Bleeding"); ownBleedShown=false; } return; }
            TimedStatus.Show("Bleeding","Bleeding",
                "A wound loses health every second until it closes. The number is the damage still to come.",
                "v2:bleed",longest,true,
                Mathf.CeilToInt(left).ToString(CultureInfo.InvariantCulture));
            ownBleedShown=true;
        }
        static bool ownBleedShown;

        public static float WoundLeft(Character target)
        { return BleedLeft(target); }

        /// <summary>
        /// Adds a bleed of the given depth to the character, refreshing it if the same attacker already
        /// has a wound open on it.
        /// </summary>
        public static void GiveWound(Character target, float left, Player from = null)
        {
            // Zero or negative depth does nothing.
            if (target == null || left<=0) return;
            float base_ = DamagingAilments.BaseSeconds(Subject.Bleeding);
            // Spreads the given total over the bleed's base duration. For example, a depth of 30
            // over 5 base seconds gives 6 per second for 5 seconds.
            Wounded(target, from, left/base_, base_);
        }

        /// <summary>
        /// Opens a wound from a blow's physical damage, only where PvpOk allows it.
        /// </summary>
        public static void OpenWound(Character target, float physical, Player from)
        {
            // The PvP test runs first, so a player with PvP off is never wounded by another
            // player.
            if (target == null || physical <= 0f || !PvpOk(target, from)) return;
            DamagingAilments.Prepare(Subject.Bleeding, target, from, physical, Ailments.Hit, out float dps, out float seconds);
            // The duration is passed through the target's wound-duration adjustment before the
            // weapon factor is applied.
            seconds = AilmentOps.WoundSeconds(target, seconds);
            // the local player's melee weapon scales its bleed duration
            if (from != null && from == Player.m_localPlayer && Ailments.Hit != null && !Ailments.Hit.m_ranged)
                seconds *= PassiveTree.Loot.ItemBaseRolls.BleedSecondsFactor(from.GetCurrentWeapon(), DamagingAilments.BaseSeconds(Subject.Bleeding));
            if (dps <= 0f || seconds <= 0f) return;
            // Bleed events fire only when a wound was opened or refreshed, not when a weaker bleed
            // was turned away.
            if (Wounded(target, from, dps, seconds))
            { EventNet.Mark(from, Trigger.Bleed, true);
              EventNet.Mark(from, Trigger.DotApplied); }
        }

        /// <summary>
        /// Opens or refreshes the single wound for this target and attacker id, and returns whether
        /// anything changed.
        /// </summary>
        static bool Wounded(Character target, Player from, float dps, float seconds)
        {
            long id = from != null ? from.GetPlayerID() : 0L;
            foreach (Wound w in wounds)
            {
                if (w.C != target || w.FromId != id) continue;
                if (dps < w.Dps) return false;              // an open wound is never shortened by a weaker bleed
                // An equal or stronger bleed replaces the rate and restarts the duration. Owed
                // damage and the payout timer carry over.
                w.Dps = dps; w.Left = seconds; w.From = from;
                Spill(target, 2);
                if (target == Player.m_localPlayer) ShowOwnBleed();
                return true;
            }
            // The first payout is due one second after opening, and Last starts now so the first
            // frame's dt is small.
            wounds.Add(new Wound { C = target, Left = seconds, Dps = dps, Next = Time.time + 1f, Last=Time.time, From = from, FromId = id });
            Spill(target, 3);
            if (target == Player.m_localPlayer) ShowOwnBleed();
            return true;
        }

        // ticks wounds where nobody is at a local character, such as a dedicated host
        public static void HostTick()
        { if (Player.m_localPlayer != null || wounds.Count==0) return; Bleed(); }

        // the local player's own Update ticks every wound
        [HarmonyPatch(typeof(Player), "Update")]
        static class Player_Update_Bleed
        { static void Postfix(Player __instance)
            { if (__instance == null || __instance != Player.m_localPlayer) return; Bleed(); } }

        /// <summary>
        /// Runs once per frame over every wound. It accrues damage continuously, pays it once a
        /// second, and sweeps dead or expired wounds.
        /// </summary>
        static void Bleed()
        {
            // nothing open: only clear a tile left showing
            if (wounds.Count==0)
            {
                if (ownBleedShown) ShowOwnBleed();
                return;
            }
            Player local = Player.m_localPlayer;
            bool changed = false;
            for (int i = wounds.Count - 1; i >= 0; i--)
            {
                Wound w = wounds[i];
                // A wound on the local player is drawn on the status tile, so the tile is refreshed
                // only when one of those actually changes rather than on every tick.
                if (w.C == null || w.C.IsDead() || w.Left <= 0 || !PvpOk(w.C, w.From))
                {
                    // A swept wound on the local player shrinks the tile, so it is marked for a
                    // refresh.
                    if (w.C == local) changed = true;
                    wounds.RemoveAt(i);
                    continue;
                }
                // The time since this wound's last tick, which lets each wound accrue by its own
                // elapsed time.
                float dt=Time.time-w.Last; w.Last=Time.time;
                // moving: the character's reported velocity, or a position step since the last tick
                Vector3 here=w.C.transform.position;
                // A speed above 0.2, either reported or measured from the position change since
                // the last tick, counts as moving. For example, a 0.5 step over 1 second exceeds
                // 0.04 times 1.
                bool hit=w.C.GetVelocity().sqrMagnitude>0.04f || (w.HasPos && dt>1e-4f && (here-w.Pos).sqrMagnitude>0.04f*dt*dt);
                w.Pos=here; w.HasPos=true;
                // while the target moves, the bleeding player's bonuses against moving targets apply
                float dps=w.Dps;
                if(hit)
                {
                    // The bleeder's multiplier against moving targets.
                    float more=1f+ElementalBonuses.ReadMore(w.From,Stat.AilmentDamagePct,Subject.Bleeding,Subject.VsMoving);
                    // The bleed-specific moving increase is divided by that multiplier, so the
                    // multiplier is applied only once in the product below.
                    float perSlot=ElementalBonuses.Read(w.From,Stat.AilmentDamagePct,Subject.Bleeding,Subject.VsMoving)/Mathf.Max(1e-4f,more);
                    // For example, rate 10, flat 2, general moving increase 0.2, bleed moving read
                    // 0.3 and more 0.5 give more 1.5 and perSlot 0.2, so (10+2)×1.4×1.5 = 25.2 per
                    // second.
                    dps=(w.Dps+Mathf.Max(0,ElementalBonuses.ReadFlat(w.From,Stat.AilmentDamagePct,Subject.VsMoving)))
                        *Mathf.Max(0f,1f+ElementalBonuses.Read(w.From,Stat.AilmentDamagePct,Subject.VsMoving)+perSlot)
                        *Mathf.Max(0f,more);
                }
                // bleeding while moving does not run the wound's clock down
                bool clock=hit && ElementalBonuses.Read(w.From,Stat.BleedWhileMoving)>0;
                // While the clock is paused, the full frame is charged. Otherwise the charge is
                // cut to the time left, so a wound ending mid-frame is not overcharged.
                float moved=clock ? dt : Mathf.Min(dt,w.Left);
                if(moved>0) w.Owed+=dps*moved;
                if(!clock) w.Left-=dt;
                // Pays once each second, or at once when the wound has just run out, so the last
                // fraction is not held back.
                if(Time.time<w.Next && w.Left>0) continue;
                w.Next=Time.time+1f;
                float owed=w.Owed; w.Owed=0;
                // Tiny sums are not sent as a hit. They were already taken out of Owed above.
                if(owed<=.001f) continue;
                // The whole second's accrued damage lands as one networked bleed hit from the
                // wound's attacker.
                DamageNet.BleedTick(w.C,owed,w.From);
                Spill(w.C,2);
                if (w.C == local) changed = true;       // this tick just spent some of what is left
            }
            if (changed) ShowOwnBleed();
        }
        /// <summary>
        /// One open bleed of one attacker on one character: the rate per second, seconds left,
        /// damage accrued but not yet paid, the next payout time, the last tick time and the last
        /// position for the moving test.
        /// </summary>
        class Wound
        {
            public Character C; public float Left, Dps, Owed, Next, Last; public Vector3 Pos; public bool HasPos; public Player From; public long FromId;
            // everything still to come: the rest of the wound plus what is owed
            public float Remaining { get { return Dps*Mathf.Max(0f,Left)+Owed; } }
        }

        // ---------- burst on a bleeding target's death ----------
        [HarmonyPatch(typeof(Character), "OnDeath")]
        static class Character_OnDeath_BleedBurst
        {
            /// <summary>
            /// Runs before the game's death handling, while the wounds on the dying character are
            /// still open.
            /// </summary>
            static void Prefix(Character __instance)
            {
                try
                {
                    if (__instance == null || __instance.IsPlayer()) return;
                    // the strongest open wound whose source carries a bleed burst
                    Wound src = null;
                    // Picks the strongest open wound by rate among those whose attacker has the
                    // bleed-burst stat. That attacker's stats then decide the burst.
                    foreach (Wound w in wounds) if (w.C==__instance && w.Left>0 && w.From!=null && ElementalBonuses.Read(w.From,Stat.BleedBurstPct)>0 && (src==null || w.Dps>src.Dps)) src=w;
                    if (src == null) return;
                    float frac = ElementalBonuses.Read(src.From,Stat.BleedBurstPct); if (frac<=0f) return;
                    // The burst is everything still to come from all wounds on the body, from any
                    // attacker, times the burst share and the attacker's damage scale. For
                    // example, 40 left, 0.5 share and scale 1.2 give 24.
                    float open=BleedLeft(__instance)*frac*BurstScale(src.From);
                    // Setting the time left to zero lets the next tick sweep these wounds, so they
                    // pay nothing after death.
                    foreach (Wound w in wounds) if (w.C==__instance) w.Left=0f;     // paid or not, the body is gone and the wound with it
                    if (open<=0f) return;
                    // The tuned radius grows with the bleeder's area increase, with a floor of 0.1
                    // times the base so a large negative increase does not shrink it to nothing.
                    float radius = Tunables.Of("bleed.burst-radius") * Mathf.Max(0.1f,1f+ElementalBonuses.Read(src.From,Stat.AreaPct));
                    Vector3 center = __instance.GetCenterPoint();
                    Spill(__instance,8);
                    List<Character> units=new();
                    AreaReach.InRange(__instance.transform.position,radius,units);
                    foreach (Character t in units)
                    {
                        // Only living, untamed non-player enemies of the bleeder are hit, never
                        // the dying character itself.
                        if (t == null || t == __instance || t.IsPlayer() || t.IsDead() || t.IsTamed() || !BaseAI.IsEnemy(src.From, t)) continue;
                        HitData hd = new();
                        hd.m_damage.m_slash = open;     // the burst lands as slash
                        hd.m_point = t.GetCenterPoint();
                        hd.m_dir = (hd.m_point - center).normalized;
                        hd.SetAttacker(src.From);
                        // The burst hit is tagged as an echo so echo checks can recognise it.
                        Echo.Mark(hd);
                        t.Damage(hd);
                        Spill(t,1);
                    }
                }
                catch(System.Exception ex) { Guard.Report("death: Character_OnDeath_BleedBurst",ex); }
            }
            // the burst scales with the bleeding player's own damage increases
            static float BurstScale(Player p)
            {
                // The local player's scale comes from its own stat set: general, area-slotted and
                // slash increases. Other players are read through the shared bonus lookups.
                if(p==Player.m_localPlayer)
                {
                    StatSet s=Progress.Current?.Stats;
                    if(s!=null) return Mathf.Max(0f,1f+s.Get(Stat.DamagePct)+s.Get(Stat.DamagePct,Subjects.Of(Subject.Area).Slotted())+DamageModel.TypeIncrease(s,DmgType.Slash));
                }
                // Never below zero, so a large reduction leaves a burst of nothing rather than
                // healing.
                return Mathf.Max(0f,1f+ElementalBonuses.Read(p,Stat.DamagePct)+ElementalBonuses.Read(p,Stat.DamagePct,Subject.Area)+ElementalBonuses.Read(p,Stat.DamagePct,Subject.Physical));
            }
        }

        // ---------- thorns ----------
        public static class Thorns
        {
            /// <summary>
            /// Thorns land in full within 3 of the defender and fade to nothing at 8, measured to
            /// the attacker's edge.
            /// </summary>
            public const float FullRange=3f, ZeroRange=8f;
            /// <summary>
            /// These values are written into m_skillLevel on thorns hits so the hits can be
            /// recognised later. They are chosen not to match an ordinary skill level.
            /// </summary>
            const float PhysicalMarker=-314159.25f, PoisonMarker=-314160.25f;
            /// <summary>
            /// Holds the thorns response for each incoming hit until it completes. The table keys
            /// weakly on the hit, so an abandoned entry goes away with its hit.
            /// </summary>
            static readonly ConditionalWeakTable<HitData,Response> pending=new();
            // the ailments a parry can build on its attacker
            static readonly (Subject,AilmentGauges.Kind)[] ParryKinds=
            {
                (Subject.Chill,AilmentGauges.Kind.Chill), (Subject.Burning,AilmentGauges.Kind.Ignite),
                (Subject.Shock,AilmentGauges.Kind.Shock), (Subject.Poisoning,AilmentGauges.Kind.Poison),
                (Subject.Bleeding,AilmentGauges.Kind.Bleed),
            };
            /// <summary>
            /// A failed block leaves the response at 1. A success takes the larger of the
            /// shield-block share and the parry share where the tree grants those nodes, and 1
            /// otherwise.
            /// </summary>
            internal static float ResponseMultiplier(bool success,bool shield,bool parry,StatSet s)
            {
                if(!success) return 1;
                float block=shield && s.Has(Stat.ShieldBlockThorns) ? Tunables.Of("thorns.block.share") : 1f;
                float ripost=parry && s.Has(Stat.ParryDoubleThorns) ? Tunables.Of("thorns.riposte.share") : 1f;
                return Mathf.Max(block,ripost);
            }
            internal static bool Pending(HitData hit)
            { return hit!=null && pending.TryGetValue(hit,out _); }
            internal static Response Begin(HitData hit,Character defender,Character attacker,StatSet s,float damage)
            {
                // Stores the stats and raw damage at the moment the hit arrives. Block results and
                // the mirror amount are added later.
                Response r=new(defender,attacker,s,damage);
                // melee blows mirror part of their damage back
                if(s!=null && !hit.m_ranged)
                    r.Mirror=s.Get(Stat.ReflectPct,Subjects.Of(Subject.Melee).Require(Subject.Melee,Subject.None))*Hurtful(hit);
                // Any older response for the same hit is removed first, because adding an existing
                // key to this table throws.
                pending.Remove(hit); pending.Add(hit,r);
                return r;
            }
            // marks the pending response as blocked or parried
            internal static void RecordBlock(HitData hit,bool success,bool shield,bool parry,StatSet s)
            { if(hit!=null && pending.TryGetValue(hit,out Response r)){ r.Multiplier=Mathf.Max(r.Multiplier,ResponseMultiplier(success,shield,parry,s)); if(success) r.Blocked=true; if(success&&parry)r.Parry=true; } }
            internal static Response Take(HitData hit)
            { if(hit==null||!pending.TryGetValue(hit,out Response r))return null; pending.Remove(hit); return r; }
            internal static void Complete(HitData hit,Response expected)
            {
                if(expected==null) return;
                Response r=null;
                if(hit!=null && pending.TryGetValue(hit,out Response current) && current==expected) r=Take(hit);
                // Acts only when the stored response is the one the caller began. A newer Begin on
                // the same hit replaces it and makes this call do nothing.
                if(r!=expected || !Alive(r.Attacker) || r.Defender==null) return;
                float fading=Falloff(r.Defender,r.Attacker);
                if(fading<=0f) return;      // too far away to answer
                if(r.Mirror>0)
                {
                    HitData mirror=new() { m_point=r.Attacker.GetCenterPoint() };
                    mirror.m_damage.m_blunt=r.Mirror;
                    mirror.SetAttacker(r.Defender);
                    Mark(mirror);
                    r.Attacker.Damage(mirror);
                    // If the mirror killed the attacker, no thorns follow.
                    if(!Alive(r.Attacker)) return;
                }
                bool oldBlocking = Conditions.NowBlocking, oldParrying=Conditions.NowParrying;
                // judged with the original block's own condition set
                if(r.Blocked){ Conditions.NowBlocking=true; Conditions.NowParrying=r.Parry; }
                try
                {
                // A blocked response gets at least the player's own thorns, plus the parry
                // addition on a parry.
                float baseDamage=WindowBase(r.Stats,r.BaseDamage,r.Blocked,r.Parry);
                if(r.Stats!=null)
                {
                    Subjects thorn=TargetSubjects.Of(r.Attacker).Slotted();
                    // Scales by the thorns increases and multipliers that apply against this
                    // attacker's kind of target.
                    baseDamage *= Mathf.Max(0f,1f+r.Stats.Alt(Stat.Thorns,Form.Inc,thorn))
                        * r.Stats.MulOf(Stat.Thorns,thorn);
                }
                // nothing to send
                if(baseDamage*r.Multiplier<=0f) return;
                HitData hd=new();
                Fill(hd,baseDamage*r.Multiplier,r.Stats);
                // Distance fading applies to the converted damage after Fill, so it scales every
                // damage type alike.
                hd.m_damage.Modify(fading);
                hd.m_point=r.Attacker.GetCenterPoint();
                hd.SetAttacker(r.Defender);
                // A parry's thorns effect is drawn at blood-burst size. The finally block resets
                // it, so later thorns hits draw at normal size even if Damage throws.
                ThornFx.Next=r.Parry ? BleedSize : 1f;
                try { r.Attacker.Damage(hd); }
                finally { ThornFx.Next=1f; }
                ThornVisuals.Launch(r.Defender,hd.m_point,IsPoison(hd));
                }
                finally { Conditions.NowBlocking=oldBlocking; Conditions.NowParrying=oldParrying; }
            }
            // parried damage builds each ailment the tree shares into it
            internal static void ParryAilments(Character attacker,float parried,StatSet s,Player p)
            {
                if(parried <= 0 || s == null) return;
                foreach((Subject subject,AilmentGauges.Kind kind) in ParryKinds)
                {
                    // Only shares granted for this ailment as a parry response count, because both
                    // subjects are required.
                    float share=s.Get(Stat.FromDamageShare,Subjects.Of(subject,Subject.ParryResponse).Require(subject,Subject.ParryResponse));
                    if(share <= 0) continue;
                    float pct=s.Get(Stat.AilmentBuildPct)+s.Get(Stat.AilmentBuildPct,Subjects.Of(subject).Slotted());
                    // Each gauge builds by the parried damage times its share, boosted by general
                    // and ailment-specific build increases. For example, 100 parried at a 0.2
                    // share puts 20 into that gauge.
                    AilmentGauges.Put(attacker,kind,parried*share,pct,p);
                }
            }
            // the base of a thorns answer: at least the player's own thorns on a block, and on a
            // parry the parry-response thorns added and scaled on top
            internal static float WindowBase(StatSet s,float before,bool blocked,bool parry)
            {
                // For example, with a pre-block base of 10 and thorns of 15, a block raises the
                // base to 15. A parry adding flat 5 with increase 0.5 and multiplier 1 then gives
                // (15+5)×1.5 = 30.
                float b=blocked&&s!=null ? Mathf.Max(before,Amount(s)) : before;
                if(parry && s!=null)
                {
                    Subjects thorn=Subjects.Of(Subject.ParryResponse).Slotted();
                    // Reads the flat figure by total or by its flat form, depending on which form
                    // the stat natively has.
                    float f=Attrs.NativeForm(Stat.Thorns)==Form.Flat?s.Total(Stat.Thorns,thorn):s.Alt(Stat.Thorns,Form.Flat,thorn);
                    b=(b+Mathf.Max(0,f))
                        * Mathf.Max(0,1f+s.Alt(Stat.Thorns,Form.Inc,thorn))
                        * s.MulOf(Stat.Thorns,thorn);
                }
                return b;
            }
            // the same figure read under a block (and, if asked, a parry)
            public static float WindowBase(StatSet s,bool parry)
            {
                // Sets the block and parry flags only for this read, and restores them in finally
                // even if the read throws.
                bool oldBlocking=Conditions.NowBlocking,oldParrying=Conditions.NowParrying;
                Conditions.NowBlocking=true; Conditions.NowParrying=parry;
                try { return WindowBase(s,Amount(s),true,parry); }
                finally { Conditions.NowBlocking=oldBlocking; Conditions.NowParrying=oldParrying; }
            }
            public static float Falloff(Character self,Character enemy)
            {
                // A missing character gives full strength, not zero.
                if(self==null||enemy==null) return 1f;
                Vector3 chord=enemy.transform.position-self.transform.position; chord.y=0;
                float d=Mathf.Max(0f,chord.magnitude-enemy.GetRadius());
                // For example, an attacker 5.5 past its own radius is halfway from 3 to 8, so the
                // thorns land at 0.5.
                return 1f-Mathf.InverseLerp(FullRange,ZeroRange,d);
            }
            public static float Hurtful(HitData hit)
            {
                if(hit==null) return 0;
                HitData.DamageTypes t=hit.m_damage;
                // Sums the nine combat types and leaves out chop and pickaxe, so tool damage never
                // counts toward reflect or thorns.
                return t.m_damage+t.m_blunt+t.m_slash+t.m_pierce+t.m_fire+t.m_frost+t.m_lightning+t.m_poison+t.m_spirit;
            }
            /// <summary>
            /// The incoming figure is not used. The result is the same as the stats-only overload.
            /// </summary>
            public static float Amount(float incoming,StatSet s) { return Amount(s); }
            /// <summary>
            /// A hit counts as thorns only when it has no skill, no skill raise and one of the two
            /// marker levels, exactly as Mark and Fill leave it.
            /// </summary>
            public static bool IsHit(HitData h){ return h!=null && h.m_skill==Skills.SkillType.None && h.m_skillRaiseAmount==0f && (h.m_skillLevel==PhysicalMarker||h.m_skillLevel==PoisonMarker); }
            public static bool IsPoison(HitData h){ return IsHit(h)&&h.m_skillLevel==PoisonMarker; }
            public static void Mark(HitData hd){ hd.m_skill=Skills.SkillType.None; hd.m_skillRaiseAmount=0f; hd.m_skillLevel=PhysicalMarker; }
            public static float Amount(StatSet s)
            {
                if(s==null) return 0f;
                float flat=Mathf.Max(0f,s.Total(Stat.Thorns)*s.MulOf(Stat.Thorns));
                // A flat thorns value wins over everything else. It is read without the thorns
                // increases, which Fill applies to the hit.
                if(flat>0f) return flat;
                // "Increases" with no base: still worth a little back.
                if(s.Alt(Stat.Thorns,Form.Inc)>0f) return Mathf.Max(0f,Tunables.Of("thorns.increased.base"));
                return 0f;
            }
            public static float Physical(HitData h)
            {
                if(h==null) return 0;
                return Mathf.Max(0f,h.m_damage.m_blunt+h.m_damage.m_slash+h.m_damage.m_pierce);
            }
            public static float BleedBuild(float ordinary,float specific)
            { return StatText.Clamp(Stat.AilmentBuildPct,Mathf.Max(0f,ordinary+specific)); }
            public static float PoisonBuild(float poison,float bleed,float specific)
            { return StatText.Clamp(Stat.AilmentBuildPct,Mathf.Max(0f,poison+bleed+specific)); }
            // a thorns hit of the given size, converted and scaled by the player's tree, and marked
            // as poison when poison makes up at least half of it
            public static void Fill(HitData hd,float amount,StatSet s)
            {
                amount=Mathf.Max(0f,amount);
                HitData.DamageTypes d=Conversion.Thorns(amount,s);
                // The converted damage is scaled by general damage plus thorns increases.
                DamageModel.Scale(ref d,s,s.Get(Stat.DamagePct)+s.Alt(Stat.Thorns,Form.Inc));
                hd.m_damage=d;
                // For example, 6 poison out of 10 total is marked as poison, and 4 out of 10 is
                // not.
                bool poison=d.m_poison>0f && d.m_poison>=d.GetTotalDamage()*0.5f;
                hd.m_skill=Skills.SkillType.None; hd.m_skillRaiseAmount=0f;
                hd.m_skillLevel=poison ? PoisonMarker : PhysicalMarker;
                hd.m_statusEffectHash=0;
                // The hit carries no status effect, and its backstab multiplier is 1, so a thorns
                // hit gets no backstab bonus.
                hd.m_backstabBonus=1f;
            }
            /// <summary>
            /// The state of one incoming hit's thorns answer, carried from Begin through
            /// RecordBlock to Complete.
            /// </summary>
            internal sealed class Response
            {
                internal readonly Character Defender,Attacker;
                internal readonly StatSet Stats;
                /// <summary>
                /// The thorns base captured when the hit arrived, before any block raised it.
                /// </summary>
                internal readonly float BaseDamage;
                internal bool Parry,Blocked;
                /// <summary>
                /// Multiplier starts at 1, so an unblocked hit sends its thorns unscaled.
                /// </summary>
                internal float Multiplier=1f,Mirror;
                internal Response(Character defender,Character attacker,StatSet stats,float damage)
                { Defender=defender; Attacker=attacker; Stats=stats; BaseDamage=damage; }
            }
        }
        [HarmonyPatch(typeof(Character), "OnDeath")]
        static class Character_OnDeath_ThornsBurst
        {
            // a thorns hit that kills passes part of itself on to enemies nearby
            static void Prefix(Character __instance)
            {
                try
                {
                    HitData hit=__instance != null ? __instance.m_lastHit : null;
                    // Only a killing blow that Thorns.IsHit recognises can burst, and never on a
                    // player.
                    if(hit == null || __instance.IsPlayer() || !Thorns.IsHit(hit)) return;
                    // Only the owner runs the burst, so each death bursts once across the network.
                    if(__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                    Player src=hit.GetAttacker() as Player;
                    if(src == null) return;
                    float frac=ElementalBonuses.Read(src,Stat.ThornsBurstPct);
                    if(frac<=0f) return;
                    // The burst radius grows with the thorns player's area increase, with a floor
                    // of 0.1 times the tuned radius.
                    float area=ElementalBonuses.Read(src,Stat.AreaPct);
                    float radius=Tunables.Of("thorns.burst.radius")*Mathf.Max(0.1f,1f+area);
                    Vector3 center=__instance.GetCenterPoint();
                    List<Character> units=new();
                    AreaReach.InRange(__instance.transform.position,radius,units);
                    foreach(Character t in units)
                    {
                        if(t == null || t == __instance || !Alive(t) || t.IsPlayer() || t.IsTamed() || !BaseAI.IsEnemy(src,t)) continue;
                        HitData hd=new();
                        hd.m_damage=hit.m_damage;
                        // Each nearby enemy takes the killing hit's damage mix scaled by the burst
                        // share. For example, 40 at 0.3 gives 12.
                        hd.m_damage.Modify(frac);
                        hd.m_point=t.GetCenterPoint();
                        hd.m_dir=(hd.m_point-center).normalized;
                        hd.SetAttacker(src);
                        t.Damage(hd);
                        ThornVisuals.LaunchFrom(center,hd.m_point,Thorns.IsPoison(hit));
                    }
                }
                catch(System.Exception ex) { Guard.Report("death: Character_OnDeath_ThornsBurst",ex); }
            }
        }
        public static class Echo
        {
            /// <summary>
            /// A marker value in m_skillLevel that tags echo hits, such as bleed bursts, so they
            /// can be recognised.
            /// </summary>
            const float Marker=-314161.25f;
            public static void Mark(HitData hd)
            { hd.m_skill=Skills.SkillType.None; hd.m_skillRaiseAmount=0f; hd.m_skillLevel=Marker; hd.m_statusEffectHash=0; }
            public static bool Is(HitData h)
            { if(Phantoms.Is(h)) return true;
              // Phantom hits also count as echoes. A raise amount that is not zero is accepted
              // only when the projectile check suppressed it.
              return h!=null && h.m_skill==Skills.SkillType.None && (h.m_skillRaiseAmount==0f || ProjectileAdrenaline.Suppressed(h)) && h.m_skillLevel==Marker; }
        }
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class SceneEnd_Wounds
        { static void Postfix() { Combat.wounds.Clear(); ownBleedShown=false; } }   // a wound queue with nobody left to read it

        /// <summary>
        /// The frame the stagger set belongs to. It starts at -1 so the first burst always clears
        /// the set.
        /// </summary>
        static int stunFrame=-1;
        static readonly HashSet<int> stunnedThisFrame=new HashSet<int>();
    }
}
