/*
 * Runs whole print jobs from the editor to the print queues. It checks what reaches the queue's
 * output file or the PDF folder, and what the licence reports afterwards. Licensed opens a 70 × 40
 * label with two CSV rows and two copies, four labels in all. It also gives the editor a licence
 * activated against the in-memory service from LicenseTests. Recorded then reads back the print
 * events that a further activation sends.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Ui;

/// <summary>Prints to the CUPS queues that stubs/printers.sh adds, behind a licence of the test's own.</summary>
public class PrintTests : Files
{
    /// <summary>
    /// The output file of the label printer's queue. Licensed deletes it first, so Wait only sees
    /// this test's job.
    /// </summary>
    const string Zebra = "/tmp/zd220t.prn";
    /// <summary>
    /// Text, Code 128 and EAN-13 items. The first two take name and code from the CSV rows.
    /// </summary>
    const string Label = "{\"version\":1,\"width\":70,\"height\":40,\"items\":[{\"type\":\"text\",\"x\":4,\"y\":2,\"w\":60,\"h\":8,\"value\":\"{{name}}\",\"size\":5}," +
        "{\"type\":\"code128\",\"x\":4,\"y\":11,\"w\":62,\"h\":12,\"value\":\"{{code}}\",\"size\":4},{\"type\":\"ean13\",\"x\":4,\"y\":24,\"w\":55,\"h\":15,\"value\":\"400638133393\",\"size\":4}]}";
    readonly LicenseTests service = new LicenseTests();

    void Licensed(Action<DesktopEditor, IxbebexLicense> body)
    {
        System.IO.File.Delete(Zebra);
        Editor(File("label.lblk", Label), editor => {
            var license = service.License();
            license.Activate(LicenseTests.Key);
            Set(editor, "license", license);
            Call(editor, "SetRecords", Csv("name,code\nAlpha,8691234567890\nBeta,8691234567891"));
            Get<NumericUpDown>(editor, "copies").Value = 2;
            body(editor, license);
        });
        // Disposed after the editor has closed, which removes the licence file's folder.
        service.Dispose();
    }

    /// <summary>Waits up to 30 s for what the queue hands on.</summary>
    static bool Until(Func<bool> done)
    {
        // Up to 300 tries, 100 ms apart. done is asked once more at the end, so the result
        // reflects the final state.
        for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
        return done();
    }

    static byte[] Wait(string path)
    {
        // If the file never appears, ReadAllBytes throws and the test fails.
        Until(() => System.IO.File.Exists(path));
        return System.IO.File.ReadAllBytes(path);
    }

    /// <summary>The print events the licence sends at its next check.</summary>
    IxbebexLicense.PrintEvent[] Recorded(IxbebexLicense license)
    {
        // Activating again makes the licence send its stored events. Single requires all of them
        // to fit in one payload.
        service.Sent.Clear();
        license.Activate(LicenseTests.Key);
        return ((IList)LicenseTests.Get(service.Sent.Single(), "jobs")).Cast<IxbebexLicense.PrintEvent>().ToArray();
    }

    [Fact]
    public void ZebraSendsValidZplToTheQueueAndRecordsIt()
    {
        Licensed((editor, license) => {
            using (var dialogs = new Dialogs("ZD220t|OK", "Yes", "OK"))
            {
                // Picks the label printer's queue, confirms sending, then gives OK to the closing
                // message. Message 1 is the confirmation with the count of 4 labels.
                Click(editor, "Zebra ZD220t");
                Assert.Equal(string.Format(T("{0} etiket şu ZPL yazıcı kuyruğuna gönderilsin mi?\n\n{1}"), 4, "ZD220t"), dialogs.Messages[1]);
            }
            var data = Wait(Zebra);
            Assert.Equal(4, ZebraPrint.Validate(data));
            var first = Encoding.ASCII.GetString(data).Split('\n')[0];
            // 560 and 320 dots are 70 and 40 mm at 8 dots per mm.
            Assert.StartsWith("^XA^PW560^LL320^", first);
            // Reads one pixel of the first label's graphic. Each row is 70 bytes (560 / 8), two
            // hex digits per byte, most significant bit first. Row 120 is 15 mm down, inside the
            // barcode's span from 11 to 23 mm.
            Func<int, int, bool> black = (x, y) => (Convert.ToInt32(first.Substring(first.LastIndexOf(',') + 1 + (y * 70 + x / 8) * 2, 2), 16) & (0x80 >> x % 8)) != 0;
            // The first bar of the Code 128 start lies from 7.13 to 7.76 mm; the quiet zone before it is white.
            Assert.True(black(59, 120));
            // Dot 59 is 7.375 mm, inside that bar, and dot 50 is 6.25 mm, in the quiet zone.
            Assert.False(black(50, 120));
            var job = Recorded(license).Single();
            // Sizes are recorded in hundredths of a millimetre.
            Assert.Equal(new[] { 4, 7000, 4000 }, new[] { job.count, job.width, job.height });
        });
    }

    [Fact]
    public void ZebraRefusesWideLabelsAndNarrowBarcodesAndSendsNothingUnconfirmed()
    {
        Licensed((editor, license) => {
            // The answers: OK to the width refusal, OK to the narrow-barcode refusal, Cancel in
            // the queue picker, then a queue chosen but "No" to the confirmation.
            using (var dialogs = new Dialogs("OK", "OK", "Cancel", "ZD220t|OK", "No"))
            {
                // 105 mm exceeds the 104 mm print width. Next, a Code 128 only 40 mm wide is too
                // narrow for its bars at 203 dpi.
                Design(editor).width = 105;
                Click(editor, "Zebra ZD220t");
                Design(editor).width = 70;
                Design(editor).items[1].w = 40;
                Click(editor, "Zebra ZD220t");
                Design(editor).items[1].w = 62;
                Click(editor, "Zebra ZD220t");
                Click(editor, "Zebra ZD220t");
                Assert.Equal(T("ZD220t baskı eni en fazla 104 mm olabilir."), dialogs.Messages[0]);
                Assert.Equal(T("Etiket") + " 1 — Code 128 — " + T("Barkod 203 dpi için dar. Öğe enini artırın veya içeriği kısaltın."), dialogs.Messages[1]);
                Assert.Equal(5, dialogs.Messages.Count);
            }
            // Two seconds give a queued job time to show up, so a missing file means nothing was
            // sent.
            Thread.Sleep(2000);
            Assert.False(System.IO.File.Exists(Zebra));
            Assert.Empty(Recorded(license));
        });
    }

    [Fact]
    public void PrintSendsOnePostScriptPagePerLabelAndRecordsOnlyRealPrinters()
    {
        // The PDF queue writes its files into a PDF folder under the home directory.
        var pdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PDF");
        Licensed((editor, license) => {
            using (new Dialogs("ZD220t|OK")) Click(editor, "Yazdır / PDF");
            var postScript = Encoding.ASCII.GetString(Wait(Zebra));
            // 198 × 113 points is 70 × 40 mm at 72 points per inch, rounded. There is one %%Page
            // line per label.
            Assert.Contains("%%DocumentMedia: 70x40mm 198 113 ", postScript);
            Assert.Equal(4, postScript.Split('\n').Count(line => line.StartsWith("%%Page:")));
            Assert.Equal(4, Recorded(license).Single().count);
            // Set one second early, so a file written in the same second still counts as new.
            var start = DateTime.Now.AddSeconds(-1);
            using (new Dialogs("PDF|OK")) Click(editor, "Yazdır / PDF");
            Assert.True(Until(() => Directory.Exists(pdf) && Directory.GetFiles(pdf, "*.pdf").Any(f => System.IO.File.GetLastWriteTime(f) > start)));
            // A PDF export is not recorded as a print.
            Assert.Empty(Recorded(license));
        });
    }
}
