namespace VmctlAgent;

// Platformdan bagimsiz kisim: olcek matematigi ve kendi kendine sinama.
static class DpiMath
{
    // Windows olcek adimlari (%).
    public static readonly int[] Steps = { 100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500 };

    // min: en kucuk goreli deger; onerilen adimin sirasi -min'dir.
    static int RecommendedIndex(int min) => Math.Clamp(-min, 0, Steps.Length - 1);
    /// <summary>
    /// A relative step is offset from the recommended index. For example, Percent(-2, -4) gives
    /// index 4 - 2 = 2, which is 150.
    /// </summary>
    public static int Percent(int rel, int min) => Steps[Math.Clamp(RecommendedIndex(min) + rel, 0, Steps.Length - 1)];
    // Verilen orana en yakin adimin goreli degeri, [min, max] araligina
    // sikistirilir (-4@200 -> 100; -2@200 -> 150; 3@200 -> 300).
    public static int RelFor(int percent, int min, int max)
    {
        // Because the comparison is strict, a tie keeps the lower step. For example, 275 is
        // equally far from 250 and 300, and resolves to 250.
        int best = 0;
        for (int i = 1; i < Steps.Length; i++)
            if (Math.Abs(Steps[i] - percent) < Math.Abs(Steps[best] - percent)) best = i;
        // Math.Max keeps the upper bound from falling below min, since Math.Clamp throws when min
        // exceeds max. In that case the result is min.
        return Math.Clamp(best - RecommendedIndex(min), min, Math.Max(min, max));
    }

    // Kendi kendine sinama: sonuclari konsola yazar, hata varsa 1 doner.
    public static int SelfTest()
    {
        int n = 0, fail = 0;
        // Each failing case is printed and counted, but the run continues, so one report lists
        // every failure.
        void Case(string id, int got, int exp) { n++; if (got != exp) { fail++; Console.WriteLine($"FAIL {id}: {got} != {exp}"); } else Console.WriteLine("ok " + id); }
        Case("rel 200@200", RelFor(200, -4, 5), 0);
        Case("rel 150@200", RelFor(150, -4, 5), -2);
        Case("rel 100@200", RelFor(100, -4, 5), -4);
        Case("rel 300@200", RelFor(300, -4, 5), 3);
        Case("rel 160->150", RelFor(160, -4, 5), -2);
        Case("rel 90->100", RelFor(90, -4, 5), -4);
        Case("rel clamp max", RelFor(500, -4, 1), 1);
        Case("rel 100@100", RelFor(100, 0, 3), 0);
        Case("rel 150@100", RelFor(150, 0, 3), 2);
        Case("rel 150@150", RelFor(150, -2, 4), 0);
        Case("rel 200@150", RelFor(200, -2, 4), 2);
        Case("pct 0@200", Percent(0, -4), 200);
        Case("pct -2@200", Percent(-2, -4), 150);
        Case("pct -4@200", Percent(-4, -4), 100);
        Case("pct clamp", Percent(-9, -4), 100);
        Console.WriteLine($"selftest-dpi: {n - fail}/{n} ok");
        return fail > 0 ? 1 : 0;
    }
}
