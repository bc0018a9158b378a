using UnityEngine;

namespace PassiveTree
{
    /// <summary>The colour a mead shows: that of the element its effect is read as.</summary>
    public static class MeadLook
    {
        public static Color ColourOf(StatusEffect se) => MeadJarl.ElementOf(se) switch
        {
            DmgType.Fire => MeleeBFx.ColourOf(MeleeBFx.Element.Fire),
            DmgType.Frost => MeleeBFx.ColourOf(MeleeBFx.Element.Frost),
            DmgType.Lightning => MeleeBFx.ColourOf(MeleeBFx.Element.Lightning),
            DmgType.Poison => MeleeBFx.ColourOf(MeleeBFx.Element.Poison),
            DmgType.Spirit => MeleeBFx.ColourOf(MeleeBFx.Element.Spirit),
            _ => Color.white,
        };
    }
}
