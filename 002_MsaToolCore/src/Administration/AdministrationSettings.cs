/*
 * Plain settings records in which every property has a default. new() therefore yields empty
 * strings, no logo path and a requirements index of 1.33.
 */
namespace MsaTool.Core.Administration;

/// <summary>
/// Unternehmensdaten im Administrationsbereich.
/// </summary>
public sealed record CompanyProfile
{
    public string Firmenname { get; init; } = "";
    public string Adresse { get; init; } = "";
    public string? LogoDateipfad { get; init; }
}

/// <summary>
/// Standard-Anforderungsprofil im Administrationsbereich (Standard-
/// Anforderungsindex 1,33).
/// </summary>
public sealed record DefaultRequirementsProfile
{
    public double StandardAnforderungsindex { get; init; } = 1.33;
}

/// <summary>
/// Root record that groups the company data, the default requirements and the backup and archive
/// folder paths.
/// </summary>
public sealed record AdminSettings
{
    public CompanyProfile CompanyProfile { get; init; } = new();
    public DefaultRequirementsProfile DefaultRequirements { get; init; } = new();
    public string SicherungsZielpfad { get; init; } = "";
    public string MsaArchivOrdner { get; init; } = "";
}
