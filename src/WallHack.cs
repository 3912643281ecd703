/*
 * Draws a GUI overlay that marks each living citizen other than the player. Each one is projected
 * through the given camera at a point 1.35 units above their position. Those behind the camera or
 * far off-screen are skipped; the rest get a tinted box sized by distance, and a name and distance
 * label when near. It acts only on Repaint events, and it creates its shared texture and label
 * style the first time it draws.
 */
using UnityEngine;

namespace AnarchyMode
{
    // Simple NPC visibility overlay: a red box around every living NPC,
    // plus their name and distance.
    internal static class WallHack
    {
        /// <summary>
        /// A 1x1 white texture that GUI.color tints, used for both the fill and the border.
        /// </summary>
        private static Texture2D _white;
        private static GUIStyle _label;

        internal static void Draw(Camera camera)
        {
            // Drawing only on Repaint avoids doing the work again for the layout and input events
            // of the same frame.
            if (camera == null || Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            CityData city = CityData.Instance;
            if (city?.citizenDictionary == null)
            {
                return;
            }

            EnsureStyles();

            var it = city.citizenDictionary.GetEnumerator();
            while (it.MoveNext())
            {
                Human h = it.Current.Value;
                if (h == null || h.isPlayer || h.isDead)
                {
                    continue;
                }

                Vector3 head;
                float distance;
                try
                {
                    Vector3 worldHead = h.transform.position + Vector3.up * 1.35f;
                    head = camera.WorldToScreenPoint(worldHead);
                    distance = Vector3.Distance(camera.transform.position, worldHead);
                }
                catch
                {
                    continue;
                }

                // A negative or zero z means the point is behind the camera, where the projection
                // is not meaningful.
                if (head.z <= 0f)
                {
                    continue;
                }

                float screenX = head.x;
                // The 80-pixel margin still draws markers that sit partly past the screen edge.
                if (screenX < -80f || screenX > Screen.width + 80f || head.y < -80f || head.y > Screen.height + 80f)
                {
                    continue;
                }

                // Box size scales with distance.
                float boxHeight = Mathf.Clamp(1300f / Mathf.Max(1f, distance), 18f, 150f);
                // Height is 1300 divided by distance, clamped to 18..150 pixels: at 10 m it is 130
                // tall by 54.6 wide, any closer than about 8.7 m caps at 150, and at 100 m it
                // clamps up to 18.
                float boxWidth = boxHeight * 0.42f;
                float x = screenX - boxWidth * 0.5f;
                // Screen points count y upward while GUI rectangles count it downward, so y is
                // flipped against Screen.height.
                float y = Screen.height - head.y - boxHeight * 0.5f;

                var rect = new Rect(x, y, boxWidth, boxHeight);

                // 1) Red transparent tint inside the box.
                GUI.color = new Color(1f, 0.1f, 0.1f, 0.18f);
                GUI.DrawTexture(rect, _white);

                // 2) Red border.
                GUI.color = new Color(1f, 0.2f, 0.2f, 0.95f);
                DrawBorder(rect);

                // 3) Name + distance above the box (only when reasonably close).
                if (distance <= 160f)
                {
                    GUI.color = Color.white;
                    string label = WarDirector.Name(h) + "  " + Mathf.RoundToInt(distance) + "m";
                    GUI.Label(new Rect(x - 40f, y - 20f, boxWidth + 80f, 20f), label, _label);
                }
            }

            // Resets the tint so later GUI drawing in the same pass is not tinted red.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws four 1-pixel strips along the top, bottom, left and right edges.
        /// </summary>
        private static void DrawBorder(Rect rect)
        {
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), _white);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), _white);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), _white);
            GUI.DrawTexture(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), _white);
        }

        /// <summary>
        /// GUI.skin is read here, during drawing, rather than in a static initialiser; each asset
        /// is built only once.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label);
                _label.fontSize = 14;
                _label.alignment = TextAnchor.MiddleCenter;
                _label.wordWrap = false;
                _label.normal.textColor = new Color(1f, 0.55f, 0.55f, 1f);
            }
        }
    }
}
