/*
 * Builds one page of a settings menu as a list of rows, added through chained calls that each
 * return the page itself. Rows hold config entries, headers, groups of boolean entries or links to
 * child pages. The constructor extends the parent's path with this page's name, so each page
 * carries the full chain of names from the root.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Monolith
{
    internal sealed class MenuPage
    {
        public readonly List<MenuRow> Rows = new List<MenuRow>();
        /// <summary>
        /// Holds names from the root page down to this one; a root page's path holds only its own
        /// name.
        /// </summary>
        public string[] Path;
        public MenuPage Parent;
        public string Info;
        public Func<string> Name;
        public MenuRow Cur;
        public int Last;
        public int Top;

        public MenuPage(MenuPage parent, string name, string info = null)
        {
            Parent = parent;
            Info = info;
            if (parent == null) { Path = new[] { name }; return; }
            // For example, a parent path of ["Main","Audio"] plus the name "Music" gives
            // ["Main","Audio","Music"].
            Path = new string[parent.Path.Length + 1];
            parent.Path.CopyTo(Path, 0);
            Path[Path.Length - 1] = name;
        }

        public MenuPage Head(string label, Func<bool> when = null) { Rows.Add(new MenuRow { Kind = RowKind.Header, Label = label, If = when }); return this; }
        public MenuPage Set(string label, ConfigEntryBase e, Func<string> needs = null, string tip = null,
            Action<UnityEngine.Rect, object> icon = null, Func<bool> iconReady = null)
        {
            // A null entry adds no row, but the page is still returned so chaining continues.
            if (e != null) Rows.Add(new MenuRow { Kind = RowKind.Entry, Label = label, Entry = e, Needs = needs, Tip = tip, Icon = icon, IconReady = iconReady });
            return this;
        }
        public MenuPage Part(string label, ConfigEntryBase e, Func<string> needs, string tip = null)
        { if (e != null) Rows.Add(new MenuRow { Kind = RowKind.Entry, Label = label, Entry = e, Needs = needs, Tip = tip, Covered = true }); return this; }

        public MenuPage All(string label, string info, Func<string> needs, params ConfigEntryBase[] parts)
        {
            var bv = new List<ConfigEntryBase>();
            // Only non-null bool entries are kept. With exactly one, a plain entry row is added
            // with info as its tip. With none, nothing is added.
            foreach (var x in parts) if (x != null && x.SettingType == typeof(bool)) bv.Add(x);
            if (bv.Count == 1) return Set(label, bv[0], needs, info);
            if (bv.Count > 1) Rows.Add(new MenuRow { Kind = RowKind.Group, Label = label, Info = info, Parts = bv.ToArray(), Needs = needs });
            return this;
        }

        public MenuPage Pick(string label, ConfigEntryBase e, Func<string[]> options, string empty, string tip = null,
            Action<UnityEngine.Rect, object> icon = null)
        {
            if (e != null) Rows.Add(new MenuRow { Kind = RowKind.Entry, Label = label, Entry = e, Options = options, Empty = empty, Tip = tip, Icon = icon });
            return this;
        }

        public MenuPage Key(string label, ConfigEntryBase e, string empty, string tip = null)
        { if (e != null) Rows.Add(new MenuRow { Kind = RowKind.Entry, Label = label, Entry = e, Bind = true, Empty = empty, Tip = tip }); return this; }

        public MenuPage Go(MenuPage to, Func<string> dyn = null, Func<string> needs = null)
        { if (to != null && to.Rows.Count > 0) Rows.Add(new MenuRow { Kind = RowKind.Link, Label = to.Path[to.Path.Length - 1], To = to, Dyn = dyn, Info = to.Info, Needs = needs }); return this; }
    }
}
