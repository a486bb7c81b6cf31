/*
 * Builds the plan for a blind repeatability test. Each part number 1..partCount gets a unique
 * random code, and each operator/repetition pair gets its own shuffled order of part numbers.
 * Generate is the only way to create an instance: it draws the codes through GenerateUniqueCodes,
 * shuffles the orders and stores everything in read-only properties. MatchesParameters lets
 * callers check whether an existing plan still fits the current counts. One Random instance feeds
 * both the codes and the orders, so passing a seeded Random reproduces the whole plan.
 */
namespace MsaTool.App.ViewModels;

/// <summary>
/// Blind-Test-Plan fuer den Messmittelfaehigkeits-Test: anonymisierte Kennungen pro Teil
/// plus je Prueferin/Wiederholung eine unabhaengig, zufaellig gemischte Pruefreihenfolge.
/// </summary>
public sealed class BlindTestPlan
{
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private BlindTestPlan(int partCount, int operatorCount, int repetitionCount,
        IReadOnlyDictionary<int, string> blindCodes,
        IReadOnlyDictionary<(int Operator, int Rep), IReadOnlyList<int>> sequences)
    {
        PartCount = partCount;
        OperatorCount = operatorCount;
        RepetitionCount = repetitionCount;
        BlindCodes = blindCodes;
        Sequences = sequences;
    }

    public IReadOnlyDictionary<int, string> BlindCodes { get; }

    public IReadOnlyDictionary<(int Operator, int Rep), IReadOnlyList<int>> Sequences { get; }

    public int PartCount { get; }

    public int OperatorCount { get; }

    public int RepetitionCount { get; }

    public bool MatchesParameters(int partCount, int operatorCount, int repetitionCount)
        => PartCount == partCount && OperatorCount == operatorCount && RepetitionCount == repetitionCount;

    public static BlindTestPlan Generate(int partCount, int operatorCount, int repetitionCount, Random? random = null)
    {
        // Any count below 2 is rejected before anything is drawn.
        if (partCount < 2 || operatorCount < 2 || repetitionCount < 2)
            throw new ArgumentException("Teile, Prüfer und Wiederholungen müssen jeweils mindestens 2 sein.");

        random ??= new Random();
        var blindCodes = GenerateUniqueCodes(partCount, random);
        var codeMap = new Dictionary<int, string>();
        for (var p = 1; p <= partCount; p++)
            codeMap[p] = blindCodes[p - 1];

        var sequences = new Dictionary<(int Operator, int Rep), IReadOnlyList<int>>();
        for (var op = 1; op <= operatorCount; op++)
        {
            for (var rep = 1; rep <= repetitionCount; rep++)
            {
                // Sorting by a fresh random key per element shuffles 1..partCount, and every
                // (operator, rep) key gets its own independent permutation.
                var seq = Enumerable.Range(1, partCount).OrderBy(_ => random.Next()).ToList();
                sequences[(op, rep)] = seq;
            }
        }

        return new BlindTestPlan(partCount, operatorCount, repetitionCount, codeMap, sequences);
    }

    private static List<string> GenerateUniqueCodes(int count, Random random)
    {
        var length = 2;
        // The code length grows until the code space is at least three times the part count. For
        // example, 10 parts give 32^2 = 1024 ≥ 30, so the length stays 2; 400 parts need 1200 >
        // 1024, so the length becomes 3.
        while (Math.Pow(CodeAlphabet.Length, length) < count * 3.0)
            length++;

        var set = new HashSet<string>();
        // Draws codes until enough distinct ones exist. The set silently drops duplicates, and the
        // threefold headroom keeps such repeats rare.
        while (set.Count < count)
        {
            var chars = new char[length];
            for (var i = 0; i < length; i++)
                chars[i] = CodeAlphabet[random.Next(CodeAlphabet.Length)];
            set.Add(new string(chars));
        }

        // The result is shuffled once more rather than taken in the set's enumeration order.
        return set.OrderBy(_ => random.Next()).ToList();
    }
}
