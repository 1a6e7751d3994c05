namespace VELVELIA.Mobile.Utils;

/// <summary>
/// Spells a whole number in English words with Indian grouping (thousand, lakh, crore), as the
/// production confirm messages show quantities.
/// </summary>
public static class NumberToWords
{
    private static readonly string[] Units =
    {
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
    };

    private static readonly string[] Tens =
    {
        "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"
    };

    /// <summary>
    /// words is the number in words, e.g. 125000 gives "One Lakh Twenty Five Thousand";
    /// indianFigure is the same number in Indian digit grouping, "1,25,000".
    /// </summary>
    public static void Convert(int number, out string words, out string indianFigure)
    {
        long n = Math.Abs((long)number);
        words = (number < 0 ? "Minus " : string.Empty) + (n == 0 ? Units[0] : Spell(n));

        var digits = n.ToString();
        var head = digits.Length > 3 ? digits[..^3] : string.Empty;
        var groups = new List<string>();
        while (head.Length > 2)
        {
            groups.Insert(0, head[^2..]);
            head = head[..^2];
        }
        if (head.Length > 0) groups.Insert(0, head);
        groups.Add(digits.Length > 3 ? digits[^3..] : digits);
        indianFigure = (number < 0 ? "-" : string.Empty) + string.Join(",", groups);
    }

    private static string Spell(long n)
    {
        var parts = new List<string>();
        if (n >= 10000000) { parts.Add(Spell(n / 10000000) + " Crore"); n %= 10000000; }
        if (n >= 100000) { parts.Add(Spell(n / 100000) + " Lakh"); n %= 100000; }
        if (n >= 1000) { parts.Add(Spell(n / 1000) + " Thousand"); n %= 1000; }
        if (n >= 100) { parts.Add(Units[n / 100] + " Hundred"); n %= 100; }
        if (n >= 20) { parts.Add(Tens[n / 10] + (n % 10 > 0 ? " " + Units[n % 10] : string.Empty)); }
        else if (n > 0) { parts.Add(Units[n]); }
        return string.Join(" ", parts);
    }
}
