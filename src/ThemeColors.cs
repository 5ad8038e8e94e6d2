/*
 * Derives four shades from the hue and saturation of the system control colour and publishes them
 * as static colours and pens, recomputing them when the system colours or an app setting change.
 * SetBaseColor turns an RGB colour into hue, saturation and lightness on a 0 to 255 scale, and
 * ToArgbFromLightness rebuilds a colour from the stored hue and saturation at a requested
 * lightness. Handlers added through AddColorsChanged are called with null sender and arguments
 * after a recompute. ApplyPaletteTheme tints indexed bitmaps the same way.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

internal class ThemeColors
{
    public static Color LightestTone;

    public static Color LightTone;

    public static Color DarkTone;

    public static Color DarkestTone;

    public static Pen LightestPen;

    public static Pen LightPen;

    public static Pen DarkPen;

    public static Pen DarkestPen;

    /// <summary>
    /// Add and remove are synchronized on the ThemeColors type, so concurrent subscribers do not
    /// lose each other's handlers.
    /// </summary>
    private static EventHandler colorsChanged;

    private static int hue;

    private static int saturation;

    private static int lightness;

    private static bool themeEnabled;

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void AddColorsChanged(EventHandler handler)
    {
        colorsChanged += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void RemoveColorsChanged(EventHandler handler)
    {
        colorsChanged -= handler;
    }

    static ThemeColors()
    {
        // The setting is read before the tones are built because ColorFromLightness falls back to
        // grey while it is off.
        themeEnabled = AppSettings.GetBool(-1082202738);
        SetBaseColor(SystemColors.Control);
        UpdateTones();
        AppSettings.AddSettingsChanged(new EventHandler(OnSettingsChanged));
        SystemEvents.UserPreferenceChanged += new UserPreferenceChangedEventHandler(OnUserPreferenceChanged);
    }

    private static void OnSettingsChanged(object sender, EventArgs e)
    {
        // The left operand is read before the assignment runs, so the test compares the old flag
        // with the new one and passes only when the setting flipped.
        if (themeEnabled != (themeEnabled = AppSettings.GetBool(-1082202738)))
        {
            // The tones depend on the setting itself, so they are recomputed and the event raised
            // even when the hue has not moved.
            if (!RefreshBaseColor())
            {
                UpdateTones();
            }
            if (colorsChanged != null)
            {
                colorsChanged(null, null);
            }
        }
    }

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category == UserPreferenceCategory.Color)
        {
            // Subscribers hear only of changes that moved hue or saturation, as RefreshBaseColor
            // reports.
            if (RefreshBaseColor() && colorsChanged != null)
            {
                colorsChanged(null, null);
            }
        }
    }

    private static bool RefreshBaseColor()
    {
        int previousHue = hue;
        int previousSaturation = saturation;
        SetBaseColor(SystemColors.Control);
        // The tones follow hue and saturation only; a shift in lightness alone keeps them and
        // raises no event.
        if (previousHue == hue && previousSaturation == saturation)
        {
            return false;
        }
        UpdateTones();
        return true;
    }

    private static void UpdateTones()
    {
        // A coloured base tints the four tones; a grey base uses shared system pens, which must
        // not be disposed. The pens of an earlier tint, known by a tone other than the grey
        // base's WhiteSmoke, are disposed before they are replaced.
        if (LightestPen != null && LightestTone != Color.WhiteSmoke)
        {
            LightestPen.Dispose();
            LightPen.Dispose();
            DarkPen.Dispose();
            DarkestPen.Dispose();
        }
        if (saturation > 0)
        {
            // These lightness values equal the grey levels of WhiteSmoke, Gainsboro, DarkGray and
            // DimGray, so a tinted set keeps the brightness of the grey set below.
            LightestTone = ColorFromLightness(0xf5);
            LightTone = ColorFromLightness(220);
            DarkTone = ColorFromLightness(169);
            DarkestTone = ColorFromLightness(0x69);
            LightestPen = new Pen(LightestTone);
            LightPen = new Pen(LightTone);
            DarkPen = new Pen(DarkTone);
            DarkestPen = new Pen(DarkestTone);
            return;
        }
        LightestTone = Color.WhiteSmoke;
        LightTone = Color.Gainsboro;
        DarkTone = Color.DarkGray;
        DarkestTone = Color.DimGray;
        LightestPen = Pens.WhiteSmoke;
        LightPen = Pens.Gainsboro;
        DarkPen = Pens.DarkGray;
        DarkestPen = Pens.DimGray;
    }

    private static void SetBaseColor(Color color)
    {
        int red = color.R;
        int green = color.G;
        int blue = color.B;
        int max = Math.Max(Math.Max(red, green), blue);
        int min = Math.Min(Math.Min(red, green), blue);
        int sum = max + min;
        int delta = max - min;
        // Rounded mean of max and min; for Control at 240,240,240 the sum is 480 and
        // (480*255+255)/510 gives 240.
        lightness = (sum * 0xff + 0xff) / 510;
        if (delta == 0)
        {
            saturation = 0;
            hue = 0;
            return;
        }
        if (lightness >= 0x80)
        {
            // Pure red 255,0,0 has sum 255 and lightness 128, so this gives (65025+127)/255 = 255.
            saturation = (delta * 0xff + (510 - sum) / 2) / (510 - sum);
        }
        else
        {
            saturation = (delta * 0xff + sum / 2) / sum;
        }
        // Each distance scales to 42, a sixth of the 255 hue circle; for pure red both blue and
        // green distances are 42, so hue is 0.
        int redDistance = ((max - red) * 0x2a + delta / 2) / delta;
        int greenDistance = ((max - green) * 0x2a + delta / 2) / delta;
        int blueDistance = ((max - blue) * 0x2a + delta / 2) / delta;
        if (red == max)
        {
            hue = blueDistance - greenDistance;
        }
        else if (green == max)
        {
            hue = 85 + redDistance - blueDistance;
        }
        else
        {
            hue = 170 + greenDistance - redDistance;
        }
        // Hue wraps by 255, not 256, keeping it in 0 to 255.
        if (hue < 0)
        {
            hue += 0xff;
        }
        if (hue > 0xff)
        {
            hue -= 0xff;
        }
    }

    private static int ComputeLightness(Color color)
    {
        int max = Math.Max(Math.Max(color.R, color.G), color.B);
        int min = Math.Min(Math.Min(color.R, color.G), color.B);
        max += min;
        // Same rounding as the lightness in SetBaseColor.
        return (max * 0xff + 0xff) / 510;
    }

    public static int ToArgbFromLightness(int value)
    {
        int blue;
        int green;
        int red;
        // Greys come out of the same lightness unchanged when there is no tint or theming is off.
        if (saturation == 0 || !themeEnabled)
        {
            blue = value;
            green = value;
            red = value;
        }
        else
        {
            int high;
            if (value >= 0x80)
            {
                // For value 245 and saturation 255 this gives 500-245 = 255, so low is 235; with
                // hue 0 red reaches 255 and green and blue stay 235.
                high = value + saturation - (value * saturation + 0x7f) / 0xff;
            }
            else
            {
                high = (value * (0xff + saturation) + 0x7f) / 0xff;
            }
            int low = 2 * value - high;
            blue = (HueToChannel(low, high, hue - 0x55) * 0xff + 0x7f) / 0xff;
            green = (HueToChannel(low, high, hue) * 0xff + 0x7f) / 0xff;
            red = (HueToChannel(low, high, hue + 0x55) * 0xff + 0x7f) / 0xff;
            if (blue > 0xff)
            {
                blue = 0xff;
            }
            if (green > 0xff)
            {
                green = 0xff;
            }
            if (red > 0xff)
            {
                red = 0xff;
            }
        }
        green <<= 8;
        red <<= 16;
        // The constant sets the alpha byte to 255, making the result opaque.
        return blue | green | red | -16777216;
    }

    /// <summary>
    /// A channel rises from low to high over hue 0 to 42, stays high up to 127, falls back by 169
    /// and stays low after that.
    /// </summary>
    private static int HueToChannel(int low, int high, int channelHue)
    {
        if (channelHue < 0)
        {
            channelHue += 0xff;
        }
        if (channelHue > 0xff)
        {
            channelHue -= 0xff;
        }
        if (channelHue < 0x2b)
        {
            return low + ((high - low) * channelHue + 0x15) / 0x2b;
        }
        if (channelHue < 0x80)
        {
            return high;
        }
        if (channelHue < 0xaa)
        {
            return low + ((high - low) * (170 - channelHue) + 0x15) / 0x2b;
        }
        return low;
    }

    public static Color ColorFromLightness(int value)
    {
        return Color.FromArgb(ToArgbFromLightness(value));
    }

    public static Bitmap ApplyPaletteTheme(Bitmap bitmap)
    {
        if (saturation == 0 || !themeEnabled || bitmap.PixelFormat != PixelFormat.Format8bppIndexed)
        {
            return bitmap;
        }
        ColorPalette palette = bitmap.Palette;
        Color[] entries = palette.Entries;
        for (int i = entries.Length - 1; i > -1; i--)
        {
            // Only the red component is used as lightness, so a grey palette keeps its shading and
            // takes the tint.
            entries[i] = Color.FromArgb(ToArgbFromLightness(entries[i].R));
        }
        // The palette is written back through the property, since edits to the fetched palette do
        // not reach the bitmap otherwise; the same bitmap object is returned.
        bitmap.Palette = palette;
        return bitmap;
    }

    public static Color BlendColors(Color first, Color second)
    {
        // Channels are averaged with truncation and alpha is left out, so 255,0,0 and 0,0,255 give
        // an opaque 127,0,127.
        return Color.FromArgb((first.R + second.R) / 2, (first.G + second.G) / 2, (first.B + second.B) / 2);
    }
}
