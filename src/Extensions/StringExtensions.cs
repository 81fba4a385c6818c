namespace IxlaVo.AspNetCore.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Two digits calendar value, as "05" for HTTP dates
    /// </summary>
    public static string CalendarPresentation(int value)
    {
        return value.ToString("00");
    }

    /// <summary>
    /// True for a non-empty run of letters, digits, '-' and '_'
    /// </summary>
    public static bool IsSlug(this string? value)
    {
        return !string.IsNullOrEmpty(value) && value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
    }
}
