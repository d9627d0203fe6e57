// The start's screen: nothing is drawn, so it prints what a player would see — the texts on the
// active canvases (not those a faded-out canvas group hides), the menus shown, and the units of a
// run (name, position, HP, ammo) — and the game's own log where the game has it on.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Play
{
    public static class Report
    {
        public static string Screen(string title = "")
        {
            var sb = new StringBuilder();
            sb.AppendLine($"=== t={Time.realtimeSinceStartup:0.0}s {title} | progress {InGameData.nowProgress} | state {(GlobalSettings.GamePlaySettings.gameProgressScr != null ? GlobalSettings.GamePlaySettings.gameProgressScr.state : -1)}");
            var texts = Texts().Where(t => !string.IsNullOrWhiteSpace(t.text)).Select(t => $"{t.name}: {Clean(t.text)}").Distinct().Take(40).ToList();
            if (texts.Count > 0) sb.AppendLine("  texts: " + string.Join(" | ", texts));
            if (GUI.drawn.Count > 0) sb.AppendLine("  GUI: " + string.Join(" | ", GUI.drawn.Select(Clean)));
            var menus = Object.FindObjectsOfType<MenuAnimaController>()
                .Select(m => (m, state: m.animator != null ? m.animator.GetCurrentAnimatorClipInfo(0).FirstOrDefault().clip : null))
                .Where(p => p.state != null && (p.state == p.m.inClip || p.state == p.m.quickInClip))
                .Select(p => p.m.name).ToList();
            if (menus.Count > 0) sb.AppendLine("  menus shown: " + string.Join(", ", menus));
            var sel = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
            if (sel != null) sb.AppendLine("  selected: " + sel.name);
            foreach (var u in Object.FindObjectsOfType<Basic_CharactorController>().Take(12))
            {
                var p = u.transform.position;
                var ws = u.weapon_Scr;
                var w = ws != null && u.weapon_Active >= 0 && u.weapon_Active < ws.Length ? ws[u.weapon_Active] : null;
                string ammo = w != null ? $" ammo {w.Dofire.ammoRoomNow}/{w.Dofire.ammoRoom}" : "";
                sb.AppendLine($"  unit {u.name} team {u.team} at ({p.x:0.0},{p.y:0.0}) HP {u.healthReal}/{u.healthMax}{ammo}");
            }
            return sb.ToString();
        }

        /// <summary>The texts a player sees: enabled, and under no faded-out canvas group.</summary>
        internal static IEnumerable<(string name, string text)> Texts() =>
            Object.FindObjectsOfType<Text>().Where(t => t.enabled && Seen(t)).Select(t => (t.name, t.text))
                .Concat(Object.FindObjectsOfType<TMP_Text>().Where(t => t.enabled && Seen(t)).Select(t => (t.name, t.text)));

        static bool Seen(Component c)
        {
            for (var t = c.transform; t != null; t = t.parent)
                if (t.GetComponent<CanvasGroup>() is CanvasGroup g && g.alpha <= 0f) return false;
            return true;
        }

        static string Clean(string s) => s.Replace("\n", " ").Length > 60 ? s.Replace("\n", " ").Substring(0, 60) + "…" : s.Replace("\n", " ");
    }
}
