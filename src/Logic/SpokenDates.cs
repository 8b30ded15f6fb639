namespace Overtime.Logic;

/// <summary>Numbers and dates in English words, as a customer would say them.</summary>
public static class SpokenDates
{
    private static readonly string[] Units =
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    };

    private static readonly string[] Tens =
        { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

    private static readonly string[] UnitOrdinals =
    {
        "zeroth", "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth",
        "eleventh", "twelfth", "thirteenth", "fourteenth", "fifteenth", "sixteenth", "seventeenth", "eighteenth",
        "nineteenth",
    };

    private static readonly string[] TenOrdinals = { "", "", "twentieth", "thirtieth" };

    private static readonly string[] Months =
    {
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    };

    /// <summary>0 to 999 in words, compounds hyphenated ("forty-two"); other numbers as figures.</summary>
    public static string Cardinal(int n)
    {
        if (n < 0 || n > 999) return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (n < 20) return Units[n];
        if (n < 100) return Tens[n / 10] + (n % 10 == 0 ? string.Empty : "-" + Units[n % 10]);
        return Units[n / 100] + " hundred" + (n % 100 == 0 ? string.Empty : " and " + Cardinal(n % 100));
    }

    /// <summary>The words for 0 to 99, the figures an age or a day is said in.</summary>
    public static IEnumerable<string> CardinalWords() => Enumerable.Range(0, 100).Select(Cardinal);

    /// <summary>"first" to "thirty-first", the days of a month.</summary>
    public static IEnumerable<string> OrdinalWords() => Enumerable.Range(1, 31).Select(Day);

    /// <summary>What a figure or a number word counts ("27", "twenty-seven"), or -1.</summary>
    public static int Count(string? said)
    {
        var text = said?.Trim();
        if (string.IsNullOrEmpty(text)) return -1;
        if (int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var figure))
            return figure;
        for (var n = 0; n < 100; n++)
            if (string.Equals(Cardinal(n), text, StringComparison.OrdinalIgnoreCase)) return n;
        return -1;
    }

    /// <summary>A day of the month as an ordinal word ("twelfth", "twenty-first").</summary>
    public static string Day(int day)
    {
        if (day < 1 || day > 31) return day.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (day < 20) return UnitOrdinals[day];
        return day % 10 == 0 ? TenOrdinals[day / 10] : Tens[day / 10] + "-" + UnitOrdinals[day % 10];
    }

    /// <summary>A month by its number, 1 for January.</summary>
    public static string Month(int month) =>
        month >= 1 && month <= 12 ? Months[month - 1] : month.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A year said in full: "nineteen eighty-seven", "nineteen oh five", "two thousand six", "twenty twelve".</summary>
    public static string Year(int year)
    {
        if (year < 1000 || year > 9999) return year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        int century = year / 100, rest = year % 100;
        if (century % 10 == 0 && rest < 10)
            return Cardinal(century / 10) + " thousand" + (rest == 0 ? string.Empty : " " + Cardinal(rest));
        return Cardinal(century) + " " + ShortYear(year);
    }

    /// <summary>The last two figures of a year said alone: "eighty-seven", "oh five", "hundred" for a round century.</summary>
    public static string ShortYear(int year)
    {
        int rest = Math.Abs(year) % 100;
        if (rest == 0) return "hundred";
        return rest < 10 ? "oh " + Units[rest] : Cardinal(rest);
    }
}
