// The start's player: a script of timed inputs, fed to the stand-in's input devices and UI as a
// player's hands would. One command a line: "<seconds> <command> [args]", '#' starts a comment.
//   press|release|tap <Key>            a keyboard key (Key names: Space, W, Escape, Enter, Digit1...); tap
//                                      releases it 0.05 s later, as a finger does
//   hold <Key> <seconds>               press now, release after the seconds
//   type <text>                        types the text (letters, digits, spaces), a key every 0.1 s
//   mouse <x> <y>                      move the mouse to a screen point
//   aim                                move the mouse onto the nearest enemy of the first hero
//   button <left|right|middle> [up]    press (or release) a mouse button
//   pad <control> [value]              gamepad button/trigger press (value 0 releases); a stick's or the
//                                      dpad's direction as leftStick.down, dpad.right
//   click <object name>                a UI click on the active object of that name
//   drag <object name> <object name|dx dy>  a UI drag with the mouse from the object's centre to the
//                                      other's (or by dx dy screen pixels)
//   select <object name>               the EventSystem selects it
//   submit | cancel                    UI submit / cancel on the selected object
//   show                               prints what the player sees
//   repeat <from> until <condition>    plays the steps from the time <from> to here again until the player sees
//                                      the condition (a minute at most); the later steps wait. Conditions: foe (an
//                                      enemy stands), nofoe (none stands), text <words> (a text on screen holds them)
//   walkto <object name|foe> [seconds] walks with W A S D round the walls (the map's grid) to the side of the
//                                      object (or the nearest enemy), for the seconds at most (30, waiting for it
//                                      to appear); the later steps wait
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

        /// <summary>
        /// Runs the frame loop, doing each step at its time (seconds since the start); after a repeat or
        /// a walk the later steps run as much later as it took.
        /// </summary>
        public void Run(float untilSeconds, Action<string> show)
        {
            var pending = new List<(float time, Action act)>();
            int next = 0;
            float late = 0f, repeating = -1f;
            (float time, Func<bool> on) walk = (0f, null);
            while (walk.on != null || Time.realtimeSinceStartup < untilSeconds + late)
            {
                float now = Time.realtimeSinceStartup;
                if (walk.on != null && !walk.on()) { late = now - walk.time; walk.on = null; }
                while (walk.on == null && next < steps.Count && steps[next].time + late <= now)
                {
                    var step = steps[next++];
                    if (step.words[0] == "walkto") walk = (step.time, WalkTo(step.words[1], now + (step.words.Length > 2 ? F(step.words[2]) : 30f)));
                    else if (step.words[0] != "repeat") Do(step, pending, show);
                    else if (Sees(step.words.Skip(3).ToArray()) || now - repeating > 60f && repeating >= 0f) repeating = -1f;
                    else
                    {
                        if (repeating < 0f) repeating = now;
                        float from = F(step.words[1]);
                        next = steps.FindIndex(s => s.time >= from);
                        late = now - from;
                        break;
                    }
                }
                foreach (var p in pending.Where(p => p.time <= now).ToList()) { pending.Remove(p); p.act(); }
                EngineLoop.Frame();
            }
        }

        /// <summary>What the player sees: foe, nofoe, text &lt;words&gt;.</summary>
        static bool Sees(string[] c) => c[0] switch
        {
            "foe" => Foe() != null,
            "nofoe" => Foe() == null,
            "text" => Report.Texts().Any(t => t.text != null && t.text.Contains(string.Join(" ", c.Skip(1)))),
            _ => throw new FormatException("unknown condition: " + c[0]),
        };

        /// <summary>The living enemy nearest the first hero.</summary>
        static Basic_CharactorController Foe()
        {
            var hero = GlobalSettings.GamePlaySettings.mapScr?.hero1Scr;
            return hero == null ? null : UnityEngine.Object.FindObjectsOfType<Basic_CharactorController>().Where(u => u.isAlive && u.team != hero.team)
                .OrderBy(u => Vector2.Distance(u.transform.position, hero.transform.position)).FirstOrDefault();
        }

        /// <summary>
        /// The player walks to the object (foe: the nearest enemy): each frame the movement keys toward
        /// the next open cell on a shortest way round the walls, until beside it. A cell the hero stops
        /// in front of for half a second (a crate) is walked round from then on.
        /// </summary>
        static Func<bool> WalkTo(string name, float giveUp)
        {
            var blocked = new HashSet<Vector2Int>();
            Vector2 last = Vector2.zero;
            float since = 0f;
            return () =>
            {
                var hero = GlobalSettings.GamePlaySettings.mapScr?.heroP1;
                var target = name == "foe" ? Foe()?.transform : UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
                bool going = Time.realtimeSinceStartup < giveUp && (hero == null || target == null || Vector2.Distance(hero.transform.position, target.position) > 1.5f);
                Vector2 way = Vector2.zero;
                if (going && hero != null && target != null)
                {
                    Vector2 at = hero.transform.position;
                    var (next, cell) = NextCell(at, target.position, blocked);
                    way = next - at;
                    since += Time.deltaTime;
                    if (since > 0.5f)
                    {
                        if (Vector2.Distance(at, last) < 1f) blocked.Add(cell);
                        last = at;
                        since = 0f;
                    }
                }
                foreach (var (key, on) in new[] { (Key.D, way.x > 0.5f), (Key.A, way.x < -0.5f), (Key.W, way.y > 0.5f), (Key.S, way.y < -0.5f) })
                    if (on != InputTestDriver.keyboard[key].isPressed) { if (on) InputTestDriver.Press(key); else InputTestDriver.Release(key); }
                return going;
            };
        }

        /// <summary>The centre of the next cell on a shortest way over the open cells of the map's grid (the goal itself in its own cell), and that cell.</summary>
        static (Vector2, Vector2Int) NextCell(Vector2 from, Vector2 goal, HashSet<Vector2Int> blocked)
        {
            var g = AstarPath.active.data.gridGraph;
            Vector2 corner = (Vector2)g.center - new Vector2(g.width, g.depth) * g.nodeSize / 2f;
            Vector2Int Cell(Vector2 p) => new Vector2Int(Mathf.FloorToInt((p.x - corner.x) / g.nodeSize), Mathf.FloorToInt((p.y - corner.y) / g.nodeSize));
            Vector2Int start = Cell(from), end = Cell(goal);
            var toward = new Dictionary<Vector2Int, Vector2Int> { [end] = end };
            var queue = new Queue<Vector2Int>();
            queue.Enqueue(end);                                 // searched from the goal: each cell finds its step toward it
            while (queue.Count > 0 && !toward.ContainsKey(start))
            {
                var c = queue.Dequeue();
                foreach (var d in new[] { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right })
                {
                    var n = c + d;
                    var node = g.GetNode(n.x, n.y);
                    if (node == null || toward.ContainsKey(n) || n != start && (!node.Walkable || blocked.Contains(n))) continue;
                    toward[n] = c;
                    queue.Enqueue(n);
                }
            }
            if (!toward.TryGetValue(start, out var step) || step == end) return (goal, end);
            return (corner + ((Vector2)step + new Vector2(0.5f, 0.5f)) * g.nodeSize, step);
        }

        static void Do((float time, string[] words) step, List<(float, Action)> pending, Action<string> show)
        {
            var w = step.words;
            string arg = w.Length > 1 ? w[1] : null;
            switch (w[0])
            {
                case "press": InputTestDriver.Press(ParseKey(arg)); break;
                case "release": InputTestDriver.Release(ParseKey(arg)); break;
                case "tap":
                case "hold":
                    var key = ParseKey(arg);
                    InputTestDriver.Press(key);
                    pending.Add((Time.realtimeSinceStartup + (w[0] == "tap" ? 0.05f : F(w[2])), () => InputTestDriver.Release(key)));
                    break;
                case "type":
                    var text = string.Join(" ", w.Skip(1));
                    float start = Time.realtimeSinceStartup;        // now, as hold counts: a repeat or a walk may have made the step late
                    for (int i = 0; i < text.Length; i++)
                    {
                        var k = ParseKey(text[i] == ' ' ? "Space" : char.IsDigit(text[i]) ? "Digit" + text[i] : text[i].ToString());
                        pending.Add((start + i * 0.1f, () => InputTestDriver.Press(k)));
                        pending.Add((start + i * 0.1f + 0.05f, () => InputTestDriver.Release(k)));
                    }
                    break;
                case "mouse": InputTestDriver.MoveMouse(new Vector2(F(w[1]), F(w[2]))); break;
                case "button":
                    var b = arg == "right" ? Mouse.current.rightButton : arg == "middle" ? Mouse.current.middleButton : Mouse.current.leftButton;
                    if (w.Length > 2 && w[2] == "up") InputTestDriver.Release(b); else InputTestDriver.Press(b);
                    break;
                case "pad":
                    var pad = Gamepad.current ?? InputTestDriver.AddGamepad();
                    object part = pad;                              // buttonSouth, dpad.right, leftStick.down ...
                    foreach (var name in arg.Split('.')) part = part?.GetType().GetProperty(name)?.GetValue(part);
                    var control = part as UnityEngine.InputSystem.Controls.ButtonControl;
                    float v = w.Length > 2 ? F(w[2]) : 1f;
                    if (control != null) { if (v > 0) InputTestDriver.Press(control); else InputTestDriver.Release(control); }
                    break;
                case "aim":                                         // the player looks for the nearest enemy and points at it
                    var foe = Foe();
                    if (foe != null) InputTestDriver.MoveMouse(GlobalSettings.GamePlaySettings.camera.WorldToScreenPoint(foe.transform.position));
                    break;
                case "click": UIInput.Click(FindActive(arg)); break;
                case "drag":
                    var from = UIInput.ScreenCenter(FindActive(arg));
                    UIInput.Drag(from, w.Length > 3 ? from + new Vector2(F(w[2]), F(w[3])) : UIInput.ScreenCenter(FindActive(w[2])));
                    break;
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
