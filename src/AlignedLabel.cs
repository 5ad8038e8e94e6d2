using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A label whose text alignment is set by a method call.
/// </summary>
internal class AlignedLabel : Label
{
    public void SetTextAlign(ContentAlignment align)
    {
        TextAlign = align;
    }
}
