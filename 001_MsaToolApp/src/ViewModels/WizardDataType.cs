namespace MsaTool.App.ViewModels;

/// <summary>
/// Datenart des MSA-Stammdatensatzes; <c>None</c> bedeutet "nicht starten".
/// </summary>
public enum WizardDataType
{
    /// <summary>Kein MSA ausgewählt.</summary>
    None,
    /// <summary>Stetige Datenart.</summary>
    Variable,
    /// <summary>Diskrete Datenart.</summary>
    Attributive
}
