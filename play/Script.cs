// The start's player: a script of timed inputs, fed to the stand-in's input devices and UI as a
// player's hands would. One command a line: "<seconds> <command> [args]", '#' starts a comment.
//   press|release|tap <Key>            a keyboard key (Key names: Space, W, Escape, Enter, Digit1...)
//   hold <Key> <seconds>               press now, release after the seconds
//   type <text>                        types the text (letters, digits, spaces), a key every 0.1 s
//   mouse <x> <y>                      move the mouse to a screen point
//   aim                                move the mouse onto the nearest enemy of the first hero
//   button <left|right|middle> [up]    press (or release) a mouse button
//   pad <control> [value]              gamepad button/trigger press (value 0 releases)
//   click <object name>                a UI click on the active object of that name
//   select <object name>               the EventSystem selects it
//   submit | cancel                    UI submit / cancel on the selected object
//   show                               prints what the player sees
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Play
{
    public sealed class Script
    {
        public readonly List<(float time, string[] words)> steps = new List<(float, string[])>();

        public static Script Load(string path) => Parse(File.ReadAllLines(path));

        public static Script Parse(IEnumerable<string> lines)
        {
            var s = new Script();
            foreach (var raw in lines)
            {
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                s.steps.Add((float.Parse(words[0], CultureInfo.InvariantCulture), words.Skip(1).ToArray()));
            }
            s.steps.Sort((a, b) => a.time.CompareTo(b.time));
            return s;
        }

        /// <summary>Runs the frame loop, doing each step at its time (seconds since the start).</summary>
        public void Run(float untilSeconds, Action<string> show)
        {
            var pending = new List<(float time, Action act)>();
            int next = 0;
            while (Time.realtimeSinceStartup < untilSeconds)
            {
                float now = Time.realtimeSinceStartup;
                while (next < steps.Count && steps[next].time <= now) Do(steps[next++], pending, show);
                foreach (var p in pending.Where(p => p.time <= now).ToList()) { pending.Remove(p); p.act(); }
                EngineLoop.Frame();
            }
        }

        static void Do((float time, string[] words) step, List<(float, Action)> pending, Action<string> show)
        {
            var w = step.words;
            string arg = w.Length > 1 ? w[1] : null;
            switch (w[0])
            {
                case "press": InputTestDriver.Press(ParseKey(arg)); break;
                case "release": InputTestDriver.Release(ParseKey(arg)); break;
                case "tap": InputTestDriver.Tap(ParseKey(arg)); break;
                case "hold":
                    var key = ParseKey(arg);
                    InputTestDriver.Press(key);
                    pending.Add((step.time + float.Parse(w[2], CultureInfo.InvariantCulture), () => InputTestDriver.Release(key)));
                    break;
                case "type":
                    var text = string.Join(" ", w.Skip(1));
                    for (int i = 0; i < text.Length; i++)
                    {
                        var k = ParseKey(text[i] == ' ' ? "Space" : char.IsDigit(text[i]) ? "Digit" + text[i] : text[i].ToString());
                        pending.Add((step.time + i * 0.1f, () => InputTestDriver.Press(k)));
                        pending.Add((step.time + i * 0.1f + 0.05f, () => InputTestDriver.Release(k)));
                    }
                    break;
                case "mouse": InputTestDriver.MoveMouse(new Vector2(F(w[1]), F(w[2]))); break;
                case "button":
                    var b = arg == "right" ? Mouse.current.rightButton : arg == "middle" ? Mouse.current.middleButton : Mouse.current.leftButton;
                    if (w.Length > 2 && w[2] == "up") InputTestDriver.Release(b); else InputTestDriver.Press(b);
                    break;
                case "pad":
                    var pad = Gamepad.current ?? InputTestDriver.AddGamepad();
                    var control = pad.GetType().GetProperty(arg)?.GetValue(pad) as UnityEngine.InputSystem.Controls.ButtonControl;
                    float v = w.Length > 2 ? F(w[2]) : 1f;
                    if (control != null) { if (v > 0) InputTestDriver.Press(control); else InputTestDriver.Release(control); }
                    break;
                case "aim":                                         // the player looks for the nearest enemy and points at it
                    var hero = GlobalSettings.GamePlaySettings.mapScr?.hero1Scr;
                    var foe = hero == null ? null : UnityEngine.Object.FindObjectsOfType<Basic_CharactorController>().Where(u => u.isAlive && u.team != hero.team)
                        .OrderBy(u => Vector2.Distance(u.transform.position, hero.transform.position)).FirstOrDefault();
                    if (foe != null) InputTestDriver.MoveMouse(GlobalSettings.GamePlaySettings.camera.WorldToScreenPoint(foe.transform.position));
                    break;
                case "click": UIInput.Click(FindActive(arg)); break;
                case "select": EventSystem.current.SetSelectedGameObject(FindActive(arg)); break;
                case "submit": UIInput.Submit(); break;
                case "cancel": UIInput.Cancel(); break;
                case "show": show?.Invoke(string.Join(" ", w.Skip(1))); break;
                default: throw new FormatException("unknown script command: " + w[0]);
            }
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Key ParseKey(string name) => (Key)Enum.Parse(typeof(Key), name, true);

        public static GameObject FindActive(string name)
        {
            var go = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
            if (go == null) throw new InvalidOperationException("no active object named " + name);
            return go;
        }
    }
}
