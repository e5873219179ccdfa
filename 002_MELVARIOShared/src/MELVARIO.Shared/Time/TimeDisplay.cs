namespace MELVARIO.Shared.Time;

// One time for the whole platform. Stored values stay UTC; this is the
// place UTC becomes Australian eastern time for display. The rendered
// text carries its zone ("... AEST" or "... AEDT").
public static class TimeDisplay
{
    /// <summary>
    /// Contains 'H', so text in this format always gets the zone suffix.
    /// </summary>
    public const string StandardFormat = "dd MMM yyyy HH:mm";

    // Sydney's IANA id is "Australia/Sydney"; its Windows id is
    // "AUS Eastern Standard Time". Whichever the host knows is used.
    private static System.TimeZoneInfo Resolve()
    {
        // The IANA spelling is tried first, then the Windows one. If a lookup throws, the next is
        // tried.
        foreach (string id in new[] { "Australia/Sydney", "AUS Eastern Standard Time" })
        {
            try
            {
                return System.TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (System.TimeZoneNotFoundException) { }  // host lacks this spelling
            catch (System.InvalidTimeZoneException)  { }  // malformed zone data
        }
        // last-resort only
        return System.TimeZoneInfo.Utc;
    }

    /// <summary>
    /// Resolved once, when the type initialises. Every later call reuses this zone.
    /// </summary>
    private static readonly System.TimeZoneInfo AusTz = Resolve();

    // An instant to display text in Australian eastern time.
    public static string ToAus(this System.DateTimeOffset value,
                               string format = StandardFormat)
    {
        // The instant is unchanged; only the offset moves to Sydney's offset for that moment.
        System.DateTimeOffset aus = System.TimeZoneInfo.ConvertTime(value, AusTz);
        // Month names such as "MMM" follow the current culture.
        string text = aus.ToString(format);
        // a format with a clock part also carries the zone abbreviation
        if (format.IndexOf('H') >= 0 || format.IndexOf('h') >= 0)
            text += AusTz.IsDaylightSavingTime(aus) ? " AEDT" : " AEST";
        return text;
    }

    // for the nullable columns
    public static string ToAus(this System.DateTimeOffset? value,
                               string format = StandardFormat,
                               string fallback = "—")
        => value is null ? fallback : value.Value.ToAus(format);
}
