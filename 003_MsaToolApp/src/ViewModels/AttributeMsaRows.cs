/*
 * Row types for the attribute MSA grids: a reference verdict per part, a named appraiser per
 * number, and one reading per part, appraiser and repetition. Reference and reading rows store the
 * raw text the user typed and derive a nullable verdict from it through AttributeValueParser,
 * where null means not recognized or not yet entered.
 */
using MsaTool.App.Common;

namespace MsaTool.App.ViewModels;

public sealed class AttributeMsaReferenceRow : ObservableObject
{
    private string _referenzText;

    public int Teil { get; }

    public string ReferenzText
    {
        get => _referenzText;
        set => SetField(ref _referenzText, value);
    }

    /// <summary>
    /// Parsed on every read and never cached; the view model counts non-null values to track how
    /// complete the references are.
    /// </summary>
    public bool? Value => AttributeValueParser.TryParse(ReferenzText);

    public AttributeMsaReferenceRow(int teil, string referenzText = "")
    {
        Teil = teil;
        _referenzText = referenzText;
    }
}

public sealed class AttributeMsaAppraiserRow : ObservableObject
{
    private string _name;

    public int Nr { get; }

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    public AttributeMsaAppraiserRow(int nr, string name = "")
    {
        Nr = nr;
        _name = name;
    }
}

public sealed class AttributeMsaMeasurementRow : ObservableObject
{
    private string _wertText;

    /// <summary>
    /// Running number given when the plan is built, starting at 1 in part, then appraiser, then
    /// repetition order.
    /// </summary>
    public int Nr { get; }

    public int Teil { get; }

    public int Pruefer { get; }

    public int Wiederholung { get; }

    public string WertText
    {
        get => _wertText;
        set => SetField(ref _wertText, value);
    }

    /// <summary>
    /// Parsed the same way as ReferenzText; Calculate treats null as a missing reading.
    /// </summary>
    public bool? Value => AttributeValueParser.TryParse(WertText);

    public AttributeMsaMeasurementRow(int nr, int teil, int pruefer, int wiederholung, string wertText = "")
    {
        Nr = nr;
        Teil = teil;
        Pruefer = pruefer;
        Wiederholung = wiederholung;
        _wertText = wertText;
    }
}
