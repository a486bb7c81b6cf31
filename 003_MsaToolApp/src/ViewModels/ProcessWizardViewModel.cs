/*
 * Drives a three-step wizard whose state lives in four fields: the current step, the chosen data
 * type, the MSA status and the multi-cavity answer. The commands built in the constructor are the
 * only writers, and they go through private setters. Each setter raises change notifications for
 * every computed property that reads its field, so bound views stay in sync. Choosing a data type
 * clears both later answers and jumps to step 2, and Restart returns every field to its starting
 * state.
 */
using MsaTool.App.Common;

namespace MsaTool.App.ViewModels;

/// <summary>
/// Steuert den Vorab-Assistenten "Prozess-MSA": fuehrt den Anwender vom
/// Datentyp ueber den Messsystem-Status bis zur Schluss-Entscheidung.
/// </summary>
public sealed class ProcessWizardViewModel : ObservableObject
{
    private WizardDataType _dataType;
    private bool? _msaDone;
    private bool? _isMultiCavity;
    /// <summary>
    /// The wizard starts on step 1, and the commands only ever set 1, 2 or 3, which matches the
    /// three IsStep flags.
    /// </summary>
    private int _currentStep = 1;

    public int CurrentStep
    {
        get => _currentStep;
        private set
        {
            // IsStep1 to IsStep3 are computed and have no setter of their own, so they must be
            // announced here, or bound views would keep showing the old step.
            if (SetField(ref _currentStep, value))
            {
                OnPropertyChanged(nameof(IsStep1));
                OnPropertyChanged(nameof(IsStep2));
                OnPropertyChanged(nameof(IsStep3));
            }
        }
    }

    public bool IsStep1 => CurrentStep == 1;

    public bool IsStep2 => CurrentStep == 2;

    public bool IsStep3 => CurrentStep == 3;

    public WizardDataType DataType
    {
        get => _dataType;
        private set
        {
            // CanProceedToModule reads both DataType and IsMultiCavity, so both setters raise it.
            if (SetField(ref _dataType, value))
            {
                OnPropertyChanged(nameof(IsVariableSelected));
                OnPropertyChanged(nameof(IsAttributiveSelected));
                OnPropertyChanged(nameof(DataTypeSummaryText));
                OnPropertyChanged(nameof(ShowCavityQuestion));
                OnPropertyChanged(nameof(CanProceedToModule));
            }
        }
    }

    public bool IsVariableSelected => DataType == WizardDataType.Variable;

    public bool IsAttributiveSelected => DataType == WizardDataType.Attributive;

    public string DataTypeSummaryText => DataType switch
    {
        WizardDataType.Variable => "Variable Messwerte (z.B. mm, Gewicht, Temperatur)",
        WizardDataType.Attributive => "Attributive Prüfung (i.O./n.i.O. oder gezählte Fehler)",
        _ => "-"
    };

    public bool? MsaDone
    {
        get => _msaDone;
        private set
        {
            if (SetField(ref _msaDone, value))
            {
                OnPropertyChanged(nameof(ShowMsaNotDoneHint));
                OnPropertyChanged(nameof(MsaSummaryText));
            }
        }
    }

    /// <summary>
    /// The hint appears only for an explicit "no". A null value (not yet answered) shows nothing.
    /// </summary>
    public bool ShowMsaNotDoneHint => MsaDone == false;

    public string MsaSummaryText => MsaDone switch
    {
        true => "Ja, bereits durchgeführt/freigegeben",
        false => "Nein, noch nicht (Ergebnis daher nur vorläufig)",
        _ => "-"
    };

    /// <summary>
    /// Mehrfachwerkzeug-Rückfrage: <c>true</c> = mehrere Kavitaeten/Nester,
    /// <c>false</c> = Einzelmerkmal, <c>null</c> = noch nicht beantwortet.
    /// </summary>
    public bool? IsMultiCavity
    {
        get => _isMultiCavity;
        private set
        {
            if (SetField(ref _isMultiCavity, value))
            {
                OnPropertyChanged(nameof(IsSingleCavitySelected));
                OnPropertyChanged(nameof(IsMultiCavitySelected));
                OnPropertyChanged(nameof(CavitySummaryText));
                // For example, with Variable data and a null answer CanProceedToModule is false.
                // After SelectSingleCavityCommand it becomes true. With Attributive data it is
                // true whatever this value is.
                OnPropertyChanged(nameof(CanProceedToModule));
            }
        }
    }

    public bool IsSingleCavitySelected => IsMultiCavity == false;

    /// <summary>
    /// GetValueOrDefault maps null to false, so while the question is unanswered neither the single
    /// nor the multi option counts as selected.
    /// </summary>
    public bool IsMultiCavitySelected => IsMultiCavity.GetValueOrDefault();

    /// <summary>Nur fuer Variable Messwerte relevant -- siehe <see cref="IsMultiCavity"/>.</summary>
    public bool ShowCavityQuestion => IsVariableSelected;

    public string CavitySummaryText => IsMultiCavity switch
    {
        true => "Mehrfachwerkzeug (mehrere Kavitäten/Nester)",
        false => "Einzelmerkmal (ein Werkzeug/eine Kavität)",
        _ => "-"
    };

    /// <summary>
    /// Bei Variable Messwerte braucht es die Mehrfachwerkzeug-Antwort -- bei
    /// Attributive Prüfung kann direkt weitergegangen werden.
    /// </summary>
    public bool CanProceedToModule => IsVariableSelected ? IsMultiCavity.HasValue : true;

    public RelayCommand SelectVariableCommand { get; }

    public RelayCommand SelectAttributiveCommand { get; }

    public RelayCommand MsaYesCommand { get; }

    public RelayCommand MsaNoCommand { get; }

    public RelayCommand ProceedToStep3Command { get; }

    public RelayCommand BackToStep1Command { get; }

    public RelayCommand SelectSingleCavityCommand { get; }

    public RelayCommand SelectMultiCavityCommand { get; }

    public RelayCommand BackToStep2Command { get; }

    public RelayCommand RestartCommand { get; }

    public ProcessWizardViewModel()
    {
        SelectVariableCommand = new RelayCommand(() => SelectDataType(WizardDataType.Variable));
        SelectAttributiveCommand = new RelayCommand(() => SelectDataType(WizardDataType.Attributive));
        // "Yes" records the answer and moves straight to step 3. "No" only records false and stays
        // on step 2 so the hint can be read; ProceedToStep3Command then moves on.
        MsaYesCommand = new RelayCommand(() =>
        {
            MsaDone = true;
            CurrentStep = 3;
        });
        MsaNoCommand = new RelayCommand(() =>
        {
            MsaDone = false;
        });
        ProceedToStep3Command = new RelayCommand(() => CurrentStep = 3);
        // The back commands change only the step, so earlier answers survive going back and forth.
        BackToStep1Command = new RelayCommand(() => CurrentStep = 1);
        SelectSingleCavityCommand = new RelayCommand(() => IsMultiCavity = false);
        SelectMultiCavityCommand = new RelayCommand(() => IsMultiCavity = true);
        BackToStep2Command = new RelayCommand(() => CurrentStep = 2);
        RestartCommand = new RelayCommand(Restart);
    }

    private void SelectDataType(WizardDataType dataType)
    {
        // Even choosing the same type again runs the reset below, so MSA and cavity answers must
        // always be given anew after any data-type click.
        DataType = dataType;

        // Wechselt der Datentyp, verfallen die bisherigen Angaben -- sie bezogen
        // sich auf den anderen Datentyp.
        MsaDone = null;
        IsMultiCavity = null;

        CurrentStep = 2;
    }

    private void Restart()
    {
        // Setting DataType first lets its setter re-announce ShowCavityQuestion and
        // CanProceedToModule. The cleared answers then raise their own summaries.
        DataType = WizardDataType.None;
        MsaDone = null;
        IsMultiCavity = null;
        CurrentStep = 1;
    }
}
