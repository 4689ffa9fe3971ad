/*
 * Places a character panel under an inventory rectangle. It keeps 8-pixel margins, caps the width
 * at 700, and stops above the HUD top; it fails when the space left is too small.
 */
using System;

namespace ValheimSquad
{
    public readonly struct CharacterPanelArea
    {
        public readonly float X, Y, Width, Height;
        public CharacterPanelArea(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }
    }

    public static class CharacterPanelLayout
    {
        /// <summary>
        /// Example: a screen of 1920 by 1080, an inventory at (100, 200) sized 800 by 300, and
        /// hudTop 1000 give x 100, y 508, width min(700, 800, 1812) = 700, height min(1072, 992) −
        /// 508 = 484. A result below 150 wide or 96 tall returns false and leaves the panel at its
        /// default.
        /// </summary>
        public static bool Dock(float screenWidth, float screenHeight, CharacterPanelArea inventory,
            float hudTop, out CharacterPanelArea panel)
        {
            panel = default(CharacterPanelArea);
            float x = Math.Max(8, inventory.X), y = Math.Max(8, inventory.Y + inventory.Height + 8);
            float width = Math.Min(700, Math.Min(inventory.Width, screenWidth - x - 8));
            float height = Math.Min(screenHeight - 8, hudTop - 8) - y;
            if (width < 150 || height < 96) return false;
            panel = new CharacterPanelArea(x, y, width, height);
            return true;
        }
    }
}
