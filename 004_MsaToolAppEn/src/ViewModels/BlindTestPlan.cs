namespace MsaTool.App.En.ViewModels;

/// <summary>
/// Random plan for a blind agreement test (like the Minitab AIAG MSA Wizard).
/// </summary>
public sealed class BlindTestPlan
{
    /// <summary>
    /// Omits I, O, 0 and 1, leaving 32 symbols, so codes read aloud or handwritten are not
    /// confused.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public IReadOnlyDictionary<int, string> BlindCodes { get; }
    public IReadOnlyDictionary<(int Appraiser, int Repetition), IReadOnlyList<int>> Sequences { get; }

    /// <summary>Number of parts N as a basis for comparison - parameters currently entered.
    /// Lets the UI decide whether a new plan has to be drawn.</summary>
    public int PartCount { get; }

    private BlindTestPlan(
        int partCount,
        int operatorCount,
        int repetitionCount,
        IReadOnlyDictionary<int, string> blindCodes,
        IReadOnlyDictionary<(int, int), IReadOnlyList<int>> sequences)
    {
        PartCount = partCount;
        OperatorCount = operatorCount;
        RepetitionCount = repetitionCount;
        BlindCodes = blindCodes;
        Sequences = sequences;
    }

    public int OperatorCount { get; }
    public int RepetitionCount { get; }

    /// <summary>True if the plan was drawn for exactly these sample parameters.</summary>
    public bool MatchesParameters(int partCount, int operatorCount, int repetitionCount)
        => PartCount == partCount
            && OperatorCount == operatorCount
            && RepetitionCount == repetitionCount;

    /// <summary>Draws blind codes and the random sequence per appraiser x repetition.</summary>
    /// <remarks>
    /// Like the Minitab wizard, the same set of blind codes is dealt in a new
    /// order to every appraiser and repetition - the results are comparable.
    /// </remarks>
    public static BlindTestPlan Generate(
        int partCount,
        int operatorCount,
        int repetitionCount,
        Random? random = null)
    {
        // Each of parts, appraisers and repetitions must be at least 2, otherwise
        // ArgumentException.
        if (partCount < 2 || operatorCount < 2 || repetitionCount < 2)
        {
            throw new ArgumentException(
                "Parts, appraisers, and repetitions must each be at least 2.");
        }

        // Pass a seeded Random to get a reproducible plan.
        random ??= new Random();

        var codes = GenerateUniqueCodes(partCount, random);
        var blindCodes = new Dictionary<int, string>();

        for (var part = 1; part <= partCount; part++)
        {
            // Parts are numbered from 1; the code list is 0-based.
            blindCodes[part] = codes[part - 1];
        }

        var sequences = new Dictionary<(int, int), IReadOnlyList<int>>();

        for (var appraiser = 1; appraiser <= operatorCount; appraiser++)
        {
            for (var repetition = 1; repetition <= repetitionCount; repetition++)
            {
                // Each sequence is a fresh permutation of 1..partCount; OrderBy draws one key per
                // element.
                var order = Enumerable.Range(1, partCount)
                    .OrderBy(_ => random.Next())
                    .ToList();

                sequences[(appraiser, repetition)] = order;
            }
        }

        return new BlindTestPlan(partCount, operatorCount, repetitionCount, blindCodes, sequences);
    }

    private static List<string> GenerateUniqueCodes(int count, Random random)
    {
        var length = 2;

        // Grows length until the code space is at least three times the part count, so the retry
        // loop below ends quickly. Example: 32^2 = 1024 covers 341 parts; 400 parts need 1200, so
        // length becomes 3.
        while (Math.Pow(CodeAlphabet.Length, length) < count * 3)
        {
            length++;
        }

        var codes = new HashSet<string>();

        while (codes.Count < count)
        {
            var chars = new char[length];

            for (var position = 0; position < length; position++)
            {
                chars[position] = CodeAlphabet[random.Next(CodeAlphabet.Length)];
            }

            // A duplicate draw is ignored by the set and retried.
            codes.Add(new string(chars));
        }

        // Reshuffled so the part-to-code assignment does not follow set enumeration order.
        return codes.OrderBy(_ => random.Next()).ToList();
    }
}
