namespace VmctlAgent;

/// <summary>Imlec seklini RGBA piksellere ceviren platformdan bagimsiz yardimcilar</summary>
internal static class CursorShape
{
    /// <summary>Renk ve maske bitmap'lerinden (32bpp BGRA) RGBA uretir. Renkli imlecte
    /// alfa varsa korunur, yoksa maskeden turetilir; tek renkli imlecte maskenin iki
    /// yarisi (AND ve XOR) kullanilir.</summary>
    public static byte[] ToRgba(byte[]? color, byte[] mask, int w, int h)
    {
        byte[] rgba = new byte[w * h * 4];
        int n = w * h;
        if (color != null)
        {
            bool hasAlpha = false;
            // An all-zero alpha channel means the bitmap carries no alpha, so transparency comes
            // from the AND mask instead.
            for (int i = 0; i < n && !hasAlpha; i++) hasAlpha = color[i * 4 + 3] != 0;
            for (int i = 0; i < n; i++)
            {
                rgba[i * 4] = color[i * 4 + 2];
                rgba[i * 4 + 1] = color[i * 4 + 1];
                rgba[i * 4 + 2] = color[i * 4];
                rgba[i * 4 + 3] = hasAlpha ? color[i * 4 + 3] : mask[i * 4] != 0 ? (byte)0 : (byte)255;
            }
            return rgba;
        }
        for (int i = 0; i < n; i++)
        {
            bool and = mask[i * 4] != 0;
            // The monochrome mask is 2h rows high, with the AND half first and the XOR half after
            // it.
            bool xor = mask[(n + i) * 4] != 0;
            byte v = !and && xor ? (byte)255 : (byte)0;
            rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = v;
            // AND=1,XOR=0 is transparent, AND=0,XOR=1 is white and AND=0,XOR=0 is black.
            // AND=1,XOR=1 (screen invert) becomes opaque black.
            rgba[i * 4 + 3] = and && !xor ? (byte)0 : (byte)255;
        }
        return rgba;
    }

    /// <summary>Ayni karenin siyah ve beyaz zemin uzerine cizimlerinden alfa ve rengi
    /// kurtarir (BGRA → RGBA)</summary>
    public static byte[] FromBlackWhite(byte[] black, byte[] white, int w, int h)
    {
        byte[] rgba = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            int p = i * 4;
            int da = 0;
            for (int c = 0; c < 3; c++) da += Math.Clamp(white[p + c] - black[p + c], 0, 255);
            // For example, black 64 and white 191 in every channel give da=381, so a=128, and the
            // colour is (64*255+64)/128=128.
            int a = 255 - (da + 1) / 3;
            if (a <= 0) continue;
            for (int c = 0; c < 3; c++)
                rgba[p + 2 - c] = (byte)Math.Min((black[p + c] * 255 + a / 2) / a, 255);
            rgba[p + 3] = (byte)a;
        }
        return rgba;
    }
}
