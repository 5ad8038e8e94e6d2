using System;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// The message body of the message window. Text shows the plain text; ShowRawData shows the
/// segments with their EMS formatting, built into one RTF document.
/// </summary>
internal class MessageBodyBox : RichTextBox
{
    private static readonly string[] Alignments = { @"\ql ", @"\qc ", @"\qr " };

    /// <summary>
    /// Shows the segments in order. Their user-data header elements apply at character offsets
    /// within each segment's text: 0x0A text formatting (start, length, format byte; length 0
    /// sets the default for the rest of the message), 0x0B predefined sound (position, number)
    /// and 0x0D predefined animation (position, number).
    /// </summary>
    public void ShowRawData(SmsPdu[] segments)
    {
        int normalSize = (int)Math.Round(Font.SizeInPoints * 2);
        StringBuilder rtf = new StringBuilder();
        rtf.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0 ").Append(Font.Name).Append(@";}}");
        rtf.Append(@"{\colortbl ;\red").Append(ForeColor.R).Append(@"\green").Append(ForeColor.G);
        rtf.Append(@"\blue").Append(ForeColor.B).Append(@";}\pard\f0\cf1");
        int defaultFormat = 0;
        int currentFormat = -1;
        int paragraphAlign = -1;
        ClipEntry entry = new ClipEntry();
        foreach (SmsPdu segment in segments)
        {
            string text = segment.Body;
            int[] formats = new int[text.Length];
            string[] inserts = new string[text.Length + 1];
            EmbeddedMedia header = segment.UserDataHeader;
            for (int i = 0; i < formats.Length; i++)
                formats[i] = defaultFormat;
            for (int i = 0; header.data != null && header.TryReadEntry(i, ref entry); i++)
            {
                byte[] value = entry.Value;
                if (value.Length < 2 || value[0] > text.Length)
                    continue;
                if (entry.Type == 0x0A && value.Length >= 3)
                {
                    // Later elements override earlier ones where their ranges overlap.
                    int end = value[1] == 0 ? text.Length : Math.Min(text.Length, value[0] + value[1]);
                    if (value[1] == 0)
                        defaultFormat = value[2];
                    for (int position = value[0]; position < end; position++)
                        formats[position] = value[2];
                }
                else if (entry.Type == 0x0B && value[1] < 10)
                    inserts[value[0]] += header.GetSoundName(value[1]);
                else if (entry.Type == 0x0D && value[1] < 15)
                    inserts[value[0]] += header.GetFrameImage(value[1]);
            }
            for (int position = 0; position <= text.Length; position++)
            {
                if (inserts[position] != null)
                    rtf.Append(inserts[position]);
                if (position == text.Length)
                    break;
                // Alignment belongs to a paragraph in RTF: a line starts left aligned and takes the
                // alignment of a centred or right-aligned run within it (3, the default, is left).
                int align = (formats[position] & 3) % 3;
                if (paragraphAlign == -1 || align != 0 && align != paragraphAlign)
                {
                    paragraphAlign = align;
                    rtf.Append(Alignments[align]);
                }
                if (formats[position] != currentFormat)
                {
                    currentFormat = formats[position];
                    AppendFormat(rtf, currentFormat, normalSize);
                }
                if (text[position] == '\n')
                    paragraphAlign = -1;
                AppendEscaped(rtf, text[position]);
            }
        }
        rtf.Append('}');
        Rtf = rtf.ToString();
    }

    // Format byte: bits 0-1 alignment (written per paragraph by ShowRawData), bits 2-3 size
    // (normal, large, small), bit 4 bold, 5 italic, 6 underline, 7 strikethrough. Sizes are
    // half-points.
    private static void AppendFormat(StringBuilder rtf, int format, int normalSize)
    {
        int[] sizes = { normalSize, normalSize * 3 / 2, normalSize * 3 / 4, normalSize };
        rtf.Append(@"\fs").Append(sizes[format >> 2 & 3]);
        rtf.Append((format & 0x10) != 0 ? @"\b" : @"\b0");
        rtf.Append((format & 0x20) != 0 ? @"\i" : @"\i0");
        rtf.Append((format & 0x40) != 0 ? @"\ul" : @"\ulnone");
        rtf.Append((format & 0x80) != 0 ? @"\strike " : @"\strike0 ");
    }

    private static void AppendEscaped(StringBuilder rtf, char c)
    {
        if (c == '\\' || c == '{' || c == '}')
            rtf.Append('\\').Append(c);
        else if (c == '\n')
            rtf.Append(@"\par ");
        else if (c > 127)
            rtf.Append(@"\u").Append((short)c).Append('?');
        else if (c != '\r')
            rtf.Append(c);
    }
}
