/*
 * Draws a world-space VR tablet out of quads and text meshes and turns `LionLoader.Shared()`
 * entries into tabs with paged two-column button grids. It also decodes Quake MDL models into
 * per-frame vertex arrays and lazily built brightness-level materials, cached by name. Summon
 * creates or positions the tablet. Each Update compares a layout key to decide whether to rebuild,
 * relabels buttons every quarter second, then handles hover, press and grip-carry for up to two
 * hands. Each section entry is an object[] holding a title string, a `Func<string[]>` of labels
 * and an `Action<int>` click handler. `MdlLibrary.Setup` must supply a filesystem and palette
 * before `MdlLibrary.Get` returns anything, and `MdlAsset.Material` reads `MdlLibrary`'s palette
 * and shader.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace QuakeLoader.Unity
{
    /// <summary>
    /// Shared tablet for all registered loader sections: one tab per section,
    /// 2x7 paged button grids, rebuilt when the layout changes or a button asks
    /// for it. Self-drawn from quads on a hidden GameObject under DontDestroyOnLoad.
    /// Summon places it in front of the head; grip near the panel to move it;
    /// point a controller at it and pull the trigger to press a button.
    /// A hand that holds or hovers an interactable is ignored by the tablet.
    /// </summary>
    public sealed class LionTablet : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by Summon and kept static so Summon and Hide work without a reference;
        /// the GameObject survives scene loads.
        /// </summary>
        private static LionTablet _instance;

        /// <summary>
        /// Panel geometry in tablet-local units: a 0.44 by 0.34 panel, with header height, tab row
        /// height, padding, button height and vertical gap between grid rows.
        /// </summary>
        private const float
            W = 0.44f,
            H = 0.34f,
            HeaderH = 0.035f,
            TabH = 0.030f,
            Pad = 0.008f,
            BtnH = 0.030f,
            Gap = 0.005f;

        /// <summary>
        /// Two columns by seven rows gives 14 slots per page; Rebuild drops to six rows when a
        /// section needs paging.
        /// </summary>
        private const int
            Columns = 2,
            RowsPerPage = 7;

        /// <summary>
        /// One material per color, shared by every quad of that color across rebuilds; Mat
        /// re-creates an entry whose material has been destroyed.
        /// </summary>
        private static readonly Dictionary<Color, Material> Mats = new Dictionary<Color, Material>();
        /// <summary>
        /// Header and TabOn share the same value, so the selected tab matches the header strip.
        /// </summary>
        private static readonly Color
            Panel = new Color(0.10f, 0.11f, 0.13f),
            Header = new Color(0.55f, 0.08f, 0.06f),
            Btn = new Color(0.22f, 0.24f, 0.28f),
            BtnHover = new Color(0.45f, 0.30f, 0.12f),
            BtnPressed = new Color(0.85f, 0.55f, 0.15f),
            Tab = new Color(0.16f, 0.17f, 0.20f),
            TabOn = new Color(0.55f, 0.08f, 0.06f),
            Laser = new Color(1f, 0.6f, 0.2f);

        private static Shader _quadShader;
        private static Font _font;

        /// <summary>
        /// Root of all rebuilt visuals; destroying it removes the whole previous layout in one
        /// step.
        /// </summary>
        private Transform _content;
        /// <summary>
        /// Every pressable button of the current layout, in creation order; the hit test in Update
        /// takes the first match.
        /// </summary>
        private readonly List<Hit> _hits = new List<Hit>();
        /// <summary>
        /// _tab indexes the `Shared()` list and _page is the page within that tab; both are clamped
        /// by Rebuild.
        /// </summary>
        private int _tab, _page;
        private int _sectionCount = -1;
        /// <summary>
        /// Null forces a Rebuild on the next Update; otherwise it is compared with
        /// CurrentLayoutKey.
        /// </summary>
        private string _layoutKey;
        /// <summary>
        /// The button any hand currently points at, used only for highlighting.
        /// </summary>
        private Hit _hover;
        /// <summary>
        /// _pressed keeps the pressed color until _pressedUntil, then reverts to hover or base
        /// color.
        /// </summary>
        private float _pressedUntil;
        private Hit _pressed;
        // Laser per hand index, allocated on first use.
        private LineRenderer[] _lasers = new LineRenderer[2];
        /// <summary>
        /// The hand carrying the tablet, plus the tablet's position and rotation relative to that
        /// hand captured at grab time.
        /// </summary>
        private FistVR.FVRViveHand _carry;
        private Vector3 _carryPos;
        private Quaternion _carryRot;
        /// <summary>
        /// Time of the next relabel pass and layout check; Press sets it to zero to run both on the
        /// next frame.
        /// </summary>
        private float _nextRefresh;

        /// <summary>
        /// T is the background quad, whose localPosition is compared with tablet-local hit points;
        /// W and H are the full button size; Text is re-evaluated on each relabel pass.
        /// </summary>
        private sealed class Hit
        {
            public Transform T;
            public Renderer Bg;
            public TextMesh Label;
            public Color Base;
            public float W, H;
            public Action OnPress;
            public Func<string> Text;
        }

        /// <summary>
        /// Does nothing if there is no player body or head; otherwise creates the tablet once,
        /// reactivates it and places it in front of the head.
        /// </summary>
        public static void Summon()
        {
            var body = FistVR.GM.CurrentPlayerBody;
            if (body == null || body.Head == null) return;
            if (_instance == null)
            {
                GameObject go = new GameObject("LionLoaderTablet");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<LionTablet>();
            }
            _instance.gameObject.SetActive(true);
            Transform head = body.Head;
            Vector3 fwd = head.forward;
            // Flattening the look direction keeps the tablet level when the player looks up or
            // down; looking straight up or down falls back to world forward.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            // The tablet is placed 0.45 ahead horizontally and 0.2 below the head.
            Vector3 pos = head.position + fwd * 0.45f - Vector3.up * 0.2f;
            _instance.transform.position = pos;
            // Forward points away from the head, so the quads' visible side faces the player, and
            // RayOnPanel accepts only rays that travel along forward; the result is then tilted 10
            // degrees about local X.
            _instance.transform.rotation = Quaternion.LookRotation(pos - head.position, Vector3.up)
                                           * Quaternion.Euler(-10f, 0f, 0f);
            _instance._layoutKey = null; // force a rebuild now & on open
        }

        /// <summary>
        /// Deactivating stops Update, but tab, page and cached visuals are kept for the next
        /// Summon.
        /// </summary>
        public static void Hide()
        {
            if (_instance != null) _instance.gameObject.SetActive(false);
        }

        private static Material Mat(Color c)
        {
            Material m;
            if (Mats.TryGetValue(c, out m) && m != null) return m;
            // The three shader names are tried in order and the first one found is kept for every
            // later material.
            if (_quadShader == null)
                _quadShader = Shader.Find("Unlit/Texture") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Standard");
            // Flat color material: a 1x1 texture tinted by a WHITE material color.
            Texture2D one = new Texture2D(1, 1);
            one.SetPixel(0, 0, c);
            one.Apply();
            m = new Material(_quadShader) { mainTexture = one, color = Color.white };
            Mats[c] = m;
            return m;
        }

        /// <summary>
        /// Creates a quad of size w by h at (x, y) with depth z; more negative z sits nearer the
        /// viewer, which sets the layering of panel, header, buttons and text.
        /// </summary>
        private Renderer Quad(Transform parent, float x, float y, float w, float h, float z, Color c)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Pointing and grabbing use the plane math in RayOnPanel and NearPanel, not physics,
            // so the primitive's collider is removed.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, y, z);
            go.transform.localScale = new Vector3(w, h, 1f);
            Renderer r = go.GetComponent<Renderer>();
            r.sharedMaterial = Mat(c);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        /// <summary>Centered text auto-shrunk to fit maxW; maxH sets the
        /// character size.</summary>
        private TextMesh Text(Transform parent, string s, float x, float y, float maxW, float maxH,
                              Color c, bool bold = false)
        {
            // Arial is loaded from the built-in resources once and reused by every label.
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            GameObject go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            // A z of -0.002 places text in front of buttons at -0.001 and the header at -0.0005.
            go.transform.localPosition = new Vector3(x, y, -0.002f);
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.font = _font;
            tm.fontSize = 64;
            // The character size scales with the row height: for BtnH 0.030 it is 0.030 × 10 / 64
            // × 0.6 = 0.0028125.
            tm.characterSize = maxH * 10f / 64f * 0.6f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            tm.color = c;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            // A TextMesh renders only with its font's material, so that material is assigned
            // explicitly.
            mr.sharedMaterial = _font.material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            SetText(tm, s, maxW);
            return tm;
        }

        /// <summary>Sets the label text; if its natural width exceeds maxW,
        /// the label's own transform is scaled down to fit.</summary>
        private static void SetText(TextMesh tm, string s, float maxW)
        {
            tm.text = s ?? "";
            // Scale is reset before measuring, so a shrink applied for earlier, longer text
            // doesn't carry over.
            tm.transform.localScale = Vector3.one;
            // A label whose bounds have zero size measures as width 0 and is never scaled.
            float nat = tm.GetComponent<MeshRenderer>().bounds.size.magnitude > 0f
                ? WidthLocal(tm) : 0f;
            // Uniform shrink: a natural width of 0.3 against maxW 0.2 gives a scale of 0.667.
            if (nat > maxW && nat > 0f) tm.transform.localScale = Vector3.one * (maxW / nat);
        }

        /// <summary>Width of the text mesh along the parent's right axis,
        /// expressed in the parent's local units.</summary>
        private static float WidthLocal(TextMesh tm)
        {
            // Projects the renderer's world-space bounds extents onto the parent's right axis to
            // get a world width along it.
            Bounds b = tm.GetComponent<MeshRenderer>().bounds;
            Vector3 ax = tm.transform.parent != null ? tm.transform.parent.right : Vector3.right;
            Vector3 ext = b.extents;
            float width = 2f * (Mathf.Abs(ax.x) * ext.x + Mathf.Abs(ax.y) * ext.y + Mathf.Abs(ax.z) * ext.z);
            // Dividing by the parent's x lossy scale converts world width to parent-local units;
            // the 1e-5 floor avoids division by zero.
            float scale = tm.transform.parent != null ? tm.transform.parent.lossyScale.x : 1f;
            return width / Mathf.Max(1e-5f, scale);
        }

        // --- hits list helpers ------------------------------------------------

        private Hit AddButton(float cx, float cy, float w, float h, Color baseColor, Func<string> text,
                              Action press, bool bold = false)
        {
            // The label is placed at the same center under the same parent, and its width is
            // reduced by Pad so text keeps a margin inside the button.
            Renderer bg = Quad(_content, cx, cy, w, h, -0.001f, baseColor);
            // The text delegate is invoked once here for the initial label and kept in the Hit for
            // later relabeling.
            TextMesh label = Text(bg.transform.parent, text(), cx, cy, w - Pad, h, Color.white, bold);
            Hit hit = new Hit
            {
                T = bg.transform, Bg = bg, Label = label,
                Base = baseColor, W = w, H = h, OnPress = press, Text = text,
            };
            _hits.Add(hit);
            return hit;
        }

        /// <summary>
        /// Returns null when the index is out of range or the entry isn't an object[]; callers then
        /// show "?" or no buttons.
        /// </summary>
        private object[] Section(int i)
        {
            ArrayList shared = LionLoader.Shared();
            if (i < 0 || i >= shared.Count) return null;
            return shared[i] as object[];
        }

        private void Rebuild()
        {
            // Tear down old visuals.
            if (_content != null) UnityEngine.Object.Destroy(_content.gameObject);
            // Hits, hover and pressed are reset because they refer to buttons of the old layout.
            _hits.Clear();
            _hover = null;
            _pressed = null;
            _content = new GameObject("Content").transform;
            _content.SetParent(transform, false);
            int n = LionLoader.Shared().Count;
            _sectionCount = n;
            // Clamps the tab when sections were removed; CurrentLayoutKey applies the same clamp
            // so the two keys agree.
            if (_tab >= n) _tab = 0;

            // Panel both faces.
            Quad(_content, 0f, 0f, W, H, 0f, Panel);
            // A quad is single-sided, so a second copy rotated 180 degrees and set 0.001 behind
            // makes the back of the panel visible too.
            Quad(_content, 0f, 0f, W, H, 0.001f, Panel).transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            float top = H / 2f;

            // Header.
            Quad(_content, 0f, top - HeaderH / 2f, W, HeaderH, -0.0005f, Header);
            Text(_content, "LionLoader", -0.15f, top - HeaderH / 2f, 0.12f, HeaderH * 0.9f, Color.white, bold: true);
            // The close button sits at x = 0.22 - 0.025 = 0.195 in the header's right end and
            // calls Hide.
            AddButton(W / 2f - 0.025f, top - HeaderH / 2f, HeaderH, HeaderH - 0.008f, Btn,
                () => "X", () => Hide(), bold: true);

            // Storing "empty" matches what CurrentLayoutKey returns with no sections, so the empty
            // layout isn't rebuilt every check.
            if (n == 0)
            {
                Text(_content, "No loaders registered.", 0f, 0f, 0.4f, BtnH, Color.white);
                _layoutKey = "empty";
                return;
            }

            // Tabs ARE the sections.
            float tabsY = top - HeaderH - Pad - TabH / 2f;
            // n tabs share the width with n + 1 paddings: with 3 sections each tab is (0.44 -
            // 0.032) / 3 = 0.136 wide.
            float tabW = (W - Pad * (n + 1)) / n;
            for (int i = 0; i < n; i++)
            {
                object[] sec = Section(i);
                string title = sec != null ? (string)sec[0] : "?";
                // Copies the loop index so each tab's closure keeps its own value.
                int capture = i;
                Color col = i == _tab ? TabOn : Tab;
                // The tab title is read at build time and stays until the next rebuild. A click
                // selects the tab, resets the page and nulls the key, so the next Update rebuilds.
                AddButton(-W / 2f + Pad + tabW / 2f + i * (tabW + Pad), tabsY, tabW, TabH, col,
                    () => title, () => { _tab = capture; _page = 0; _layoutKey = null; });
            }

            // This tab's section.
            object[] active = Section(_tab);
            // Labels are read once here to size the grid; with no section the grid is empty.
            string[] labels = active != null ? ((Func<string[]>)active[1]).Invoke() : new string[0];
            Action<int> onClick = active != null ? (Action<int>)active[2] : null;

            // A section that needs paging gives its last row to the pager: 14 labels fit on one
            // page, more are shown 12 to a page.
            int cols = Columns, rows = labels.Length > Columns * RowsPerPage ? RowsPerPage - 1 : RowsPerPage, perPage = cols * rows;
            // Ceiling division with at least one page: 15 labels at 12 per page give 2 pages, and
            // 0 labels give 1.
            int pages = Mathf.Max(1, (labels.Length + perPage - 1) / perPage);
            // If the item count shrank so the current page no longer exists, the view goes back to
            // the first page.
            if (_page >= pages) _page = 0; // clamp

            // Two cells share the inner width: (0.44 - 0.024) / 2 = 0.208 each.
            float innerW = W - Pad * (cols + 1);
            float cellW = innerW / cols;
            float gridTop = tabsY - TabH / 2f - Pad;
            // Slots fill row by row: slot 3 lands in row 1, column 1.
            for (int slot = 0; slot < perPage; slot++)
            {
                // The item index is global across pages, so page 1 with 12 per page starts at item
                // 12.
                int item = _page * perPage + slot;
                if (item >= labels.Length) break;
                int row = slot / cols, col = slot % cols;
                float cx = -W / 2f + Pad + cellW / 2f + col * (cellW + Pad);
                // Rows step down by BtnH + Gap = 0.035 from the grid top.
                float cy = gridTop - BtnH / 2f - row * (BtnH + Gap);
                int capture = item;
                object[] sec = active;
                AddButton(cx, cy, cellW, BtnH, Btn,
                    () => {
                        // Labels are re-read on every relabel pass, so text can change without a
                        // rebuild; an index past a list that has since shrunk shows an empty label
                        // until the layout check rebuilds.
                        string[] current = ((Func<string[]>)sec[1]).Invoke();
                        return capture < current.Length ? current[capture] : "";
                    },
                    () => { if (onClick != null) onClick(capture); },
                    false);
            }

            // Paging row (only when needed).
            if (pages > 1)
            {
                // The pager row center is -0.17 + 0.015 + 0.008 = -0.147. The grid top is 0.089,
                // so a seventh row would be centered at -0.136 and overlap it; six rows end at
                // -0.116.
                float pagerY = -H / 2f + BtnH / 2f + Pad;
                AddButton(-0.08f, pagerY, 0.10f, BtnH, Tab,
                    () => "< Prev", () => { _page = (_page + pages - 1) % pages; _layoutKey = null; });
                // The page counter is plain text, not a Hit, so only a rebuild updates it; every
                // page change nulls the key and causes one.
                Text(_content, (_page + 1) + " / " + pages, 0f, pagerY, 0.05f, BtnH, Color.white);
                AddButton(0.08f, pagerY, 0.10f, BtnH, Tab,
                    () => "Next >", () => { _page = (_page + 1) % pages; _layoutKey = null; });
            }

            // The format must match CurrentLayoutKey exactly; it stores the already clamped tab
            // and page.
            _layoutKey = n + ":" + _tab + ":" + _page + ":" + labels.Length;
        }

        /// <summary>Cheap structural key that changes when the section count,
        /// tab, page or item count of the active section changes.</summary>
        private string CurrentLayoutKey()
        {
            // Called at most every RefreshInterval from Update; it invokes the active section's
            // label delegate to count items.
            int n = LionLoader.Shared().Count;
            if (n == 0) return "empty";
            // The same tab clamp as Rebuild, so a removed tab doesn't yield a key that differs on
            // every check.
            int tab = _tab < n ? _tab : 0;
            object[] section = Section(tab);
            int count = section != null ? ((Func<string[]>)section[1]).Invoke().Length : 0;
            return n + ":" + tab + ":" + _page + ":" + count;
        }

        // --- per-frame: move tracking, hover states, presses -----------------

        private const float RefreshInterval = 0.25f;

        /// <summary>
        /// Each frame runs the rebuild check, the timed relabel, per-hand carry, grab and aim, then
        /// updates the hover highlight and ends an expired press flash.
        /// </summary>
        private void Update()
        {
            // Layout change -> rebuild.
            if (_layoutKey == null || (Time.time >= _nextRefresh && CurrentLayoutKey() != _layoutKey))
                Rebuild();

            // Cheap in-place relabel for dynamic counts (~4/s).
            if (Time.time >= _nextRefresh)
            {
                // The next check is scheduled 0.25 s ahead, so both the layout comparison and
                // relabeling run about four times per second.
                _nextRefresh = Time.time + RefreshInterval;
                for (int i = 0; i < _hits.Count; i++)
                {
                    string s = _hits[i].Text();
                    // SetText runs only when the text changed, avoiding a bounds measurement for
                    // unchanged labels.
                    if (_hits[i].Label.text != s) SetText(_hits[i].Label, s, _hits[i].W - Pad);
                }
            }

            FistVR.FVRMovementManager mover = FistVR.GM.CurrentMovementManager;
            Hit hoverThisFrame = null;
            if (mover != null && mover.Hands != null)
            {
                // At most two hands are handled, matching the two laser slots.
                for (int i = 0; i < mover.Hands.Length && i < 2; i++)
                {
                    FistVR.FVRViveHand hand = mover.Hands[i];
                    if (hand == null) { ShowLaser(i, false, Vector3.zero, Vector3.zero); continue; }

                    // Carried: follow the hand until the grip is released.
                    if (ReferenceEquals(_carry, hand))
                    {
                        // Releasing grip ends the carry. While carrying, the hand neither aims nor
                        // presses.
                        if (!hand.Input.GripPressed) { _carry = null; }
                        else
                        {
                            // Re-applies the hand-relative pose captured at grab, so the tablet
                            // keeps the same offset and orientation to the hand.
                            transform.position = hand.transform.TransformPoint(_carryPos);
                            transform.rotation = hand.transform.rotation * _carryRot;
                        }
                        ShowLaser(i, false, Vector3.zero, Vector3.zero);
                        continue;
                    }

                    // Never steal from a hand that already has an interactable.
                    if (hand.CurrentInteractable != null)
                    {
                        ShowLaser(i, false, Vector3.zero, Vector3.zero);
                        continue;
                    }
                    Vector3 handPos = hand.transform.position;
                    // A grab needs no other hand already carrying, a grip press this frame and the
                    // hand within 0.06 of the panel's rectangle and 0.09 of its plane.
                    if (_carry == null && hand.Input.GripDown && NearPanel(handPos, 0.06f))
                    {
                        _carry = hand;
                        // These are the inverses of the transforms applied while carrying, so the
                        // tablet doesn't jump on the first carried frame.
                        _carryPos = hand.transform.InverseTransformPoint(transform.position);
                        _carryRot = Quaternion.Inverse(hand.transform.rotation) * transform.rotation;
                        continue;
                    }

                    // Aim: pointing transform -> panel plane -> UI rect.
                    Transform ray = hand.PointingTransform != null ? hand.PointingTransform : hand.transform;

                    Vector3 hitPoint;
                    if (!RayOnPanel(ray.position, ray.forward, out hitPoint))
                    {
                        ShowLaser(i, false, Vector3.zero, Vector3.zero);
                        continue;
                    }

                    // Hits are tested in tablet-local space; _content sits at the tablet origin
                    // with identity local rotation, so button local positions share that space.
                    Vector3 local = transform.InverseTransformPoint(hitPoint);
                    Hit hoverHit = null;
                    for (int h = 0; h < _hits.Count; h++)
                    {
                        Vector3 hp = _hits[h].T.localPosition;
                        if (Mathf.Abs(local.x - hp.x) <= _hits[h].W / 2f &&
                            Mathf.Abs(local.y - hp.y) <= _hits[h].H / 2f)
                        { hoverHit = _hits[h]; break; }
                    }

                    ShowLaser(i, true, ray.position, hitPoint);
                    // When both hands point at buttons, the later hand's button is the one
                    // highlighted.
                    if (hoverHit != null) hoverThisFrame = hoverHit;

                    // TriggerDown fires once per pull, so holding the trigger presses a button
                    // only once.
                    if (hoverHit != null && hand.Input.TriggerDown) Press(hoverHit);
                }
            }

            // Highlighting changes only when the hover target changes, and the button in its press
            // flash keeps the pressed color.
            if (!ReferenceEquals(hoverThisFrame, _hover))
            {
                if (_hover != null && _hover.Bg != null && !ReferenceEquals(_hover, _pressed))
                    _hover.Bg.sharedMaterial = Mat(_hover.Base);
                _hover = hoverThisFrame;
                if (_hover != null && !ReferenceEquals(_hover, _pressed))
                    _hover.Bg.sharedMaterial = Mat(BtnHover);
            }

            // After the 0.12 s flash, the button returns to the hover color if still pointed at,
            // otherwise to its base color.
            if (_pressed != null && Time.time >= _pressedUntil)
            {
                if (_pressed.Bg != null)
                    _pressed.Bg.sharedMaterial = Mat(ReferenceEquals(_pressed, _hover) ? BtnHover : _pressed.Base);
                _pressed = null;
            }
        }

        /// <summary>
        /// Press flashes the button, runs its callback and brings the next relabel forward. A
        /// callback that nulls the layout key causes a rebuild on the next Update, which clears
        /// _pressed.
        /// </summary>
        private void Press(Hit h)
        {
            if (h.Bg != null) h.Bg.sharedMaterial = Mat(BtnPressed);
            _pressed = h;
            _pressedUntil = Time.time + 0.12f;
            try { if (h.OnPress != null) h.OnPress(); }
            catch (Exception e) { Debug.LogError("LionLoader button failed: " + e); }
            // Force immediate relabel so the click visibly responds without waiting.
            _nextRefresh = 0f;
        }

        /// <summary>Ray-rect intersection against the panel's local quad rect,
        /// limited to 3 m; parallel or back-facing rays never hit.</summary>
        private bool RayOnPanel(Vector3 from, Vector3 dir, out Vector3 point)
        {
            // The plane passes through the tablet position with normal transform.forward.
            point = Vector3.zero;
            Vector3 n = transform.forward;
            float denom = Vector3.Dot(dir, n);
            // A positive dot means the ray travels along forward, which from Summon's placement is
            // from the player's side toward the panel.
            if (denom <= 1e-4f) return false; // parallel or back-facing
            // t is the distance along dir to the plane in dir lengths: from 1 unit in front with
            // dir straight along forward, t = 1.
            float t = Vector3.Dot(transform.position - from, n) / denom;
            if (t < 0f || t > 3f) return false;
            point = from + dir * t;
            Vector3 local = transform.InverseTransformPoint(point);
            return Mathf.Abs(local.x) <= W / 2f && Mathf.Abs(local.y) <= H / 2f;
        }

        /// <summary>Panel-local box test with a margin, used to start a
        /// grip-drag when the hand is close to the panel.</summary>
        private bool NearPanel(Vector3 p, float margin)
        {
            // With margin 0.06 the box is 0.28 by 0.23 half-size in the plane and 0.09 in depth
            // either side.
            Vector3 local = transform.InverseTransformPoint(p);
            return Mathf.Abs(local.x) <= W / 2f + margin
                && Mathf.Abs(local.y) <= H / 2f + margin
                && Mathf.Abs(local.z) <= margin + 0.03f;
        }

        /// <summary>
        /// Lasers are created lazily per hand index as children of the tablet but use world-space
        /// points, so the line matches the ray even while the tablet moves.
        /// </summary>
        private void ShowLaser(int i, bool on, Vector3 a, Vector3 b)
        {
            LineRenderer lr = _lasers[i];
            if (!on)
            {
                if (lr != null) lr.enabled = false;
                return;
            }
            if (lr == null)
            {
                GameObject go = new GameObject("Laser" + i);
                go.transform.SetParent(transform, false);
                lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.startWidth = lr.endWidth = 0.002f;
                lr.sharedMaterial = Mat(Laser);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                _lasers[i] = lr;
            }
            lr.enabled = true;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
        }
    }

    /// <summary>
    /// Per-MDL asset: the raw MdlFile, the decoded MdlMesh, a per-level
    /// material bank, and per-frame vertex positions in meters.
    /// </summary>
    public sealed class MdlAsset
    {
        /// <summary>Brightness levels per skin.</summary>
        public const int Levels = 16;

        public string Name;
        public QuakeLoader.Quake.MdlFile File;
        public QuakeLoader.Quake.MdlMesh Mesh;
        /// <summary>[frame][vertex] in model-local meters.</summary>
        public Vector3[][] Frames;
        /// <summary>
        /// One UV per vertex, read from interleaved u, v pairs in the mesh.
        /// </summary>
        public Vector2[] Uv;
        /// <summary>
        /// Bounds cover every vertex of every frame, so they contain the model in any animation
        /// pose.
        /// </summary>
        public Bounds Bounds;

        /// <summary>Frame indices of the animation with the given name prefix.</summary>
        public int[] Sequence(string prefix) { return File.Sequence(prefix); }

        // -- Materials ---------------------------------------------------------

        private readonly Dictionary<int, Material> _mats = new Dictionary<int, Material>();

        /// <summary>Lazily decode and cache one skin page at one of the 16
        /// simulated brightness levels through the colormap; key = skin*16+level.</summary>
        public Material Material(int skin, int level)
        {
            skin = Mathf.Clamp(skin, 0, File.Skins.Count - 1);
            level = Mathf.Clamp(level, 0, Levels - 1);
            // One cache key per skin and level: skin 1, level 5 gives key 21.
            int key = skin * Levels + level;
            Material cached;
            if (_mats.TryGetValue(key, out cached) && cached != null) return cached;

            // The shaded pixels are loaded as raw RGBA32 without mipmaps, so LoadRawTextureData
            // needs SkinWidth × SkinHeight × 4 bytes.
            byte[] pixels = Mesh.ShadedSkin(skin, MdlLibrary.Palette, LevelBrightness(level));
            Texture2D tex = new Texture2D(File.SkinWidth, File.SkinHeight, TextureFormat.RGBA32, false)
            {
                name = Name + "_" + skin + "_" + level,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            tex.LoadRawTextureData(pixels);
            // Passing true makes the texture non-readable, releasing its CPU-side pixel copy after
            // upload.
            tex.Apply(false, true);
            Material m = new Material(MdlLibrary.Shader) { name = tex.name, mainTexture = tex };
            _mats[key] = m;
            return m;
        }

        /// <summary>Brightness 0..2 of a level.</summary>
        public static float LevelBrightness(int level) { return level * 2f / (Levels - 1); }

        /// <summary>Level for a light value: light / 128 (negative means 128)
        /// times LightBoost, floored at MinLight, clamped to 0..2.</summary>
        public static int LevelFor(int light)
        {
            // With LightBoost 1 and MinLight 0, light 64 gives 0.5 × 7.5 = 3.75, which rounds to
            // level 4. Light 300 gives about 2.34, clamped to 2, which is level 15.
            if (light < 0) light = 128;
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp(
                Mathf.Max(light / 128f * MdlLibrary.LightBoost, MdlLibrary.MinLight), 0f, 2f) * (Levels - 1) / 2f), 0, Levels - 1);
        }

        /// <summary>
        /// Destroys each cached material and its texture; a later Material call decodes again.
        /// </summary>
        public void Dispose()
        {
            foreach (Material m in _mats.Values)
                if (m != null) { if (m.mainTexture != null) UnityEngine.Object.Destroy(m.mainTexture); UnityEngine.Object.Destroy(m); }
            _mats.Clear();
        }
    }

    /// <summary>
    /// Decoded-asset cache shared by all users: name => MdlAsset, plus the
    /// shared shader, palette and scale settings.
    /// </summary>
    public static class MdlLibrary
    {
        /// <summary>
        /// Filesystem and palette used by Get; Get returns null while either is null.
        /// </summary>
        public static QuakeLoader.Quake.QuakeFs Fs;
        public static QuakeLoader.Quake.QuakePalette Palette;
        public static Shader Shader;
        /// <summary>Meters per model unit.</summary>
        public static float MetersPerUnit = 0.0254f;
        /// <summary>Multiplier applied to the light value before level lookup.</summary>
        public static float LightBoost = 1f;
        /// <summary>Minimum brightness after LightBoost.</summary>
        public static float MinLight = 0f;
        /// <summary>Optional sink for missing/bad model warnings.</summary>
        public static Action<string> Warn;

        public static void Setup(QuakeLoader.Quake.QuakeFs fs, QuakeLoader.Quake.QuakePalette pal, float metersPerUnit, float lightBoost, float minLight)
        {
            // A different filesystem, scale, light boost or minimum light clears the whole cache,
            // since frames are baked with MetersPerUnit at decode time.
            if (!ReferenceEquals(fs, Fs) || Math.Abs(metersPerUnit - MetersPerUnit) > 1e-6f || lightBoost != LightBoost
                || minLight != MinLight) Clear();
            Fs = fs; Palette = pal; MetersPerUnit = metersPerUnit; LightBoost = lightBoost; MinLight = minLight;
            // The shader is resolved once and kept across later Setup calls.
            if (Shader == null)
                Shader = LevelBuilder.OpaqueShader ?? Shader.Find("Unlit/Texture");
        }

        public static void Clear()
        {
            foreach (MdlAsset a in Cache.Values)
                if (a != null) a.Dispose();
            Cache.Clear();
        }

        private static readonly Dictionary<string, MdlAsset> Cache = new Dictionary<string, MdlAsset>();

        /// <summary>Load and decode once; null if missing/unparseable.</summary>
        public static MdlAsset Get(string name)
        {
            // Without a name, filesystem or palette, Get returns null and caches nothing.
            if (string.IsNullOrEmpty(name) || Fs == null || Palette == null) return null;
            MdlAsset a;
            // A cached null counts as a hit, so a missing or broken model isn't read again until
            // Clear.
            if (Cache.TryGetValue(name, out a)) return a;
            a = null;
            try
            {
                byte[] bytes = Fs.Read(name);
                if (bytes != null)
                {
                    QuakeLoader.Quake.MdlFile f = QuakeLoader.Quake.MdlFile.Load(bytes);
                    QuakeLoader.Quake.MdlMesh mesh = new QuakeLoader.Quake.MdlMesh(f);
                    a = new MdlAsset { Name = name, File = f, Mesh = mesh };

                    // n is the vertex count; fv is one reused buffer of x, y, z triples that
                    // FramePositions fills for each frame.
                    int n = mesh.Source.Length;
                    float[] fv = new float[n * 3];
                    a.Frames = new Vector3[f.Frames.Count][];
                    Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue),
                            max = -min;
                    for (int fr = 0; fr < f.Frames.Count; fr++)
                    {
                        mesh.FramePositions(fr, MetersPerUnit, fv);
                        Vector3[] p = new Vector3[n];
                        for (int i = 0; i < n; i++)
                        {
                            p[i] = new Vector3(fv[i * 3], fv[i * 3 + 1], fv[i * 3 + 2]);
                            min = Vector3.Min(min, p[i]);
                            max = Vector3.Max(max, p[i]);
                        }
                        a.Frames[fr] = p;
                    }
                    a.Bounds = new Bounds((min + max) * 0.5f, max - min);
                    a.Uv = new Vector2[n];
                    for (int i = 0; i < n; i++) a.Uv[i] = new Vector2(mesh.Uv[i * 2], mesh.Uv[i * 2 + 1]);
                }
                else if (Warn != null) Warn("Model " + name + " not found.");
            }
            catch (Exception e)
            {
                if (Warn != null) Warn("Model " + name + ": " + e.Message);
                a = null; // cache the miss below via Cache[name] = null
            }
            // Successes and failures are both stored, so each name is read and decoded at most
            // once per cache lifetime.
            Cache[name] = a;
            return a;
        }
    }
}
