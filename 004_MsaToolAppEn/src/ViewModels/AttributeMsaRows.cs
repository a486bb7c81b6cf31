/*
 * Row objects for the attribute MSA grids: appraisers identified by a fixed number with an
 * editable name, one reference per part, and one reading per part, appraiser and repetition. Each
 * reference and reading keeps the raw text, and its Value parses that text again on every read.
 */
using Microsoft.Win32;
using MsaTool.App.En.Common;
using MsaTool.Core.AttributeMsa;
using QuestPDF.Fluent;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace MsaTool.App.En.ViewModels;

public sealed class AttributeMsaAppraiserRow : ObservableObject
{
    public int Nr { get; }

    private string _name;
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

public sealed class AttributeMsaReferenceRow : ObservableObject
{
    public int Teil { get; }

    private string _referenzText;
    public string ReferenzText
    {
        get => _referenzText;
        set => SetField(ref _referenzText, value);
    }

    /// <summary>
    /// Parsed on each read and returns null for empty or unrecognized text. Only ReferenzText
    /// raises a change event, so the view model listens to that to refresh its filled counts.
    /// </summary>
    public bool? Value => AttributeValueParser.TryParse(ReferenzText);

    public AttributeMsaReferenceRow(int teil, string referenzText = "")
    {
        Teil = teil;
        _referenzText = referenzText;
    }
}

public sealed class AttributeMsaMeasurementRow : ObservableObject
{
    public int Nr { get; }
    public int Teil { get; }
    public int Pruefer { get; }
    public int Wiederholung { get; }

    private string _wertText;
    public string WertText
    {
        get => _wertText;
        set => SetField(ref _wertText, value);
    }

    /// <summary>
    /// Null while the text is empty or unrecognized; the completion counters and Calculate both
    /// treat null as a missing entry.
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
