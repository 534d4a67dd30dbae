/*
 * Drives DesktopEditor through the helpers in Ui. Each test runs on its own STA thread with a
 * freshly shown editor, and reads results back from private fields, the title bar, the layer list
 * and the status bar. Toolbar, button and label texts are given in Turkish and turned by T into
 * the active language, so the same tests run in either language. Files made through File live in
 * the temporary folder that Files deletes when the test ends. Dialogs answers each modal box in
 * the order its answers are listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Ui;

public class EditorTests : Files
{
    /// <summary>
    /// A 50 × 30 mm design holding a single 10 × 10 box at 1, 1. The bad files below each replace
    /// one piece of this text, so every variant breaks just one rule.
    /// </summary>
    const string Box = "{\"version\":1,\"width\":50,\"height\":30,\"items\":[{\"type\":\"box\",\"x\":1,\"y\":1,\"w\":10,\"h\":10,\"value\":\"\",\"size\":4}]}";

    [Fact]
    public void StartOutsideTheLauncherAsksToInstallAndNoEndsIt()
    {
        // Answering "No" to the install prompt must end Main with 0 and leave no DesktopEditor
        // open. The message list must hold only that prompt, so no other dialog may appear.
        Sta(() => {
            using (var dialogs = new Dialogs("No"))
            {
                Assert.Equal(0, Call(typeof(WindowsSetup), "Main", new object[] { new string[0] }));
                Assert.Equal(new[] { T("Ixbebex Dizayn bu Windows kullanıcısı için kurulsun mu?") }, dialogs.Messages);
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form is DesktopEditor);
            }
        });
    }

    [Fact]
    public void DesignGivenAtStartIsLoadedWhenShownAndBadFilesAreRefused()
    {
        // The design comes in through the constructor. The title and the layer entry, a number
        // followed by the type name, are read after Editor has shown the form and pumped messages.
        var path = File("a.lblk", Box);
        Editor(path, editor => {
            Assert.StartsWith("a.lblk — ", editor.Text);
            Assert.Equal(new[] { "1.  " + T("Çerçeve") }, Layers(editor));
            // Padding with 1 MiB of spaces breaks the size limit, which has its own message.
            // Version 2, a "circle" item and x = 301 all get the general invalid-file message.
            var bad = new Dictionary<string, string> {
                { "big.lblk", Box + new string(' ', 1024 * 1024) }, { "version.lblk", Box.Replace("\"version\":1", "\"version\":2") },
                { "type.lblk", Box.Replace("box", "circle") }, { "range.lblk", Box.Replace("\"x\":1", "\"x\":301") } };
            foreach (var file in bad)
            {
                var error = Assert.Throws<InvalidDataException>(() => Call(editor, "LoadDesign", File(file.Key, file.Value)));
                Assert.Equal(T(file.Key == "big.lblk" ? "Tasarım dosyası boyutu geçersiz." : "Geçerli bir Ixbebex tasarım dosyası seçin."), error.Message);
                // A refused load must leave the open design in place: the same title and still the
                // one box.
                Assert.StartsWith("a.lblk — ", editor.Text);
                Assert.Single(Design(editor).items);
            }
        });
    }

    [Fact]
    public void SaveRewritesTheOpenDesignAndNeverALegacyJson()
    {
        var path = File("a.lblk", Box);
        Editor(path, editor => {
            // The two answers are "Cancel" for the Save As box that saving the .json raises, then
            // "No" for the save question that New asks about the unsaved changes.
            using (var dialogs = new Dialogs("Cancel", "No"))
            {
                // Adding a text item puts "*" into the title. Saving to the .lblk path clears it
                // without any dialog, and with no serial set the file carries no "serial" key.
                Button(editor, "Metin");
                Assert.StartsWith("a.lblk * — ", editor.Text);
                Click(editor, "Kaydet");
                Assert.StartsWith("a.lblk — ", editor.Text);
                Assert.DoesNotContain("serial", System.IO.File.ReadAllText(path));
                ((TextBox)Field(editor, "Başlangıç")).Text = "0042";
                // Ctrl+S takes the same save path. The reopened editor must show the same layers
                // and keep "0042" as text with its leading zeros.
                Key(editor, Keys.Control | Keys.S);
                Assert.StartsWith("a.lblk — ", editor.Text);
                Editor(path, reopened => {
                    Assert.Equal(Layers(editor), Layers(reopened));
                    Assert.Equal("0042", Design(reopened).serial.start);
                });
                // For a loaded .json, saving must not overwrite it: Save As appears and is
                // cancelled, the file stays exactly Box, and the title keeps its "*".
                var json = File("old.json", Box);
                Call(editor, "LoadDesign", json);
                Button(editor, "Metin");
                Click(editor, "Kaydet");
                Assert.Equal(Box, System.IO.File.ReadAllText(json));
                Assert.StartsWith("old.json * — ", editor.Text);
                // New, with "No" given to saving, gives the untitled empty design. The editor
                // opened with a null path starts with items, but New leaves none.
                Click(editor, "Yeni");
                Assert.Equal(T("Yeni tasarım") + " — " + IxbebexLanguage.Product, editor.Text);
                Assert.Empty(Layers(editor));
                Assert.StartsWith("Save As", dialogs.Messages[0]);
                Assert.Equal(T("Tasarım kaydedilsin mi?"), dialogs.Messages[1]);
            }
        });
    }

    [Fact]
    public void AddDuplicateAndDeleteObjects()
    {
        // With no path the editor starts with two items, so the four added ones are items 2 to 5.
        // Each is placed at 2, 2 with width 55, and its height and sample content depend on the
        // type.
        Editor(null, editor => {
            var design = Design(editor);
            foreach (var type in new[] { "Metin", "Code 128", "EAN-13", "Çerçeve" }) Button(editor, type);
            Assert.Equal(new[] { "text 8 " + T("Yeni metin"), "code128 18 ABC123", "ean13 18 869123456789", "box 18 ABC123" },
                design.items.Skip(2).Select(i => i.type + " " + i.h + " " + i.value));
            Assert.All(design.items.Skip(2), i => Assert.Equal(new[] { 2f, 2f, 55f }, new[] { i.x, i.y, i.w }));
            ((NumericUpDown)Field(editor, "En (mm)")).Value = 20;
            ((NumericUpDown)Field(editor, "Boy (mm)")).Value = 12;
            // After 20 and 12 go into the width and height fields, this Code 128 must come out 16
            // × 8, which is 4 mm less each way.
            Button(editor, "Code 128");
            Assert.Equal(new[] { 16f, 8f }, new[] { design.items[6].w, design.items[6].h });
            ((NumericUpDown)Field(editor, "Sol (mm)")).Value = 3;
            // Ctrl+D copies the selected item. With left set to 3, the copy ends at 4, 4, which
            // equals 20 − 16 and 12 − 8.
            Key(editor, Keys.Control | Keys.D);
            Assert.Equal(8, Layers(editor).Count);
            Assert.Equal(new[] { 4f, 4f }, new[] { design.items[7].x, design.items[7].y });
            // Delete is sent only after layer 2 is selected and the canvas has focus, and DoEvents
            // lets the focus change take place. Removing item 2, the text added first, moves the
            // later items down one place.
            Get<ListBox>(editor, "layers").SelectedIndex = 2;
            Get<Control>(editor, "canvas").Focus();
            Application.DoEvents();
            Key(editor, Keys.Delete);
            Assert.Equal(new[] { "text", "code128", "code128", "ean13" }, design.items.Take(4).Select(i => i.type));
            while (design.items.Count < 100) Button(editor, "Çerçeve");
            // Once the loop has filled the list to 100 items, one more add and a duplicate must
            // both leave the count at 100.
            Button(editor, "Metin");
            Key(editor, Keys.Control | Keys.D);
            Assert.Equal(100, Layers(editor).Count);
        });
    }

    [Fact]
    public void PropertyFieldsChangeTheDesignAndFeedTheSerial()
    {
        // Runs in English inside KeepingLanguage, so the saved choice and the active language are
        // put back afterwards.
        KeepingLanguage(file => { IxbebexLanguage.Use(true); Editor(null, editor => {
            var item = Design(editor).items[0];
            ((NumericUpDown)Field(editor, "En (mm)")).Value = 80;
            // At this point the width field changes the label: the status reads 80 × 40 mm,
            // keeping the default height of 40, and the title gets "*".
            Assert.StartsWith("80 × 40 mm", Status(editor));
            Assert.Contains(" * — ", editor.Text);
            // Selecting layer 0 switches the panel to that item, whose type label reads TEXT in
            // English.
            Get<ListBox>(editor, "layers").SelectedIndex = 0;
            Assert.Contains("TEXT", Get<TableLayoutPanel>(editor, "properties").Controls.OfType<Label>().Select(l => l.Text));
            ((NumericUpDown)Field(editor, "Sol (mm)")).Value = 12.3m;
            ((NumericUpDown)Field(editor, "Üst (mm)")).Value = 50;
            // Top 50 puts the item past the 40 mm label, and the status reports this with the
            // item's type. Top 4 then brings it back inside.
            Assert.Equal(T("Metin") + " — " + T("Etiket sınırını aşan öğe var."), Status(editor));
            ((NumericUpDown)Field(editor, "Üst (mm)")).Value = 4;
            // The content box is the last TextBox anywhere in the property panel.
            var content = All(Get<Control>(editor, "properties")).OfType<TextBox>().Last();
            content.Text = "{{@seri}}";
            // The invariant culture keeps 12.3 comparable as typed, whatever decimal separator the
            // machine uses.
            Assert.Equal(new[] { "12.3", "{{@seri}}" }, new[] { item.x.ToString(System.Globalization.CultureInfo.InvariantCulture), item.value });
            var start = (TextBox)Field(editor, "Başlangıç");
            start.Text = "0001";
            // A start value alone creates no serial; the serial exists once the step field is set
            // to 1.
            Assert.Null(Design(editor).serial);
            ((NumericUpDown)Field(editor, "Artış")).Value = 1;
            // Resolve for label index 4 gives 1 + 4 × 1 = 5, padded to the four digits of "0001".
            Assert.Equal("0005", Call(editor, "Resolve", item.value, null, 4));
            start.Text = "99";
            // From "99", index 1 gives 100: the width grows past the start's two digits instead of
            // wrapping.
            Assert.Equal("100", Call(editor, "Resolve", item.value, null, 1));
            // A start that is not all digits is rejected on validation, and the field goes back to
            // the last valid "99".
            start.Text = "9a";
            Call(start, "OnValidated", EventArgs.Empty);
            Assert.Equal("99", start.Text);
        }); });
    }

    [Fact]
    public void DraggingMovesByTheMouseInTenthsAndStopsAtTheEdge()
    {
        Editor(null, editor => {
            // Status repaints the canvas first, so scale and origin are set before they are read.
            Status(editor);
            var canvas = Get<Control>(editor, "canvas");
            var scale = Get<float>(editor, "scale");
            var origin = Get<System.Drawing.PointF>(editor, "origin");
            var item = Design(editor).items[1];
            // Maps a point in millimetres on the label to canvas pixels. The int cast truncates,
            // so the expected values below are built from the actual pixel delta.
            Func<float, float, MouseEventArgs> at = (x, y) => new MouseEventArgs(MouseButtons.Left, 1, (int)(origin.X + x * scale), (int)(origin.Y + y * scale), 0);
            var down = at(10, 20);
            Call(canvas, "OnMouseDown", down);
            var move = at(13.37f, 22.11f);
            Call(canvas, "OnMouseMove", move);
            // Item 1 starts at 4, 17. It moves by the pixel delta divided by scale, rounded to 0.1
            // mm, so a pointer move of about 3.37 mm gives about 4 + 3.4.
            Assert.Equal(Math.Round(4 + (move.X - down.X) / scale, 1), item.x, 3);
            Assert.Equal(Math.Round(17 + (move.Y - down.Y) / scale, 1), item.y, 3);
            // A move far past the right and top edges stops the item at x 8 and y 0. After mouse
            // up, further moves leave it there.
            Call(canvas, "OnMouseMove", at(300, -50));
            Call(canvas, "OnMouseUp", at(300, -50));
            Assert.Equal(new[] { 8f, 0f }, new[] { item.x, item.y });
            Call(canvas, "OnMouseMove", at(20, 20));
            Assert.Equal(8f, item.x);
            Assert.Contains(" * — ", editor.Text);
        });
    }

    [Fact]
    public void CsvPicksItsDelimiterKeepsQuotedFieldsAndRefusesBadFiles()
    {
        // The header decides the delimiter. A semicolon outside quotes wins, and semicolons inside
        // quotes do not count. With one semicolon and one comma, the header is split on the comma.
        Assert.Equal(new[] { "a", "b;c" }, Csv("a;\"b;c\"\n1;2").Single().Keys);
        Assert.Equal(new[] { "a;b;c", "d" }, Csv("\"a;b;c\",d\n1,2").Single().Keys);
        Assert.Equal(new[] { "a;b", "c" }, Csv("a;b,c\n1,2").Single().Keys);
        // Header names are trimmed. Quoted values keep their spaces and newlines, and an unquoted
        // value keeps its spaces and doubled quotes as written.
        var row = Csv(" name ;code\n\" x;y\n z\"; q\"\" \n").Single();
        Assert.Equal(" x;y\n z", row["name"]);
        Assert.Equal(" q\"\" ", row["code"]);
        // The bad inputs, in order: an empty header, a repeated header, a row short of fields, 501
        // data rows, a header with no data, and more than 2 MiB.
        var bad = new[] { "a,,b\n1,2,3", "a,a\n1,2", "a,b\n1,2\n3", "a\n" + string.Concat(Enumerable.Repeat("1\n", 501)), "a,b\n", "a\n" + new string('1', 2 * 1024 * 1024) };
        var messages = bad.Select(text => Assert.Throws<InvalidDataException>(() => Csv(text)).Message);
        Assert.Equal(new[] { "CSV sütun başlıkları boş veya tekrarlı.", "CSV sütun başlıkları boş veya tekrarlı.", "CSV satır uzunluğunu ve 500 satır sınırını kontrol edin.",
            "CSV satır uzunluğunu ve 500 satır sınırını kontrol edin.", "CSV en az bir veri satırı içermelidir.", "CSV boyutu 2 MB sınırını aşıyor." }.Select(T), messages);
        // Exactly 500 data rows are still accepted.
        Assert.Equal(500, Csv("a\n" + string.Concat(Enumerable.Repeat("1\n", 500))).Count);
        Editor(null, editor => {
            // Removing the CSV empties the records and brings the preview number back to 1, with a
            // maximum of 1.
            Call(editor, "SetRecords", Csv("a\n1\n2\n3"));
            var preview = Get<NumericUpDown>(editor, "preview");
            preview.Value = 3;
            Click(editor, "CSV kaldır");
            Assert.Empty(Get<List<Dictionary<string, string>>>(editor, "records"));
            Assert.Equal(new[] { 1m, 1m }, new[] { preview.Value, preview.Maximum });
        });
    }

    [Fact]
    public void EachLabelTakesItsRowAndSerialAndAMissingFieldFailsTheJob()
    {
        Editor(null, editor => {
            Call(editor, "SetRecords", Csv("name\nA\nB\nC"));
            Get<NumericUpDown>(editor, "copies").Value = 2;
            ((TextBox)Field(editor, "Başlangıç")).Text = "7";
            ((NumericUpDown)Field(editor, "Artış")).Value = 3;
            // Three rows times two copies makes six labels. Copies of a row sit next to each
            // other, so label i takes row i / 2.
            Assert.Equal(6, Call(editor, "ValidateJob", false));
            // The serial counts per label, not per row: 7 + 3 × i gives 7, 10, 13, 16, 19, 22.
            // Spaces inside the braces around a field name are allowed.
            var labels = Enumerable.Range(0, 6).Select(i => Call(editor, "Resolve", "{{ name }}{{@seri}}", Call(editor, "Record", i), i));
            Assert.Equal(new[] { "A7", "A10", "B13", "B16", "C19", "C22" }, labels);
            Design(editor).items[0].value = "{{name}} {{price}}";
            // A field missing from the CSV fails the job, and the message names label 1, counted
            // from one, and the item's type.
            var error = Assert.Throws<InvalidDataException>(() => Call(editor, "ValidateJob", true));
            Assert.Equal(T("Etiket") + " 1 — " + T("Metin") + " — " + T("CSV alanı bulunamadı: ") + "price", error.Message);
            // Previewing label 2 puts the same error into the status, without the label number.
            Get<NumericUpDown>(editor, "preview").Value = 2;
            Assert.Equal(T("Metin") + " — " + T("CSV alanı bulunamadı: ") + "price", Status(editor));
        });
    }

    [Fact]
    public void ZoomStopsAt35And500AndFitReturnsTo100()
    {
        Editor(null, editor => {
            // Builds the expected status for the default 70 × 40 label with no CSV rows at a given
            // zoom.
            Func<float, string> status = zoom => string.Format(T("{0:g} × {1:g} mm    |    CSV: {2} satır    |    Yakınlaştırma: %{3:0}"), 70f, 40f, 0, zoom);
            // Twelve zoom-in clicks and twenty zoom-out clicks are more than enough to reach 500
            // and 35, so these asserts check the limits.
            for (int i = 0; i < 12; i++) Click(editor, "+");
            Assert.Equal(status(500), Status(editor));
            for (int i = 0; i < 20; i++) Click(editor, "−");
            Assert.Equal(status(35), Status(editor));
            // Fit on this label in this window returns the zoom to 100.
            Click(editor, "Sığdır");
            Assert.Equal(status(100), Status(editor));
        });
    }

    [Fact]
    public void WithoutALicenceTheDialogAsksForOneAndPrintingIsRefused()
    {
        Editor(null, editor => {
            // The answers, in order: verify in the licence dialog with no key, OK on the format
            // error, close the licence dialog, then OK on each of the two print refusals.
            using (var dialogs = new Dialogs(T("Doğrula"), "OK", T("Kapat"), "OK", "OK"))
            {
                Click(editor, "Lisans");
                Click(editor, "Yazdır / PDF");
                Click(editor, "Zebra ZD220t");
                // The first message is the licence dialog itself, which carries the renewal hint.
                Assert.Contains(T("Ücretsiz lisansınızı Ixbebex’dan alın veya yenileyin."), dialogs.Messages[0]);
                var refused = T("Baskı için geçerli bir lisans gerekli. Lisans menüsünden doğrulayın veya Ixbebex’dan yenileme isteyin.");
                // Entries starting with the licence dialog's title are that dialog seen again when
                // it is closed, so they are dropped before comparing.
                Assert.Equal(new[] { T("Lisans numarası biçimi geçersiz."), refused, refused }, dialogs.Messages.Skip(1).Where(m => !m.StartsWith(T("Lisans") + ":")));
            }
        });
    }

    [Fact]
    public void ChoosingEnglishSavesItForTheNextStart()
    {
        KeepingLanguage(file => {
            IxbebexLanguage.Use(false);
            Editor(null, editor => {
                using (var dialogs = new Dialogs("OK"))
                {
                    // The toolbar holds a single drop-down, the language menu. Its item 1 saves
                    // "en" and item 0 saves "tr" to the file that KeepingLanguage restores.
                    var language = Tools(editor).OfType<ToolStripDropDownButton>().Single();
                    language.DropDownItems[1].PerformClick();
                    Assert.Equal("en", System.IO.File.ReadAllText(file));
                    language.DropDownItems[0].PerformClick();
                    Assert.Equal("tr", System.IO.File.ReadAllText(file));
                    // Only one notice appears. Choosing Turkish, the language already in use,
                    // saves the file without the restart message.
                    Assert.Equal(new[] { "Dil seçimi kaydedildi. Uygulamayı yeniden açın." }, dialogs.Messages);
                }
            });
        });
    }
}
