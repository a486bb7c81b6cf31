namespace MsaTool.Core.DataStorage;

/// <summary>
/// Gewaehlte Datenstruktur des Produkts: Lokalbetrieb oder gemeinsamer Datenordner.
/// </summary>
public sealed record DataStorageSettings
{
    /// <summary>
    /// A default instance means local storage, since FromSettings treats every Mode but Gemeinsam
    /// as local.
    /// </summary>
    public DataStorageMode Mode { get; init; }

    /// <summary>Waehlbarer gemeinsamer Datenordner (leer bei Local).</summary>
    public string SharedFolder { get; init; } = "";
}
