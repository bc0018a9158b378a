using UnityEngine;

namespace PassiveTree.UI
{
    // What the modifier slider rows write through.
    public partial class SettingsWindow : MonoBehaviour
    {
        /// <summary>The modifier page's own rule: the host or an administrator, with creature rarity on.</summary>
        private static bool CanEdit => ModsCanEdit();

        /// <summary>
        /// A knob's value on its step: format "0" takes whole numbers, anything else two decimals,
        /// and never outside the knob's range.
        /// </summary>
        private static float Snap(ModifierTuning.Knob knob, float v)
        {
            v = knob.Fmt == "0" ? Mathf.Round(v) : Mathf.Round(v * 100f) / 100f;
            return Mathf.Clamp(v, knob.Min, knob.Max);
        }

        /// <summary>Writes the knob's entry; true only when the value changed and the server took it.</summary>
        private bool Set(ModifierTuning.Knob knob, float v)
        {
            if (knob.Entry == null || Mathf.Approximately(knob.Entry.Value, v))
            {
                return false;
            }
            if (!DifficultyAdmin.Set(knob.Entry, v))
            {
                Alert(L.Id("ui.settings.mods.refused", "The server did not accept that change."));
                return false;
            }
            return true;
        }
    }
}
