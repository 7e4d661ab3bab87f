/*
 * Draws a small vector marker as a UI graphic in one of three shapes: an up-pointing notched arrow
 * when the edge flag is set, a cross when the dead flag is set, and otherwise a stroked diamond
 * with a faint filled core. SetState stores the flags and requests a rebuild. Unity then calls
 * OnPopulateMesh, which builds the triangles through the three static helpers, all in the
 * graphic's colour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Rallevik.UI
{
    internal sealed class MarkerGraphic : MaskableGraphic
    {
        private bool _edge;
        private bool _dead;

        internal void SetState(bool edge, bool dead)
        {
            // Returning early on unchanged flags skips marking the vertices dirty, so a caller can
            // push state every frame without forcing a mesh rebuild each time.
            if (_edge == edge && _dead == dead)
                return;
            _edge = edge;
            _dead = dead;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Clearing first matters because the helpers append at vh.currentVertCount, and
            // leftover vertices would shift their indices.
            vh.Clear();
            // The edge check comes first, so when both flags are true the arrow is drawn and the
            // cross is not.
            if (_edge)
            {
                // The two triangles share the tip (0,8) and the inner notch point (0,-2), giving
                // an arrowhead 12 units wide whose base is cut in at the middle.
                Face(vh, new Vector2(0, 8), new Vector2(-6, -5), new Vector2(0, -2), color);
                Face(vh, new Vector2(0, 8), new Vector2(0, -2), new Vector2(6, -5), color);
                return;
            }
            if (_dead)
            {
                // The vertical bar is 2.6 wide and 14 tall, and the horizontal bar is 10 wide and
                // spans y 1 to 3.3, so the crossbar sits above centre.
                Quad(vh, new Vector2(-1.3f, -7f), new Vector2(1.3f, 7f), color);
                Quad(vh, new Vector2(-5f, 1f), new Vector2(5f, 3.3f), color);
                return;
            }
            // Four strokes 1.6 units wide trace a diamond with corners at (0,±7) and (±6,0).
            Edge(vh, new Vector2(0, 7), new Vector2(6, 0), 1.6f, color);
            Edge(vh, new Vector2(6, 0), new Vector2(0, -7), 1.6f, color);
            Edge(vh, new Vector2(0, -7), new Vector2(-6, 0), 1.6f, color);
            Edge(vh, new Vector2(-6, 0), new Vector2(0, 7), 1.6f, color);
            // Copying color before scaling its alpha leaves the graphic's own colour unchanged;
            // with alpha 1 the core is drawn at 0.32.
            Color tint = color;
            tint.a *= 0.32f;
            Face(vh, new Vector2(0, 3), new Vector2(-2.5f, 0), new Vector2(0, -3), tint);
            Face(vh, new Vector2(0, 3), new Vector2(0, -3), new Vector2(2.5f, 0), tint);
        }

        private static void Face(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Color tint)
        {
            // Capturing the count before adding makes the triangle indices point at the three
            // vertices just appended, whatever the helper already holds.
            int index = vh.currentVertCount;
            vh.AddVert(a, tint, Vector2.zero);
            vh.AddVert(b, tint, Vector2.zero);
            vh.AddVert(c, tint, Vector2.zero);
            vh.AddTriangle(index, index + 1, index + 2);
        }

        private static void Quad(VertexHelper vh, Vector2 min, Vector2 max, Color tint)
        {
            int index = vh.currentVertCount;
            // Corners go bottom-left, top-left, top-right, bottom-right, and the two triangles
            // split the rectangle along the min–max diagonal.
            vh.AddVert(min, tint, Vector2.zero);
            vh.AddVert(new Vector2(min.x, max.y), tint, Vector2.zero);
            vh.AddVert(max, tint, Vector2.zero);
            vh.AddVert(new Vector2(max.x, min.y), tint, Vector2.zero);
            vh.AddTriangle(index, index + 1, index + 2);
            vh.AddTriangle(index, index + 2, index + 3);
        }

        private static void Edge(VertexHelper vh, Vector2 a, Vector2 b, float width, Color tint)
        {
            // normal is the unit direction of the segment, and rotating it 90 degrees gives the
            // side offset of half the width each way. For (0,7) to (6,0) the direction is about
            // (0.651,-0.759), so a width of 1.6 gives an offset of about (0.607,0.521).
            Vector2 normal = (b - a).normalized;
            Vector2 offset = new Vector2(-normal.y, normal.x) * width * 0.5f;
            int index = vh.currentVertCount;
            vh.AddVert(a + offset, tint, Vector2.zero);
            vh.AddVert(b + offset, tint, Vector2.zero);
            vh.AddVert(b - offset, tint, Vector2.zero);
            vh.AddVert(a - offset, tint, Vector2.zero);
            vh.AddTriangle(index, index + 1, index + 2);
            vh.AddTriangle(index, index + 2, index + 3);
        }
    }
}
