/*
 * Draws a small checkbox from flat quads laid on a 10×10 grid over the rect: an outer square
 * tinted green when met and tan otherwise, a dark inner square, and, when met, a tick made of 2×2
 * blocks.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PinABuildCost
{
    // Redraw only on state change.
    public sealed class ChecklistMark : MaskableGraphic
    {
        private bool isMet;
        internal bool IsMet { get { return isMet; }
            set { if (isMet != value) { isMet = value; SetVerticesDirty(); } } }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect rect = GetPixelAdjustedRect();
            // Maps grid units to the rect, so on a 100-wide rect x=4 with width 2 spans 40 to 60.
            // Each call appends four vertices and two triangles indexed from the current vertex
            // count, so patches can be added in any number.
            void Patch(int x, int y, int width, int height, Color32 tint)
            {
                float left = rect.xMin + x * rect.width / 10f;
                float bottom = rect.yMin + y * rect.height / 10f;
                float right = left + width * rect.width / 10f;
                float top = bottom + height * rect.height / 10f;
                int start = mesh.currentVertCount;
                mesh.AddVert(new Vector3(left, bottom), tint, Vector2.zero);
                mesh.AddVert(new Vector3(left, top), tint, Vector2.zero);
                mesh.AddVert(new Vector3(right, top), tint, Vector2.zero);
                mesh.AddVert(new Vector3(right, bottom), tint, Vector2.zero);
                mesh.AddTriangle(start, start + 1, start + 2);
                mesh.AddTriangle(start, start + 2, start + 3);
            }
            Patch(0, 0, 10, 10, isMet
                ? new Color32(167, 204, 118, 255) : new Color32(194, 163, 119, 255));
            Patch(1, 1, 8, 8, new Color32(48, 35, 25, 255));
            if (!isMet) return;
            Color32 tick = new Color32(183, 227, 138, 255);
            Patch(2, 4, 2, 2, tick);
            Patch(3, 3, 2, 2, tick);
            // The loop steps diagonally from (4,3) to (7,6), forming the long arm of the tick. The
            // two patches before it form the short arm.
            for (int step = 0; step < 4; step++) Patch(4 + step, 3 + step, 2, 2, tick);
        }
    }
}
