/*
 * Builds, once, a sprite whose border comes from the selected sprite and whose inner area comes
 * from the pressed sprite, and caches it in a static field until Release destroys it and its
 * texture. Both sprites are read into one RGBA texture through a render texture, and the pressed
 * center is copied over the selected frame. If the sizes differ, either sprite is packed in a way
 * that cannot be read as a plain rectangle, the border is too thin, or a read throws, the pressed
 * sprite is returned and nothing is cached.
 */
using System;
using UnityEngine;

namespace PinABuildCost;

// Combine the selected sprite's border frame with the pressed sprite's center
// into one sprite.
internal static class PinButtonSprites
{
    static Sprite? outlinedPress;
    internal static Sprite OutlinedPress(Sprite? selected, Sprite? pressed)
    {
        // The cached sprite is returned even when different sprites are passed later.
        if (outlinedPress != null) return outlinedPress;
        if (selected != null && pressed != null && selected.rect.size == pressed.rect.size &&
            CanReadRectangle(selected) && CanReadRectangle(pressed))
        {
            Vector4 border = selected.border;
        int width = (int)selected.rect.width, height = (int)selected.rect.height;
        int left = (int)border.x, bottom = (int)border.y;
        int middleWidth = width - left - (int)border.z, middleHeight = height - bottom - (int)border.w;
        // Left or bottom borders under 2 pixels, or no center area left, fall back to the pressed
        // sprite.
        if (left >= 2 && bottom >= 2 && middleWidth > 0 && middleHeight > 0)
        {
            Texture2D copy = new(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            try
            {
                // The pressed pixels are saved before the second read overwrites the whole
                // texture.
                ReadSprite(pressed, width, height, copy);
            Color[] pressedPixels = copy.GetPixels();
                ReadSprite(selected, width, height, copy);
            // Restores the center from the saved pixels; a 32x32 sprite with 4-pixel borders
            // copies x and y from 4 through 27.
            for (int y = bottom; y < bottom + middleHeight; y++)
                    for (int x = left; x < left + middleWidth; x++) copy.SetPixel(x, y, pressedPixels[y*width+x]);
            // makeNoLongerReadable frees the CPU-side pixel copy once uploaded.
            copy.Apply(false, true);
            outlinedPress = Sprite.Create(copy, new Rect(0, 0, width, height), new Vector2(.5f, .5f),
                selected.pixelsPerUnit, 0, SpriteMeshType.FullRect, border);
            outlinedPress.name = "Pin Cost (Outlined Press)";
            return outlinedPress;
            }
            catch (Exception error) when (error is ArgumentException or UnityException)
            {
                // Unreadable textures fall back to the pressed sprite.
                UnityEngine.Object.Destroy(copy);
            }
        }
        }
        return pressed!;
    }
    /// <summary>
    /// Tightly packed or rotated atlas entries cannot be read as an axis-aligned rectangle of the
    /// texture.
    /// </summary>
    static bool CanReadRectangle(Sprite sprite) => !sprite.packed ||
        sprite.packingMode == SpritePackingMode.Rectangle && sprite.packingRotation == SpritePackingRotation.None;
    // Copy this sprite's texture rectangle at the given size.
    static void ReadSprite(Sprite sprite, int width, int height, Texture2D copy)
    {
        Rect rect = sprite.textureRect;
        Texture2D source = sprite.texture;
        RenderTexture render = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
        RenderTexture? previous = RenderTexture.active;
        try
        {
            // Scale and offset in 0..1 texture units select the sprite's rectangle, which Blit
            // stretches over the render target.
            Graphics.Blit(source, render,
                new Vector2(rect.width / source.width, rect.height / source.height),
                new Vector2(rect.x / source.width, rect.y / source.height));
            // ReadPixels reads from the active render texture, so the previous one is restored
            // afterwards.
            RenderTexture.active = render; copy.ReadPixels(new Rect(0,0,width,height), 0, 0, false);
        }
        finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(render); }
    }
    /// <summary>
    /// Destroys the cached texture and sprite so the next OutlinedPress call builds them again.
    /// </summary>
    internal static void Release()
    {
        if (outlinedPress == null) return;
        UnityEngine.Object.Destroy(outlinedPress.texture);
        UnityEngine.Object.Destroy(outlinedPress);
        outlinedPress = null;
    }
}
