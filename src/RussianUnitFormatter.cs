/*
 * Turns a TimeSpan or a byte count into Russian text and picks each noun's ending from its count
 * through SelectPluralForm. Both public methods clear one shared static StringBuilder, refill it
 * and return its text, so overlapping calls from several threads write into the same buffer.
 */
using System;
using System.Text;

public class RussianUnitFormatter
{
    // Fields
    private static StringBuilder buffer = new StringBuilder();
    private static string[] weekForms = new string[] { "неделя", "недели", "недель" };
    private static string[] dayForms = new string[] { "день", "дня", "дней" };
    private static string[] hourForms = new string[] { "час", "часа", "часов" };
    private static string[] minuteForms = new string[] { "минута", "минуты", "минут" };
    private static string[] secondForms = new string[] { "секунда", "секунды", "секунд" };
    /// <summary>
    /// The first and last forms are the same, so 1 and 5 both read байт while 2 reads байта.
    /// </summary>
    private static string[] byteForms = new string[] { "байт", "байта", "байт" };
    private static string[] fileForms = new string[] { "файл", "файла", "файлов" };

    // Methods
    public static string FormatDuration(TimeSpan duration)
    {
        buffer.Length = 0;
        // TimeSpan.MaxValue returns fixed text with a leading space instead of a count of weeks.
        if (duration == TimeSpan.MaxValue)
        {
            return " Максимум";
        }
        // Days are split into whole weeks and leftover days: 10 days 1 hour gives "1 неделя 3 дня
        // 1 час". Only the weeks part has no leading space, so a span under a week starts with a
        // space, as in " 3 дня".
        if ((duration.Days / 7) > 0)
        {
            buffer.Append((duration.Days / 7).ToString());
            buffer.Append(" ");
            buffer.Append(SelectPluralForm(duration.Days / 7, weekForms));
        }
        if ((duration.Days % 7) > 0)
        {
            buffer.Append(" ");
            buffer.Append((duration.Days % 7).ToString());
            buffer.Append(" ");
            buffer.Append(SelectPluralForm(duration.Days % 7, dayForms));
        }
        // Each part is skipped when zero, so TimeSpan.Zero returns an empty string; negative spans
        // have negative parts and also return empty, and milliseconds never appear.
        if (duration.Hours > 0)
        {
            buffer.Append(" ");
            buffer.Append(duration.Hours.ToString());
            buffer.Append(" ");
            buffer.Append(SelectPluralForm(duration.Hours, hourForms));
        }
        if (duration.Minutes > 0)
        {
            buffer.Append(" ");
            buffer.Append(duration.Minutes.ToString());
            buffer.Append(" ");
            buffer.Append(SelectPluralForm(duration.Minutes, minuteForms));
        }
        if (duration.Seconds > 0)
        {
            buffer.Append(" ");
            buffer.Append(duration.Seconds.ToString());
            buffer.Append(" ");
            buffer.Append(SelectPluralForm(duration.Seconds, secondForms));
        }
        return buffer.ToString();
    }

    public static string FormatSize(int size)
    {
        buffer.Length = 0;
        // 0x100000 is 1,048,576 bytes; integer division truncates, so 1,572,864 gives "1 Мб".
        if (size >= 0x100000)
        {
            buffer.Append((size / 0x100000).ToString());
            buffer.Append(" Мб");
            return buffer.ToString();
        }
        // The same truncation applies at 1024 bytes: 2047 gives "1 Кб".
        if (size >= 0x400)
        {
            buffer.Append((size / 0x400).ToString());
            buffer.Append(" Кб");
            return buffer.ToString();
        }
        // Below 1024, negative sizes included, the exact count is written with a plural noun: 2
        // gives "2 байта" and 5 gives "5 байт".
        buffer.Append(size.ToString());
        buffer.Append(" ");
        buffer.Append(SelectPluralForm(size, byteForms));
        return buffer.ToString();
    }

    private static string SelectPluralForm(int count, string[] forms)
    {
        // Only the last two digits decide the form, so 11 to 14 fall to the default form, e.g. 111
        // gives form 2 but 121 gives form 0.
        // The forms array must hold three entries: the form for one, for two to four, and for five
        // and up. A negative count gives a negative remainder and falls to the last form.
        switch (count % 100)
        {
            case 1:
            case 21:
            case 31:
            case 41:
            case 51:
            case 61:
            case 71:
            case 81:
            case 91:
                return forms[0];

            case 2:
            case 3:
            case 4:
            case 22:
            case 23:
            case 24:
            case 32:
            case 33:
            case 34:
            case 42:
            case 43:
            case 44:
            case 52:
            case 53:
            case 54:
            case 62:
            case 63:
            case 64:
            case 72:
            case 73:
            case 74:
            case 82:
            case 83:
            case 84:
            case 92:
            case 93:
            case 94:
                return forms[1];

            // Covers 0, 5 to 20 and every other ending, so 25, 100 and 215 all take the third
            // form.
            default:
                return forms[2];
        }
    }
}
