using System;
using System.Windows.Forms;

/// <summary>
/// A flat button in the theme's tones; it follows the tones when the theme colours change.
/// </summary>
internal class StyledButton : Button
{
    public StyledButton()
    {
        FlatStyle = FlatStyle.Flat;
        ApplyColors(null, EventArgs.Empty);
        ThemeColors.AddColorsChanged(new EventHandler(ApplyColors));
    }

    private void ApplyColors(object sender, EventArgs e)
    {
        BackColor = ThemeColors.LightestTone;
        FlatAppearance.BorderColor = ThemeColors.DarkestTone;
        FlatAppearance.MouseOverBackColor = ThemeColors.LightTone;
        FlatAppearance.MouseDownBackColor = ThemeColors.DarkTone;
    }

    protected override void Dispose(bool disposing)
    {
        // The colours event is static, so the handler is removed to let the button be collected.
        if (disposing)
            ThemeColors.RemoveColorsChanged(new EventHandler(ApplyColors));
        base.Dispose(disposing);
    }
}
