/*
 * Sends monochrome label jobs to a Windows printer as raw command text, either loaded from a file
 * or rendered on the fly. Open reads a whole file, checks it with Validate and passes it on.
 * PrintRaster draws each page through a caller callback, packs it into 1-bit hex graphic data and
 * builds the same one-label-per-line format. Both paths end in ConfirmAndSend, which asks for a
 * printer and a confirmation and then hands the bytes to Send, which writes them to the spooler as
 * one RAW document.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class ZebraPrint
{
    /// <summary>
    /// Cap of 32 MiB (33,554,432 bytes), shared by file loading and the PrintRaster size estimate.
    /// </summary>
    private const int MaxBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Matches one label from ^XA to ^XZ with nothing around it; groups are width, height, total
    /// bytes, a second total, bytes per row and uppercase hex data, and Validate checks that the
    /// numbers agree.
    /// </summary>
    private static readonly Regex LabelLine = new Regex(
        @"\A\^XA\^PW([0-9]{1,3})\^LL([0-9]{1,4})\^LH0,0\^FO0,0\^GFA,([0-9]{1,6}),([0-9]{1,6}),([0-9]{1,3}),([A-F0-9]+)\^FS\^XZ\z");

    /// <summary>
    /// Marshalled as DOC_INFO_1, so the field order must stay name, output file, data type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string Name;
        public string OutputFile;
        public string DataType;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] data, int size, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv")]
    private static extern bool AbortPrinter(IntPtr handle);

    [DllImport("winspool.drv")]
    private static extern bool ClosePrinter(IntPtr handle);

    internal static void Open(string path)
    {
        byte[] data;
        int pages;
        using (var stream = File.OpenRead(path))
        {
            // Empty files and files over MaxBytes are rejected before allocating, which also keeps
            // the cast to int in range.
            if (stream.Length <= 0 || stream.Length > MaxBytes)
            {
                throw new InvalidDataException("Zebra baskı dosyası boyutu geçersiz.");
            }
            data = new byte[(int)stream.Length];
            using (var reader = new BinaryReader(stream))
            {
                // A single Read must fill the buffer; a short read is treated as a truncated file.
                if (reader.Read(data, 0, data.Length) != data.Length) throw new EndOfStreamException();
            }
            // Validation runs before any dialog, so an invalid file never reaches the printer
            // prompt.
            pages = Validate(data);
        }
        ConfirmAndSend(data, pages);
    }

    internal static bool PrintRaster(int width, int height, int count, Action<Graphics, int> render)
    {
        // Rows pack 8 pixels per byte, rounded up: width 812 gives stride (812+7)/8 = 102, and
        // bytes = 102 × height.
        int stride = (width + 7) / 8;
        int bytes = stride * height;
        // Estimates each page as two hex characters per byte plus 96 for the command text; 2L
        // keeps the product in long arithmetic. At 832 × 2400, bytes is 249,600 and a page costs
        // 499,296, so 67 pages fit and 68 exceed the cap.
        if (count * (bytes * 2L + 96) > MaxBytes)
        {
            throw new InvalidDataException(IxbebexLanguage.Text("Zebra baskı işi 32 MB sınırını aşıyor."));
        }
        var job = new StringBuilder();
        // One bitmap and one pixel buffer serve all pages; each page is cleared to white before
        // render draws on it.
        var pixels = new byte[width * height * 4];
        using (var image = new Bitmap(width, height, PixelFormat.Format32bppArgb))
        {
            for (int page = 0; page < count; page++)
            {
                using (var graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.White);
                    render(graphics, page);
                }
                // The total byte count is written twice, matching Validate's check that groups 3
                // and 4 are equal.
                job.AppendFormat(CultureInfo.InvariantCulture,
                    "^XA^PW{0}^LL{1}^LH0,0^FO0,0^GFA,{2},{2},{3},",
                    width, height, bytes, stride);
                var data = image.LockBits(new Rectangle(0, 0, width, height),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // Copies width × height × 4 bytes starting at Scan0, so pixel (x, y) is read at (y
                // × width + x) × 4.
                try { Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); }
                finally { image.UnlockBits(data); }
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x += 8)
                    {
                        int value = 0;
                        for (int bit = 0; bit < 8 && x + bit < width; bit++)
                        {
                            // Reads the first byte of each pixel, which is blue in Format32bppArgb
                            // memory order; below 128 counts as dark and sets a bit, leftmost
                            // pixel in bit 7. Pixels past the width leave zero bits, so a row's
                            // last byte pads with white.
                            if (pixels[(y * width + x + bit) * 4] < 128)
                            {
                                value |= 1 << (7 - bit);
                            }
                        }
                        // Each byte becomes two uppercase hex digits, e.g. 0xA0 gives "A0", the
                        // form LabelLine's [A-F0-9] accepts.
                        job.Append("0123456789ABCDEF"[value >> 4]).Append("0123456789ABCDEF"[value & 15]);
                    }
                }
                // Each label ends with a newline, giving the trailing empty element that Validate
                // requires.
                job.Append("^FS^XZ\n");
            }
        }
        // ASCII suffices because the job holds only digits, letters, commas and ^.
        return ConfirmAndSend(Encoding.ASCII.GetBytes(job.ToString()), count);
    }

    private static bool ConfirmAndSend(byte[] data, int pages)
    {
        using (var dialog = new PrintDialog { UseEXDialog = true, AllowPrintToFile = false })
        {
            // Returns false when the printer dialog is cancelled or the confirmation declined;
            // true only after Send has queued the job.
            if (dialog.ShowDialog() != DialogResult.OK) return false;
            var printer = dialog.PrinterSettings.PrinterName;
            var question = string.Format(
                IxbebexLanguage.Text("{0} etiket şu ZPL yazıcı kuyruğuna gönderilsin mi?\n\n{1}"), pages, printer);
            // Button2 makes No the default, so pressing Enter doesn't send.
            if (MessageBox.Show(question, IxbebexLanguage.Text("Zebra baskı işi"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return false;
            }
            var id = Send(printer, data);
            MessageBox.Show(string.Format(IxbebexLanguage.Text("Baskı işi Windows kuyruğuna alındı. İş numarası {0}."), id), IxbebexLanguage.Product);
            return true;
        }
    }

    internal static int Validate(byte[] data)
    {
        // Bytes outside ASCII decode as ? and then fail the pattern. Splitting a file that ends in
        // a newline leaves an empty last element: "A\nB\n" gives three parts and count 2; a
        // missing final newline, no labels or more than 500 throws.
        var lines = Encoding.ASCII.GetString(data).Split('\n');
        int count = lines.Length - 1;
        if (count < 1 || count > 500 || lines[count].Length != 0)
        {
            throw InvalidJob();
        }
        for (int page = 0; page < count; page++)
        {
            var match = LabelLine.Match(lines[page]);
            if (!match.Success) throw InvalidJob();
            int width = int.Parse(match.Groups[1].Value);
            int height = int.Parse(match.Groups[2].Value);
            int total = int.Parse(match.Groups[3].Value);
            int bytesPerRow = int.Parse(match.Groups[5].Value);
            // Width must be 80–832 and height 80–2400 dots; row size must be the rounded-up
            // width/8, both totals must equal row size × height, and the hex text must hold
            // exactly two characters per byte.
            if (width < 80 || width > 832 || height < 80 || height > 2400 ||
                bytesPerRow != (width + 7) / 8 || total != bytesPerRow * height ||
                total != int.Parse(match.Groups[4].Value) ||
                match.Groups[6].Length != total * 2)
            {
                throw InvalidJob();
            }
        }
        return count;
    }

    private static InvalidDataException InvalidJob()
    {
        return new InvalidDataException("Geçerli bir Etiket Atölyesi Zebra baskı dosyası seçin.");
    }

    private static int Send(string printer, byte[] data)
    {
        IntPtr handle;
        // Win32Exception without arguments reads the last error, which SetLastError = true
        // preserves for each call.
        if (!OpenPrinter(printer, out handle, IntPtr.Zero)) throw new Win32Exception();
        try
        {
            // The RAW data type has the spooler pass the bytes to the printer unchanged;
            // StartDocPrinter returns the job id, 0 meaning failure.
            var info = new DocInfo { Name = "Etiket Atölyesi Zebra", DataType = "RAW" };
            int id = StartDocPrinter(handle, 1, info);
            if (id == 0) throw new Win32Exception();
            try
            {
                if (!StartPagePrinter(handle)) throw new Win32Exception();
                int written;
                // The whole job is written as one page in a single WritePrinter call, and a
                // partial write counts as failure.
                if (!WritePrinter(handle, data, data.Length, out written)) throw new Win32Exception();
                if (written != data.Length) throw new IOException(IxbebexLanguage.Text("Windows baskı verisinin tamamını almadı."));
                if (!EndPagePrinter(handle) || !EndDocPrinter(handle)) throw new Win32Exception();
                return id;
            }
            catch { AbortPrinter(handle); throw; }
        }
        finally { ClosePrinter(handle); }
    }
}
