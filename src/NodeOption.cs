using System.Collections.Generic;

namespace PassiveTree
{
    public class NodeOption
    {
        public string Name;
        public string Extra;
        public string Icon;
        public string Id;   // localization id for the name, "opt.<id>"
        public bool Broken  = false;   // broken: it reads and exists, but cannot be taken
        public bool Craft   = false;   // a runestone option
        public bool Reserved => Masteries.IsReserved(this);

        /// <summary>
        /// A closed option is shown but cannot be chosen, whether it is broken or reserved.
        /// </summary>
        public bool Closed => Broken || Reserved;

        // The localization key this variant's name and blurb answer to; a craft option
        // or one without an id has none.
        public string OptKey => string.IsNullOrEmpty(Id) || Craft ? null : "opt." + Id;

        public string Title => NodeNames.Title(Name, Mods, OptKey);
        /// <summary>
        /// Without an OptKey the lookup id is null, and Extra is used as the text.
        /// </summary>
        public string Told  => Wiki.Live(L.Id(OptKey == null ? null : OptKey + ".extra", Extra));
        public string Text  => MasteryPresentation.Body(this, null, null);

        public List<Mod> Mods = new List<Mod>();
    }
}
