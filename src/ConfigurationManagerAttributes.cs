using System;
using BepInEx.Configuration;

namespace PassiveTree;

/// <summary>
/// The configuration manager reads this as a tag on a config entry; a field left null keeps that
/// manager's default behaviour.
/// </summary>
public class ConfigurationManagerAttributes
{
    public int? Order = null;
    public bool? IsAdvanced = null;
    public string Category = null;
    public string DispName = null;
    public string Description = null;
    public bool? Browsable = null;
    public Action<ConfigEntryBase> CustomDrawer = null;
    /// <summary>
    /// Option to hide the 'reset' button in the configuration manager
    /// </summary>
    public bool? HideDefaultButton = null;
}
