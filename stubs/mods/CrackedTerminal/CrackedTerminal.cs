// Stand-in for the CrackedTerminal mod: its ship model (moons from the terminal's catalogue,
// routing, the store's items), its scroll views and its moons page, as the plugin's hooks read
// them. The catalogue lists only what the terminal knows of; routing always goes ahead.
using System.Collections.Generic;
using System.Linq;
using TMPro;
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
            scroll.content = new GameObject("Content").AddComponent<RectTransform>();
            scroll.content.transform.SetParent(view.transform, false);
            return view;
        }
    }

    public class Page
    {
        private readonly Dictionary<string, ScrollRect> liveScrolls = new Dictionary<string, ScrollRect>();
        private readonly Dictionary<string, float> scrolls = new Dictionary<string, float>();
        protected RectTransform area;

        /// <summary>A scroll view whose position the page keeps across redraws under the key.</summary>
        protected ScrollRect LiveScroll(string key)
        {
            Ui.Scroll(area.transform, out ScrollRect scroll);
            liveScrolls[key] = scroll;
            return scroll;
        }

        protected virtual void Draw() { }

        /// <summary>Saves where each scroll view stands, draws the page anew and puts them back there.</summary>
        public virtual void Redraw()
        {
            foreach (var live in liveScrolls) scrolls[live.Key] = live.Value.verticalNormalizedPosition;
            foreach (Transform child in area.transform) Object.Destroy(child.gameObject);
            liveScrolls.Clear();
            Draw();
            foreach (var live in liveScrolls)
                if (scrolls.TryGetValue(live.Key, out float saved)) live.Value.verticalNormalizedPosition = saved;
        }
    }

    public class MoonsPage : Page
    {
        /// <summary>A row per shown moon, its name in the second cell and its price in the fifth.</summary>
        public void Build(RectTransform area)
        {
            this.area = area;
            ScrollRect list = LiveScroll("moons");
            foreach (Ship.Moon moon in Ship.Moons().Where(m => !m.Hidden))
            {
                var row = new GameObject("Row");
                row.transform.SetParent(list.content.transform, false);
                row.AddComponent<HorizontalLayoutGroup>();
                foreach (string cell in new[] { "", moon.Level.PlanetName, "", "", moon.Cost == 0 ? "FREE" : "$" + moon.Cost })
                {
                    var text = new GameObject("Cell").AddComponent<TextMeshProUGUI>();
                    text.transform.SetParent(row.transform, false);
                    text.text = cell;
                }
            }
        }

        protected override void Draw() => Build(area);
    }
}
