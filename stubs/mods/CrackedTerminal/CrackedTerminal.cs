// Stand-in for the CrackedTerminal mod: its ship model (moons from the terminal's catalogue,
// routing, the store's items), its scroll views and its moons page, as the plugin's hooks read
// them. The catalogue lists only what the terminal knows of; routing always goes ahead.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CrackedTerminal
{
    public class Ship
    {
        public class Moon
        {
            public SelectableLevel Level;
            public TerminalNode Route;
            public int Cost;
            public bool Hidden;
            public bool Company;
        }

        public class Result
        {
            public bool Ok;
            public string Message;
        }

        public static Item[] Items { get; set; } = new Item[0];

        public static TerminalNode Confirmed(TerminalNode node)
            => node.terminalOptions.FirstOrDefault(o => o.noun != null && o.noun.word == "confirm")?.result;

        public static List<Moon> Moons()
        {
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            return terminal.moonsCatalogueList.Select(level => new Moon { Level = level, Hidden = level.lockedForDemo }).ToList();
        }

        public static Result Route(Moon moon)
        {
            RoundManager.Instance.currentLevel = moon.Level;
            return new Result { Ok = true, Message = "Routing autopilot to " + moon.Level.PlanetName };
        }
    }

    public static class Ui
    {
        public static GameObject Scroll(Transform parent, out ScrollRect scroll)
        {
            var view = new GameObject("Scroll");
            view.transform.SetParent(parent, false);
            scroll = view.AddComponent<ScrollRect>();
            scroll.scrollSensitivity = 1f;
            return view;
        }
    }

    public class Page
    {
        private readonly Dictionary<string, ScrollRect> liveScrolls = new Dictionary<string, ScrollRect>();
        private readonly Dictionary<string, float> scrolls = new Dictionary<string, float>();
        public virtual void Redraw() { }
    }

    public class MoonsPage : Page
    {
        public void Build(RectTransform area) { }
    }
}
