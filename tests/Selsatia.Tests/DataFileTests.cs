/*
 * Tests CTranslate and LocationListManager against the shipped language.xml and locationlist.xml.
 * Each test sets CTranslate's static language code before loading, because the loaded entries
 * depend on the code in force at load time. The checks cover translation fallbacks, a missing
 * file, and location lookups including the default for an unknown id.
 */
using System.IO;
using Selsatia.Localize;
using Selsatia.LocationList;
using Xunit;

namespace Selsatia.Tests
{
    /// <summary>
    /// Tests with the program's shipped language.xml and locationlist.xml; one collection, as
    /// CTranslate's state is shared.
    /// </summary>
    [Collection("DataFiles")]
    public class DataFileTests
    {
        /// <summary>
        /// The language code must be set before readTransData, since the load picks entries for the
        /// code current at that moment.
        /// </summary>
        static void LoadLanguage(string langCode)
        {
            CTranslate._langCode = langCode;
            CTranslate.readTransData("language.xml");
        }

        [Fact]
        public void TranslateGivesLanguageThenDefaultThenKey()
        {
            LoadLanguage("de");
            Assert.Equal("Datei", CTranslate.translate("#mw.miFile"));
            // A string that is not a known key comes back exactly as given, whether or not it
            // starts with #.
            Assert.Equal("plain text", CTranslate.translate("plain text"));
            Assert.Equal("#no.such.key", CTranslate.translate("#no.such.key"));

            // With "sv" the lookup yields "File" rather than the German "Datei", showing the
            // fallback to the default text; this load goes through the Stream overload.
            CTranslate._langCode = "sv";
            using (Stream stream = File.OpenRead("language.xml"))
            {
                CTranslate.readTransData(stream);
            }
            Assert.Equal("File", CTranslate.translate("#mw.miFile"));
        }

        [Fact]
        public void MissingFileLeavesKeysUntranslated()
        {
            CTranslate._langCode = "de";
            // A file that cannot be found must not throw, or this call would fail the test; the
            // keys then stay untranslated.
            CTranslate.readTransData("missing.xml");
            Assert.Equal("#mw.miFile", CTranslate.translate("#mw.miFile"));
        }

        [Fact]
        public void LocationListFindsLocationsAndFallsBackToDefault()
        {
            LoadLanguage("de");
            LocationList.LocationList list = LocationListManager.LocationList;

            Location location = list.Get("GEEx900001");
            Assert.Equal("Berlin", location.CityName);
            Assert.Equal("10117", location.PostalCode);
            // An id not in the list falls back to a default location whose BaseId is GEEx900000.
            Assert.Equal("GEEx900000", list.Get("ZZZx000000").BaseId);

            City berlin = list.Countries[0].Cities[0];
            // IndexOf gives the position of a postal code within the city (1 for 10117 here) and
            // -1 when the code is absent.
            Assert.Equal(1, berlin.IndexOf("10117"));
            Assert.Equal(-1, berlin.IndexOf("99999"));
        }
    }
}
