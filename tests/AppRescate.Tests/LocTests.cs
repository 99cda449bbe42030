/*
 * Exercises the shared Loc instance in Spanish: plain keys, a key formatted with an argument, an
 * unknown key that comes back as itself, and an unknown language code that leaves the current one
 * in place. It also checks that the exported restorer strings cover every language with only R_
 * keys. The finally block restores English so the other tests see the texts they expect.
 */
using System.Text.Json;
using AppRescate.Services;
using Xunit;

namespace AppRescate.Tests;

public class LocTests
{
    [Fact]
    public void SwitchingLanguageChangesTheTexts()
    {
        try
        {
            Loc.I.SetLanguage("es");
            Assert.Equal("es", Loc.I.Current.Code);
            Assert.Equal("Cerrar", Loc.T("BtnClose"));
            Assert.Equal("2 archivo(s) CAB quedan fuera del paquete", Loc.Text(Loc.Key("MsiExternalCab", 2)));
            Assert.Equal("NoSuchKey", Loc.T("NoSuchKey"));

            // An unknown code must leave Spanish in place, not fall back to another language.
            Loc.I.SetLanguage("xx");
            Assert.Equal("es", Loc.I.Current.Code);

            // Only the restorer's texts travel in a backup, for every language.
            var exported = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(Loc.RestoreStringsJson())!;
            Assert.Equal(Loc.Languages.Length, exported.Count);
            Assert.NotEmpty(exported["es"]);
            Assert.All(exported.Values.SelectMany(d => d.Keys), k => Assert.StartsWith("R_", k));
        }
        finally
        {
            Loc.I.SetLanguage("en");
        }
    }
}
