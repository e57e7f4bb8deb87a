// Stand-in for the MelviNex servers: the liturgical week and colour of a date (Roman calendar, simplified).
namespace MelviNex.Api;

public static class Liturgy
{
    public static DateOnly Easter(int y)
    {
        int a = y % 19, b = y / 100, c = y % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 22 * l) / 451;
        return new DateOnly(y, (h + l - 7 * m + 114) / 31, (h + l - 7 * m + 114) % 31 + 1);
    }

    /// <summary>
    /// Only the seasons are reckoned here. Trinity Sunday, Christ the King and other feasts keep
    /// their season's colour in this stub, whereas the Roman calendar gives them their own colour,
    /// which is white for those two.
    /// </summary>
    public static (string Semaine, string Couleur) Of(DateOnly date)
    {
        static string Nth(int n) => n == 1 ? "1re" : $"{n}e";
        int day = date.DayNumber, easter = Easter(date.Year).DayNumber, ash = easter - 46;
        var dec24 = new DateOnly(date.Year, 12, 24);
        var jan6 = new DateOnly(date.Year, 1, 6);
        int advent = dec24.DayNumber - (int)dec24.DayOfWeek - 21;   // 4th Sunday before Christmas
        int baptism = jan6.DayNumber + 7 - (int)jan6.DayOfWeek;     // Sunday after the Epiphany
        if (day > dec24.DayNumber || day <= baptism) return ("Temps de Noël", "blanc");
        if (day >= advent) return ($"{Nth((day - advent) / 7 + 1)} semaine de l'Avent", day == advent + 14 ? "rose" : "violet");
        if (day < ash) return ($"{Nth((day - baptism) / 7 + 1)} semaine du Temps ordinaire", "vert");
        if (day < easter - 42) return (day == ash ? "Mercredi des Cendres" : "Jours après les Cendres", "violet");
        if (day < easter - 7) return ($"{Nth((day - easter + 42) / 7 + 1)} semaine de Carême", day == easter - 21 ? "rose" : "violet");
        if (day < easter) return ("Semaine sainte", day == easter - 7 || day == easter - 2 ? "rouge" : "violet");
        if (day < easter + 49) return ($"{Nth((day - easter) / 7 + 1)} semaine de Pâques", "blanc");
        if (day == easter + 49) return ("Pentecôte", "rouge");
        return ($"{Nth(34 - (advent - day - 1) / 7)} semaine du Temps ordinaire", "vert");
    }
}
