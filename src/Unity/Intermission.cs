using System;
using System.Collections;
using BepInEx.Logging;
using FistVR;
using HarmonyLib;
using QuakeLoader.Quake;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // Quake's intermission screen, between levels.
    //
    //   * whole-screen art: "gfx/complete.lmp", "gfx/inter.lmp" and the numbers
    //     from gfx.wad, with a plain text fallback when they are missing;
    //   * the player is moved to the intermission camera spot and held there,
    //     with movement velocity zeroed, while the screen is up;
    //   * the player cannot take damage meanwhile;
    //   * a press (not a hold) closes it once MinTime has passed.
    public sealed class Intermission : MonoBehaviour
    {
        public ManualLogSource Log;
        public bool Running { get; private set; }

        // The movement manager's smoothed locomotion velocity.
        static readonly AccessTools.FieldRef<FVRMovementManager, Vector3> LocoVel =
            AccessTools.FieldRefAccess<FVRMovementManager, Vector3>("m_smoothLocoVelocity");

        public float MinTime = 2f;     // not skippable before this much of the screen has been seen
        public float Distance = 1.6f;  // metres in front of the head
        public float Width = 1.6f;     // width of the 320x176 screen in metres

        /// <summary>
        /// Set only by Stop, so the wait loop in Run ends even though Finish has already run.
        /// </summary>
        bool _cancel;
        GameObject _panel;
        Texture2D _tex;
        Material _mat;
        Mesh _mesh;
        bool _holding;
        Vector3 _holdPos;
        Quaternion _holdRot;

        // ---- API ---------------------------------------------------------------

        public IEnumerator Run(QuakeWorld w, QuakeFs fs, QuakePalette pal,
            Vector3? eye, float yawDeg, Transform root)
        {
            Running = true;
            _cancel = false;
            // Quake's intermission leaves no way to take damage.
            ArmorPatch.Invulnerable = true;
            // a centre message still on the screen at the end would print over this
            CenterPrint.Hide();

            // The stats are copied once here, so the screen and the log show the values from the
            // moment the level ended.
            float time = w.Time;
            int secrets = w.SecretsFound, totalSecrets = w.SecretsTotal;
            int kills = w.MonstersKilled, totalKills = w.TotalMonsters;
            // Example: time 125.7 gives "2:05". Seconds are padded to two digits and minutes are
            // not.
            Log.LogInfo("Intermission: time " + (int)time / 60 + ":" +
                ((int)time % 60).ToString("00") + ", secrets " + secrets + "/" + totalSecrets +
                ", kills " + kills + "/" + totalKills + ".");

            // Move the player to the intermission camera spot, facing yawDeg.
            try
            {
                var loco = GM.CurrentMovementManager;
                var body = GM.CurrentPlayerBody;
                if (eye != null && loco != null && body != null &&
                    body.Head != null && GM.CurrentPlayerRoot != null)
                {
                    // Put the feet so that the head ends up at the camera's height.
                    float height = Mathf.Clamp(
                        body.Head.position.y - GM.CurrentPlayerRoot.position.y, 0.8f, 2.1f);
                    // Yaw 0 faces +X and 90 faces +Z, in root's space when root is given and in
                    // world space otherwise.
                    float yaw = yawDeg * Mathf.Deg2Rad;
                    Vector3 dir = root != null
                        ? root.TransformDirection(new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw)))
                        : new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
                    // The feet go one head-height below the eye. With the eye at y 10 and the head
                    // 1.7 above the root, the feet land at y 8.3.
                    loco.TeleportToPoint(eye.Value - Vector3.up * height, true, dir);
                }
            }
            catch (Exception e) { Log.LogWarning("Intermission spot: " + e.Message); }

            yield return null;          // let the spot take before the body is held there
            yield return null;

            // Hold the body where it stands now.
            if (GM.CurrentMovementManager != null)
            {
                // Taken after the two frames above, so the pose being held is the one after the
                // teleport.
                _holdPos = GM.CurrentMovementManager.transform.position;
                _holdRot = GM.CurrentMovementManager.transform.rotation;
                _holding = true;
            }

            SwimPatch.Frozen = true;
            // If the screen fails to build, the wait below still runs, so the player can still
            // close it.
            try { Show(fs, pal, time, secrets, totalSecrets, kills, totalKills); }
            catch (Exception e) { Log.LogWarning("Intermission screen: " + e.Message); }

            float start = Time.time;
            // Presses before MinTime are ignored. After that, the first press ends the wait; a
            // cancel ends it at any time.
            while (!_cancel && (Time.time - start < MinTime || !Pressed()))
                yield return null;

            Finish();
        }

        /// <summary>
        /// Finish may run again when Run's loop sees _cancel. It nulls everything it frees, so a
        /// second call only resets the flags.
        /// </summary>
        public void Stop() { if (Running) { _cancel = true; Finish(); } }

        void Finish()
        {
            _holding = false;
            SwimPatch.Frozen = false;
            ArmorPatch.Invulnerable = false;
            if (_panel != null) Destroy(_panel);
            if (_tex != null) Destroy(_tex);
            if (_mat != null) Destroy(_mat);
            if (_mesh != null) Destroy(_mesh);
            _panel = null; _tex = null; _mat = null; _mesh = null;
            Running = false;
        }

        /// <summary>
        /// Held in both places, so physics steps and the end of each frame both see the held
        /// position.
        /// </summary>
        void FixedUpdate() { Hold(); }
        void LateUpdate() { Hold(); }

        // Keeps the body at the held position and zeroes its locomotion velocity.
        void Hold()
        {
            if (!_holding) return;
            var loco = GM.CurrentMovementManager;
            if (loco == null) return;
            // A turn counts as a new pose to hold rather than being undone. Only position drift
            // beyond 1e-4 m (the square root of 1e-8) is pulled back.
            if (loco.transform.rotation != _holdRot)
            {
                // The rotation changed: take the new pose as the one to hold.
                _holdPos = loco.transform.position;
                _holdRot = loco.transform.rotation;
            }
            else if ((loco.transform.position - _holdPos).sqrMagnitude > 1e-8f)
                loco.transform.position = _holdPos;
            // Zeroed on every call, so locomotion input cannot build up speed while held.
            LocoVel(loco) = Vector3.zero;
        }

        // A trigger, a menu press, or a key. Held does not count - same rule as Quake.
        static bool Pressed()
        {
            if (Input.anyKeyDown) return true;
            var loco = GM.CurrentMovementManager;
            if (loco == null || loco.Hands == null) return false;
            foreach (FVRViveHand h in loco.Hands)
            {
                if (h == null) continue;
                HandInput input = h.Input;
                if (input.TriggerDown || input.AXButtonDown || input.BYButtonDown ||
                    input.TouchpadDown || input.Secondary2AxisInputDown) return true;
            }
            return false;
        }

        void Show(QuakeFs fs, QuakePalette pal, float time, int secrets, int totalSecrets,
            int kills, int totalKills)
        {
            Transform head = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head : null;
            if (head == null) return;
            // Looking straight up or down leaves no horizontal forward part, so head.up is used
            // instead. The threshold 0.0001 is a length of 0.01.
            Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.ProjectOnPlane(head.up, Vector3.up);
            fwd.Normalize();

            _panel = new GameObject("QuakeIntermission");
            _panel.transform.position = head.position + fwd * Distance;
            _panel.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);

            GfxWad wad = null;
            byte[] wadData = fs != null ? fs.Read("gfx.wad") : null;
            if (wadData != null)
                try { wad = GfxWad.Load(wadData); } catch (Exception) { }
            var scr = new IntermissionScreen(wad, fs != null ? fs.Read("gfx/complete.lmp") : null,
                fs != null ? fs.Read("gfx/inter.lmp") : null);

            if (scr.Usable && pal != null)
            {
                scr.Draw(time, secrets, totalSecrets, kills, totalKills);
                bool blend;
                Shader shader = FindShader(out blend);
                byte[] rgba = GfxWad.ToRgba(scr.Pixels, IntermissionScreen.Width, IntermissionScreen.Height,
                    pal, IntermissionScreen.Clear);
                _tex = new Texture2D(IntermissionScreen.Width, IntermissionScreen.Height, TextureFormat.RGBA32, false);
                _tex.name = "QuakeIntermission";
                _tex.filterMode = FilterMode.Point;
                _tex.wrapMode = TextureWrapMode.Clamp;
                _tex.LoadRawTextureData(rgba);
                _tex.Apply(false, false);

                _mat = new Material(shader);
                _mat.name = "QuakeIntermission";
                _mat.mainTexture = _tex;
                // 3200 is after the transparent queue (3000), so the panel draws after the level's
                // transparent surfaces.
                _mat.renderQueue = 3200;
                if (_mat.HasProperty("_Cutoff")) _mat.SetFloat("_Cutoff", 0.5f);
                if (_mat.HasProperty("_Color")) _mat.color = Color.white;

                // Height keeps the 320:176 ratio: a width of 1.6 m gives 0.88 m.
                _mesh = QuakeGfx.Quad(Width, Width * IntermissionScreen.Height / IntermissionScreen.Width);
                _panel.AddComponent<MeshFilter>().sharedMesh = _mesh;
                MeshRenderer mr = _panel.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;

                if (scr.Missing.Count > 0)
                    Log.LogInfo("Intermission screen: missing " + string.Join(", ", scr.Missing.ToArray()));
            }
            else
            {
                // No usable art or palette: show the numbers as text.
                var label = _panel.AddComponent<QuakeText>();
                // This fits 24 characters across the panel width, each about 0.067 m at a width of
                // 1.6.
                label.CharSize = Width / 24f;
                label.Set(QuakeGfx.Gold("COMPLETE") + "\n\n" + string.Format(
                    "Time    {0}:{1:00}\nSecrets {2}/{3}\nKills   {4}/{5}",
                    (int)time / 60, (int)time % 60, secrets, totalSecrets, kills, totalKills));
            }
        }

        // Returns the shader and whether it is a blended one (true) or the cutout (false).
        static Shader FindShader(out bool blend)
        {
            var loaded = Resources.FindObjectsOfTypeAll<Shader>();
            // Tried in this order, each by Shader.Find and then among loaded shaders. Only the
            // cutout reports blend false.
            string[] pick = { "Unlit/Transparent Cutout", "Unlit/Transparent",
                              "Sprites/Default", "UI/Default" };
            foreach (string name in pick)
            {
                Shader s = Shader.Find(name);
                if (s == null) foreach (var l in loaded) if (l != null && l.name == name) { s = l; break; }
                if (s != null && s.isSupported) { blend = name != "Unlit/Transparent Cutout"; return s; }
            }
            blend = false;
            // OpaqueShader is set only once a LevelBuilder has been constructed. Until then, this
            // falls back to Shader.Find.
            return LevelBuilder.OpaqueShader ?? Shader.Find("Unlit/Texture");
        }

        /// <summary>
        /// Clears invulnerability and the hold if the component is disabled while the screen is up.
        /// </summary>
        void OnDisable() { if (Running) Finish(); }
    }
}
