/*
 * Checks that the report header reads company name, address and logo from a product's admin
 * settings, and that a logo file missing at read time leaves only the text. A fresh product name
 * per run keeps the saved settings apart from other tests. The "Testmodus" collection makes xUnit
 * run these tests one after another with the others in that collection.
 */
using MsaTool.App.Administration;
using MsaTool.Core.Administration;

namespace MsaTool.Tests;

[Collection("Testmodus")]
public sealed class CompanyBrandingTests
{
    [Fact]
    public void Berichtskopf_liest_die_gespeicherten_Firmendaten_ohne_Logodatei_nur_Text()
    {
        var produkt = "Test-" + Guid.NewGuid().ToString("N");
        using var tmp = new TempDir();
        var logo = tmp.Sub("logo.png");
        File.WriteAllBytes(logo, [0x89, 0x50, 0x4E, 0x47]);
        // As the admin page saves the company data.
        var einstellungen = AdminSettingsRepository.ForProduct(produkt);
        einstellungen.Save(einstellungen.Load() with
        {
            CompanyProfile = new CompanyProfile { Firmenname = "Muster GmbH", Adresse = "Hauptstr. 1", LogoDateipfad = logo }
        });

        // The logo file is read on each call, so deleting it between the two calls shows only in
        // the second result.
        var mitLogo = CompanyBrandingProvider.GetCurrent(produkt);
        File.Delete(logo);
        var ohneLogo = CompanyBrandingProvider.GetCurrent(produkt);

        Assert.Equal(("Muster GmbH", "Hauptstr. 1"), (mitLogo.Firmenname, mitLogo.Adresse));
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], mitLogo.LogoBytes);
        Assert.Null(ohneLogo.LogoBytes);
        Assert.Equal("Muster GmbH", ohneLogo.Firmenname);
    }
}
