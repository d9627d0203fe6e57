// Stand-in for Unity's 2D physics world (the engine behind Physics2D): the registered colliders in
// a uniform grid, the fixed step (body motion, pushing dynamic bodies out of solid colliders) and
// the trigger messages OnTriggerEnter2D / OnTriggerStay2D / OnTriggerExit2D.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        static partial void PhysicsStep(float dt) => PhysicsWorld2D.Step(dt);
    }

    internal static class PhysicsWorld2D
    {
        const float CellSize = 2f;
        const int MaxCells = 256;

        static readonly Dictionary<long, List<Collider2D>> cells = new Dictionary<long, List<Collider2D>>();
        static readonly List<Collider2D> big = new List<Collider2D>();
        static readonly List<Collider2D> all = new List<Collider2D>();
        static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        static readonly List<Collider2D> stepBuffer = new List<Collider2D>();
        static int mark, stepCount, syncedFrame = -1, syncedStep = -1;
        static bool dirty;
        static Vector2 worldMin, worldMax;

        class Pair { public Collider2D a, b; public int stamp; }
        static readonly Dictionary<(int, int), Pair> pairs = new Dictionary<(int, int), Pair>();

#pragma warning disable CA2255 // the stand-in clears its state on EngineLoop.Reset from the start
        [ModuleInitializer]
        internal static void Init() => EngineLoop.Resetting += Reset;
#pragma warning restore CA2255

        static void Reset()
        {
            foreach (var c in all.ToArray()) { c.registered = false; c.inGrid = false; c.body = null; }
            foreach (var b in bodies) { b.registered = false; b.colliders.Clear(); }
            cells.Clear(); big.Clear(); all.Clear(); bodies.Clear(); pairs.Clear();
            mark = stepCount = 0; syncedFrame = syncedStep = -1; dirty = false;
            worldMin = worldMax = Vector2.zero;
            Physics2D.ResetSettings();
        }

        // ---------------- registration ----------------
        internal static void Register(Collider2D c)
        {
            if (c.registered) return;
            c.registered = true;
            all.Add(c);
            if (c.shape == null) c.shape = new Shape();
            c.body = FindBody(c);
            if (c.body != null && c.body.registered && !c.body.colliders.Contains(c)) c.body.colliders.Add(c);
            c.BuildShape(c.shape);
            GridUpdate(c);
        }

        internal static void Unregister(Collider2D c)
        {
            if (!c.registered) return;
            c.registered = false;
            all.Remove(c);
            GridRemove(c);
            c.body?.colliders.Remove(c);
            c.body = null;
            // Unity sends the exit callbacks of a collider switched off or destroyed while touching
            var gone = new List<Pair>();
            foreach (var p in pairs.Values) if (p.a == (object)c || p.b == (object)c) gone.Add(p);
            foreach (var p in gone) pairs.Remove(Key(p.a, p.b));
            foreach (var p in gone) { Send(p.a, p.b, "OnTriggerExit2D"); Send(p.b, p.a, "OnTriggerExit2D"); }
        }

        internal static void Register(Rigidbody2D b)
        {
            if (b.registered) return;
            b.registered = true;
            bodies.Add(b);
            dirty = true;
        }

        internal static void Unregister(Rigidbody2D b)
        {
            if (!b.registered) return;
            b.registered = false;
            bodies.Remove(b);
            foreach (var c in b.colliders) if (c.body == (object)b) c.body = null;
            b.colliders.Clear();
            dirty = true;
        }

        internal static void Changed(Collider2D c)
        {
            if (!c.registered) return;
            c.BuildShape(c.shape);
            GridUpdate(c);
        }

        internal static void MarkDirty() => dirty = true;

        internal static Rigidbody2D FindBody(Collider2D c)
        {
            if (c.go == null) return null;
            for (Transform t = c.transform; t != null; t = t.parent)
            {
                var rb = (Rigidbody2D)t.gameObject.GetComponent(typeof(Rigidbody2D));
                if (rb != null) return rb;
            }
            return null;
        }

        /// <summary>Takes every collider's shape and body from the transforms (Physics2D.SyncTransforms).</summary>
        internal static void SyncAll()
        {
            foreach (var b in bodies) b.colliders.Clear();
            foreach (var c in all)
            {
                c.body = FindBody(c);
                if (c.body != null && c.body.registered) c.body.colliders.Add(c);
                else c.body = null;
                c.BuildShape(c.shape);
                GridUpdate(c);
            }
            dirty = false;
            syncedFrame = Time.frameCount;
            syncedStep = stepCount;
        }

        /// <summary>Queries see the transforms as of this frame's first query or the last step.</summary>
        static void EnsureSynced()
        {
            // Unity, with its default autoSyncTransforms off, shows queries the transforms from
            // the last simulation step or the last SyncTransforms call. This stub also resyncs on
            // the first query of each new frame and after any body registration change, so
            // transform moves made earlier in the frame become visible sooner than in Unity.
            if (dirty || syncedFrame != Time.frameCount || syncedStep != stepCount) SyncAll();
        }

        // ---------------- grid ----------------
        static long Key(int x, int y) => ((long)x << 32) ^ (uint)y;
        static (int, int) Key(Collider2D a, Collider2D b)
        {
            int i = a.GetInstanceID(), j = b.GetInstanceID();
            return i < j ? (i, j) : (j, i);
        }

        static bool Range(Vector2 min, Vector2 max, out int x0, out int y0, out int x1, out int y1)
        {
            double fx0 = Math.Floor(min.x / CellSize), fy0 = Math.Floor(min.y / CellSize);
            double fx1 = Math.Floor(max.x / CellSize), fy1 = Math.Floor(max.y / CellSize);
            x0 = y0 = x1 = y1 = 0;
            double count = (fx1 - fx0 + 1) * (fy1 - fy0 + 1);
            if (double.IsNaN(count) || count > MaxCells || count < 1) return false;
            x0 = (int)fx0; y0 = (int)fy0; x1 = (int)fx1; y1 = (int)fy1;
            return true;
        }

        static void GridUpdate(Collider2D c)
        {
            var s = c.shape;
            bool small = Range(s.min, s.max, out int x0, out int y0, out int x1, out int y1);
            if (c.inGrid && small == !c.inBig && (!small || (x0 == c.cx0 && y0 == c.cy0 && x1 == c.cx1 && y1 == c.cy1))) return;
            GridRemove(c);
            c.inGrid = true;
            c.inBig = !small;
            if (all.Count == 1) { worldMin = s.min; worldMax = s.max; }
            else { worldMin = Vector2.Min(worldMin, s.min); worldMax = Vector2.Max(worldMax, s.max); }
            if (!small) { big.Add(c); return; }
            c.cx0 = x0; c.cy0 = y0; c.cx1 = x1; c.cy1 = y1;
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    long k = Key(x, y);
                    if (!cells.TryGetValue(k, out var list)) cells[k] = list = new List<Collider2D>();
                    list.Add(c);
                }
        }

        static void GridRemove(Collider2D c)
        {
            if (!c.inGrid) return;
            c.inGrid = false;
            if (c.inBig) { big.Remove(c); return; }
            for (int x = c.cx0; x <= c.cx1; x++)
                for (int y = c.cy0; y <= c.cy1; y++)
                    if (cells.TryGetValue(Key(x, y), out var list)) list.Remove(c);
        }

        static bool Touch(Shape s, Vector2 min, Vector2 max)
            => s.min.x <= max.x && s.max.x >= min.x && s.min.y <= max.y && s.max.y >= min.y;

        /// <summary>Registered colliders whose box touches [min, max]; append keeps the previous results.</summary>
        static void QueryRaw(Vector2 min, Vector2 max, List<Collider2D> result, bool append = false)
        {
            if (!append) { result.Clear(); mark++; }
            if (!Range(min, max, out int x0, out int y0, out int x1, out int y1) || (x1 - x0 + 1) * (y1 - y0 + 1) > all.Count)
            {
                foreach (var c in all) if (c.mark != mark && Touch(c.shape, min, max)) { c.mark = mark; result.Add(c); }
                return;
            }
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    if (cells.TryGetValue(Key(x, y), out var list))
                        foreach (var c in list)
                            if (c.mark != mark) { c.mark = mark; if (Touch(c.shape, min, max)) result.Add(c); }
            foreach (var c in big) if (c.mark != mark) { c.mark = mark; if (Touch(c.shape, min, max)) result.Add(c); }
        }

        internal static void Query(Vector2 min, Vector2 max, List<Collider2D> result, bool append = false)
        {
            EnsureSynced();
            QueryRaw(min, max, result, append);
        }

        internal static List<Collider2D> Candidates(Vector2 min, Vector2 max)
        {
            var list = new List<Collider2D>();
            Query(min, max, list);
            return list;
        }

        /// <summary>How far a cast from origin can meet anything at all.</summary>
        internal static float Reach(Vector2 origin, float castExtent)
        {
            EnsureSynced();
            if (all.Count == 0) return 0f;
            float dx = Math.Max(Math.Abs(origin.x - worldMin.x), Math.Abs(origin.x - worldMax.x));
            float dy = Math.Max(Math.Abs(origin.y - worldMin.y), Math.Abs(origin.y - worldMax.y));
            return (float)Math.Sqrt(dx * dx + dy * dy) + castExtent + 1f;
        }

        // ---------------- contacts ----------------
        /// <summary>Whether two colliders make contacts (each one's excludeLayers).</summary>
        internal static bool Collides(Collider2D a, Collider2D b)
            => (a.excludeLayers.value & (1 << b.go.layer)) == 0 && (b.excludeLayers.value & (1 << a.go.layer)) == 0;

        // ---------------- step ----------------
        internal static void Step(float dt)
        {
            stepCount++;
            SyncAll();
            foreach (var b in bodies.ToArray())
            {
                if (!b.registered || b.bodyType == RigidbodyType2D.Static) continue;
                bool dynamic = b.bodyType == RigidbodyType2D.Dynamic;
                if (dynamic)
                {
                    Vector2 v = b.velocity + (Physics2D.gravity * b.gravityScale + b.force / b.mass) * dt;
                    b.velocity = v * (1f / (1f + dt * b.drag));
                    b.force = Vector2.zero;
                }
                Vector2 move = b.velocity * dt;
                float dist = move.magnitude;
                int k = 1;
                if (dynamic && dist > 0f)
                {
                    float ext = float.MaxValue;
                    foreach (var c in b.colliders)
                        if (!c.isTrigger) ext = Math.Min(ext, Math.Min(c.shape.max.x - c.shape.min.x, c.shape.max.y - c.shape.min.y));
                    if (ext < float.MaxValue) k = Math.Min(64, Math.Max(1, (int)Math.Ceiling(dist / Math.Max(0.02f, ext * 0.5f))));
                }
                for (int i = 0; i < k; i++)
                {
                    if (dist > 0f) MoveBody(b, move / k);
                    if (dynamic) Resolve(b);
                }
                // Only a set angular velocity rotates the body here: contacts never change it and
                // no angular drag damps it. In Unity, dynamic bodies also spin from collisions
                // unless rotation is frozen, and angular drag slows them.
                if (b.angularVelocity != 0f)
                {
                    b.transform.Rotate(0f, 0f, b.angularVelocity * dt, Space.World);
                    foreach (var c in b.colliders) Changed(c);
                }
            }
            // Only trigger messages are sent; unlike Unity, solid contacts never produce
            // OnCollisionEnter2D, OnCollisionStay2D or OnCollisionExit2D.
            Triggers();
        }

        static void MoveBody(Rigidbody2D b, Vector2 delta)
        {
            var t = b.transform;
            t.position += new Vector3(delta.x, delta.y, 0f);
            foreach (var c in b.colliders) { c.shape.Translate(delta); GridUpdate(c); }
        }

        /// <summary>Pushes a dynamic body out of the solid colliders it overlaps (minimum translation).</summary>
        static void Resolve(Rigidbody2D b)
        {
            for (int iter = 0; iter < 4; iter++)
            {
                bool any = false;
                for (int ci = 0; ci < b.colliders.Count; ci++)
                {
                    var c = b.colliders[ci];
                    if (c.isTrigger) continue;
                    QueryRaw(c.shape.min, c.shape.max, stepBuffer);
                    foreach (var o in stepBuffer)
                    {
                        // Contact filtering here uses only each collider's excludeLayers; Unity
                        // also applies the project's layer collision matrix and includeLayers,
                        // which this stub ignores.
                        if (o == (object)c || o.isTrigger || o.body == (object)b || !Collides(c, o)) continue;
                        float depth = Geometry.Penetration(c.shape, o.shape, out Vector2 n);
                        if (depth <= 1e-5f) continue;
                        var ob = o.body;
                        if (ob != null && ob.bodyType == RigidbodyType2D.Dynamic)
                        {
                            float share = ob.mass / (b.mass + ob.mass);
                            MoveBody(b, n * (-depth * share));
                            MoveBody(ob, n * (depth * (1f - share)));
                            float von = Vector2.Dot(ob.velocity, n);
                            if (von < 0f) ob.velocity -= n * von;
                        }
                        else MoveBody(b, n * -depth);
                        // The only velocity change a contact makes is removing the part pointing
                        // into the other collider. Unity also applies friction and bounciness from
                        // physics materials, which this stub has no notion of.
                        float vn = Vector2.Dot(b.velocity, n);
                        if (vn > 0f) b.velocity -= n * vn;
                        any = true;
                    }
                }
                if (!any) break;
            }
        }

        static void Triggers()
        {
            int stamp = stepCount;
            var events = new List<(string, Pair)>();
            foreach (var b in bodies.ToArray())
            {
                if (!b.registered || b.bodyType == RigidbodyType2D.Static) continue;
                foreach (var c in b.colliders.ToArray())
                {
                    if (!c.registered) continue;
                    QueryRaw(c.shape.min, c.shape.max, stepBuffer);
                    foreach (var o in stepBuffer)
                    {
                        if (o == (object)c || o.body == (object)b || !(c.isTrigger || o.isTrigger) || !Collides(c, o)) continue;
                        var key = Key(c, o);
                        pairs.TryGetValue(key, out var p);
                        if (p != null && p.stamp == stamp) continue;
                        if (!Geometry.Overlaps(c.shape, o.shape)) continue;
                        if (p == null) { p = new Pair { a = c, b = o }; pairs[key] = p; events.Add(("OnTriggerEnter2D", p)); }
                        else events.Add(("OnTriggerStay2D", p));
                        p.stamp = stamp;
                    }
                }
            }
            var ended = new List<Pair>();
            foreach (var p in pairs.Values) if (p.stamp != stamp) ended.Add(p);
            foreach (var p in ended) { pairs.Remove(Key(p.a, p.b)); events.Add(("OnTriggerExit2D", p)); }

            foreach (var (message, p) in events)
            {
                // a pair ended meanwhile (collider switched off by an earlier message) sent its exit already
                if (message != "OnTriggerExit2D" && (!pairs.TryGetValue(Key(p.a, p.b), out var q) || q != p)) continue;
                Send(p.a, p.b, message);
                Send(p.b, p.a, message);
            }
        }

        /// <summary>The message to the scripts of the collider's object and of its rigidbody's object.</summary>
        static void Send(Collider2D self, Collider2D other, string message)
        {
            var g = self.go;
            if (g == null || g.destroyed) return;
            foreach (var comp in g.components.ToArray())
                if (comp is MonoBehaviour mb && !mb.destroyed) Messages.Call(mb, message, other);
            var rb = self.body ?? FindBody(self);
            var rg = rb?.go;
            if (rg != null && rg != (object)g && !rg.destroyed)
                foreach (var comp in rg.components.ToArray())
                    if (comp is MonoBehaviour mb && !mb.destroyed) Messages.Call(mb, message, other);
        }
    }
}
