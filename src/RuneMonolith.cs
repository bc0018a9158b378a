// MonolithLogic.cs - поведение камня-монолита.
//
// Монолит - источник награды: его стражей нужно разбудить (MonolithGuards.Wake), одолеть
// и затем выпить камень (Monoliths.Drain). Живую полосу боя видят те, кто рядом с камнем
// (RuneMonolith.Update).
//
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree
{
    /// <summary>
    /// The stone on the map. Its guards are woken and beaten, then its power is drained.
    /// A drained stone can be renewed with a rune.
    /// </summary>
    public class RuneMonolith : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Next Time.time at which Update does real work; Update throttles itself to once per
        /// second, or every 0.25 s while the stone is in reach or a dome is up.
        /// </summary>
        float watch;
        GameObject seen; // Local dome spawned for a siege seen on this stone.
        int shown; // 1 while the wave on this stone was seen live.
        string Key => Monoliths.KeyAt(transform.position);
        /// <summary>
        /// The list is static and shared by all stones; At and AtPlace scan it and drop destroyed
        /// entries as they go.
        /// </summary>
        void Awake() => loaded.Add(this);
        void OnEnable()
        {
            // The Contains check keeps an object from being listed twice when OnEnable runs after
            // Awake.
            if (!loaded.Contains(this))
            {
                loaded.Add(this); // A chunk can be hidden and shown again without constructing.
            }
        }

        void Start() => StartCoroutine(Settle());

        // Wait for the zone to load, then put the stone onto the ground height.
        IEnumerator Settle()
        {
            var zones = ZoneSystem.instance;
            // Up to 40 tries a quarter second apart, so the stone waits about 10 s for its zone
            // before giving up and staying where it is.
            for (var i = 0; i < 40 && zones != null; i++)
            {
                yield return new WaitForSeconds(0.25f);
                // The coroutine can outlive the stone; a destroyed component compares equal to
                // null under Unity's overload.
                if (this == null)
                {
                    yield break;
                }
                var pos = transform.position;
                if (zones.IsZoneLoaded(pos) && zones.GetGroundHeight(pos, out var ground))
                {
                    // Within 0.2 m the stone counts as already grounded, and nothing is written
                    // back.
                    if (Mathf.Abs(ground - pos.y) < 0.2f)
                    {
                        yield break;
                    }
                    transform.position = new Vector3(pos.x, ground, pos.z);
                    var settledView = View;
                    // Only the owner writes to the ZDO; on other clients the move stays local.
                    if (settledView != null && settledView.IsValid() && settledView.IsOwner())
                    {
                        // The owner stores the settled position in the ZDO.
                        settledView.GetZDO().SetPosition(transform.position);
                    }
                    if (ground < zones.m_waterLevel)
                    {
                        Plugin.Log?.LogWarning($"[Монолит] {Key}: земля под камнем ниже воды ({ground:0.0} < {zones.m_waterLevel:0.0})");
                    }
                    Plugin.Log?.LogInfo($"[Монолит] {Key}: сел на рельеф {pos.y:0.00} -> {ground:0.00}");
                    yield break;
                }
            }
        }

        /// <summary>The loaded monolith at a fixed place, if any.</summary>
        public static RuneMonolith AtPlace(string place)
        {
            if (string.IsNullOrEmpty(place))
            {
                return null;
            }
            // Only a key built from the place string is compared, so a stone matches when KeyAt of
            // its position yields that same key.
            var key = "pt.mono." + place;
            // Drop entries whose object has been destroyed.
            for (var i = loaded.Count - 1; i >= 0; i--)
            {
                var m = loaded[i];
                if (m == null)
                {
                    loaded.RemoveAt(i);
                    continue;
                }
                if (Monoliths.KeyAt(m.transform.position) == key)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>The monolith that is currently loaded at a given position, if any.</summary>
        public static RuneMonolith At(Vector3 where)
        {
            var key = Monoliths.KeyAt(where);
            // Drop entries whose object has been destroyed.
            for (var i = loaded.Count - 1; i >= 0; i--)
            {
                var m = loaded[i];
                if (m == null)
                {
                    loaded.RemoveAt(i);
                    continue;
                }
                if (Monoliths.KeyAt(m.transform.position) == key)
                {
                    return m;
                }
            }
            return null;
        }

        public ZNetView View => GetComponent<ZNetView>();

        public string GetHoverName() => L.Id("ui.monoliths.rune-monolith", "Rune monolith");

        public float GetHoverOffset() => 1.6f;

        public string GetHoverText()
        {
            var me = Player.m_localPlayer;
            var lines = L.Id("ui.monoliths.rune-monolith", "Rune monolith");
            // The branches run in priority order: drained, then a live fight or siege, then
            // cooldown, then won or not won.
            if (Monoliths.Drained(me, Key))
            {
                lines += "\n" + L.Id("ui.monoliths.its-power-is-already-taken", "Its power is already taken") + "\n" + RenewLine(me);
            }
            else if (MonolithGuards.FightingAt(transform.position) || MonolithGuards.SiegeLive(transform.position, out _))
            {
                lines += "\n" + L.Id("ui.monoliths.the-guards-will-not-let", "The guards will not let you near the stone");
            }
            else if (MonolithGuards.Cooldown(transform.position, out var cooling))
            {
                lines += "\n" + string.Format(L.Id("ui.monoliths.cooldown", "The runes recover: {0}:{1:00}"),
                    Mathf.CeilToInt((float)cooling) / 60, Mathf.CeilToInt((float)cooling) % 60);
            }
            else
            {
                lines += "\n" + (MonolithGuards.Won(me, transform.position)
                    ? "[<color=yellow><b>$KEY_Use</b></color>] " + L.Id("ui.monoliths.drain-the-monolith", "Drain the monolith")
                    : "[<color=yellow><b>$KEY_Use</b></color>] " + L.Id("ui.monoliths.wake-the-monolith-guards", "Wake the monolith guards"));
            }
            // An undrained monolith hints at the rune that renews it later.
            if (!Monoliths.Drained(me, Key))
            {
                lines += "\n" + RenewLocked();
            }
            return Localization.instance.Localize(lines);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player acts, and holding the key does nothing, so one press makes one
            // wake, drain or renew.
            if (hold || user == null || user != (Humanoid)Player.m_localPlayer)
            {
                return false;
            }
            var me = Player.m_localPlayer;
            if (Monoliths.Drained(me, Key))
            {
                // A drained stone can only be renewed; the guard checks below apply only to an
                // undrained stone.
                return Monoliths.Renew(me, transform.position, true);
            }
            if (MonolithGuards.FightingAt(transform.position))
            {
                return false; // A fight is already running here; do not start a second wave.
            }
            if (MonolithGuards.SiegeLive(transform.position, out _))
            {
                return false; // A siege is already running on this stone.
            }
            if (MonolithGuards.Cooldown(transform.position, out _))
            {
                return false; // The runes are still recovering.
            }
            // The guards must be beaten before a drain; the first use on a fresh stone wakes them.
            if (!MonolithGuards.Won(me, transform.position))
            {
                return MonolithGuards.Wake(me, transform.position);
            }
            return Monoliths.Drain(me, transform.position);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // Hint for a stone that is not drained yet: the rune that will renew it.
        static string RenewLocked()
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Monoliths.RenewRune) : null;
            var name = Localization.instance.Localize(item != null ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : Monoliths.RenewRune);
            return $"<color=#8c8c8c>" + string.Format(L.Id("ui.monoliths.renew-after", "Renew the monolith with {0} - once it is drained"), name) + "</color>";
        }

        static string RenewLine(Player p)
        {
            var renewItem = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Monoliths.RenewRune) : null;
            var renewName = renewItem != null ? renewItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : Monoliths.RenewRune;
            var name = Localization.instance.Localize(renewName);
            // The red "needs" line shows when there is no player, the rune prefab is missing, or
            // the inventory holds none of it.
            if (p == null || renewItem == null || p.GetInventory().CountItems(renewName, -1, true) <= 0)
            {
                // The colour tags close and reopen around the name, so the name shows red inside
                // grey text.
                return $"<color=#8c8c8c>" + string.Format(L.Id("ui.monoliths.renew-need", "Renew the monolith: needs {0}"), "</color><color=#ff5555>" + name + "</color><color=#8c8c8c>") + "</color>";
            }
            return "[<color=yellow><b>$KEY_Use</b></color>] " + string.Format(L.Id("ui.monoliths.renew", "Renew the monolith (consumes {0})"), name);
        }

        // Shows the dome and the guard bar of a siege on this stone to a nearby player,
        // and reports its end to whoever saw it live.
        void Update()
        {
            if (Time.time < watch)
            {
                return;
            }
            // The local player's own fight here: its HUD is driven elsewhere.
            if (MonolithGuards.Live && MonolithGuards.FightingAt(transform.position))
            {
                watch = Time.time + 1f;
                shown = 1;
                return;
            }
            var me = Player.m_localPlayer;
            // With no local player the range is huge, so the stone counts as out of reach.
            var range = me != null ? Vector3.Distance(me.transform.position, transform.position) : 1e6f;
            // Within 32m the player is close enough; up to 84m only as a participant of a siege
            // already seen here.
            var closeEnough = range <= 32f;
            // Between 32 m and 84 m, Participant is asked only once this stone has a dome or a
            // siege seen live.
            if (!closeEnough && range <= 84f && (seen != null || shown == 1))
            {
                closeEnough = MonolithGuards.Participant(transform.position, DomeExit.Me);
            }
            watch = Time.time + (closeEnough || seen != null ? 0.25f : 1f);
            if (!closeEnough && seen == null && shown == 0)
            {
                return; // Not in reach: do not touch this monolith's HUD.
            }
            Monoliths.Remember(transform.position);
            // who == 1 is the live siege state; after the siege, who == 2 is read as a win and any
            // other value as a loss.
            if (MonolithGuards.Read(transform.position, out var who, out var hp, out var left, out var round, out var rounds) && who == 1)
            {
                if (!closeEnough)
                {
                    // When the player leaves reach mid-siege the dome goes, but shown stays 1, so
                    // coming back still reports the result.
                    Release();
                    shown = 1;
                    return;
                }
                if (seen == null)
                {
                    seen = RunicDome.SpawnAt(transform.position, 24f, out var why, MonolithGuards.CorruptStone(transform.position));
                    if (seen == null)
                    {
                        Plugin.Log?.LogWarning("[Монолит] чужая осада без купола: " + why);
                    }
                    else
                    {
                        MonolithGuards.KeepWhileSiege(seen, transform.position);
                    }
                }
                // The bar's value is at least 1 and at most the round, and left is held between 1
                // and rounds, so the bar never shows zero or runs past its total.
                UI.MonolithGuardBar.Feed(L.Id("ui.monolith-guard-bar.monolith-guards", "Monolith guards"), Mathf.Min(Mathf.Max(1, round), Mathf.FloorToInt(hp)), Mathf.Max(1, round), Mathf.Clamp(left, 1, Mathf.Max(1, rounds)), rounds);
                var exitLeft = MonolithGuards.OutLeft(transform.position);
                if (exitLeft > 0f)
                {
                    UI.MonolithGuardBar.Countdown(exitLeft);
                }
                shown = 1;
                return;
            }
            // The siege seen live here has ended: report a win or a loss.
            else if (shown == 1 && closeEnough && me != null)
            {
                if (who == 2)
                {
                    UI.MonolithGuardBar.Won(L.Id("ui.monolith-guards.monolith-cleared", "Monolith cleared"));
                    MonolithBoss.MonolithClosed(transform.position);
                    UI.RewardNotification.Show(me, L.Id("ui.monolith-guards.monolith-cleared", "Monolith cleared"), UI.RewardKind.Rune, 0, true);
                }
                else
                {
                    UI.MonolithGuardBar.Hide();
                    me.Message(MessageHud.MessageType.Center, L.Id("ui.monolith-guards.the-trial-is-lost", "The monolith trial is lost."));
                }
            }
            shown = who == 1 ? 1 : 0;
            Release();
        }

        // Drop the stone from the loaded list and retire the locally spawned dome.
        void OnDestroy()
        {
            // OnDestroy also runs when a chunk unloads, so the dome of a siege seen here is
            // retired with it.
            loaded.Remove(this);
            Release();
        }
        void Release()
        {
            if (seen == null)
            {
                return;
            }
            RunicDome.Retire(seen);
            seen = null;
        }
        static readonly List<RuneMonolith> loaded = new List<RuneMonolith>();
    }
}
