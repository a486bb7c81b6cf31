using System;
using MsaTool.App.En.Common;

namespace MsaTool.App.En.ViewModels;

/// <summary>
/// A row in the admin module's setup list: part number, source database, date, and a
/// command to delete the database in question. Counterpoint to the admin module's MSA
/// archive delete.
/// </summary>
public sealed class AdminSetupEintrag
{
    public required string Teilenummer { get; init; }
    public required string Quelle { get; init; }
    public required DateTime Datum { get; init; }
    /// <summary>
    /// Display text only, without seconds; compare or sort by Datum.
    /// </summary>
    public string DatumText => Datum.ToString("yyyy-MM-dd HH:mm");
    public required RelayCommand LoeschenCommand { get; init; }
    public string Bauteil { get; init; } = "";
}
