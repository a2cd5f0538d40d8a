/*
 * Exercises the static helpers of CyleNia.MiscSupport: TelneMex's check of a refreshed token,
 * ServerFormats time conversions through its settable CurrentTimeZone, and its culture-independent
 * number parsing and printing. It also covers RowData's typed and cache-keyed getters over its
 * Data dictionary, Bar's price order, colour and XML round trip, and DefaultFilesSeeder's copying
 * of bundled defaults. Tests that depend on CurrentTimeZone or CultureInfo.CurrentCulture set it
 * themselves first, and culture changes are undone in finally blocks. File tests work in a fresh
 * temporary folder that is deleted afterwards.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;
using CyleNia.MiscSupport;
using TimeZoneConverter;
using Xunit;

// The library keeps process-wide state (the session, the time zone, the remote logging client, log4net), so the tests
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyleNia.Tests
{
    /// <summary>
    /// Session context, server times, invariant numbers, row snapshots, price bars and default files.
    /// </summary>
    public class MiscSupportTests
    {
        [Fact]
        public void TokenNewIsValid_OnlyForANonBlankTokenExpiringAfterNow()
        {
            // Now is read in this zone, so the zone is set before expiry times are built from it.
            ServerFormats.CurrentTimeZone = TZConvert.GetTimeZoneInfo("Asia/Tokyo");
            TelneMex.TokenNew = "refreshed";
            TelneMex.TokenNewExpires = ServerFormats.Now.AddMinutes(5);
            // Four cases follow: five minutes ahead is valid, while five minutes past, a null
            // expiry and a whitespace-only token with a future expiry are each invalid.
            Assert.True(TelneMex.TokenNewIsValid());

            TelneMex.TokenNewExpires = ServerFormats.Now.AddMinutes(-5);
            Assert.False(TelneMex.TokenNewIsValid());
            TelneMex.TokenNewExpires = null;
            Assert.False(TelneMex.TokenNewIsValid());
            TelneMex.TokenNew = "  ";
            TelneMex.TokenNewExpires = ServerFormats.Now.AddMinutes(5);
            Assert.False(TelneMex.TokenNewIsValid());
        }

        [Fact]
        public void ServerTimes_ConvertThroughTheCurrentTimeZone()
        {
            // New York in January is five hours behind UTC, which the worked times below rely on.
            ServerFormats.CurrentTimeZone = TZConvert.GetTimeZoneInfo("America/New_York");
            // Noon in New York on 15 January 2024 is 17:00 UTC.
            DateTime wall = new DateTime(2024, 1, 15, 12, 0, 0);
            // Unix seconds for 17:00 UTC, the same instant as the New York noon above.
            long timeT = new DateTimeOffset(2024, 1, 15, 17, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();

            // ToTimeT, FromTimeT and DecodeServerTime of the decimal seconds string all treat the
            // wall time as current-zone time.
            Assert.Equal(timeT, ServerFormats.ToTimeT(wall));
            Assert.Equal(wall, ServerFormats.FromTimeT(timeT));
            Assert.Equal(wall, ServerFormats.DecodeServerTime(timeT.ToString(CultureInfo.InvariantCulture)));
            // ToUtc reads an unspecified DateTime as current-zone time: 12:00 New York becomes
            // 17:00.
            Assert.Equal(new DateTime(2024, 1, 15, 17, 0, 0), wall.ToUtc());
            Assert.Equal(wall, new DateTime(2024, 1, 15, 17, 0, 0, DateTimeKind.Utc).FromUtc());
            Assert.Equal(wall, ((DateTime?)new DateTime(2024, 1, 15, 17, 0, 0, DateTimeKind.Utc)).FromUtc());
            // FromIANA converts from the named zone into the current one: 17:00 in London in
            // January is 17:00 UTC, so it becomes 12:00 in New York.
            Assert.Equal(wall, ServerFormats.FromIANA(new DateTime(2024, 1, 15, 17, 0, 0), "Europe/London"));
            Assert.Equal(ServerFormats.Now.Date, ServerFormats.Today);
            // Milliseconds since the Unix epoch: one second after it gives 1000.
            Assert.Equal(1000L, new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc).ToJavascriptMs());
        }

        [Fact]
        public void ServerTimes_GiveNullForWhatCannotBeDecoded()
        {
            // UTC as the current zone keeps these expected values free of any offset.
            ServerFormats.CurrentTimeZone = TimeZoneInfo.Utc;
            // Zero and negative seconds decode to null rather than to the epoch or earlier.
            Assert.Null(ServerFormats.FromTimeT(0));
            Assert.Null(ServerFormats.FromTimeT(-60));
            // Past the year 9999.
            Assert.Null(ServerFormats.FromTimeT(300_000_000_000));
            // A null time encodes as 0, the same value that decodes back to null above.
            Assert.Equal(0L, ServerFormats.ToTimeT(null));
            Assert.Null(((DateTime?)null).ToUtc());
            // The old floating point form counts days in Excel's serial format.
            Assert.Equal(new DateTime(2024, 1, 15, 12, 0, 0), ServerFormats.DecodeServerTime("45306.5"));
            // Text that is neither seconds nor a serial number decodes to null instead of
            // throwing.
            Assert.Null(ServerFormats.DecodeServerTime("soon"));
        }

        [Fact]
        public void Numbers_AreReadAndWrittenInvariantlyWhateverTheUsersCulture()
        {
            CultureInfo saved = CultureInfo.CurrentCulture;
            // In de-DE the comma is the decimal separator, so these checks show parsing ignores
            // the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The comma is read as a group separator and the dot as the decimal point:
                // "1,234.5" is 1234.5.
                Assert.True(ServerFormats.TryParse("1,234.5", out double number));
                Assert.Equal(1234.5, number);
                // Surrounding spaces and a leading minus sign are accepted.
                Assert.True(ServerFormats.TryParse(" -1,234 ", out int whole));
                Assert.Equal(-1234, whole);
                // Nine billion is beyond int's range, which is why the long overload is used here.
                Assert.True(ServerFormats.TryParse("9,000,000,000", out long big));
                Assert.Equal(9_000_000_000L, big);
                // Exponent notation is accepted for decimal: 1.25e2 is 125.
                Assert.True(ServerFormats.TryParse("1.25e2", out decimal money));
                Assert.Equal(125m, money);
                // A fraction makes the int overload fail rather than truncate.
                Assert.False(ServerFormats.TryParse("1.5", out int _));

                // Output also uses the dot, whatever the culture.
                Assert.Equal("1234.5", ServerFormats.ToString(1234.5));
                // A null number prints as an empty string.
                Assert.Equal("", ServerFormats.ToString((double?)null));
                Assert.Equal("1234.50", 1234.5.ToJavascriptString("F2"));
                Assert.Equal("0.125", 0.125.ToJavascriptString());
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void Abbreviations_MultiplyTheNumberByTheirFactor()
        {
            CultureInfo saved = CultureInfo.CurrentCulture;
            // The invariant culture keeps these checks independent of the machine's settings.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // A suffix multiplies the number, and spaces and group separators are allowed:
                // 3,000 K is 3000 × 1000 = 3,000,000.
                Assert.True(ServerFormats.TryParseWithAbbreviations("3,000 K", out double thousands));
                Assert.Equal(3_000_000, thousands);
                // Suffixes are case-insensitive: lowercase m still means a million, so 1.5 m is
                // 1,500,000.
                Assert.True(ServerFormats.TryParseWithAbbreviations("1.5 m", out double millions));
                Assert.Equal(1_500_000, millions);
                Assert.True(ServerFormats.TryParseWithAbbreviations("2B", out double billions));
                Assert.Equal(2_000_000_000, billions);
                // With no suffix the number is returned as it stands.
                Assert.True(ServerFormats.TryParseWithAbbreviations("42", out double plain));
                Assert.Equal(42, plain);
                // A suffix must come last, and a suffix with no number fails.
                Assert.False(ServerFormats.TryParseWithAbbreviations("1K2", out double _));
                Assert.False(ServerFormats.TryParseWithAbbreviations("K", out double _));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void RowData_TypedGettersReadTheSnapshot()
        {
            DateTime when = new DateTime(2024, 1, 2);
            RowData row = new RowData();
            // Data takes keys of any type, so string keys and the int key 7 sit side by side.
            row.Data["when"] = when;
            row.Data["flag"] = true;
            row.Data["price"] = 1.5;
            row.Data["amount"] = 2.25m;
            row.Data["quantity"] = "1,200";
            row.Data["colour"] = Color.Red;
            row.Data[7] = null;

            Assert.Equal(when, row.GetAsObject("when"));
            Assert.Null(row.GetAsObject("missing"));
            Assert.Equal(when, row.GetAsDateTime("when"));
            // The date getter gives null for a bool value instead of converting it, and the bool
            // getter does the same for a date.
            Assert.Null(row.GetAsDateTime("flag"));
            Assert.True(row.GetAsBool("flag"));
            Assert.Null(row.GetAsBool("when"));
            Assert.Equal("1.5", row.GetAsString("price"));
            Assert.Equal("1,200", row.GetAsString("quantity"));
            // A null value falls back to the given default.
            Assert.Equal("none", row.GetAsString(7, "none"));
            Assert.Equal(Color.Red, row.GetAsColor("colour", Color.Black));
            // A value that is not a Color gives the default colour.
            Assert.Equal(Color.Black, row.GetAsColor("price", Color.Black));
            Assert.Equal(1.5, row.GetAsDouble("price", 0.0));
            // A decimal is converted to double, and the string "1,200" is parsed with its group
            // separator as 1200.
            Assert.Equal(2.25, row.GetAsDouble("amount", 0.0));
            Assert.Equal(1200.0, row.GetAsDouble("quantity", 0.0));
            // A value that cannot become a number, here a DateTime, gives the default.
            Assert.Equal(-1.0, row.GetAsDouble("when", -1.0));
        }

        [Fact]
        public void RowData_CacheKeyedGettersParseOnceAndRememberFailures()
        {
            RowData row = new RowData();
            row.Data["quantity"] = "12";
            row.Data["bad"] = "n/a";

            // The second argument is a cache key, and the parsed value is stored under it in Data.
            Assert.Equal(12, row.GetAsInt("quantity", "quantity#int"));
            row.Data["quantity"] = "99";
            // Once the value is cached, changing the source leaves the cached 12 in place; a null
            // cache key parses the current 99.
            Assert.Equal(12, row.GetAsInt("quantity", "quantity#int", 0));
            Assert.Equal(99, row.GetAsInt("quantity", null, 0));

            // A failed parse is cached too: the cache key is added to Data, and later calls give
            // the default without parsing again.
            Assert.Null(row.GetAsDouble("bad", "bad#double"));
            Assert.True(row.Data.ContainsKey("bad#double"));
            Assert.Equal(3.5, row.GetAsDouble("bad", "bad#double", 3.5));
            // A missing source key gives the default.
            Assert.Equal(7, row.GetAsInt("missing", "missing#int", 7));

            CultureInfo saved = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // A double reads back the same where the culture's decimal point is a comma.
                row.Data["price"] = 1.5;
                Assert.Equal(1.5, row.GetAsDouble("price", "price#double"));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void RowData_PrintsClonesAndKeepsItsFlags()
        {
            RowData row = new RowData();
            row.Data["name"] = "abc";
            row.Data[1] = 2.5;
            row.Data["none"] = null;
            // String keys and values print bare, other types with their type name in brackets, and
            // nulls as null.
            Assert.Equal("RowData(name => abc; [Int32]1 => [Double]2.5; none => null)", row.ToString());

            // The clone has its own Data, so changing it leaves the original's value unchanged.
            RowData copy = row.Clone();
            copy.Data["name"] = "changed";
            Assert.Equal("abc", row.GetAsString("name"));
            Assert.Equal(3, copy.Data.Count);

            // A new row starts not recent and visible; the setters change only their own flag.
            Assert.False(row.isRecent());
            row.setRecent(true);
            Assert.True(row.isRecent());
            Assert.True(row.IsVisible());
            row.setVisible(false);
            Assert.False(row.IsVisible());
            row.setId(5);
            Assert.Equal(5, row.getId());
        }

        [Fact]
        public void Bar_KeepsItsPricesInOrderAndRoundTripsThroughXml()
        {
            // Named arguments are used because the constructor's parameter order (high, low, open,
            // close) differs from the order of Values.
            Bar bar = new Bar(new DateTime(2024, 3, 1, 9, 30, 15), high: 12, low: 9, open: 10, close: 11, volume: 500);
            // Values holds high, low, close, open: 12, 9, 11, 10.
            Assert.Equal(new double[] { 12, 9, 11, 10 }, bar.Values);
            // Close 11 above open 10 gives green.
            Assert.Equal(Color.Green, bar.Color());

            XmlDocument document = new XmlDocument();
            XmlElement node = (XmlElement)document.AppendChild(document.CreateElement("BAR"));
            // Save writes the bar into the element, and the XmlElement constructor reads it back.
            bar.Save(node);
            Bar restored = new Bar(node);

            Assert.Equal(bar.Date, restored.Date);
            Assert.Equal(bar.Values, restored.Values);
            // DisplayDate shows only the date, dropping the 09:30:15 time.
            Assert.Equal("Mar 1, 2024", restored.DisplayDate);
        }

        [Fact]
        public void Bar_ColourFollowsCloseAgainstOpen()
        {
            DateTime day = new DateTime(2024, 3, 1);
            // Positional arguments are high, low, open, close: open 11 with close 10 gives red,
            // and open equal to close gives black.
            Assert.Equal(Color.Red, new Bar(day, 12, 9, 11, 10).Color());
            Assert.Equal(Color.Black, new Bar(day, 12, 9, 10, 10).Color());
            // The three-colour overload picks its first colour when close is above open, and its
            // third when open is NaN.
            Assert.Equal(Color.Blue, new Bar(day, 12, 9, 10, 11).Color(Color.Blue, Color.Orange, Color.Gray));
            Assert.Equal(Color.Gray, new Bar(day, 12, 9, double.NaN, 11).Color(Color.Blue, Color.Orange, Color.Gray));
        }

        [Fact]
        public void SeedFor_CopiesTheBundledDefaultsOnceIntoTheDataFolder()
        {
            string root = NewFolder();
            try
            {
                // The bundle is read from DefaultFilesAndFolders under ProgramFolder.
                string bundle = Path.Combine(root, "program", "DefaultFilesAndFolders");
                Directory.CreateDirectory(Path.Combine(bundle, "Layouts"));
                File.WriteAllText(Path.Combine(bundle, "Layouts", "main.xml"), "<LAYOUT/>");
                File.WriteAllText(Path.Combine(bundle, "readme.txt"), "defaults");
                ProductIdentity identity = new ProductIdentity
                {
                    ProgramFolder = Path.Combine(root, "program"),
                    SharedDefaultsRoot = Path.Combine(root, "shared"),
                    DataFolderName = "Pro"
                };

                // Both files, including the one in a subfolder, are copied to
                // SharedDefaultsRoot/DataFolderName, and the count of copied files is returned.
                Assert.Equal(2, DefaultFilesSeeder.SeedFor(identity));
                Assert.Equal("<LAYOUT/>", File.ReadAllText(Path.Combine(root, "shared", "Pro", "Layouts", "main.xml")));
                // A second run copies nothing because the target files are unchanged.
                Assert.Equal(0, DefaultFilesSeeder.SeedFor(identity));

                identity.DataFolderName = "Classic";
                // With IsClassic set nothing is copied, and the target folder is not even created.
                identity.IsClassic = true;
                Assert.Equal(0, DefaultFilesSeeder.SeedFor(identity));
                Assert.False(Directory.Exists(Path.Combine(root, "shared", "Classic")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void Seed_RecopiesChangedFilesAndNeverThrows()
        {
            string root = NewFolder();
            try
            {
                string bundle = Path.Combine(root, "bundle");
                string target = Path.Combine(root, "target");
                Directory.CreateDirectory(bundle);
                File.WriteAllText(Path.Combine(bundle, "a.txt"), "first");
                File.WriteAllText(Path.Combine(bundle, "b.txt"), "same");
                // A trailing separator on the bundle path is accepted; both files are new, so 2
                // are copied.
                Assert.Equal(2, DefaultFilesSeeder.Seed(bundle + Path.DirectorySeparatorChar, target));

                File.WriteAllText(Path.Combine(bundle, "a.txt"), "second version");
                // Only the changed a.txt is copied again, because b.txt still matches.
                Assert.Equal(1, DefaultFilesSeeder.Seed(bundle, target));
                Assert.Equal("second version", File.ReadAllText(Path.Combine(target, "a.txt")));

                // A missing bundle, a null path, a null identity, no DataFolderName, or a program
                // folder without a bundle each give 0 instead of an exception.
                Assert.Equal(0, DefaultFilesSeeder.Seed(Path.Combine(root, "missing"), target));
                Assert.Equal(0, DefaultFilesSeeder.Seed(null, target));
                Assert.Equal(0, DefaultFilesSeeder.SeedFor(null));
                Assert.Equal(0, DefaultFilesSeeder.SeedFor(new ProductIdentity { ProgramFolder = root }));
                Assert.Equal(0, DefaultFilesSeeder.SeedFor(new ProductIdentity { ProgramFolder = root, DataFolderName = "Pro" }));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        private static string NewFolder()
        {
            // A GUID name keeps parallel runs and leftovers of earlier runs apart; callers delete
            // the folder in finally.
            string folder = Path.Combine(Path.GetTempPath(), "cylenia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
