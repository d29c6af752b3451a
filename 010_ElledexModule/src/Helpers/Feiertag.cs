namespace Elledex.Module.Helpers;

/// <summary>
/// Gesetzliche Feiertage in Deutschland. Bundesland.Alle steht für die bundesweiten Feiertage;
/// für ein Bundesland kommen dessen landesweite Feiertage hinzu (regionale Feiertage einzelner
/// Gemeinden, z. B. Mariä Himmelfahrt in Teilen Bayerns, sind nicht enthalten).
/// </summary>
public static class Feiertag
{
    public enum Bundesland
    {
        Alle,
        BadenWuerttemberg,
        Bayern,
        Berlin,
        Brandenburg,
        Bremen,
        Hamburg,
        Hessen,
        MecklenburgVorpommern,
        Niedersachsen,
        NordrheinWestfalen,
        RheinlandPfalz,
        Saarland,
        Sachsen,
        SachsenAnhalt,
        SchleswigHolstein,
        Thueringen,
    }

    /// <summary>True, wenn das Datum (ohne Uhrzeit) ein gesetzlicher Feiertag ist.</summary>
    public static bool IsFeiertag(this DateTime date, Bundesland bundesland)
        => GetFeiertage(date.Year, bundesland).Contains(date.Date);

    /// <summary>Die gesetzlichen Feiertage des Jahres.</summary>
    public static HashSet<DateTime> GetFeiertage(int year, Bundesland bundesland)
    {
        var ostern = Ostersonntag(year);
        var tage = new HashSet<DateTime>
        {
            new(year, 1, 1),            // Neujahr
            ostern.AddDays(-2),         // Karfreitag
            ostern.AddDays(1),          // Ostermontag
            new(year, 5, 1),            // Tag der Arbeit
            ostern.AddDays(39),         // Christi Himmelfahrt
            ostern.AddDays(50),         // Pfingstmontag
            new(year, 10, 3),           // Tag der Deutschen Einheit
            new(year, 12, 25),          // 1. Weihnachtstag
            new(year, 12, 26),          // 2. Weihnachtstag
        };
        if (year == 2017)
            tage.Add(new DateTime(year, 10, 31)); // Reformationsjubiläum, bundesweit

        switch (bundesland)
        {
            case Bundesland.BadenWuerttemberg:
            case Bundesland.Bayern:
                tage.Add(new DateTime(year, 1, 6));  // Heilige Drei Könige
                tage.Add(ostern.AddDays(60));        // Fronleichnam
                tage.Add(new DateTime(year, 11, 1)); // Allerheiligen
                break;
            case Bundesland.SachsenAnhalt:
                tage.Add(new DateTime(year, 1, 6));
                tage.Add(new DateTime(year, 10, 31)); // Reformationstag
                break;
            case Bundesland.Berlin:
                if (year >= 2019) tage.Add(new DateTime(year, 3, 8)); // Internationaler Frauentag
                break;
            case Bundesland.MecklenburgVorpommern:
                if (year >= 2023) tage.Add(new DateTime(year, 3, 8));
                tage.Add(new DateTime(year, 10, 31));
                break;
            case Bundesland.Brandenburg:
                tage.Add(ostern);                    // Ostersonntag
                tage.Add(ostern.AddDays(49));        // Pfingstsonntag
                tage.Add(new DateTime(year, 10, 31));
                break;
            case Bundesland.Hessen:
                tage.Add(ostern.AddDays(60));
                break;
            case Bundesland.NordrheinWestfalen:
            case Bundesland.RheinlandPfalz:
                tage.Add(ostern.AddDays(60));
                tage.Add(new DateTime(year, 11, 1));
                break;
            case Bundesland.Saarland:
                tage.Add(ostern.AddDays(60));
                tage.Add(new DateTime(year, 8, 15)); // Mariä Himmelfahrt
                tage.Add(new DateTime(year, 11, 1));
                break;
            case Bundesland.Sachsen:
                tage.Add(new DateTime(year, 10, 31));
                tage.Add(BussUndBettag(year));
                break;
            case Bundesland.Thueringen:
                if (year >= 2019) tage.Add(new DateTime(year, 9, 20)); // Weltkindertag
                tage.Add(new DateTime(year, 10, 31));
                break;
            case Bundesland.Bremen:
            case Bundesland.Hamburg:
            case Bundesland.Niedersachsen:
            case Bundesland.SchleswigHolstein:
                if (year >= 2018) tage.Add(new DateTime(year, 10, 31));
                break;
        }
        return tage;
    }

    /// <summary>Ostersonntag nach der Gaußschen Osterformel (gregorianischer Kalender).</summary>
    public static DateTime Ostersonntag(int year)
    {
        int a = year % 19;
        int b = year / 100;
        int c = year % 100;
        int d = b / 4;
        int e = b % 4;
        int f = (b + 8) / 25;
        int g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4;
        int k = c % 4;
        int l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        int month = (h + l - 7 * m + 114) / 31;
        int day = (h + l - 7 * m + 114) % 31 + 1;
        return new DateTime(year, month, day);
    }

    /// <summary>Buß- und Bettag: der Mittwoch vor dem 23. November.</summary>
    private static DateTime BussUndBettag(int year)
    {
        var date = new DateTime(year, 11, 22);
        while (date.DayOfWeek != DayOfWeek.Wednesday)
            date = date.AddDays(-1);
        return date;
    }
}
