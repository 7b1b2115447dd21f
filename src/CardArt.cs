using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VpnClient;

/// <summary>
/// «Искусство» карточки сервера: по названию узла угадывает страну и рисует
/// понятный флаг (для РФ — триколор, для Нидерландов — свои полосы и т.д.), а
/// стабильный акцент-паттерн гарантирует, что карточки визуально РАЗНЫЕ даже
/// если моделей в картинках нет совсем. Растеризуем в 96×64 и кэшируем —
/// зум/иеррархия из SVG макета не нужны: нам нужен читаемый плоский значок.
/// </summary>
public static class CardArt
{
    private const int W = 96, H = 64;
    private static readonly Dictionary<string, Brush> FlagCache = new();
    private static readonly Dictionary<string, Brush> AccentCache = new();

    /// <summary>Определить ISO-код страны по названию (или по emoji-флагу в строке).</summary>
    public static string? DetectCountry(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // 1) emoji-флаг прямо в строке (🇷🇺, 🇳🇱)
        for (var i = 0; i + 3 < name.Length; i++)
        {
            // Regional indicator symbols take two UTF-16 units each, so a flag needs four chars;
            // the loop bound keeps i + 3 in range.
            if (char.IsHighSurrogate(name[i]) && char.IsHighSurrogate(name[i + 2]))
            {
                // Regional indicators start at U+1F1E6 for 'A'; for example U+1F1F7 gives 17,
                // which is 'R'.
                var a = char.ConvertToUtf32(name[i], name[i + 1]) - 0x1F1E6;
                var b = char.ConvertToUtf32(name[i + 2], name[i + 3]) - 0x1F1E6;
                if (a is >= 0 and < 26 && b is >= 0 and < 26)
                {
                    var code = "" + (char)('A' + a) + (char)('A' + b);
                    // Only codes that Render can draw are accepted; any other emoji pair is
                    // skipped and the scan goes on.
                    if (Codes.Contains(code)) return code;
                }
            }
        }
        // 2) ключевые слова (рус/eng) в нижнем регистре — берём наиболее ранний матч.
        var lower = name.ToLowerInvariant();
        // The keyword found earliest in the name wins, whichever country it belongs to. In
        // "Frankfurt via Moscow", "frankfurt" at 0 beats "moscow", so the result is DE.
        string? found = null; var earliest = int.MaxValue;
        foreach (var (keys, code) in Names)
            foreach (var k in keys)
            {
                // Keywords must be lowercase, because the comparison is ordinal against the
                // lowered name.
                var at = lower.IndexOf(k, StringComparison.Ordinal);
                // The strict < keeps the first entry in Names order when two keywords start at the
                // same index.
                if (at >= 0 && at < earliest) { earliest = at; found = code; }
            }
        if (found != null) return found;
        // 3) токен из двух ISO-букв (" RU ", "(NL)")
        var tokenCode = name.Split(new[] { ' ', '-', '_', '.', ',', '|', '·', '(', ')', '[', ']', '/' },
            StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(t => t.Length == 2 && Codes.Contains(t.ToUpperInvariant()));
        // A two-letter token matches in any case, so "nl" also gives "NL".
        return tokenCode?.ToUpperInvariant();
    }

    /// <summary>Флаг карточки (плоская картинка), кэшируется по коду страны.</summary>
    public static Brush Flag(string? name)
    {
        // Every unknown or empty name shares the "" key and gets one cached globe brush.
        var code = DetectCountry(name) ?? "";
        // Dictionary is not thread-safe. Rendering inside the lock also means each code is
        // rasterised only once.
        lock (FlagCache)
        {
            if (FlagCache.TryGetValue(code, out var hit)) return hit;
            var b = Render(code);
            FlagCache[code] = b;
            return b;
        }
    }

    private static Brush Render(string code)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            switch (code)
            {
                case "RU":  // белый / синий / красный
                    HStripes(dc, "#FFFFFF", "#0039A6", "#D52B1E"); break;
                case "NL":  // красный / белый / синий
                    HStripes(dc, "#AE1C28", "#FFFFFF", "#21468B"); break;
                case "DE":  // чёрный / красный / жёлтый
                    HStripes(dc, "#000000", "#DD0000", "#FFCE00"); break;
                case "PL":  // белый / красный
                    HStripes(dc, "#FFFFFF", "#DC143C"); break;
                case "UA":  // синий / жёлтый
                    HStripes(dc, "#0057B8", "#FFD700"); break;
                case "AT":  // красный / белый / красный
                    HStripes(dc, "#ED2939", "#FFFFFF", "#ED2939"); break;
                case "HU":  // красный / белый / зелёный
                    HStripes(dc, "#CE2939", "#FFFFFF", "#477050"); break;
                case "BG":  // белый / зелёный / красный
                    HStripes(dc, "#FFFFFF", "#00966E", "#D62612"); break;
                case "EE":  // синий / чёрный / белый
                    HStripes(dc, "#0072CE", "#000000", "#FFFFFF"); break;
                case "LT":  // жёлтый / зелёный / красный
                    HStripes(dc, "#FDB913", "#006A44", "#C1272D"); break;
                case "LV":  // бордовый / белый / бордовый
                    // Five equal bands give the 2:1:2 proportions: each is 12.8 px, so the white
                    // middle is 12.8 px and the red is 25.6 px on each side.
                    HStripes(dc, "#9E3039", "#9E3039", "#FFFFFF", "#9E3039", "#9E3039"); break;
                case "FR":  // синий / белый / красный
                    VStripes(dc, "#0055A4", "#FFFFFF", "#EF4135"); break;
                case "IT":  // зелёный / белый / красный
                    VStripes(dc, "#009246", "#FFFFFF", "#CE2B37"); break;
                case "RO":  // синий / жёлтый / красный
                    VStripes(dc, "#002B7F", "#FCD116", "#CE1126"); break;
                case "FI":  // белый фон + синий крест
                    Fill(dc, "#FFFFFF"); Cross(dc, "#003580", 0.36); break;
                case "SE":  // синий фон + жёлтый крест
                    Fill(dc, "#006AA7"); Cross(dc, "#FECC00", 0.36); break;
                case "US":  // полосы + звёздное поле
                    Usa(dc); break;
                default:    // глобус — стабильный фиолетово-синий градиент + круг
                    Globe(dc); break;
            }
            // Лёгкая лакировка сверху — тот же sheen, что и на карточке макета.
            dc.DrawRectangle(new LinearGradientBrush(
                Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90), null, new Rect(0, 0, W, H));
        }
        // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly 96×64 px.
        var bmp = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        // The bitmap and brush are frozen so that the cached instances can be shared across
        // threads and carry no change tracking.
        bmp.Freeze();
        var brush = new ImageBrush(bmp) { Stretch = Stretch.Fill };
        brush.Freeze();
        return brush;
    }

    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex)!;
    private static void Fill(DrawingContext dc, string hex)
        => dc.DrawRectangle(new SolidColorBrush(C(hex)), null, new Rect(0, 0, W, H));
    private static void HStripes(DrawingContext dc, params string[] colors)
    {
        // With three colours each band is 21.33 px high; the extra 0.5 px overlaps the next band
        // to hide anti-aliased seams.
        var h = (double)H / colors.Length;
        for (int i = 0; i < colors.Length; i++)
            dc.DrawRectangle(new SolidColorBrush(C(colors[i])), null, new Rect(0, i * h, W, h + .5));
    }
    private static void VStripes(DrawingContext dc, params string[] colors)
    {
        var w = (double)W / colors.Length;
        for (int i = 0; i < colors.Length; i++)
            dc.DrawRectangle(new SolidColorBrush(C(colors[i])), null, new Rect(i * w, 0, w + .5, H));
    }
    private static void Cross(DrawingContext dc, string hex, double thickness)
    {
        var b = new SolidColorBrush(C(hex));
        // A thickness of 0.36 gives 64 × 0.36 × 0.5 = 11.52 px for each bar.
        var t = H * thickness * 0.5;
        dc.DrawRectangle(b, null, new Rect(W * 0.3 - t / 2, 0, t, H));   // вертикаль сдвинута влево
        dc.DrawRectangle(b, null, new Rect(0, H / 2 - t / 2, W, t));     // горизонталь по центру
    }
    private static void Usa(DrawingContext dc)
    {
        // 13 полос и синее поле 42% ширины/54% высоты со звёздами — без самих
        // пятиконечных звёзд (на 96×64 они забьют картинку), оставляем точки.
        for (int i = 0; i < 13; i++)
            dc.DrawRectangle(new SolidColorBrush(C(i % 2 == 0 ? "#B22234" : "#FFFFFF")),
                null, new Rect(0, i * H / 13.0, W, H / 13.0 + .5));
        // The canton is 40.32 × 34.56 px, and the dots below are laid out inside it on a 5 × 4
        // grid.
        dc.DrawRectangle(new SolidColorBrush(C("#3C3B6E")), null, new Rect(0, 0, W * 0.42, H * 0.54));
        var star = new SolidColorBrush(Colors.White);
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 5; c++)
                dc.DrawEllipse(star, null,
                    new Point(W * 0.42 * (c + 0.7) / 5.4, H * 0.54 * (r + 0.7) / 4.4), 1.8, 1.8);
    }
    private static void Globe(DrawingContext dc)
    {
        dc.DrawRectangle(new LinearGradientBrush(C("#6D5BD0"), C("#2F6FDB"), 45),
            null, new Rect(0, 0, W, H));
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)), 3);
        var c = new Point(W * 0.5, H * 0.5);
        // A radius of 22 plus half the 3 px pen stays inside the 64 px height.
        dc.DrawEllipse(null, pen, c, 22, 22);   // контур
        dc.DrawEllipse(null, pen, c, 9, 22);    // меридиан
        dc.DrawLine(pen, new Point(c.X - 22, c.Y), new Point(c.X + 22, c.Y)); // экватор
    }

    /// <summary>
    /// Стабильный акцент-паттерн карточки по hash(name): один из 8 оттенков палитры.
    /// Кэшируется по имени — name у карточки стабилен.
    /// </summary>
    public static Brush Accent(string? name)
    {
        var key = name ?? "";
        lock (AccentCache)
        {
            if (AccentCache.TryGetValue(key, out var hit)) return hit;
            // A hand-rolled hash keeps colours the same across runs, because string.GetHashCode is
            // randomised per process. An empty name gives 17 % 8 = 1, which is #3B82F6.
            var h = 17;
            unchecked { foreach (var ch in key) h = h * 31 + ch; }
            // Masking the sign bit keeps the index non-negative after an overflow.
            var color = C(Palette[(h & int.MaxValue) % Palette.Length]);
            var b = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
            };
            b.GradientStops.Add(new GradientStop(Color.FromArgb(85, color.R, color.G, color.B), 0));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(30, color.R, color.G, color.B), .55));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(20, 255, 255, 255), 1));
            b.Freeze();
            AccentCache[key] = b;
            return b;
        }
    }

    private static readonly string[] Palette =
        { "#8B5CF6", "#3B82F6", "#06B6D4", "#10B981", "#F59E0B", "#EC4899", "#F43F5E", "#6366F1" };
    /// <summary>
    /// Must match the cases in Render. A code listed here without a case would fall through to the
    /// globe.
    /// </summary>
    private static readonly HashSet<string> Codes = new() { "RU","NL","DE","PL","FR","IT","EE","LV","LT","UA","AT","HU","BG","RO","FI","SE","US" };
    /// <summary>
    /// Order only matters for ties at the same index.
    /// </summary>
    private static readonly (string[] Keys, string Code)[] Names =
    {
        (new[] { "москв", "росси", "russia", "moscow", "питер", "петербург", "спб" }, "RU"),
        (new[] { "нидерланд", "голланд", "netherlands", "holland", "amsterdam", "амстердам" }, "NL"),
        (new[] { "герман", "germany", "frankfurt", "франкфурт", "berlin", "берлин" }, "DE"),
        (new[] { "польш", "poland", "warsaw", "варшав" }, "PL"),
        (new[] { "франц", "france", "paris", "париж" }, "FR"),
        (new[] { "итали", "italy", "milan", "милан" }, "IT"),
        (new[] { "эстон", "estonia", "tallinn", "таллин" }, "EE"),
        (new[] { "латви", "latvia", "riga", "рига" }, "LV"),
        (new[] { "литв", "lithuania", "vilnius", "вильнюс" }, "LT"),
        (new[] { "украин", "ukraine" }, "UA"),
        (new[] { "австри", "austria", "vienna", "вена" }, "AT"),
        (new[] { "венгри", "hungary", "budapest" }, "HU"),
        (new[] { "болгар", "bulgaria", "sofia" }, "BG"),
        (new[] { "румын", "romania" }, "RO"),
        (new[] { "финлянд", "finland", "helsinki", "хельсинки" }, "FI"),
        (new[] { "швеци", "sweden", "stockholm", "стокгольм" }, "SE"),
        (new[] { "сша", "америк", "usa", "united states", "new york", "нью-йорк", "los angeles" }, "US"),
    };
}

public static class TitleClean
{
    /// <summary>
    /// Убрать emoji-флаги из отображаемого имени сервера: десктоп и так рисует
    /// реальный флаг-арт отдельным квадратом, а emoji 🇳🇱 в лейбле только ломал
    /// переносы/обрезку. Удаляет флаги и пробелы по краям, сохраняя
    /// читаемую часть имени (поставщик и город).
    /// </summary>
    public static string? Strip(string? name)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(name)) return name;
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            // Парный флаг 🇳🇱 — два региональных символа: убираем оба.
            if (char.IsHighSurrogate(name[i]) && i + 1 < name.Length)
            {
                var cp = char.ConvertToUtf32(name[i], name[i + 1]);
                // Both halves of the surrogate pair are skipped. A lone regional indicator is
                // removed too, not only pairs.
                if (cp is >= 0x1F1E6 and <= 0x1F1FF) { i++; continue; }
            }
            sb.Append(name[i]);
        }
        var s = sb.ToString().Trim();
        // If nothing but flags was present, the original name is kept so that the label is never
        // blank.
        return s.Length > 0 ? s : name;
    }
}
