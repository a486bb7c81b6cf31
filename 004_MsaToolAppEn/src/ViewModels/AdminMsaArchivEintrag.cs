using System;
using MsaTool.App.En.Common;

namespace MsaTool.App.En.ViewModels;

/// <summary>
/// One archived MSA Excel file for the admin view. Kept deliberately small: filename,
/// path, date, and a command bound directly to the delete button.
/// </summary>
public sealed class AdminMsaArchivEintrag
{
    public required string Dateiname { get; init; }
    public required string Dateipfad { get; init; }
    public required DateTime GeaendertAm { get; init; }
    /// <summary>
    /// Display text only, without seconds; compare or sort by GeaendertAm.
    /// </summary>
    public string GeaendertAmText => GeaendertAm.ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// Each row carries its own command, so the delete button acts on exactly this file.
    /// </summary>
    public required RelayCommand LoeschenCommand { get; init; }
}
