/*
 * Builds the passive tree from scratch by filling the shared static Tree in place rather than
 * returning anything. Build resets Tree, sets its layout switches and six branch captions with
 * their dividers, and runs the node, link and curve batches in that order. It then hides six
 * entries and calls Tree.Sign last. Dressed sets display fields on an existing node and returns
 * it, so it can wrap a node as it is created.
 */
using static PassiveTree.Branch;

namespace PassiveTree {
public static partial class CleanTree {
    public const string Revision = "poe2-clean-v1-review-v93-drop-dead-nodes+clusters-v161+stagger-rule-v161+no-stunchance-v162+runeshield-v163+crit-inc-v164+resource-budget-v165+weapon-mixing-v166+ground-effects-20261022+panel-20261023-185402+unbroken-footing-533-evasion-534-20261026";
    public const string SnapshotSha256 = "104dd9ebd272de723775a394255a29f30ef66f460ba692d55efd5c8fc3364eb9";
    /// <summary>Sets the display fields of a node that AddNode made, and hands the node back.</summary>
    static Node Dressed(Node n, string icon = null, string category = null, System.Collections.Generic.List<string> topicTerms = null,
        bool masteryNotable = false, string masteryId = null, System.Collections.Generic.List<NodeOption> options = null,
        System.Collections.Generic.List<string> tags = null) {
        n.Icon = icon; n.Category = category; n.MasteryNotable = masteryNotable; n.MasteryId = masteryId; n.Options = options;
        // Icon, Category, MasteryNotable, MasteryId and Options are always overwritten, so leaving
        // one out clears it; TopicTerms and Tags instead keep their current value when null is
        // passed.
        if (topicTerms != null) n.TopicTerms = topicTerms;
        if (tags != null) n.Tags = tags;
        return n;
    }
    public static void Build() {
        // Reset runs before anything else, so every setting below is applied to the state it
        // leaves.
        Tree.Reset();
        Tree.FreeGates = true;
        Tree.RingRadii = new float[] { };
        Tree.CaptionRadius = 4293f;
        Tree.Captions.Clear(); Tree.Dividers.Clear();
        // Each caption is paired with a divider 30 further on, e.g. War at 210 with its divider at
        // 240, so the six dividers fall 60 apart (60, 120 … 360) and each caption sits midway
        // between two neighbouring dividers.
        Tree.Captions.Add((War, 210f)); Tree.Dividers.Add(240f);
        Tree.Captions.Add((Steel, 150f)); Tree.Dividers.Add(180f);
        Tree.Captions.Add((Flesh, 270f)); Tree.Dividers.Add(300f);
        Tree.Captions.Add((Wind, 330f)); Tree.Dividers.Add(360f);
        Tree.Captions.Add((Eitr, 90f)); Tree.Dividers.Add(120f);
        Tree.Captions.Add((Toil, 30f)); Tree.Dividers.Add(60f);
        // Every node batch runs before any link batch, and every link batch before any curve
        // batch; within each group the calls go in numeric order.
        Nodes0(); Nodes1(); Nodes2(); Nodes3(); Nodes4(); Nodes5(); Nodes6(); Nodes7(); Nodes8(); Nodes9(); Nodes10(); Nodes11(); Nodes12(); Nodes13(); Nodes14(); Nodes15(); Nodes16(); Nodes17(); Nodes18(); Nodes19(); Nodes20(); Nodes21(); Nodes22(); Nodes23(); Nodes24(); Nodes25(); Nodes26(); Nodes27(); Nodes28(); Nodes29(); Nodes30(); Nodes31(); Nodes32(); Nodes33(); Nodes34(); Nodes35(); Nodes36(); Nodes37(); Nodes38(); Nodes39(); Nodes40(); Nodes41(); Nodes42(); Nodes43(); Nodes44(); Nodes45(); Nodes46(); Nodes47(); Nodes48(); Nodes49(); Nodes50(); Nodes51(); Nodes52(); Nodes53(); Nodes54(); Nodes55(); Nodes56(); Nodes57(); Nodes58(); Nodes59(); Nodes60(); Nodes61(); Nodes62(); Nodes63(); Nodes64(); Nodes65(); Nodes66(); Nodes67(); Nodes68(); Nodes69(); Nodes70(); Nodes71(); Nodes72(); Nodes73(); Nodes74(); Nodes75(); Nodes76(); Nodes77(); Nodes78(); Nodes79(); Nodes80(); Nodes81(); Nodes82(); Nodes83(); Nodes84(); Nodes85(); Nodes86(); Nodes87(); Nodes88(); Nodes89(); Nodes90(); Nodes91(); Nodes92(); Nodes93(); Nodes94(); Nodes95(); Nodes96(); Nodes97(); Nodes98(); Nodes99(); Nodes100(); Nodes101(); Nodes102(); Nodes103();
        Links0(); Links1(); Links2(); Links3(); Links4(); Links5(); Links6(); Links7(); Links8(); Links9(); Links10(); Links11(); Links12(); Links13(); Links14(); Links15(); Links16(); Links17(); Links18(); Links19(); Links20(); Links21(); Links22(); Links23(); Links24(); Links25(); Links26(); Links27(); Links28(); Links29(); Links30(); Links31(); Links32(); Links33(); Links34(); Links35(); Links36(); Links37(); Links38(); Links39(); Links40(); Links41();
        Curves0(); Curves1(); Curves2(); Curves3(); Curves4(); Curves5(); Curves6(); Curves7(); Curves8(); Curves9(); Curves10(); Curves11(); Curves12(); Curves13(); Curves14(); Curves15(); Curves16(); Curves17(); Curves18(); Curves19(); Curves20(); Curves21(); Curves22();
        // The six entries g0 through g5 are hidden under "root" only after all curves have been
        // added.
        Tree.Hide("g0", "root"); Tree.Hide("g1", "root"); Tree.Hide("g2", "root"); Tree.Hide("g3", "root"); Tree.Hide("g4", "root"); Tree.Hide("g5", "root");
        // Sign comes last, after every node, link, curve and hide step.
        Tree.Sign();
    }
}
}
