using FistVR;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // Quake's centre print: the lines of a message, centred in front of the player's eyes for a few
    // seconds. A new message replaces the one on show. Nothing hosts it, so it keeps its own object.
    public static class CenterPrint
    {
        /// <summary>How long a message stays up.</summary>
        public const float Seconds = 3f;
        /// <summary>Distance in front of the head, and how far above eye level, in metres.</summary>
        private const float Ahead = 1.2f, Above = 0.12f;

        private static GameObject _go;
        private static QuakeText _text;
        private static float _until;
        /// <summary>QuakeGfx.Version the text was made for; a new font makes a new one.</summary>
        private static int _gfxVersion;

        public static void Show(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (_go != null && _gfxVersion != QuakeGfx.Version)
            {
                Object.Destroy(_go);
                _go = null;
            }
            if (_go == null)
            {
                _go = new GameObject("QuakeCenterPrint");
                Object.DontDestroyOnLoad(_go);
                _go.AddComponent<Follower>();
                GameObject label = new GameObject("Text");
                label.transform.SetParent(_go.transform, false);
                _text = label.AddComponent<QuakeText>();
                _text.CharSize = 0.03f;
                _text.MaxWidth = 1.1f;
                _gfxVersion = QuakeGfx.Version;
            }
            _text.Set(text);
            _until = Time.time + Seconds;
            _go.SetActive(true);
            Place();
        }

        public static void Hide()
        {
            if (_go != null) _go.SetActive(false);
        }

        /// <summary>In front of the head, level, facing it.</summary>
        private static void Place()
        {
            Transform head = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head : null;
            if (head == null) return;
            Vector3 forward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.ProjectOnPlane(head.up, Vector3.up);
            forward.Normalize();
            // The text is seen from its -z side, so +z points away from the player.
            _go.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
            _go.transform.position = head.position + forward * Ahead + Vector3.up * Above;
        }

        /// <summary>Keeps the message before the player's eyes while it lasts, then hides it.</summary>
        private sealed class Follower : MonoBehaviour
        {
            private void LateUpdate()
            {
                if (Time.time >= _until) { Hide(); return; }
                Place();
            }
        }
    }
}
