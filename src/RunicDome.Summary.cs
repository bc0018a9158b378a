using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Splatform;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    /// <summary>
    /// Builds a force dome from the game's shield generator effect, adds a mesh collider that
    /// blocks passage, and runs an optional ceremony of clearing, burning, idols and recolouring.
    /// Textures and the found LoadImage method are cached for the whole session.
    /// </summary>
    public static partial class RunicDome
    {

        /// <summary>
        /// Owns the generated meshes and the dome-prefixed materials of one dome, and animates the
        /// fallback UVs.
        /// </summary>
        private sealed partial class Pulse : MonoBehaviour
        {
        }

        // Поджигает упавшие брёвна внутри купола синим огнём; бревно исчезает само.
        private sealed partial class FelledTreeBurner : MonoBehaviour
        {
        }

        /// <summary>
        /// Keeps the dome's key registered with the shield effect and removes it on Unregister or
        /// on destroy. Unregister runs only once in effect, because the key is then cleared.
        /// </summary>
        private sealed partial class VanillaShieldRegistration : MonoBehaviour
        {
        }
    }
}
