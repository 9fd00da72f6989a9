/*
 * Chunks flung from a gibbed body. Throw builds an MDL model under MonsterManager's Root, lit from
 * the level at that point. It gives the model a random upward push scaled by damage, a random spin
 * and a removal time. Each frame, Update applies gravity and raycasts the step against the monster
 * layer. A floor-like hit parks the gib, a steeper one bounces it, and no hit moves and spins it.
 */
using System.Collections.Generic;
using QuakeLoader.Quake;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // the flying chunks of a gibbed body: thrown up with a random push, they fall, bounce off walls and come to
    // rest on floors, and are removed after a while.
    public sealed class QuakeGib : MonoBehaviour
    {
        private static readonly List<QuakeGib> All = new List<QuakeGib>();
        private static readonly System.Random Rng = new System.Random();

        private static MonsterManager M { get { return MonsterManager.Instance; } }

        private Vector3 _vel;
        private Vector3 _spin;
        private bool _rest;
        private float _dieAt;

        public static void Throw(string model, Vector3 at, float damage)
        {
            // With more than 120 live gibs, new ones are not made.
            if (M == null || M.Root == null || All.Count > 120) { return; }
            MdlAsset asset = MdlLibrary.Get(model);
            if (asset == null) { return; }
            GameObject go = new GameObject("Gib");
            go.transform.SetParent(M.Root, true);
            go.transform.position = at;
            MdlModel mdl = MdlModel.Create(asset, go.transform, M.Layer, 0);
            mdl.Spin = false;
            if (M.Bsp != null) { mdl.SetLight(M.Bsp.LightPoint(M.W2Q(at))); }

            QuakeGib g = go.AddComponent<QuakeGib>();
            Vector3 push = new Vector3(100f * Cr(), 200f + 100f * (float)Rng.NextDouble(), 100f * Cr());
            // Under 50 damage scales by 0.7, under 200 by 2, otherwise by 4. With 120 damage the
            // upward speed is 400 to 600 before S.
            push *= damage < 50 ? 0.7f : damage < 200 ? 2f : 4f;
            g._vel = push * M.S;
            g._spin = new Vector3(Cr(), Cr(), Cr()) * 600f;
            // heads stay for two minutes, the other chunks for 10 to 20 seconds
            bool head = model.StartsWith("progs/h_");
            g._dieAt = Time.time + (head ? 120f : 10f + 10f * (float)Rng.NextDouble());
            All.Add(g);
        }

        private static float Cr() { return (float)Rng.NextDouble() * 2f - 1f; }

        public static void ClearAll()
        {
            foreach (QuakeGib g in All.ToArray()) { if (g != null) { Destroy(g.gameObject); } }
            All.Clear();
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Update()
        {
            if (Time.time > _dieAt || M == null) { Destroy(gameObject); return; }
            // A resting gib does no more physics and only waits for _dieAt.
            if (_rest) { return; }
            float dt = Time.deltaTime;
            float S = M.S;
            // Gravity is 800·S per second squared.
            _vel += Vector3.down * (800f * S * dt);
            Vector3 step = _vel * dt;
            RaycastHit hit;
            // monsters don't stop a gib, only the world does
            if (step.sqrMagnitude > 1e-8f && Physics.Raycast(transform.position, step.normalized, out hit,
                step.magnitude + 0.02f, 1 << M.Layer, QueryTriggerInteraction.Ignore) &&
                hit.collider.GetComponent<QuakeMonster>() == null)
            {
                // A normal with y above 0.7 counts as floor; anything steeper is treated as wall.
                if (hit.normal.y > 0.7f)
                {
                    // The gib is lifted 0.02 above the surface so it doesn't sit inside it.
                    transform.position = hit.point + Vector3.up * 0.02f;
                    _rest = true;
                    return;
                }
                else
                {
                    // A bounce keeps 40% of the reflected speed and does not move the gib this
                    // frame; the new velocity applies next frame.
                    _vel = Vector3.Reflect(_vel, hit.normal) * 0.4f;
                    return;
                }
            }
            transform.position += step;
            transform.Rotate(_spin * dt, Space.Self);
        }
    }
}
