// Stand-in for the Sodalite wrist-menu API, which can't be had here: sections and their buttons are kept
// in lists a host can walk (WristMenuAPI.Sections), and WristMenuButton.Click() calls the button's handler.
using System;
using System.Collections.Generic;

namespace Sodalite
{
    public delegate void ButtonClickEvent(object sender, ButtonClickEventArgs args);

    public class ButtonClickEventArgs : EventArgs
    {
    }
}

namespace Sodalite.Api
{
    public static class WristMenuAPI
    {
        /// <summary>Every section created so far, in order.</summary>
        public static readonly List<WristMenuSectionProxy> Sections = new List<WristMenuSectionProxy>();

        public static WristMenuSectionProxy CreateSection(string name)
        {
            var section = new WristMenuSectionProxy(name);
            Sections.Add(section);
            return section;
        }
    }

    public class WristMenuSectionProxy
    {
        public string Name { get; private set; }
        public ICollection<WristMenuButton> Buttons { get; private set; }

        public WristMenuSectionProxy(string name)
        {
            Name = name;
            Buttons = new List<WristMenuButton>();
        }
    }

    public class WristMenuButton
    {
        public string Text { get; private set; }
        public ButtonClickEvent OnClick { get; private set; }

        public WristMenuButton(string text, ButtonClickEvent onClick)
        {
            Text = text;
            OnClick = onClick;
        }

        /// <summary>What a press on the wrist menu does: calls the handler.</summary>
        public void Click()
        {
            if (OnClick != null) OnClick(this, new ButtonClickEventArgs());
        }
    }
}
