// Replacement of the LemonUI menu library (LemonUI.Elements), written from this tree's callers; not the real
// library. Nothing is rendered: these elements draw nothing (only menus are recorded, as text, on GTA.UI.Screen).
using System.Drawing;

namespace LemonUI.Elements
{
    /// <summary>A filled rectangle at a scaled screen position.</summary>
    public class ScaledRectangle
    {
        /// <summary>Creates a rectangle.</summary>
        public ScaledRectangle(PointF position, SizeF size)
        {
        }

        /// <summary>Fill colour.</summary>
        public Color Color { get; set; }

        /// <summary>Draws the rectangle this frame (nothing is rendered).</summary>
        public void Draw()
        {
        }
    }

    /// <summary>A texture of a texture dictionary at a scaled screen position.</summary>
    public class ScaledTexture
    {
        /// <summary>Creates a texture element.</summary>
        public ScaledTexture(PointF position, SizeF size, string dictionary, string texture)
        {
        }

        /// <summary>Draws the texture this frame (nothing is rendered).</summary>
        public void Draw()
        {
        }
    }
}
