/*
 * Tests the parts that need no editor window: barcode bit patterns, the translation table and
 * language file, the licence client against a service faked in memory, and the checks on ZPL jobs.
 * Parallel runs are turned off for the whole assembly, because tests share the saved language
 * file, the static language state and the queue's output file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BarcodeTests
{
    [Fact]
    public void Ean13WritesCheckDigitRefusesBadInputAndPlacesGuards()
    {
        // Twelve digits get a check digit. Weighting the digits 1 and 3 from the left gives
        // 4+0+0+18+3+24+1+9+3+9+9+9 = 89, and 10 − 9 = 1. For 123456789050 the sum is 90, so the
        // digit is 0.
        var value = "400638133393";
        var bits = DesktopBarcode.Encode("ean13", ref value);
        Assert.Equal("4006381333931", value);
        value = "123456789050";
        DesktopBarcode.Encode("ean13", ref value);
        Assert.Equal("1234567890500", value);
        // 113 modules: 11 quiet, a 3-module start guard, 42 for the left digits, 5 for the centre,
        // 42 for the right digits, a 3-module end guard and 7 quiet. So the centre starts at 56
        // and the end guard at 103.
        Assert.Equal(113, bits.Length);
        // The start, centre and end guards where Render lengthens the bars.
        Assert.Equal("00000000000101", bits.Substring(0, 14));
        Assert.Equal("01010", bits.Substring(56, 5));
        Assert.Equal("1010000000", bits.Substring(103));
        // A 13-digit value with the wrong check digit is refused, and its message must contain 1,
        // the correct digit. Eleven digits are refused too.
        value = "4006381333932";
        Assert.Contains("1", Assert.Throws<InvalidDataException>(() => DesktopBarcode.Encode("ean13", ref value)).Message);
        value = "12345678901";
        Assert.Throws<InvalidDataException>(() => DesktopBarcode.Encode("ean13", ref value));
    }

    [Fact]
    public void Code128PicksSetCOnlyForEvenDigitsWithTheRightChecksum()
    {
        // Start C has value 105. Adding 1 × 12 and 2 × 34 gives 185, and 185 mod 103 = 82.
        var value = "1234";
        var bits = DesktopBarcode.Encode("code128", ref value);
        // Quiet zone, start C, 12, 34, checksum 82, stop, quiet zone.
        Assert.Equal("0000000000" + "11010011100" + "10110011100" + "10001011000" + "10010011110" + "1100011101011" + "0000000000", bits);
        // An odd number of digits falls back to start B.
        value = "123";
        Assert.Equal("11010010000", DesktopBarcode.Encode("code128", ref value).Substring(10, 11));
        // Refused: empty text, 81 characters, a non-ASCII letter and a tab. Eighty tildes are
        // accepted, so 80 characters is the limit.
        foreach (var bad in new[] { "", new string('A', 81), "é", "A\tB" })
        {
            value = bad;
            Assert.Throws<InvalidDataException>(() => DesktopBarcode.Encode("code128", ref value));
        }
        value = new string('~', 80);
        DesktopBarcode.Encode("code128", ref value);
    }
}

public class LanguageTests
{
    [Fact]
    public void TextTranslatesOnlyInEnglishAndFallsBackToTheKey()
    {
        Ui.KeepingLanguage(file => {
            IxbebexLanguage.Use(true);
            Assert.Equal("Save", IxbebexLanguage.Text("Kaydet"));
            // A key with a trailing space does not match a table entry and comes back unchanged.
            Assert.Equal("Kaydet ", IxbebexLanguage.Text("Kaydet "));
            IxbebexLanguage.Use(false);
            Assert.Equal("Kaydet", IxbebexLanguage.Text("Kaydet"));
        });
    }

    [Fact]
    public void TranslationsKeepPlaceholdersAndFormats()
    {
        // Reads the private table by reflection. marks collects {{, }} and the indexed
        // placeholders with their formats, sorted, so a translation may reorder them but must keep
        // every one.
        var translations = (Dictionary<string, string>)typeof(IxbebexLanguage)
            .GetField("Translations", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Func<string, string> marks = text => string.Join(" ", Regex.Matches(text, @"\{\{|\}\}|\{[0-9]+(:[^}]*)?\}")
            .Cast<Match>().Select(m => m.Value).OrderBy(m => m, StringComparer.Ordinal));
        // The key is the assertion message, so a failure names the entry.
        foreach (var pair in translations) Assert.True(marks(pair.Key) == marks(pair.Value), pair.Key);
    }

    [Fact]
    public void SetSavesTheChoiceThatTheNextStartReads()
    {
        Ui.KeepingLanguage(file => {
            foreach (var choice in new[] { true, false })
            {
                // Set only saves the choice. The running language stays the same until the type
                // initializer runs again and reads the file.
                bool english = IxbebexLanguage.English;
                IxbebexLanguage.Set(choice);
                Assert.Equal(english, IxbebexLanguage.English);
                // A new start runs the type's initializer again.
                typeof(IxbebexLanguage).TypeInitializer.Invoke(null, null);
                Assert.Equal(choice, IxbebexLanguage.English);
            }
        });
    }
}

public class LicenseTests : IDisposable
{
    /// <summary>
    /// "LBL-" followed by 32 hex digits; the malformed cases below break its length and its digits.
    /// </summary>
    internal const string Key = "LBL-0123456789ABCDEF0123456789ABCDEF";
    /// <summary>
    /// A fresh folder for each test instance, deleted by Dispose, so licence state is not shared
    /// between tests.
    /// </summary>
    readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "license.dat");
    /// <summary>
    /// Every payload the fake service accepted, in order. Fails is given the count sent so far, so
    /// call == 2 fails the third request.
    /// </summary>
    internal readonly List<object> Sent = new List<object>();
    internal string Status = "active";
    internal Func<int, bool> Fails = call => false;

    /// <summary>The test's own licence service: it answers Status, expiring in 30 days.</summary>
    internal IxbebexLicense License()
    {
        return new IxbebexLicense(path, payload => {
            if (Fails(Sent.Count)) throw new WebException("offline");
            Sent.Add(payload);
            // Setting Status to null makes the service return no reply at all.
            return Status == null ? null : new IxbebexLicense.Reply { status = Status, expires = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd") };
        });
    }

    internal static object Get(object payload, string name) { return payload.GetType().GetProperty(name).GetValue(payload); }
    internal static int Jobs(IxbebexLicense license)
    {
        // The pending print events in the licence's private state. Tests read them through a fresh
        // instance to see what was saved to disk.
        var state = (IxbebexLicense.State)typeof(IxbebexLicense).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(license);
        return state.jobs.Count;
    }

    public void Dispose() { if (Directory.Exists(Path.GetDirectoryName(path))) Directory.Delete(Path.GetDirectoryName(path), true); }

    [Fact]
    public void ActiveReplyActivatesAndSurvivesANewInstance()
    {
        // The key is trimmed and upper-cased, and a second instance on the same file reads it
        // back. The first request carries no jobs.
        License().Activate(" " + Key.ToLowerInvariant() + " ");
        var license = License();
        Assert.Equal(Key, license.Key);
        Assert.True(license.Active(DateTime.UtcNow));
        Assert.Empty((System.Collections.IList)Get(Sent[0], "jobs"));
    }

    [Theory]
    [InlineData("expired")]
    [InlineData("disabled")]
    public void ExpiredOrDisabledRefusesANewKeyAndEndsTheCurrentOne(string status)
    {
        // On a new licence, the refusal leaves the key empty. On an active one, it keeps the key
        // but the licence is no longer active.
        var license = License();
        Status = status;
        Assert.Throws<InvalidOperationException>(() => license.Activate(Key));
        Assert.Equal("", license.Key);
        Status = "active";
        license.Activate(Key);
        Status = status;
        Assert.Throws<InvalidOperationException>(() => license.Activate(Key));
        Assert.Equal(Key, license.Key);
        Assert.False(license.Active(DateTime.UtcNow));
    }

    [Fact]
    public void MalformedKeysAreRefusedBeforeAnyCall()
    {
        var license = License();
        // A key that is too short, one digit too long, or has a non-hex digit is refused before
        // any request, so Sent stays empty.
        foreach (var key in new[] { "LBL-0123", Key + "0", Key.Replace('F', 'G') })
        {
            Assert.Throws<InvalidOperationException>(() => license.Activate(key));
            Assert.Throws<InvalidOperationException>(() => license.RequestRenewal(key));
        }
        Assert.Empty(Sent);
    }

    [Fact]
    public void PrintsAreSentInBatchesOf200AndRemovedOnlyWhenSent()
    {
        var license = License();
        license.Activate(Key);
        // 450 events are held. The next request carries 200 and succeeds and the one after fails,
        // so 200 are sent and removed while 250 stay on disk.
        for (int i = 0; i < 450; i++) license.Record(70f, 40.004f, 1);
        Fails = call => call == 2;
        Assert.Throws<WebException>(() => license.Activate(Key));
        Assert.Equal(250, Jobs(License()));
        Fails = call => false;
        license = License();
        license.Activate(Key);
        // A new instance sends the rest as 200 and 50; the leading 0 is the first activation. A
        // height of 40.004 mm is stored as 4000 hundredths.
        Assert.Equal(new[] { 0, 200, 200, 50 }, Sent.Select(p => ((System.Collections.IList)Get(p, "jobs")).Count));
        var job = (IxbebexLicense.PrintEvent)((System.Collections.IList)Get(Sent[3], "jobs"))[0];
        Assert.Equal(new[] { 7000, 4000, 1 }, new[] { job.width, job.height, job.count });
        Assert.Equal(0, Jobs(License()));
    }

    [Fact]
    public void SwitchingKeysIsRefusedWhilePrintsCannotBeSent()
    {
        var license = License();
        license.Activate(Key);
        license.Record(70, 40, 3);
        // With no reply the stored event cannot be sent. So the switch is refused, the key and the
        // event on disk are kept, and the last request still used the old key.
        Status = null;
        Assert.Throws<InvalidOperationException>(() => license.Activate(Key.Replace('0', 'F')));
        Assert.Equal(Key, license.Key);
        Assert.Equal(1, Jobs(License()));
        Assert.Equal(Key, Get(Sent.Last(), "key"));
    }

    [Fact]
    public void RenewalAcceptsOnlyRequested()
    {
        var license = License();
        // Only a "requested" reply accepts a renewal, which is sent with action "renew". "active"
        // and no reply both throw.
        Status = "requested";
        license.RequestRenewal(Key);
        Assert.Equal("renew", Get(Sent[0], "action"));
        foreach (var status in new[] { "active", null })
        {
            Status = status;
            Assert.Throws<InvalidOperationException>(() => license.RequestRenewal(Key));
        }
    }

    [Fact]
    public void ActiveRefusesAClockBeforeTheCheckAndEightDaysAfterIt()
    {
        var license = License();
        Assert.False(license.Active(DateTime.UtcNow));
        license.Activate(Key);
        var now = DateTime.UtcNow;
        // A check counts for under eight days and not for a clock set before it: 7.9 days passes,
        // while 8.01 days later and one minute earlier fail.
        Assert.True(license.Active(now.AddDays(7.9)));
        Assert.False(license.Active(now.AddMinutes(-1)));
        Assert.False(license.Active(now.AddDays(8.01)));
    }
}

public class ZebraValidateTests
{
    /// <summary>
    /// Repeats the line count times, joined by newlines, with end after the last line, so an empty
    /// end drops the final newline.
    /// </summary>
    static byte[] Job(string line, int count, string end = "\n")
    {
        return Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat(line + "\n", count - 1)) + line + end);
    }
    /// <summary>
    /// A width of 81 dots needs 11 bytes per row, and 11 × 80 rows = 880 bytes, or 1760 hex digits.
    /// </summary>
    const string Header = "^XA^PW81^LL80^LH0,0^FO0,0^GFA,880,880,11,";
    static readonly string Label = Header + new string('F', 1760) + "^FS^XZ";

    [Fact]
    public void AcceptsAWellFormedJobAndCountsItsLabels()
    {
        Assert.Equal(3, ZebraPrint.Validate(Job(Label, 3)));
        Assert.Equal(500, ZebraPrint.Validate(Job(Label, 500)));
    }

    /// <summary>
    /// Each case breaks one rule: no final newline, 501 labels, a width of 90 that needs 12 bytes
    /// per row, a total of 881 that does not match, a lowercase hex digit, and an odd number of hex
    /// digits.
    /// </summary>
    [Theory]
    [InlineData("", 1, "")]
    [InlineData("", 501, "\n")]
    [InlineData("^PW81", 1, "\n", "^PW90")]
    [InlineData("880,880,11", 1, "\n", "880,881,11")]
    [InlineData("FFF^FS", 1, "\n", "FFf^FS")]
    [InlineData("FF^FS", 1, "\n", "F^FS")]
    public void RefusesMalformedJobs(string find, int count, string end, string replace = "")
    {
        var line = find == "" ? Label : Label.Replace(find, replace);
        Assert.Throws<InvalidDataException>(() => ZebraPrint.Validate(Job(line, count, end)));
    }
}
