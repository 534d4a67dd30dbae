/*
 * Implements a Windows Forms label designer. The form holds one Design: a label size in
 * millimetres, an optional serial counter, and up to 100 text, Code 128, EAN-13 or box items. A
 * single Render method draws that design for the on-screen preview, for job validation, for page
 * printing and for the 8 dots/mm raster path. Edits from the property panel, the layer list and
 * mouse drags all go through Changed, which marks the design dirty, retitles the window and
 * repaints. CSV rows fill {{name}} placeholders, with each row repeated for the copy count, and
 * {{@seri}} is computed from the serial start, its step and the label index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class DesktopEditor : Form
{
    /// <summary>
    /// Maps each item type key to its display name. Its keys are the only types Validate accepts,
    /// and its order sets the order of the add buttons. SelectItem, RefreshProperties and Render
    /// all index it by item.type.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
    {
        {"text","Metin"},{"code128","Code 128"},{"ean13","EAN-13"},{"box","Çerçeve"}
    };

    private static string T(string value) { return IxbebexLanguage.Text(value); }
    private readonly IxbebexLicense license = new IxbebexLicense();
    /// <summary>
    /// 3600000 ms is one hour; each tick runs license.CheckDue again, on top of the single run when
    /// the form is shown.
    /// </summary>
    private readonly Timer licenseTimer = new Timer { Interval = 3600000 };
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly Canvas canvas = new Canvas();
    private readonly ListBox layers = new ListBox();
    private readonly TableLayoutPanel properties = new TableLayoutPanel();
    private readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
    /// <summary>
    /// Each CSV row, or the single label when there is no CSV, is repeated this many times in a
    /// print job.
    /// </summary>
    private readonly NumericUpDown copies = new NumericUpDown { Minimum = 1, Maximum = 100, Value = 1, Width = 60 };
    /// <summary>
    /// One-based CSV row shown on the canvas; SetRecords resets its maximum to the row count.
    /// </summary>
    private readonly NumericUpDown preview = new NumericUpDown { Minimum = 1, Maximum = 1, Value = 1, Width = 60 };
    private List<Dictionary<string,string>> records = new List<Dictionary<string,string>>();
    private Design design = new Design();
    /// <summary>
    /// The same reference is held in design.items, so property edits and drags change the design
    /// directly; null means nothing is selected.
    /// </summary>
    private Item active;
    private string filePath;
    private bool dirty;
    /// <summary>
    /// Set while SelectItem refills the layer list, so the SelectedIndexChanged handler does not
    /// call SelectItem again in the middle of the rebuild.
    /// </summary>
    private bool updating;
    private float zoom = 1f;
    /// <summary>
    /// Pixels per millimetre and the pixel position of the label's top-left corner. Both are
    /// recomputed on every paint and used by ToLabel for hit-testing; scale stays 0 until the first
    /// paint.
    /// </summary>
    private float scale;
    private PointF origin;
    /// <summary>
    /// Offset in millimetres from the dragged item's corner to the pointer at mouse-down.
    /// </summary>
    private PointF grab;
    private bool dragging;

    public DesktopEditor(string startupPath = null)
    {
        Text = IxbebexLanguage.Product; Font = new Font("Segoe UI", 10f); MinimumSize = new Size(850, 560); Size = new Size(1200, 760);
        StartPosition = FormStartPosition.CenterScreen; KeyPreview = true;
        var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(12, 8, 12, 8), Font = Font };
        // Every toolbar action is wrapped in Run, so an exception becomes a warning box instead of
        // leaving the click handler.
        Action<string, Action> add = (label, action) => tools.Items.Add(T(label), null, (s, e) => Run(action));
        add("Yeni", NewDesign);
        add("Aç", OpenDesign);
        add("Kaydet", () => Save(false));
        add("Farklı kaydet", () => Save(true));
        tools.Items.Add(new ToolStripSeparator());
        add("CSV yükle", LoadCsv);
        add("CSV kaldır", () => SetRecords(new List<Dictionary<string,string>>()));
        tools.Items.Add(new ToolStripSeparator());
        add("Yazdır / PDF", Print);
        add("Zebra ZD220t", PrintZebra);
        tools.Items.Add(new ToolStripSeparator());
        add("−", () => ChangeZoom(1f / 1.2f));
        // A zoom of 1 is the size at which PaintCanvas fits the label inside the canvas with a
        // 64-pixel margin.
        add("Sığdır", () => { zoom = 1f; canvas.Invalidate(); });
        add("+", () => ChangeZoom(1.2f));
        tools.Items.Add(new ToolStripSeparator());
        add("Lisans", ShowLicense);
        var language = new ToolStripDropDownButton("TR / EN");
        language.DropDownItems.Add("Türkçe", null, (s,e) => Run(() => ChangeLanguage(false)));
        language.DropDownItems.Add("English", null, (s,e) => Run(() => ChangeLanguage(true)));
        tools.Items.Add(language);
        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(status);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270));
        var library = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.FromArgb(244,247,252), Padding = new Padding(12), AutoScroll = true };
        library.Controls.Add(Heading("ÖĞE EKLE"));
        foreach (var item in Names) {
            var button = new Button { Text = "+  " + T(item.Value), Width = 150, Height = 35, TextAlign = ContentAlignment.MiddleLeft };
            button.Click += (s, e) => AddItem(item.Key); library.Controls.Add(button);
        }
        // A list index equals the item's index in design.items because SelectItem fills the list
        // in list order.
        library.Controls.Add(Heading("KATMANLAR")); layers.Size = new Size(150, 165); layers.SelectedIndexChanged += (s, e) => { if (!updating) SelectItem(layers.SelectedIndex < 0 ? null : design.items[layers.SelectedIndex]); }; library.Controls.Add(layers);
        var duplicate = new Button { Text = T("Seçili öğeyi çoğalt"), Width = 150, Height = 32 }; duplicate.Click += (s, e) => DuplicateItem(); library.Controls.Add(duplicate);
        var delete = new Button { Text = T("Seçili öğeyi sil"), Width = 150, Height = 32 }; delete.Click += (s, e) => DeleteItem(); library.Controls.Add(delete);
        library.Controls.Add(Heading("BASKI"));
        library.Controls.Add(new Label { Text = T("CSV önizleme satırı"), AutoSize = true });
        library.Controls.Add(preview);
        library.Controls.Add(new Label { Text = T("Satır başına kopya"), AutoSize = true });
        library.Controls.Add(copies);
        preview.ValueChanged += (s, e) => canvas.Invalidate(); copies.ValueChanged += (s, e) => canvas.Invalidate();

        canvas.Dock = DockStyle.Fill; canvas.BackColor = Color.FromArgb(222, 230, 242); canvas.Paint += PaintCanvas;
        // The property panel is not rebuilt during a drag, so mouse-up refreshes it to show the
        // dropped x and y. Clearing dragging first means the capture-changed handler below does
        // not refresh a second time.
        canvas.MouseDown += BeginDrag; canvas.MouseMove += MoveItem; canvas.MouseUp += (s, e) => { if (dragging) { dragging = false; canvas.Capture = false; RefreshProperties(); } };
        // Ends the drag the same way when capture is lost without a mouse-up.
        canvas.MouseCaptureChanged += (s, e) => { if (dragging) { dragging = false; RefreshProperties(); } };
        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(244,247,252), Padding = new Padding(12) };
        properties.Dock = DockStyle.Top; properties.AutoSize = true; properties.ColumnCount = 2;
        properties.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        properties.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        panel.Controls.Add(properties);
        root.Controls.Add(library, 0, 0); root.Controls.Add(canvas, 1, 0); root.Controls.Add(panel, 2, 0);
        Controls.Add(root); Controls.Add(statusStrip); Controls.Add(tools);

        // KeyPreview lets the form see these keys first. Ctrl+Shift+S passes Shift as the choose
        // flag, giving Save As. Delete acts only when the canvas or layer list has focus, so
        // Delete inside a text box still edits text.
        KeyDown += (s, e) => {
            if (e.Control && e.KeyCode == Keys.S) { e.SuppressKeyPress = true; Run(() => Save(e.Shift)); }
            if (e.Control && e.KeyCode == Keys.O) { e.SuppressKeyPress = true; Run(OpenDesign); }
            if (e.Control && e.KeyCode == Keys.D) { e.SuppressKeyPress = true; DuplicateItem(); }
            if (e.KeyCode == Keys.Delete && (canvas.Focused || layers.Focused)) { e.SuppressKeyPress = true; DeleteItem(); }
        };
        FormClosing += (s, e) => { if (!CanDiscard()) e.Cancel = true; };
        // On first show the form loads the optional startup design, runs the license check once
        // and starts the hourly timer.
        FormClosed += (s, e) => licenseTimer.Dispose(); Shown += (s, e) => { if (startupPath != null) Run(() => LoadDesign(startupPath)); Run(license.CheckDue); licenseTimer.Start(); };
        licenseTimer.Tick += (s, e) => Run(license.CheckDue);
        // A fresh form starts with two sample items; New and Open replace them through
        // ReplaceDesign.
        design.items.Add(new Item { type = "text", x = 4, y = 4, w = 62, h = 10, size = 5, value = T("ÖRNEK ÜRÜN") });
        design.items.Add(new Item { type = "code128", x = 4, y = 17, w = 62, h = 19, value = "8691234567890" });
        SelectItem(null); UpdateTitle();
    }

    private static Label Heading(string text) { return new Label { Text = T(text), AutoSize = true, ForeColor = Color.FromArgb(40,75,121), Margin = new Padding(3,14,3,5) }; }

    /// <summary>
    /// Any exception ends the action where it was thrown and shows only its message, so state
    /// changed before the throw stays changed.
    /// </summary>
    private void Run(Action action) { try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, IxbebexLanguage.Product, MessageBoxButtons.OK, MessageBoxIcon.Warning); } }

    private void ChangeLanguage(bool english)
    {
        IxbebexLanguage.Set(english);
        // The restart notice is shown only when IxbebexLanguage.English, read after Set, differs
        // from the requested choice.
        if (english == IxbebexLanguage.English) return;
        MessageBox.Show(this, T("Dil seçimi kaydedildi. Uygulamayı yeniden açın."), IxbebexLanguage.Product);
    }

    private void ShowLicense()
    {
        using (var dialog = new Form { Text = T("Lisans"), Width = 465, Height = 265, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Font })
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(15), FlowDirection = FlowDirection.TopDown, WrapContents = false };
            var key = new TextBox { Width = 410, Text = license.Key, MaxLength = 36 };
            var info = new Label { AutoSize = true, MaximumSize = new Size(410, 0) };
            // While the license is active at the current UTC time, the end date shown is Expiry
            // minus one day.
            Action refresh = () => info.Text = license.Active(DateTime.UtcNow) ? string.Format(T("Ücretsiz lisans · Bitiş (UTC): {0:yyyy-MM-dd}"), license.Expiry.AddDays(-1)) : T("Ücretsiz lisansınızı Ixbebex’dan alın veya yenileyin.");
            refresh();
            var activate = new Button { Text = T("Doğrula"), AutoSize = true };
            // refresh runs even when Activate throws, because Run catches the exception first.
            activate.Click += (s, e) => { Run(() => license.Activate(key.Text)); refresh(); };
            var renew = new Button { Text = T("Yenileme iste"), AutoSize = true };
            renew.Click += (s, e) => Run(() => { license.RequestRenewal(key.Text); MessageBox.Show(dialog, T("Yenileme talebiniz Ixbebex paneline iletildi."), IxbebexLanguage.Product); });
            var close = new Button { Text = T("Kapat"), DialogResult = DialogResult.Cancel, AutoSize = true };
            var buttons = new FlowLayoutPanel { Width = 415, Height = 45, WrapContents = false };
            buttons.Controls.AddRange(new Control[] { activate, renew, close });
            panel.Controls.AddRange(new Control[] { info, new Label { Text = T("Lisans numarası"), AutoSize = true }, key, buttons, new Label { Text = T("Doğrulamada yalnızca lisans numarası, etiket adedi ve ölçüsü paylaşılır."), AutoSize = true, MaximumSize = new Size(410, 0) } });
            dialog.Controls.Add(panel); dialog.AcceptButton = activate; dialog.CancelButton = close; dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Clamps zoom to 0.35–5. For example, nine presses of + from 1 give about 5.16, which is held
    /// at 5.
    /// </summary>
    private void ChangeZoom(float factor) { zoom = Math.Max(0.35f, Math.Min(5f, zoom * factor)); canvas.Invalidate(); }

    private void Changed() { dirty = true; UpdateTitle(); canvas.Invalidate(); }
    private void UpdateTitle() { Text = (filePath == null ? T("Yeni tasarım") : Path.GetFileName(filePath)) + (dirty ? " *" : "") + " — " + IxbebexLanguage.Product; }

    /// <summary>
    /// Rebuilds every layer entry as "n.  name" and selects the active item's index. IndexOf
    /// returns -1 for null, which clears the selection. The method then rebuilds the property panel
    /// and repaints; it is called after every add or remove, which keeps the list in step with
    /// design.items.
    /// </summary>
    private void SelectItem(Item item)
    {
        active = item; updating = true; layers.Items.Clear();
        for (int i = 0; i < design.items.Count; i++) layers.Items.Add((i + 1) + ".  " + T(Names[design.items[i].type]));
        layers.SelectedIndex = design.items.IndexOf(active); updating = false;
        RefreshProperties(); canvas.Invalidate();
    }

    private void AddItem(string type)
    {
        // Stops at 100 items, the same limit Validate enforces on load.
        if (design.items.Count >= 100) return;
        // New items start at (2,2) with a width of at most 55 mm and a height of 8 mm for text or
        // 18 mm otherwise, each capped to the label size minus 4. On a 10×10 mm label both become
        // 6, which still fits inside the label.
        var item = new Item { type = type, x = 2, y = 2, w = Math.Min(55, design.width - 4), h = Math.Min(type == "text" ? 8 : 18, design.height - 4), value = type == "text" ? T("Yeni metin") : type == "ean13" ? "869123456789" : "ABC123" };
        design.items.Add(item); SelectItem(item); Changed();
    }

    private void DeleteItem()
    {
        if (active == null) return;
        design.items.Remove(active); SelectItem(null); Changed();
    }

    private void DuplicateItem()
    {
        if (active == null || design.items.Count >= 100) return;
        var copy = active.Copy();
        // Offsets the copy by 2 mm but keeps it inside the label. With width 70, w 62 and x 4, the
        // result is min(6, 8) = 6; with x 8 it stays 8. The Max(0, …) handles an item wider than
        // the label.
        copy.x = Math.Max(0, Math.Min(copy.x + 2, design.width - copy.w));
        copy.y = Math.Max(0, Math.Min(copy.y + 2, design.height - copy.h));
        // The copy goes right after the original, so it is drawn above it and follows it in the
        // layer list.
        design.items.Insert(design.items.IndexOf(active) + 1, copy);
        SelectItem(copy);
        Changed();
    }

    /// <summary>
    /// Disposes and recreates every row. The setters capture design and item, so each field writes
    /// straight into the model. The panel is rebuilt on selection changes and at drag end, but not
    /// from Changed, so typing in a field never destroys the field being edited.
    /// </summary>
    private void RefreshProperties()
    {
        properties.SuspendLayout();
        while (properties.Controls.Count > 0) properties.Controls[0].Dispose();
        properties.RowStyles.Clear(); properties.RowCount = 0;
        AddPropertyRow(Heading("ETİKET"), null);
        AddNumber("En (mm)", design.width, 10, 300, value => design.width = value, 1);
        AddNumber("Boy (mm)", design.height, 10, 300, value => design.height = value, 1);
        AddPropertyRow(Heading("SERİ NUMARASI"), null);
        var serial = new TextBox { Text = design.serial == null ? "0001" : design.serial.start, MaxLength = 18 };
        // When focus leaves the box, text that is empty, not all digits or longer than 18
        // characters goes back to the stored start value.
        serial.Validated += (s, e) => { if (!Regex.IsMatch(serial.Text, @"\A[0-9]{1,18}\z")) serial.Text = design.serial == null ? "0001" : design.serial.start; };
        // Only valid text that differs from the stored value is saved. GetSerial creates the
        // Serial on the first real edit, so an untouched design is saved without a serial.
        serial.TextChanged += (s, e) => { if (Regex.IsMatch(serial.Text, @"\A[0-9]{1,18}\z") && serial.Text != (design.serial == null ? "0001" : design.serial.start)) { GetSerial().start = serial.Text; Changed(); } };
        AddPropertyRow(new Label { Text = T("Başlangıç"), AutoSize = true }, serial);
        AddNumber("Artış", design.serial == null ? 1 : design.serial.step, 1, 999999, value => GetSerial().step = (int)value, 0);
        if (active != null)
        {
            Item item = active;
            // The heading is the raw Names value upper-cased with Turkish casing rules and then
            // passed to T inside Heading.
            AddPropertyRow(Heading(Names[item.type].ToUpper(new CultureInfo("tr-TR"))), null);
            // These ranges let an item extend past the label edge; the editor does not clamp it,
            // and Render then reports the item as out of bounds.
            AddNumber("Sol (mm)", item.x, 0, 300, value => item.x = value, 1);
            AddNumber("Üst (mm)", item.y, 0, 300, value => item.y = value, 1);
            AddNumber("En (mm)", item.w, 1, 300, value => item.w = value, 1);
            AddNumber("Boy (mm)", item.h, 1, 300, value => item.h = value, 1);
            if (item.type == "text") AddNumber("Yazı boyu (mm)", item.size, 1, 100, value => item.size = value, 1);
            if (item.type != "box")
            {
                // Text and barcode items get a content box; box items have no content. The label
                // shows the {{@seri}} syntax that Resolve replaces.
                AddPropertyRow(new Label { Text = T("İçerik   •   {{@seri}}"), AutoSize = true }, null);
                var value = new TextBox { Text = item.value, Multiline = true, Height = 76, MaxLength = 2000, ScrollBars = ScrollBars.Vertical };
                // Every keystroke stores the template and repaints, so resolve errors show up in
                // the status bar at once.
                value.TextChanged += (s, e) => { item.value = value.Text; Changed(); }; AddPropertyRow(value, null);
            }
        }
        properties.ResumeLayout();
    }

    /// <summary>
    /// Creates the serial on first use and keeps it on the design.
    /// </summary>
    private Serial GetSerial() { return design.serial ?? (design.serial = new Serial()); }

    private void AddNumber(string label, float initial, int min, int max, Action<float> set, int decimals = 1)
    {
        // Value is set in the initializer before the handler is attached, so building the panel
        // does not mark the design dirty. Integer fields step by 1 and one-decimal fields step by
        // 0.1.
        var field = new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = decimals == 0 ? 1 : 0.1m, Value = (decimal)initial };
        field.ValueChanged += (s, e) => { set((float)field.Value); Changed(); };
        AddPropertyRow(new Label { Text = T(label), AutoSize = true, Anchor = AnchorStyles.Left }, field);
    }

    private void AddPropertyRow(Control label, Control field)
    {
        // The post-increment returns the new row's index and grows the table by one row.
        int row = properties.RowCount++;
        properties.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        properties.Controls.Add(label, 0, row);
        // A row without a field makes its control span both columns, which is used for headings
        // and the content box.
        if (field == null) { properties.SetColumnSpan(label, 2); label.Dock = DockStyle.Top; }
        else { properties.Controls.Add(field, 1, row); field.Dock = DockStyle.Top; }
    }

    /// <summary>
    /// Converts canvas pixels to label millimetres. For example, with origin (100,50) and scale 8,
    /// pixel (180,90) becomes (10,5).
    /// </summary>
    private PointF ToLabel(Point p) { return new PointF((p.X - origin.X) / scale, (p.Y - origin.Y) / scale); }

    private void BeginDrag(object sender, MouseEventArgs e)
    {
        // Ignores the click until a paint has set a positive scale, because ToLabel divides by it.
        if (e.Button != MouseButtons.Left || scale <= 0) return;
        canvas.Focus();
        var point = ToLabel(e.Location);
        // LastOrDefault picks the topmost item, because later items are drawn over earlier ones. A
        // click on empty space selects null.
        var item = design.items.LastOrDefault(i => new RectangleF(i.x, i.y, i.w, i.h).Contains(point));
        SelectItem(item);
        if (item == null) return;
        // Keeps the pointer's offset inside the item, so the item does not jump to put its corner
        // under the pointer.
        grab = new PointF(point.X - item.x, point.Y - item.y); dragging = true; canvas.Capture = true;
    }

    private void MoveItem(object sender, MouseEventArgs e)
    {
        if (!dragging || active == null) return;
        var point = ToLabel(e.Location);
        // Rounds to 0.1 mm and clamps the item inside the label. With grab.X 2 and a pointer at
        // 30.04 mm, x becomes 28.0; with width 70 and w 62, x is capped at 8. If the item is wider
        // than the label, the Max(0, …) gives 0.
        var nextX = Math.Max(0, Math.Min(design.width - active.w, (float)Math.Round(point.X - grab.X, 1)));
        var nextY = Math.Max(0, Math.Min(design.height - active.h, (float)Math.Round(point.Y - grab.Y, 1)));
        // Skips dirtying and repainting when rounding leaves the position unchanged.
        if (nextX == active.x && nextY == active.y) return;
        active.x = nextX; active.y = nextY;
        Changed();
    }

    private void PaintCanvas(object sender, PaintEventArgs e)
    {
        // Fits the label into the canvas minus a 64-pixel margin, with a floor of 0.1 px/mm, then
        // multiplies by zoom. An 800×500 canvas and a 70×40 label give min(736/70, 436/40) ≈ 10.51
        // px/mm.
        scale = Math.Max(0.1f, Math.Min((canvas.Width - 64) / design.width, (canvas.Height - 64) / design.height)) * zoom;
        // Centres the label; when zoomed in, origin can be negative and the label runs past the
        // canvas edges.
        origin = new PointF((canvas.Width - design.width * scale) / 2, (canvas.Height - design.height * scale) / 2);
        var g = e.Graphics; DrawRulers(g);
        g.TranslateTransform(origin.X, origin.Y); g.ScaleTransform(scale, scale);
        g.FillRectangle(Brushes.White, 0, 0, design.width, design.height);
        // page is the zero-based preview row. Passing page × copies as the index gives the label
        // number of that row's first copy, so row 3 with 2 copies previews {{@seri}} for label
        // index 4.
        int page = (int)preview.Value - 1;
        var error = Render(g, records.Count == 0 ? null : records[page], page * (int)copies.Value, false);
        // A pen width of 1/scale stays one pixel wide after ScaleTransform.
        if (active != null) using (var pen = new Pen(Color.RoyalBlue, 1f / scale) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) g.DrawRectangle(pen, active.x, active.y, active.w, active.h);
        // A render error takes the place of the usual size, row count and zoom summary.
        status.Text = error ?? string.Format(T("{0:g} × {1:g} mm    |    CSV: {2} satır    |    Yakınlaştırma: %{3:0}"), design.width, design.height, records.Count, zoom * 100f);
    }

    private void DrawRulers(Graphics g)
    {
        // Rulers are drawn in pixel space, before the millimetre transform is applied.
        var right = origin.X + design.width * scale;
        var bottom = origin.Y + design.height * scale;
        using (var pen = new Pen(Color.FromArgb(120,143,172))) using (var dark = new SolidBrush(Color.FromArgb(50,72,101))) using (var font = new Font("Segoe UI", 8))
        {
            g.DrawLine(pen, origin.X, origin.Y - 4, right, origin.Y - 4); g.DrawLine(pen, origin.X - 4, origin.Y, origin.X - 4, bottom);
            // Tick spacing is 5 mm at 6 px/mm or more, 10 mm at 3 px/mm or more, and 20 mm below
            // that.
            int step = scale >= 6 ? 5 : scale >= 3 ? 10 : 20;
            for (int mm = 0; mm <= design.width; mm += step) { var x = origin.X + mm * scale; g.DrawLine(pen, x, origin.Y - 4, x, origin.Y - 9); g.DrawString(mm.ToString(), font, dark, x - 4, origin.Y - 25); }
            // The vertical ruler starts at one step, because 0 is already labelled at the shared
            // corner.
            for (int mm = step; mm <= design.height; mm += step) { var y = origin.Y + mm * scale; g.DrawLine(pen, origin.X - 9, y, origin.X - 4, y); g.DrawString(mm.ToString(), font, dark, origin.X - 30, y - 8); }
        }
    }

    /// <summary>
    /// Draws each item in list order in millimetre units; the caller sets the transform. It returns
    /// the first InvalidDataException message prefixed with the item's type name, or null. Items
    /// before a failing item are already drawn and later ones are skipped; other exception types
    /// propagate. The zebra flag adds the 203 dpi module-width check.
    /// </summary>
    private string Render(Graphics g, Dictionary<string,string> record, int index, bool zebra)
    {
        foreach (var item in design.items)
        {
            // Restoring the saved state in finally undoes each item's clip, whether the body
            // continues, returns or throws.
            var bounds = new RectangleF(item.x, item.y, item.w, item.h); var state = g.Save();
            try
            {
                // Allows a 0.001 mm tolerance so float sums such as 8 + 62 against 70 are not
                // rejected.
                if (item.x + item.w > design.width + .001f || item.y + item.h > design.height + .001f) throw new InvalidDataException(T("Etiket sınırını aşan öğe var."));
                g.SetClip(bounds, System.Drawing.Drawing2D.CombineMode.Intersect);
                // The 0.3 mm stroke is inset by half its width so it stays inside the clip.
                if (item.type == "box") { using (var pen = new Pen(Color.Black, .3f)) g.DrawRectangle(pen, item.x + .15f, item.y + .15f, item.w - .3f, item.h - .3f); continue; }
                var value = Resolve(item.value, record, index);
                if (item.type == "text") { DrawText(g, value, bounds, item.size, false); continue; }
                // The result is read as a string of '1' dark and '0' light modules. value is
                // passed by ref and is drawn below as the readable text; the EAN-13 layout takes
                // substrings up to position 13 from it.
                var bits = DesktopBarcode.Encode(item.type, ref value);
                // Width of one module in millimetres. For example, 62 mm over 100 modules gives
                // 0.62 mm.
                float module = item.w / bits.Length;
                // At 8 dots per millimetre, module × 8 is dots per module. EAN-13 needs at least 3
                // and the other type at least 2, so 0.3 mm (2.4 dots) passes for Code 128 and
                // fails for EAN-13.
                if (zebra && module * 8 < (item.type == "ean13" ? 3 : 2)) throw new InvalidDataException(T("Barkod 203 dpi için dar. Öğe enini artırın veya içeriği kısaltın."));
                // Text height is the smallest of 3 mm, a quarter of the item height and the item
                // width over 0.7 mm per character. For h 19, w 62 and 13 characters this is min(3,
                // 4.75, 6.8) = 3.
                var textHeight = Math.Min(3, Math.Min(item.h / 4, item.w / (value.Length * .7f)));
                // Leaves 1.4 × the text height for the text line; with 3 mm text and h 19, the
                // bars are 14.8 mm tall.
                float barsHeight = item.h - textHeight * 1.4f;
                g.FillRectangle(Brushes.White, bounds);
                // Merges each run of consecutive '1' modules into one rectangle, so adjacent dark
                // modules are drawn without seams.
                for (int x = 0; x < bits.Length; ) { if (bits[x] == '0') { x++; continue; }
                    int end = x + 1; while (end < bits.Length && bits[end] == '1') end++;
                    // For EAN-13, runs that start at these listed module positions are extended
                    // down into the text area by the smaller of 5 modules and 0.75 × the text
                    // height.
                    bool guard = item.type == "ean13" && (x == 11 || x == 13 || x == 57 || x == 59 || x == 103 || x == 105);
                    g.FillRectangle(Brushes.Black, item.x + x * module, item.y, (end - x) * module, barsHeight + (guard ? Math.Min(5 * module, textHeight * .75f) : 0));
                    x = end;
                }
                var textBounds = new RectangleF(item.x, item.y + barsHeight, item.w, item.h - barsHeight);
                if (item.type == "ean13")
                {
                    // EAN-13 text is split into three groups: the first character under the left
                    // 12 modules, characters 2–7 over 42 modules from module 14, and the rest over
                    // 42 modules from module 61.
                    DrawText(g, value.Substring(0,1), new RectangleF(item.x, textBounds.Y, 12 * module, textBounds.Height), textHeight, true);
                    DrawText(g, value.Substring(1,6), new RectangleF(item.x + 14 * module, textBounds.Y, 42 * module, textBounds.Height), textHeight, true);
                    DrawText(g, value.Substring(7), new RectangleF(item.x + 61 * module, textBounds.Y, 42 * module, textBounds.Height), textHeight, true);
                }
                else DrawText(g, value, textBounds, textHeight, true);
            }
            catch (InvalidDataException ex) { return T(Names[item.type]) + " — " + ex.Message; }
            finally { g.Restore(state); }
        }
        return null;
    }

    /// <summary>
    /// GraphicsUnit.World makes size a length in the current transform's units, which are
    /// millimetres under Render's callers. Text items are left-aligned Segoe UI and barcode text is
    /// centred Consolas. NoWrap and NoClip leave clipping to the item clip set in Render.
    /// </summary>
    private static void DrawText(Graphics g, string value, RectangleF bounds, float size, bool centered)
    {
        using (var font = new Font(centered ? "Consolas" : "Segoe UI", size, FontStyle.Regular, GraphicsUnit.World))
        using (var format = new StringFormat(StringFormat.GenericTypographic) { Alignment = centered ? StringAlignment.Center : StringAlignment.Near, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip })
            g.DrawString(value, font, Brushes.Black, bounds, format);
    }

    private string Resolve(string value, Dictionary<string,string> record, int index)
    {
        return Regex.Replace(value, @"\{\{([^{}]+)\}\}", match => {
            string key = match.Groups[1].Value.Trim();
            if (key == "@seri")
            {
                var s = design.serial ?? new Serial();
                return (decimal.Parse(s.start, CultureInfo.InvariantCulture) + (decimal)s.step * index).ToString(CultureInfo.InvariantCulture).PadLeft(s.start.Length, '0');
            }
            string result;
            if (record == null || !record.TryGetValue(key, out result)) throw new InvalidDataException(T("CSV alanı bulunamadı: ") + key);
            return result;
        });
    }

    /// <summary>
    /// Returns true for a clean design or a No answer. A Yes answer saves and returns true only if
    /// saving cleared dirty, so a cancelled dialog or a failed write keeps the design open. Cancel
    /// returns false.
    /// </summary>
    private bool CanDiscard()
    {
        if (!dirty) return true;
        var result = MessageBox.Show(this, T("Tasarım kaydedilsin mi?"), IxbebexLanguage.Product, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (result == DialogResult.No) return true;
        if (result == DialogResult.Yes) { Run(() => Save(false)); return !dirty; }
        return false;
    }

    private void NewDesign() { if (!CanDiscard()) return; ReplaceDesign(new Design(), null); }

    private void OpenDesign()
    {
        // The discard question comes only after a file is chosen, so cancelling the file dialog
        // changes nothing.
        using (var dialog = new OpenFileDialog { Filter = T("Ixbebex tasarımı (*.lblk)|*.lblk|Eski tasarım (*.json)|*.json") })
            if (dialog.ShowDialog(this) == DialogResult.OK && CanDiscard()) LoadDesign(dialog.FileName);
    }

    private void LoadDesign(string path)
    {
        // Rejects files over 1 MB before reading them; the JSON is then mapped onto Design by
        // field name.
        if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException(T("Tasarım dosyası boyutu geçersiz."));
        var loaded = json.Deserialize<Design>(File.ReadAllText(path));
        // Validate runs before ReplaceDesign, so a bad file leaves the current design untouched.
        Validate(loaded); ReplaceDesign(loaded, path);
    }

    private void ReplaceDesign(Design replacement, string path)
    {
        // A replaced design also clears the CSV records and the selection, and starts clean.
        design = replacement; filePath = path; dirty = false; SetRecords(new List<Dictionary<string,string>>()); SelectItem(null); UpdateTitle();
    }

    private static bool Range(float n, float low, float high) { return n >= low && n <= high; }

    private static void Validate(Design d)
    {
        // Rejects the whole file on the first broken rule. The ranges match the property panel's
        // limits, so any loaded value can be shown in its field. Whether items fit inside the
        // label is not checked here; Render reports that.
        if (d == null || d.version != 1 || !Range(d.width, 10, 300) || !Range(d.height, 10, 300) || d.items == null || d.items.Count > 100 || d.items.Any(i => i == null || i.type == null || !Names.ContainsKey(i.type) || !Range(i.x, 0, 300) || !Range(i.y, 0, 300) || !Range(i.w, 1, 300) || !Range(i.h, 1, 300) || !Range(i.size, 1, 100) || i.value == null || i.value.Length > 2000) || (d.serial != null && (d.serial.start == null || !Regex.IsMatch(d.serial.start, @"\A[0-9]{1,18}\z") || !Range(d.serial.step, 1, 999999))))
            throw new InvalidDataException(T("Geçerli bir Ixbebex tasarım dosyası seçin."));
    }

    private void Save(bool choose)
    {
        string path = filePath;
        // Asks for a path on Save As, for a design never saved, or when the current file is not
        // .lblk, such as a loaded .json file, so that file is never written over in place.
        if (choose || path == null || !string.Equals(Path.GetExtension(path), ".lblk", StringComparison.OrdinalIgnoreCase))
        {
            using (var dialog = new SaveFileDialog { Filter = T("Ixbebex tasarımı (*.lblk)|*.lblk"), DefaultExt = "lblk", FileName = path == null ? "Ixbebex.lblk" : Path.GetFileNameWithoutExtension(path) + ".lblk" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                path = Path.ChangeExtension(dialog.FileName, ".lblk");
                // ChangeExtension may produce a name the dialog never checked for overwriting; if
                // that name differs and already exists, the save is refused.
                if (!string.Equals(path, dialog.FileName, StringComparison.OrdinalIgnoreCase) && File.Exists(path)) throw new IOException(T("Bu adda bir tasarım zaten var."));
            }
        }
        // A dictionary is written instead of the Design so that serial is left out entirely when
        // it is null.
        var output = new Dictionary<string, object> { { "version", design.version }, { "width", design.width }, { "height", design.height }, { "items", design.items } };
        if (design.serial != null) output.Add("serial", design.serial);
        // filePath and the clean state are updated only after the write succeeds.
        File.WriteAllText(path, json.Serialize(output)); filePath = path; dirty = false; UpdateTitle();
    }

    private void LoadCsv()
    {
        using (var dialog = new OpenFileDialog { Filter = T("CSV dosyası (*.csv)|*.csv") })
            if (dialog.ShowDialog(this) == DialogResult.OK) SetRecords(ReadCsv(dialog.FileName));
    }

    private static List<Dictionary<string,string>> ReadCsv(string path)
    {
        if (new FileInfo(path).Length > 2 * 1024 * 1024) throw new InvalidDataException(T("CSV boyutu 2 MB sınırını aşıyor."));
        // Captures the first record up to its first unquoted line break; quoted parts may contain
        // doubled quotes and line breaks.
        string text = File.ReadAllText(path); string first = Regex.Match(text, @"\A(?:\""([^\""]|\""\"")*\""|[^\""\r\n])*").Value;
        string unquoted = Regex.Replace(first, @"\""([^\""]|\""\"")*\""", "");
        // Removes quoted sections, then picks ';' only if it outnumbers ','. For example, a;b,c;d
        // counts 3 against 1 and gives ';'; a tie gives ','.
        string delimiter = unquoted.Count(c => c == ';') > unquoted.Count(c => c == ',') ? ";" : ",";
        string[] headers;
        using (var parser = new TextFieldParser(new StringReader(text)))
        {
            parser.SetDelimiters(delimiter); parser.HasFieldsEnclosedInQuotes = true; parser.TrimWhiteSpace = false;
            // Headers are trimmed, but field values keep their whitespace because TrimWhiteSpace
            // is off.
            headers = (parser.ReadFields() ?? new string[0]).Select(s => s.Trim()).ToArray();
            if (headers.Length == 0 || headers.Any(string.IsNullOrEmpty) || headers.Distinct().Count() != headers.Length) throw new InvalidDataException(T("CSV sütun başlıkları boş veya tekrarlı."));
            var data = new List<Dictionary<string,string>>();
            while (!parser.EndOfData)
            {
                var values = parser.ReadFields();
                // Every row must have exactly the header count of fields, and a 501st data row is
                // rejected.
                if (values.Length != headers.Length || data.Count == 500) throw new InvalidDataException(T("CSV satır uzunluğunu ve 500 satır sınırını kontrol edin."));
                data.Add(headers.Select((key, i) => new { key, value = values[i] }).ToDictionary(pair => pair.key, pair => pair.value));
            }
            if (data.Count == 0) throw new InvalidDataException(T("CSV en az bir veri satırı içermelidir."));
            return data;
        }
    }

    /// <summary>
    /// Resets the preview to row 1 and sets its maximum to the row count, at least 1; the spinner
    /// is disabled with zero or one row.
    /// </summary>
    private void SetRecords(List<Dictionary<string,string>> data) { records = data; preview.Value = 1; preview.Maximum = Math.Max(1, records.Count); preview.Enabled = records.Count > 1; canvas.Invalidate(); }

    /// <summary>
    /// Maps a label index to its CSV row by dividing by the copy count. With 3 copies, label 7 uses
    /// row 2, the third row.
    /// </summary>
    private Dictionary<string,string> Record(int page) { return records.Count == 0 ? null : records[page / (int)copies.Value]; }

    /// <summary>
    /// The label count is the number of rows, or 1 without a CSV, times the copy count, with a cap
    /// of 500. Every label is rendered onto a 1×1 bitmap first, so any error is reported with its
    /// 1-based label number before anything is sent to a printer.
    /// </summary>
    private int ValidateJob(bool zebra)
    {
        int count = Math.Max(1, records.Count) * (int)copies.Value;
        if (design.items.Count == 0 || count > 500) throw new InvalidDataException(T("Baskı işi en az bir öğe ve en fazla 500 etiket içermelidir."));
        using (var bitmap = new Bitmap(1,1)) using (var g = Graphics.FromImage(bitmap))
            for (int i = 0; i < count; i++) { var error = Render(g, Record(i), i, zebra); if (error != null) throw new InvalidDataException(T("Etiket") + " " + (i + 1) + " — " + error); }
        return count;
    }

    private void Print()
    {
        license.CheckDue();
        license.Require();
        int count = ValidateJob(false);
        using (var doc = new PrintDocument { DocumentName = IxbebexLanguage.Product })
        using (var dialog = new PrintDialog { UseEXDialog = true, Document = doc })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // PaperSize takes hundredths of an inch, computed as mm × 100 / 25.4; 70 mm becomes
            // 276.
            doc.DefaultPageSettings.PaperSize = new PaperSize(T("Etiket"), (int)Math.Round(design.width * 100 / 25.4), (int)Math.Round(design.height * 100 / 25.4));
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            int page = 0;
            doc.PrintPage += (s, e) => {
                // Draws in millimetres. HardMargin values are hundredths of an inch, and
                // multiplying by 0.254 converts them to millimetres; the shift places the label
                // origin at the paper corner.
                e.Graphics.PageUnit = GraphicsUnit.Millimeter; e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX * .254f, -e.PageSettings.HardMarginY * .254f);
                // The captured page counter advances once per PrintPage call, with one label per
                // page, until all count labels are printed.
                Render(e.Graphics, Record(page), page, false); e.HasMorePages = ++page < count;
            };
            bool cancelled = false; doc.EndPrint += (s, e) => cancelled = e.Cancel; doc.Print();
            string printer = doc.PrinterSettings.PrinterName;
            // Usage is recorded only for a print that was not cancelled, not sent to a PDF or XPS
            // printer and not printed to a file; the count is multiplied by the copies set in the
            // print dialog.
            if (!cancelled && printer.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) < 0 && printer.IndexOf("XPS", StringComparison.OrdinalIgnoreCase) < 0 && !doc.PrinterSettings.PrintToFile)
                license.Record(design.width, design.height, count * Math.Max(1, (int)doc.PrinterSettings.Copies));
        }
    }

    private void PrintZebra()
    {
        license.CheckDue();
        license.Require();
        if (design.width > 104) throw new InvalidDataException(T("ZD220t baskı eni en fazla 104 mm olabilir."));
        int count = ValidateJob(true);
        const int dotsPerMillimeter = 8;
        // 8 dots per millimetre is about 203 dpi; a 70×40 mm label becomes 560×320 dots.
        int width = (int)Math.Round(design.width * dotsPerMillimeter), height = (int)Math.Round(design.height * dotsPerMillimeter);
        // Usage is recorded only when PrintRaster returns true.
        if (ZebraPrint.PrintRaster(width, height, count, (g, page) => {
            // Maps millimetres to dots for each page. The x and y factors are computed separately
            // because rounding can make them differ slightly.
            g.ScaleTransform(width / design.width, height / design.height);
            Render(g, Record(page), page, true);
        })) license.Record(design.width, design.height, count);
    }

    /// <summary>
    /// The serialized design. Version 1 is the only value Validate accepts, and 70×40 mm is the
    /// starting size of a new design.
    /// </summary>
    public sealed class Design
    {
        public Serial serial;
        public int version = 1;
        public float width = 70f;
        public float height = 40f;
        public List<Item> items = new List<Item>();
    }

    public sealed class Serial
    {
        public string start = "0001";
        public int step = 1;
    }

    public sealed class Item
    {
        public string type;
        /// <summary>
        /// Positions and sizes are in millimetres from the label's top-left corner.
        /// </summary>
        public float x;
        public float y;
        public float w;
        public float h;
        /// <summary>
        /// A shallow copy is enough here, because every field is a value type or an immutable
        /// string.
        /// </summary>
        public Item Copy() { return (Item)MemberwiseClone(); }
        public string value = "";
        /// <summary>
        /// Font height in millimetres, used only by text items.
        /// </summary>
        public float size = 4f;
    }

    /// <summary>
    /// Double-buffered and redrawn on resize. Being selectable lets BeginDrag focus the canvas, so
    /// the Delete key handler can see canvas.Focused.
    /// </summary>
    private sealed class Canvas : Panel
    {
        public Canvas()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            SetStyle(ControlStyles.Selectable, true);
        }
    }
}
