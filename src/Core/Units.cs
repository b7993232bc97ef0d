using System.Globalization;

namespace Summon.Core;

/// <summary>
/// Everyday unit conversion: "10 cm in inches", "8 km to miles", "212 F to C". A typed unit pair is
/// accepted only when the two sides are the same physical quantity. Pure in-process maths, offline.
///
/// Each unit is anchored on a base unit via a (factor, offset) affine pair: base = raw * factor + offset.
/// A pure factor (length, mass, volume, ...) is offset 0. Temperature is the ONLY quantity that needs an
/// offset, kept as separate C/F/K units below, and temperatures are never summed. Inch/foot/etc keep
/// their exact international definitions. Unit names are matched exactly after normalisation (see
/// <see cref="Find"/>), with a trailing "es"/"s" stripped as a fallback.
/// </summary>
public static class Units
{
    // Lines longer than 82 characters (including the added padding) are not treated as conversions.
    public static (double Value, string Line)? TryConvert(string typed)
    {
        // The padding lets a separator match right at either end of the line. It also keeps every
        // real match above index 0, because index 0 would leave an empty left side.
        var t = " " + typed.Trim() + " ";
        if (t.Length > 82) return null;
        var splitAt = -1;
        var splitLen = 0;
        // The separators are tried in this order and the first one found wins. So "5 ft 3 in to
        // cm" splits at " to ", and the " in " inside the inch unit is never used as the split.
        foreach (var sep in new[] { " to ", " -> ", " = ", " as ", " in " })
        {
            // LastIndexOf takes the rightmost occurrence, so units typed earlier in the line stay
            // on the left side.
            splitAt = t.LastIndexOf(sep, StringComparison.OrdinalIgnoreCase);
            if (splitAt > 0) { splitLen = sep.Length; break; }
        }
        if (splitAt <= 0) return null;
        var lhs = t[..splitAt].Trim();
        var rhsTyped = t[(splitAt + splitLen)..].Trim();
        // The left side must open with a number, so a line such as "log in to site" is rejected
        // here.
        if (lhs.Length == 0 || rhsTyped.Length == 0 || !(char.IsAsciiDigit(lhs[0]) || lhs[0] == '-' || lhs[0] == '.')) return null;
        var rhs = Find(rhsTyped);
        if (rhs is null) return null;

        var baseTotal = 0.0;
        string? cat = null;
        var parts = new List<string>();
        int i = 0;
        while (i < lhs.Length)
        {
            while (i < lhs.Length && lhs[i] == ' ') i++;
            var e = i;
            if (e < lhs.Length && lhs[e] == '-') e++;
            while (e < lhs.Length && (char.IsAsciiDigit(lhs[e]) || lhs[e] == '.' || lhs[e] == ',')) e++;
            // Commas are dropped as thousands separators: "1,000 m" parses as 1000. A minus sign
            // is accepted only directly before the digits.
            if (e == i || !double.TryParse(lhs[i..e].Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
                return null;
            var unitEnd = e;
            // The unit runs until a digit that follows a space. "m2" and "m3" keep their digits,
            // while "5 ft 3 in" ends the "ft " unit at the 3.
            while (unitEnd < lhs.Length && (!char.IsAsciiDigit(lhs[unitEnd]) || (unitEnd != e && lhs[unitEnd - 1] != ' ')))
                unitEnd++;
            var u = Find(lhs[e..unitEnd]);
            // Each part is converted separately, so two temperature parts would each add their own
            // offset. For that reason only one temperature part is allowed.
            if (u is null || (cat is not null && (u.Cat != cat || cat == "temperature"))) return null; // temperature never adds/subtracts
            cat = u.Cat;
            baseTotal += num * u.Factor + u.Offset;
            parts.Add(Calc.Format(num, true) + " " + u.Show);
            i = unitEnd;
        }
        // An empty left side, with no parts, leaves cat null and is declined.
        if (cat is null || rhs.Cat != cat) return null; // incompatible quantities ("1 m to s") are declined

        // This inverts base = raw * factor + offset for the target unit. For "212 F to C", the
        // base is (212 + 459.67) * 5/9 = 373.15, and (373.15 - 273.15) / 1 = 100.
        var value = (baseTotal - rhs.Offset) / rhs.Factor;
        return (value, $"{string.Join(" ", parts)} = {Calc.Format(value, true)} {rhs.Show}");
    }

    // Inch/foot/etc's factors are the exact international definitions (1 in = 0.0254 m exactly,
    // 1 lb = 0.45359237 kg exactly, 1 mi = 1609.344 m exactly, ...), not rounded approximations. Cup and
    // smaller volumes are US CUSTOMARY, not metric: one cup is a sixteenth of a US fluid gallon,
    // ~0.2366 L, NOT the 250 mL metric cup.
    private static readonly Dictionary<string, Unit> Table = Build();

    private static Dictionary<string, Unit> Build()
    {
        // Keys are compared ordinally. Find lowercases its input, so every key must be lowercase
        // with no spaces.
        var t = new Dictionary<string, Unit>(StringComparer.Ordinal);
        void Add(string cat, double factor, string show, params string[] names)
        {
            var u = new Unit(cat, factor, 0, show);
            // The display name becomes a key: "KB" is stored as "kb" and "fl oz" as "floz". A
            // later Add with the same key silently replaces the earlier unit.
            t[show.ToLowerInvariant().Replace(" ", "")] = u;
            foreach (var n in names) t[n] = u;
        }

        // length
        Add("length", 1e-9, "nm", "nanometer", "nanometre");
        Add("length", 1e-6, "µm", "um", "micron", "micrometer", "micrometre");
        Add("length", 1e-3, "mm", "millimeter", "millimetre");
        Add("length", 1e-2, "cm", "centimeter", "centimetre");
        Add("length", 1d, "m", "meter", "metre");
        Add("length", 1e3, "km", "kilometer", "kilometre");
        // "inche" lets the plural-stripping fallback resolve "inches" as well.
        Add("length", 0.0254, "in", "inch", "inche", "\"");
        Add("length", 0.3048, "ft", "foot", "feet", "'");
        Add("length", 0.9144, "yd", "yard");
        Add("length", 1609.344, "mi", "mile");
        Add("length", 1852d, "nmi", "nauticalmile");
        // mass
        Add("mass", 1e-6, "mg", "milligram");
        Add("mass", 1e-3, "g", "gram", "gm");
        Add("mass", 1d, "kg", "kilo", "kilogram");
        Add("mass", 1e2, "quintal");
        Add("mass", 1e3, "t", "tonne", "metricton");
        Add("mass", 0.028349523125, "oz", "ounce");
        Add("mass", 0.45359237, "lb", "pound");
        Add("mass", 6.35029318, "st", "stone");
        Add("mass", 2e-4, "ct", "carat");
        Add("mass", 0.0116638038, "tola");
        // temperature: offset-based so the other categories stay plain multiplication, no *1.8 shortcuts
        t["celsius"] = t["c"] = t["centigrade"] = new Unit("temperature", 1, 273.15, "°C");
        // Fahrenheit goes to kelvin as (F + 459.67) * 5/9. For example, 32 °F gives base 273.15.
        t["fahrenheit"] = t["f"] = new Unit("temperature", 5.0 / 9.0, 459.67 * 5.0 / 9.0, "°F");
        t["kelvin"] = t["k"] = new Unit("temperature", 1, 0, "K");
        // volume
        Add("volume", 1e-3, "ml", "millilitre", "milliliter", "cc", "cm3");
        Add("volume", 1e-2, "cl");
        Add("volume", 1d, "l", "litre", "liter");
        Add("volume", 1e3, "m3", "cum", "cumeter", "cumetre");
        Add("volume", 0.00492892159375, "tsp", "teaspoon");
        Add("volume", 0.01478676478125, "tbsp", "tablespoon");
        Add("volume", 0.0295735295625, "fl oz", "fluidounce");
        Add("volume", 0.2365882365, "cup");
        Add("volume", 0.473176473, "pt", "pint");
        Add("volume", 0.946352946, "qt", "quart");
        Add("volume", 3.785411784, "gal", "gallon");
        Add("volume", 4.54609, "uk gal", "ukgallon", "imperialgallon");
        // The cubic-foot volume in m³ is scaled by 1000 because the volume base is the litre.
        Add("volume", 0.028316846592 * 1000, "ft3", "cuft", "cufoot", "cufeet");
        Add("volume", 0.016387064, "in3", "cuin", "cuinch");
        // area
        Add("area", 1e-6, "mm2", "sqmm");
        Add("area", 1e-4, "cm2", "sqcm");
        Add("area", 1d, "m2", "sqm", "sqmeter", "sqmetre");
        Add("area", 1e6, "km2", "sqkm");
        Add("area", 1e4, "ha", "hectare");
        Add("area", 4046.8564224, "acre");
        Add("area", 0.3048 * 0.3048, "ft2", "sqft", "sqfoot", "sqfeet");
        Add("area", 0.0254 * 0.0254, "in2", "sqin", "sqinch");
        Add("area", 0.9144 * 0.9144, "yd2", "sqyd", "sqyard");
        Add("area", 1609.344 * 1609.344, "mi2", "sqmi", "sqmile");
        // speed
        Add("speed", 1d, "m/s", "mps");
        Add("speed", 1000.0 / 3600.0, "km/h", "kph", "kmh", "kmph");
        Add("speed", 1609.344 / 3600.0, "mph", "mi/h");
        Add("speed", 1852.0 / 3600.0, "kn", "knot", "kt");
        Add("speed", 0.3048, "ft/s", "fps");
        // time
        Add("time", 1e-3, "ms", "millisecond");
        Add("time", 1d, "s", "sec", "second");
        Add("time", 60d, "min", "minute");
        Add("time", 3600d, "h", "hr", "hour");
        Add("time", 86400d, "day", "d");
        Add("time", 604800d, "week", "wk");
        // A month is an average of 365.25 / 12 = 30.4375 days.
        Add("time", 86400.0 * 30.4375, "month");
        Add("time", 365.25 * 86400.0, "year", "yr");
        // data (byte base; KB/MB/GB/TB are 1024-based, kbit/Mbit/Gbit are decimal)
        Add("data", 1.0 / 8.0, "bit");
        Add("data", 1d, "B", "byte");
        Add("data", 1024d, "KB", "kib", "kilobyte");
        Add("data", 1048576d, "MB", "mib", "megabyte");
        Add("data", 1073741824d, "GB", "gib", "gigabyte");
        Add("data", 1099511627776d, "TB", "tib", "terabyte");
        Add("data", 1000.0 / 8.0, "kbit", "kilobit");
        Add("data", 1000000.0 / 8.0, "Mbit", "megabit");
        Add("data", 1000000000.0 / 8.0, "Gbit", "gigabit");
        // energy (J is the base; Wh/kWh use 3600 J per Wh)
        Add("energy", 1d, "J", "joule");
        Add("energy", 1000d, "kJ", "kilojoule");
        Add("energy", 4.184, "cal", "calorie");
        Add("energy", 4184d, "kcal", "kilocalorie");
        Add("energy", 3600d, "Wh", "watthour");
        Add("energy", 3600000d, "kWh", "kilowatthour", "unit");
        Add("energy", 1055.05585262, "BTU");
        // pressure
        Add("pressure", 1d, "Pa", "pascal");
        Add("pressure", 1000d, "kPa");
        Add("pressure", 100000d, "bar");
        Add("pressure", 100d, "mbar", "millibar", "hpa");
        Add("pressure", 6894.757293168, "psi");
        Add("pressure", 101325d, "atm", "atmosphere");
        Add("pressure", 133.322387415, "mmHg", "torr");
        // power (W base; hp is mechanical horsepower)
        Add("power", 1d, "W", "watt");
        Add("power", 1000d, "kW", "kilowatt");
        Add("power", 1000000d, "MW", "megawatt");
        Add("power", 745.699871582270, "hp", "horsepower");
        // angle
        Add("angle", 1d, "rad", "radian");
        // A lone "°" is a key for degrees of angle. Find keeps it only when it is the whole unit
        // text.
        Add("angle", Math.PI / 180.0, "deg", "degree", "°");
        return t;
    }

    private static Unit? Find(string text)
    {
        var n = text.Trim().ToLowerInvariant()
            .Replace("²", "2").Replace("³", "3")
            .Replace("square", "sq").Replace("cubic", "cu")
            .Replace(" per ", "/")
            .Replace(" ", "")
            .Replace(".", ""); // "fl. oz." style abbreviation punctuation
        // With "°" stripped, "°C" and "°F" fall through to the bare "c" and "f" keys.
        if (n.Length > 1) n = n.Replace("°", ""); // "°c" -> bare "c"; a lone "°" stays for degrees
        if (n.Length == 0) return null;
        if (Table.TryGetValue(n, out var u)) return u;
        // The "es" strip is tried before the "s" strip, so "inches" resolves through "inch".
        if (n.Length > 2 && n.EndsWith("es") && Table.TryGetValue(n[..^2], out u)) return u;
        // The bare-"s" fallback also applies to abbreviations, so "kgs" resolves to kg.
        if (n.Length > 1 && n.EndsWith('s') && Table.TryGetValue(n[..^1], out u)) return u;
        return null;
    }

    private sealed record Unit(string Cat, double Factor, double Offset, string Show);
}
