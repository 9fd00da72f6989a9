/*
 * Collects menu sections in a list kept in AppDomain data under a fixed key, so copies of these
 * types compiled into different mods share one list. Entries are stored as object arrays holding a
 * title, a label function and a click action, which are plain types that other copies can use
 * without sharing this class. Init marks its caller as owner under a second key, and only that
 * caller adds the wrist menu entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Sodalite;
using Sodalite.Api;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // A section registry shared through the AppDomain, so every mod carrying
    // this type adds to the same list. The first mod to call Init owns the
    // wrist menu entries.

    public sealed class LionButton
    {
        public string Text;
        public readonly Click OnClick;

        public LionButton(string text, Click onClick)
        {
            Text = text;
            OnClick = onClick;
        }

        /// <summary>
        /// Has the same shape as EventHandler; the sender passed is the clicked LionButton.
        /// </summary>
        public delegate void Click(object sender, EventArgs e);
    }

    public sealed class LionSection
    {
        public readonly string Title;
        public readonly List<LionButton> Buttons = new List<LionButton>();

        public LionSection(string title)
        {
            Title = title;
        }
    }

    public static class LionLoader
    {
        const string SectionsKey = "LionLoader.Sections.v1";
        const string OwnerKey = "LionLoader.Owner.v1";

        public static LionSection CreateSection(string title)
        {
            var sec = new LionSection(title);
            // Labels are read from sec.Buttons on each call, so buttons added or renamed after
            // CreateSection still show up.
            Func<string[]> labels = () =>
            {
                var s = new string[sec.Buttons.Count];
                for (int i = 0; i < s.Length; i++) s[i] = sec.Buttons[i].Text;
                return s;
            };
            // An out-of-range index or a button without a handler does nothing.
            Action<int> click = i =>
            {
                if (i >= 0 && i < sec.Buttons.Count && sec.Buttons[i].OnClick != null)
                    sec.Buttons[i].OnClick(sec.Buttons[i], EventArgs.Empty);
            };
            // typeof(object) is the same object in every assembly of the domain, so Init, Shared
            // and this call all lock on one shared object.
            lock (typeof(object))
                Shared().Add(new object[] { title, labels, click });
            return sec;
        }

        /// <summary>Called once by QuakeLoader: the tablet prop and the wrist menu.</summary>
        public static void Init(string modName)
        {
            var dom = AppDomain.CurrentDomain;
            lock (typeof(object))
            {
                // The check and the set happen under one lock, so two mods calling Init at once
                // cannot both become owner.
                if (dom.GetData(OwnerKey) != null) return;
                dom.SetData(OwnerKey, modName);
            }
            WristMenuSectionProxy sec = WristMenuAPI.CreateSection("LionLoader");
            sec.Buttons.Add(new WristMenuButton(
                "Spawn tablet", delegate(object s, ButtonClickEventArgs e) { LionTablet.Summon(); }));
            sec.Buttons.Add(new WristMenuButton(
                "Hide tablet", delegate(object s, ButtonClickEventArgs e) { LionTablet.Hide(); }));
        }

        internal static ArrayList Shared()
        {
            var dom = AppDomain.CurrentDomain;
            lock (typeof(object))
            {
                var list = dom.GetData(SectionsKey) as ArrayList;
                if (list == null)
                {
                    // Created on the first call from any mod and synchronized, since any of them
                    // may add to it.
                    list = ArrayList.Synchronized(new ArrayList());
                    dom.SetData(SectionsKey, list);
                }
                return list;
            }
        }
    }
}
