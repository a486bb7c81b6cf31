/*
 * Immutable row objects for two lists. One is keyed by a part number and source, the other by a
 * file name and path. Each row carries its own delete command and a read-only timestamp text.
 */
using System;
using MsaTool.App.Common;

namespace MsaTool.App.ViewModels;

public sealed class AdminSetupEintrag
{
    public required string Teilenummer { get; init; }
    public string Bauteil { get; init; } = "";
    public required string Quelle { get; init; }
    public required DateTime Datum { get; init; }
    /// <summary>
    /// Recomputed on every read as day.month.four-digit year with 24-hour time. It cannot go stale
    /// because Datum is init-only.
    /// </summary>
    public string DatumText => Datum.ToString("dd.MM.yyyy HH:mm");
    public required RelayCommand LoeschenCommand { get; init; }
}

public sealed class AdminMsaArchivEintrag
{
    public required string Dateiname { get; init; }
    public required string Dateipfad { get; init; }
    public required DateTime GeaendertAm { get; init; }
    public string GeaendertAmText => GeaendertAm.ToString("dd.MM.yyyy HH:mm");
    public required RelayCommand LoeschenCommand { get; init; }
}
