/*
 * A gem's kind as the API names it. The values follow the gem system's own roles one for one, so
 * a cast carries a role either way.
 */
namespace Selnotix.Api
{
    /// <summary>What a gem is: a trigger, an effect, a support, an aura, a gift, a technique or a
    /// meta spell.</summary>
    public enum GemRole
    {
        Trigger,
        Effect,
        Support,
        Aura,
        Gift,
        Technique,
        MetaSpell,
    }
}
