/*
 * Rewrites small and notable passive-tree nodes inside the zones of one jewel so that they take on
 * the look and modifiers of nodes from the categories named by the jewel's theme affixes. Refresh
 * first restores every earlier conversion. It then builds a pool of template ids keyed by category
 * and size, splits each zone's convertible nodes into linked same-category clusters, and orders
 * those clusters clockwise around the zone centre. Themes are dealt to the clusters in turn, and
 * each node's template comes from a seeded random draw. The orig map keeps original node data for
 * Restore, converted maps each node id to its template, and Touched gathers changed ids for
 * callers to drain through TakeTouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Герой «ПАДШИЕ РУНЫ» (PT_Jewel_HeartOfFallenRunes): своих бонусов у него нет. Малые и примечательные
// узлы его района он заменяет узлами тех категорий, что записаны в темах камня: связные гнёзда одной
// категории получают по теме по кругу, обходя гнёзда по часовой стрелке от центра района, а образец
// для каждого узла выбирается детерминированно из узлов той же категории и размера.
public static class FallenRunes
{
    /// <summary>
    /// Matched against the jewel id of each area or zone in both InZone and Refresh.
    /// </summary>
    public const string Id = "PT_Jewel_HeartOfFallenRunes";

    /// <summary>
    /// Returns true for the first jewel area of the current progress that carries this jewel and
    /// affects n, and false for a null node or no current progress. Unlike Refresh, it does not
    /// look at whether the gem is identified or has themes.
    /// </summary>
    public static bool InZone( Node n )
    {
        Progress pr = Progress.Current;
        if ( n == null || pr == null ) return false;

        foreach ( TreeAreas.Area a in TreeAreas.Jewels_( pr, true ) )
        {
            if ( a.Jewel == null || a.Jewel.Id != Id ) continue;
            if ( !TreeAreas.Affects( a, n ) ) continue;

            return true;
        }
        return false;
    }

    // Узлы, у которых после `Refresh` сменился образец; забрать и забыть.
    public static readonly HashSet<string> Touched = new HashSet<string>();

    /// <summary>
    /// Copies the set and then clears it, so each id is handed out once until a later Refresh marks
    /// it again.
    /// </summary>
    public static List<string> TakeTouched()
    {
        List<string> list = new List<string>( Touched );
        Touched.Clear();
        return list;
    }

    // Исходный вид заменённых узлов.
    static readonly Dictionary<string, Orig> orig = new Dictionary<string, Orig>();

    // id узла --- id образца.
    static readonly Dictionary<string, string> converted = new Dictionary<string, string>();

    /// <summary>
    /// Gives the template id for a converted node, or null for a null id or a node that is not
    /// converted.
    /// </summary>
    public static string SourceOf( string nodeId )
    {
        return nodeId != null && converted.TryGetValue( nodeId, out string src ) ? src : null;
    }

    // Категории, у которых есть и малые, и примечательные узлы.
    public static List<string> Themes()
    {
        // Only usable nodes count. A category with small nodes but no notable ones, or the
        // reverse, is left out, and the ordinal sort keeps the result order stable.
        var small = new HashSet<string>();
        var notable = new HashSet<string>();

        foreach ( Node n in Tree.Nodes.Values )
        {
            if ( !Usable( n ) ) continue;
            if ( n.Size == NodeSize.Small ) small.Add( n.Category );
            else if ( n.Size == NodeSize.Notable ) notable.Add( n.Category );
        }

        var both = new List<string>();
        foreach ( string c in small )
        {
            if ( notable.Contains( c ) ) both.Add( c );
        }
        both.Sort( StringComparer.Ordinal );
        return both;
    }

    /// <summary>
    /// Decides which nodes may serve as templates: a node that is not broken, has modifiers and a
    /// real category other than Start or Path, and is not a reveal node.
    /// </summary>
    static bool Usable( Node n )
    {
        return n != null && !n.Broken && n.Mods is { Count: > 0 }
            && !string.IsNullOrEmpty( n.Category ) && n.Category != "Start" && n.Category != "Path"
            && !JewelReveal.IsRevealNode( n );
    }

    /// <summary>
    /// Decides which nodes may be overwritten: small or notable, not broken, has modifiers, and is
    /// neither a gate nor a reveal node. Unlike Usable, it does not look at the category.
    /// </summary>
    static bool Convertible( Node n )
    {
        return n is { Size: NodeSize.Small or NodeSize.Notable, Broken: false, Mods: { Count: > 0 } }
            && !Tree.IsGate( n.Id ) && !JewelReveal.IsRevealNode( n );
    }

    public static bool Refresh( Progress pr )
    {
        // This snapshot of the old mapping is compared with the new one at the end to find changed
        // nodes.
        var before = new Dictionary<string, string>( converted );

        // Iterates over a copy because Restore removes keys from converted. Restoring first means
        // the template pool below reads original modifiers instead of converted ones.
        foreach ( string id in new List<string>( converted.Keys ) ) Restore( id );

        Player owner = pr?.Owner ?? Player.m_localPlayer;

        var want = new Dictionary<string, string>();
        if ( pr != null && owner != null )
        {
            // Кандидаты-образцы: категория+размер → id, по порядку id.
            var cls = new Dictionary<string, List<string>>();
            foreach ( Node n in Tree.Nodes.Values )
            {
                if ( !Usable( n ) || n.Size is not (NodeSize.Small or NodeSize.Notable) ) continue;
                if ( !JewelStrongMods.Allowed( n, n ) ) continue;
                // Pool key is category and size, for example "X|Small", so a node is only ever
                // replaced by a template of its own size.
                string k = n.Category + "|" + n.Size.ToString();
                if ( !cls.TryGetValue( k, out List<string> cl ) ) cls[k] = cl = new List<string>();
                cl.Add( n.Id );
            }
            // Ordinal sorting makes the random index point to the same id on every run, whatever
            // order the dictionary enumerates in.
            foreach ( List<string> cl in cls.Values ) cl.Sort( StringComparer.Ordinal );

            foreach ( Jewels.Zone z in Jewels.Zones( pr, true ) )
            {
                if ( z.Jewel?.Id != Id || z.Gem == null || z.Gem.Unidentified ) continue;

                var themes = new List<string>();
                foreach ( LootAffixes.Rolled r in z.Gem.Affixes )
                {
                    // Themes keep affix order and duplicates, so a theme rolled twice is dealt to
                    // more clusters.
                    if ( r.Id == LootAffixes.JewelTheme.Id && !string.IsNullOrEmpty( r.Ref ) ) themes.Add( r.Ref );
                }
                if ( themes.Count == 0 ) continue;

                // The zone is copied into an Area so that TreeAreas.Members can list the nodes it
                // covers.
                var ta = new TreeAreas.Area();
                ta.Kind = TreeAreas.Kind.Jewel;
                ta.Source = z.Socket;
                ta.Center = z.Center;
                ta.Radius = z.Radius;
                ta.Jewel = z.Jewel;
                ta.Gem = z.Gem;
                ta.Pr = pr;

                var nodes = new List<Node>();
                foreach ( Node n in TreeAreas.Members( ta ) )
                    if ( Convertible( n ) ) nodes.Add( n );

                List<List<Node>> clusters = Clusters( nodes );

                // Гнёзда получают темы по кругу в порядке по часовой стрелке от центра района.
                clusters.Sort( ( a, b ) => Clockwise( a, z.Center ).CompareTo( Clockwise( b, z.Center ) ) );

                // Every affix and the socket feed the seed. Rerolling the gem or moving it to
                // another socket changes the picks, and adding the node id gives each node its own
                // draw.
                string roll = RollOf( z.Gem ) + "#" + z.Socket;
                for ( int i = 0; i < clusters.Count; i++ )
                {
                    // Themes are dealt in turn. With themes [A, B] and three clusters, the
                    // clusters get A, B, A.
                    string t = themes[ i % themes.Count ];
                    List<Node> group = clusters[i];
                    foreach ( Node n in group )
                    {
                        // When the theme has no template of this node's size, the node keeps its
                        // original form.
                        if ( !cls.TryGetValue( t + "|" + n.Size.ToString(), out List<string> cand )
                            || cand.Count == 0 ) continue;

                        var rng = new System.Random( Seed( roll + "#" + n.Id ) );
                        string src = cand[ rng.Next( cand.Count ) ];
                        // A node that draws itself stays unconverted. If two zones cover one node,
                        // the later zone's choice overwrites the earlier one.
                        if ( src != n.Id ) want[ n.Id ] = src;
                    }
                }
            }
        }

        // Applied only after every Restore, so when a template was itself converted earlier in
        // this loop, Become still finds its original data in orig.
        foreach ( KeyValuePair<string,string> kv in want ) Become( kv.Key, kv.Value );

        bool changed = false;

        // This loop catches nodes that lost their template or got a different one, and the next
        // loop catches new or changed nodes. Each such node is marked Touched and its entry in
        // pr.Choices is removed.
        foreach ( KeyValuePair<string,string> kv in before )
        {
            if ( !want.TryGetValue( kv.Key, out string now ) || now != kv.Value )
            {
                changed = true;
                Touched.Add( kv.Key );
                if ( pr != null ) pr.Choices.Remove( kv.Key );
            }
        }
        foreach ( KeyValuePair<string,string> kv in want )
        {
            if ( !before.TryGetValue( kv.Key, out string old ) || old != kv.Value )
            {
                changed = true;
                Touched.Add( kv.Key );
                if ( pr != null ) pr.Choices.Remove( kv.Key );
            }
        }

        return changed;
    }

    // Связные гнёзда одной категории; обход начинается с узлов в порядке id.
    static List<List<Node>> Clusters( List<Node> nodes )
    {
        var byId = new Dictionary<string,Node>();
        foreach ( Node n in nodes ) byId[n.Id] = n;

        HashSet<string> used = new HashSet<string>();
        List<List<Node>> clusters = new List<List<Node>>();

        var order = new List<Node>( nodes );
        order.Sort( (a, b) => string.CompareOrdinal( a.Id, b.Id ) );

        foreach ( Node seed in order )
        {
            if ( !used.Add( seed.Id ) ) continue;

            var cluster = new List<Node>();
            var queue = new Queue<Node>();
            queue.Enqueue( seed );
            while ( queue.Count > 0 )
            {
                Node n = queue.Dequeue();
                cluster.Add( n );
                foreach ( string other in n.Links )
                {
                    Node m;
                    if ( !byId.TryGetValue( other, out m ) ) continue;
                    if ( !string.Equals( m.Category, seed.Category, StringComparison.Ordinal ) ) continue;
                    if ( !used.Add( m.Id ) ) continue;
                    queue.Enqueue( m );
                }
            }
            clusters.Add( cluster );
        }

        return clusters;
    }

    // По часовой стрелке от «вверх»: ноль у вершины, 1/4 тура у правого края, половина --- низ,
    // 3/4 --- левый край.
    static float Clockwise( List<Node> cl, Vector2 center )
    {
        Vector2 mid = Vector2.zero;
        foreach ( Node n in cl ) mid += n.Pos;
        mid /= Mathf.Max( 1, cl.Count );

        Vector2 d = mid - center;
        float a = Mathf.Atan2( d.x, d.y );
        return a < 0f ? a + Mathf.PI * 2f : a;
    }

    static string RollOf( Jewels.Gem g )
    {
        var sb = new StringBuilder();
        foreach ( LootAffixes.Rolled r in g.Affixes )
            sb.Append( r.Id ).Append( '=' ).Append( r.Value.ToString( "0.###", CultureInfo.InvariantCulture ) ).Append( '@' ).Append( r.Ref ).Append( ';' );
        return sb.ToString();
    }

    static int Seed( string s )
    {
        int h = 23;
        string t = s ?? "";
        foreach ( char c in t ) { unchecked { h = h * 31 + c; } }
        return h;
    }

    static void Become( string id, string srcId )
    {
        // Does nothing unless both the target and the template exist.
        if ( !Tree.Nodes.TryGetValue( id, out Node n ) || !Tree.Nodes.TryGetValue( srcId, out Node src ) ) return;

        // The original is saved only on the first conversion, so repeated calls never store
        // converted data as the original.
        if ( !orig.ContainsKey( id ) )
        {
            orig[id] = new Orig
            {
                Name = n.Name, Icon = n.Icon, Extra = n.Extra, MasteryId = n.MasteryId, MasteryNotable = n.MasteryNotable,
                NameKey = n.NameKey, Mods = new List<Mod>( n.Mods ), Options = n.Options,
            };
        }

        // Если образец сам заменён, берётся его исходный вид.
        orig.TryGetValue( srcId, out Orig m );
        n.Name = m?.Name ?? src.Name;
        n.Icon = m?.Icon ?? src.Icon;
        n.Extra = m?.Extra ?? src.Extra;
        n.MasteryId = m?.MasteryId ?? src.MasteryId;
        n.Mods = new List<Mod>( m?.Mods ?? src.Mods );
        // An explicit null test is used here, so a saved original whose Options is null stays null
        // instead of falling back to the template's Options.
        n.Options = m != null ? m.Options : src.Options;
        n.MasteryNotable = m?.MasteryNotable ?? src.MasteryNotable;

        // NameKey becomes the template id, and Restore puts the saved NameKey back.
        n.NameKey = srcId;
        converted[id] = srcId;
    }

    static void Restore( string id )
    {
        // Both map entries are dropped even when the node is missing from the tree.
        if ( Tree.Nodes.TryGetValue( id, out Node n ) && orig.TryGetValue( id, out Orig m ) )
        {
            n.Name = m.Name; n.Icon = m.Icon; n.Extra = m.Extra; n.MasteryId = m.MasteryId; n.MasteryNotable = m.MasteryNotable;
            n.NameKey = m.NameKey; n.Mods = new List<Mod>( m.Mods ); n.Options = m.Options;
        }
        orig.Remove( id );
        converted.Remove( id );
    }

    public static void Forget()
    {
        orig.Clear();
        converted.Clear();
        Touched.Clear();
    }

    /// <summary>
    /// Snapshot of every node field that Become overwrites.
    /// </summary>
    sealed class Orig
    {
        public string Name;
        public string Icon;
        public string Extra;
        public string MasteryId;
        public bool MasteryNotable;
        public string NameKey;
        public List<Mod> Mods;
        public List<NodeOption> Options;
    }
}
