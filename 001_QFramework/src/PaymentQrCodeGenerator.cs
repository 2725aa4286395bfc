/*
 * Turns a text payload into a QR code image for Unity. The payload is encoded at low error
 * correction and each module is scaled up to a whole number of pixels, with a white quiet zone on
 * every side. The module grid is drawn into a square RGBA texture whose row 0 is the bottom, so QR
 * rows are flipped as they are drawn. CreateSprite can wrap that texture, or any other texture, in
 * a centred sprite.
 */
using Net.Codecrete.QrCodeGenerator;
using UnityEngine;

public static class PaymentQrCodeGenerator
{
    private const int DefaultTextureSize = 320;
    private const int DefaultQuietZoneModules = 4;

    /// <summary>
    /// A null or whitespace payload returns null. Point filtering keeps module edges sharp when the
    /// image is scaled.
    /// </summary>
    public static Texture2D CreateTexture(string payload, int targetSize = DefaultTextureSize, int quietZoneModules = DefaultQuietZoneModules)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        // A negative quiet zone is clamped to 0, so no border is drawn.
        int safeQuietZoneModules = Mathf.Max(0, quietZoneModules);
        QrCode qrCode = QrCode.EncodeText(payload, QrCode.Ecc.Low);
        int totalModules = qrCode.Size + safeQuietZoneModules * 2;
        // Integer division means the texture can come out a little smaller than targetSize. For a
        // 21-module code with a 4-module quiet zone there are 29 modules, 320/29 gives 11 px, and
        // the texture is 319 px. If targetSize is below the module count, each module is 1 px and
        // the texture is larger than asked.
        int pixelSize = Mathf.Max(1, targetSize / totalModules);
        int textureSize = totalModules * pixelSize;

        Texture2D texture = new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };

        Color32 white = new Color32(255, 255, 255, 255);
        Color32 black = new Color32(0, 0, 0, 255);
        Color32[] pixels = new Color32[textureSize * textureSize];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = white;
        }

        for (int y = 0; y < qrCode.Size; y++)
        {
            for (int x = 0; x < qrCode.Size; x++)
            {
                if (!qrCode.GetModule(x, y))
                {
                    continue;
                }

                int startX = (x + safeQuietZoneModules) * pixelSize;
                // This flips y because texture rows count from the bottom. With y=0, a quiet zone
                // of 4, 11 px modules and a 319 px texture, startY is 319-55=264, filling rows
                // 264..274 and leaving 44 white rows at the top.
                int startY = textureSize - (y + safeQuietZoneModules + 1) * pixelSize;
                FillModule(pixels, textureSize, startX, startY, pixelSize, black);
            }
        }

        texture.SetPixels32(pixels);
        // No mipmaps are generated, and the texture stays readable on the CPU.
        texture.Apply(false, false);
        return texture;
    }

    public static Sprite CreateSprite(string payload, int targetSize = DefaultTextureSize, int quietZoneModules = DefaultQuietZoneModules)
    {
        Texture2D texture = CreateTexture(payload, targetSize, quietZoneModules);
        return texture != null ? CreateSprite(texture) : null;
    }

    public static Sprite CreateSprite(Texture2D texture)
    {
        if (texture == null)
        {
            return null;
        }

        // The sprite covers the whole texture, pivots on its centre and uses 100 pixels per unit.
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
    }

    private static void FillModule(Color32[] pixels, int textureSize, int startX, int startY, int size, Color32 color)
    {
        for (int yOffset = 0; yOffset < size; yOffset++)
        {
            // Pixels are stored row by row, so a pixel's index is row × textureSize + column.
            int rowStart = (startY + yOffset) * textureSize;
            for (int xOffset = 0; xOffset < size; xOffset++)
            {
                pixels[rowStart + startX + xOffset] = color;
            }
        }
    }
}
