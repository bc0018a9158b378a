using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    /* Скипетр благочестия — клуб, чей удар наносит только физику, а стихийная часть урона
       уходит в смайт: жёлтую молнию по задетым целям. */
    public static partial class Sceptres
    {

        /// <summary>На время удара скипетра оружие бьёт только физикой; стихия уходит в смайт.</summary>
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static partial class Swing
        {
        }
    }
}
