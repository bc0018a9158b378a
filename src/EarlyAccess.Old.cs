namespace PassiveTree
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// <para>سجلّ المداخل «في الإصدار المستقبلي» — نقطة واحدة للسياسة.</para>
    ///
    /// <para>البوابات تُعلن هنا، والسماح بها يُسأل عنه <see cref="Link"/>.</para>
    /// </summary>
    public static class EarlyAccess
    {
        /// <summary>
        /// <para>بوابة مسجّلة.</para>
        /// </summary>
        public sealed class Gate
        {
            /// <summary>
            /// <para>معرّف الميزة في الخادم.</para>
            /// </summary>
            public string Key;

            /// <summary>
            /// <para>الاسم المعروض في نافذة الفتح.</para>
            /// </summary>
            public string Title;
        }

        private static readonly Dictionary<string, Gate> gates = new Dictionary<string, Gate>(StringComparer.Ordinal);
        private static readonly List<Gate> order = new List<Gate>();

        /// <summary>
        /// <para>الإعلان عن بوابة عند تحميل وحدة الميزة.</para>
        /// </summary>
        /// <param name="key">معرّف الميزة في الخادم.</param>
        /// <param name="title">الاسم المعروض في نافذة الفتح.</param>
        public static Gate Declare(string key, string title)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("ключ раннего доступа пуст");
            }

            // Declaring again keeps the first entry and its place in the order and only updates
            // the title.
            if (!gates.TryGetValue(key, out Gate gate))
            {
                gate = new Gate { Key = key };
                gates[key] = gate;
                order.Add(gate);
            }

            // An empty title falls back to the key, so every gate has a display name.
            gate.Title = string.IsNullOrEmpty(title) ? key : title;
            return gate;
        }

        /// <summary>
        /// <para>كل البوابات المسجّلة بترتيب الإعلان.</para>
        /// </summary>
        public static IReadOnlyList<Gate> All
        {
            // This hands out the live list, so gates declared later show up in it too.
            get { return order; }
        }

        /// <summary>
        /// <para>البحث في السجل.</para>
        /// </summary>
        public static Gate Find(string key)
        {
            return key != null && gates.TryGetValue(key, out Gate g) ? g : null;
        }

        /// <summary>
        /// <para>هل المدخل متاح الآن.</para>
        /// </summary>
        public static bool Open(string key)
        {
            // Whether a gate is open is decided only by Link; a key does not have to be declared
            // first.
            return Link.Allowed(key);
        }

        /// <summary>
        /// <para>تفسير المنع في موضعه.</para>
        /// </summary>
        public static string Why(string key)
        {
            if (Open(key))
            {
                return null;
            }

            string name = Find(key)?.Title ?? key;
            // Link's own explanation comes first; the generic future-version text is used only
            // when it returns null.
            return Link.Explain(key, name)
                ?? string.Format(L.Id("ui.early.future-version", "{0} will be available in a future version. Learn more in our Discord."), name);
        }

        /// <summary>
        /// <para>تتبّع التغيّر بدل تصويت كل إطار.</para>
        /// </summary>
        public static event Action Changed
        {
            // Subscribers attach straight to Link.Changed, so this class keeps no handler list of
            // its own.
            add { Link.Changed += value; }
            remove { Link.Changed -= value; }
        }
    }
}
