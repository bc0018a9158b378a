using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PassiveTree;

/// <summary>
/// ZDOID не переживает переключение миров. Всё, что храним с прошлой сцены, сбрасывается вместе с ней —
/// иначе хэндл указывает на чужой объект, а «заново» сравнение в WornSet никогда не сработает.
/// На событие подписываются хранилища живой сцены и потребители вроде CombatCtx.
/// </summary>
public static class ZdoSession
{
    public static event Action? Reset;

    /// <summary>Конструктор ZDOMan — начинается новый мир, прежние ZDOID недействительны.</summary>
    [HarmonyPatch(typeof(ZDOMan), MethodType.Constructor, typeof(int))]
    static class NewWorld
    {
        static void Postfix()
        {
            // Copying the delegate first means handlers added or removed during the loop do not
            // change this invocation.
            var cb = Reset;
            if (cb == null) return;
            // Each handler runs separately so one throwing subscriber is reported and the rest
            // still clear their data.
            foreach (var a in cb.GetInvocationList())
                try { ((Action)a)(); }
                catch (Exception e) { Guard.Report("сброс ZDOID", e); }
        }
    }

    /// <summary>
    /// Each call adds another subscription that is never removed, so call once per collection.
    /// </summary>
    public static Dictionary<K, V> Forget<K, V>(Dictionary<K, V> d) { Reset += d.Clear; return d; }
    public static HashSet<T> Forget<T>(HashSet<T> s) { Reset += s.Clear; return s; }
    public static List<T> Forget<T>(List<T> l) { Reset += l.Clear; return l; }
    public static Queue<T> Forget<T>(Queue<T> q) { Reset += q.Clear; return q; }
}

/// <summary>
/// GetAllZDOsWithPrefabIterative за несколько кадров. Вызывать Step() каждый тик, пока не вернёт true;
/// если выключили — Cancel() в OnDisable.
/// Результат — внутренний список, действителен до следующего завершённого обхода.
/// </summary>
public sealed class ZdoSweep
{
    readonly string prefab;
    List<ZDO> building = new();
    List<ZDO> done = new();
    int index;
    public bool Running { get; private set; }
    public List<ZDO> Found => done;

    public ZdoSweep(string prefab) { this.prefab = prefab; }

    public void Begin()
    {
        building.Clear();
        index = 0;
        Running = true;
    }

    public void Cancel()
    {
        Running = false;
        building.Clear();
        index = 0;
    }

    /// <returns>true — обход закончен, Found готов.</returns>
    public bool Step()
    {
        if (!Running) return false;
        var zm = ZDOMan.instance;
        // Without a manager there is no world to scan, so the sweep stops instead of resuming
        // later.
        if (zm == null) { Cancel(); return false; }
        // Returns false until the iterative scan reports completion; index carries progress
        // between frames.
        if (!zm.GetAllZDOsWithPrefabIterative(prefab, building, ref index)) return false;
        building.RemoveAll(z => z == null || !z.IsValid());
        (done, building) = (building, done);
        building.Clear();
        Running = false;
        return true;
    }
}
