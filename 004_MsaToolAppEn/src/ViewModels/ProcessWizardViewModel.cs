/*
 * Guides the user through three steps: choose the data type, say whether an MSA was done, and for
 * variable data say whether the tool has several cavities. Each private setter raises change
 * notifications for the computed properties that read its field, so bindings to the summary texts,
 * selection flags and the proceed flag refresh. The commands are the only way to change state.
 * Choosing a data type clears all later answers and moves to step 2. CanProceedToModule decides
 * when the wizard is finished.
 */
using MsaTool.App.En.Common;

namespace MsaTool.App.En.ViewModels;

// ------------------------------------------------------------------
// Purpose: ViewModel for the process wizard. Guides the user to the
//          fitting module with a few plain questions. The ViewModel
//          only steers the steps; it holds no navigation frame.
// ------------------------------------------------------------------
public sealed class ProcessWizardViewModel : ObservableObject
{
    /// <summary>
    /// Starts at step 1. Only values 1 to 3 are ever set, and the IsStep flags are read from this
    /// field.
    /// </summary>
    private int _currentStep = 1;

    public int CurrentStep
    {
        get => _currentStep;
        // The step flags are computed and raise nothing themselves, so they are notified here, but
        // only when SetField reports a real change.
        private set { if (SetField(ref _currentStep, value)) { OnPropertyChanged(nameof(IsStep1)); OnPropertyChanged(nameof(IsStep2)); OnPropertyChanged(nameof(IsStep3)); } }
    }
    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;

    // ---------------------------- step 1 ----------------------------

    private WizardDataType _dataType;

    public WizardDataType DataType
    {
        get => _dataType;
        private set
        {
            // Every property that reads DataType, directly or through IsVariableSelected, must be
            // notified here or the view keeps its old value. ShowCavityQuestion and
            // CanProceedToModule depend on it only through IsVariableSelected.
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
        WizardDataType.Variable => "Variable measurement values (e.g. mm, weight, temperature)",
        WizardDataType.Attributive => "Attribute inspection (pass/fail or counted defects)",
        _ => "-"
    };

    // ---------------------------- step 2 ----------------------------

    private bool? _msaDone;

    public bool? MsaDone
    {
        get => _msaDone;
        // null means the question has not been answered yet, and both computed texts fall back to
        // "-".
        private set { if (SetField(ref _msaDone, value)) { OnPropertyChanged(nameof(ShowMsaNotDoneHint)); OnPropertyChanged(nameof(MsaSummaryText)); } }
    }

    /// <summary>If no MSA was done, gently point out the follow-up.</summary>
    public bool ShowMsaNotDoneHint => MsaDone is false;

    public string MsaSummaryText => MsaDone switch
    {
        true => "Yes, already performed/released",
        false => "No, not yet (result is therefore only preliminary)",
        _ => "-"
    };

    // ---------------------------- step 3 ----------------------------

    private bool? _isMultiCavity;

    /// <summary>Only asked for variable data: multi-cavity or single characteristic.</summary>
    public bool? IsMultiCavity
    {
        get => _isMultiCavity;
        // CanProceedToModule is notified here too, because for variable data it turns true as soon
        // as this answer is no longer null.
        private set { if (SetField(ref _isMultiCavity, value)) { OnPropertyChanged(nameof(IsSingleCavitySelected)); OnPropertyChanged(nameof(IsMultiCavitySelected)); OnPropertyChanged(nameof(CavitySummaryText)); OnPropertyChanged(nameof(CanProceedToModule)); } }
    }

    public bool IsSingleCavitySelected => IsMultiCavity is false;
    public bool IsMultiCavitySelected => IsMultiCavity == true;

    /// <summary>The cavity question only makes sense for variable data.</summary>
    public bool ShowCavityQuestion => IsVariableSelected;

    public string CavitySummaryText => IsMultiCavity switch
    {
        true => "Multi-cavity tooling (multiple cavities/nests)",
        false => "Single characteristic (one tool/one cavity)",
        _ => "-"
    };

    /// <summary>True once the module can be opened: variable data also needs the cavity answer.</summary>
    public bool CanProceedToModule
    {
        get
        {
            // Variable data with no cavity answer gives false, and either cavity answer gives
            // true. Any other data type, including None, gives true without checking
            // IsMultiCavity.
            if (IsVariableSelected)
            {
                return IsMultiCavity != null;
            }

            return true;
        }
    }

    // ---------------------------- commands ----------------------------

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
        // Yes records the answer and jumps straight to step 3. No only records the answer and
        // stays on step 2 so the hint stays visible; the user then moves on with
        // ProceedToStep3Command.
        MsaYesCommand = new RelayCommand(() => { MsaDone = true; CurrentStep = 3; });
        MsaNoCommand = new RelayCommand(() => { MsaDone = false; });
        ProceedToStep3Command = new RelayCommand(() => CurrentStep = 3);
        BackToStep1Command = new RelayCommand(() => CurrentStep = 1);
        SelectSingleCavityCommand = new RelayCommand(() => IsMultiCavity = false);
        SelectMultiCavityCommand = new RelayCommand(() => IsMultiCavity = true);
        BackToStep2Command = new RelayCommand(() => CurrentStep = 2);
        RestartCommand = new RelayCommand(Restart);
    }

    private void SelectDataType(WizardDataType dataType)
    {
        // The data type is set first, then the later answers are cleared and the step changes. For
        // example, switching from Variable with a multi-cavity answer to Attributive does not
        // carry IsMultiCavity = true into the new path.
        DataType = dataType;
        MsaDone = null;
        IsMultiCavity = null;
        CurrentStep = 2;
    }

    private void Restart()
    {
        // Restart returns every answer to its start value, so the wizard looks the same as a newly
        // built instance.
        DataType = WizardDataType.None;
        MsaDone = null;
        IsMultiCavity = null;
        CurrentStep = 1;
    }
}
