/*
 * Chooses between Turkish and English for the interface and translates Turkish text to English on
 * request. The choice is read once when the class is first used. A saved language file wins;
 * without one, English is used unless the current UI culture is Turkish. Callers pass the Turkish
 * string itself as the lookup key, so a string with no entry, or any string while Turkish is
 * active, comes back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

internal static class IxbebexLanguage {
  /// <summary>
  /// Must stay above English, because static initializers run in textual order and English reads
  /// this path.
  /// </summary>
  static readonly string FilePath = Path.Combine(IxbebexLicense.Folder, "language.txt");
  /// <summary>
  /// Any saved content other than en, after trimming, selects Turkish; the culture check applies
  /// only when no file exists.
  /// </summary>
  internal static bool English = File.Exists(FilePath)
      ? File.ReadAllText(FilePath).Trim() == "en"
      : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "tr";
  /// <summary>
  /// Returns the product name in the current language without consulting Translations.
  /// </summary>
  internal static string Product { get { return English ? "Ixbebex Design" : "Ixbebex Dizayn"; } }
  /// <summary>
  /// Only persists the choice for the next start; English keeps its current value, which Use
  /// changes for this run.
  /// </summary>
  internal static void Set(bool english) {
    // Creates the shared application folder if needed, so the write does not fail on first use.
    Directory.CreateDirectory(IxbebexLicense.Folder);
    File.WriteAllText(FilePath, english ? "en" : "tr");
  }
  internal static void Use(bool english) { English = english; }
  /// <summary>
  /// Lookup is exact, including spaces, punctuation and case, so a caller's string must match a key
  /// character for character. Placeholders such as {0} survive translation, so callers format after
  /// calling Text, as the EAN-13 check-digit message in the barcode encoder does.
  /// </summary>
  internal static string Text(string value) {
    string translated;
    // When English is off the dictionary is not consulted at all, so Turkish output never depends
    // on its contents.
    return English && Translations.TryGetValue(value, out translated) ? translated : value;
  }
  /// <summary>
  /// Keys are the Turkish texts and values their English versions. Composite format strings keep
  /// the same placeholder numbers and format specifiers on both sides. The file-dialog filters keep
  /// the same count of pipe-separated description and pattern pairs, since a dialog filter needs
  /// them paired.
  /// </summary>
  static readonly Dictionary<string, string> Translations = new Dictionary<string, string> {
    {"Yeni", "New"}, {"Aç", "Open"}, {"Kaydet", "Save"}, {"Farklı kaydet", "Save As"},
    {"CSV yükle", "Load CSV"}, {"CSV kaldır", "Clear CSV"}, {"Yazdır / PDF", "Print / PDF"},
    {"Sığdır", "Fit"}, {"ÖĞE EKLE", "ADD OBJECT"}, {"KATMANLAR", "LAYERS"},
    {"BASKI", "PRINTING"}, {"ETİKET", "LABEL"}, {"Metin", "Text"}, {"Çerçeve", "Frame"},
    {"METİN", "TEXT"}, {"ÇERÇEVE", "FRAME"}, {"Seçili öğeyi çoğalt", "Duplicate selected"},
    {"Seçili öğeyi sil", "Delete selected"}, {"CSV önizleme satırı", "CSV preview row"},
    {"Satır başına kopya", "Copies per row"}, {"Yeni tasarım", "Untitled design"},
    {"Yeni metin", "New text"}, {"ÖRNEK ÜRÜN", "SAMPLE PRODUCT"}, {"En (mm)", "Width (mm)"},
    {"Boy (mm)", "Height (mm)"}, {"Sol (mm)", "Left (mm)"}, {"Üst (mm)", "Top (mm)"},
    {"Yazı boyu (mm)", "Font size (mm)"}, {"İçerik   •   {{@seri}}", "Content   •   {{@seri}}"},
    {"SERİ NUMARASI", "SERIAL NUMBER"}, {"Başlangıç", "Start"}, {"Artış", "Increment"},
    {"{0:g} × {1:g} mm    |    CSV: {2} satır    |    Yakınlaştırma: %{3:0}",
        "{0:g} × {1:g} mm    |    CSV: {2} rows    |    Zoom: {3:0}%"},
    {"Tasarım kaydedilsin mi?", "Save the design?"}, {"Etiket", "Label"},
    {"Ixbebex tasarımı (*.lblk)|*.lblk|Eski tasarım (*.json)|*.json",
        "Ixbebex design (*.lblk)|*.lblk|Legacy design (*.json)|*.json"},
    {"Ixbebex tasarımı (*.lblk)|*.lblk", "Ixbebex design (*.lblk)|*.lblk"},
    {"CSV dosyası (*.csv)|*.csv", "CSV file (*.csv)|*.csv"}, {"Lisans", "License"},
    {"Lisans numarası", "License key"}, {"Doğrula", "Verify"}, {"Kapat", "Close"},
    {"Ücretsiz lisans · Bitiş (UTC): {0:yyyy-MM-dd}", "Free license · Expiration (UTC): {0:yyyy-MM-dd}"},
    {"Ücretsiz lisansınızı Ixbebex’dan alın veya yenileyin.", "Request or renew your free license with Ixbebex."},
    {"Dil seçimi kaydedildi. Uygulamayı yeniden açın.", "Language saved. Reopen the application."},
    {"Lisans numarası biçimi geçersiz.", "Invalid license key format."},
    {"Lisans doğrulanamadı.", "The license could not be verified."},
    {"Lisansı değiştirmeden önce bekleyen baskı kayıtlarını eşitleyin.", "Sync pending print records before changing the license."},
    {"Baskı için geçerli bir lisans gerekli. Lisans menüsünden doğrulayın veya Ixbebex’dan yenileme isteyin.", "Printing requires an active license. Verify it in the License menu or contact Ixbebex to renew."},
    {"Ixbebex Dizayn bu Windows kullanıcısı için kurulsun mu?", "Install Ixbebex Design for this Windows user?"},
    {"Ixbebex Dizayn kaldırılsın mı? Kaydettiğiniz tasarım dosyaları kendi konumlarında kalır.", "Uninstall Ixbebex Design? Your saved designs will stay in their current locations."},
    {"Ixbebex Dizayn kaldırıldı.", "Ixbebex Design was uninstalled."},
    {"Tasarım dosyası boyutu geçersiz.", "The design file is too large."},
    {"Geçerli bir Ixbebex tasarım dosyası seçin.", "Select a valid Ixbebex design file."},
    {"Etiket sınırını aşan öğe var.", "An object extends beyond the label."},
    {"Barkod 203 dpi için dar. Öğe enini artırın veya içeriği kısaltın.", "Barcode too narrow for 203 dpi. Increase its width or shorten the data."},
    {"CSV alanı bulunamadı: ", "CSV field not found: "}, {"CSV boyutu 2 MB sınırını aşıyor.", "The CSV file exceeds 2 MB."},
    {"CSV sütun başlıkları boş veya tekrarlı.", "CSV headings are blank or duplicated."},
    {"CSV satır uzunluğunu ve 500 satır sınırını kontrol edin.", "Check the CSV column count and the 500-row limit."},
    {"CSV en az bir veri satırı içermelidir.", "The CSV needs at least one data row."},
    {"Baskı işi en az bir öğe ve en fazla 500 etiket içermelidir.", "The print job needs at least one object and at most 500 labels."},
    {"ZD220t baskı eni en fazla 104 mm olabilir.", "The maximum ZD220t print width is 104 mm."},
    {"EAN-13 için 12 veya 13 rakam girin.", "Enter 12 or 13 digits for EAN-13."},
    {"EAN-13 kontrol rakamı {0} olmalıdır.", "The EAN-13 check digit must be {0}."},
    {"Code 128 için 1–80 yazdırılabilir ASCII karakteri girin.", "Enter 1–80 printable ASCII characters for Code 128."},
    {"Zebra baskı işi 32 MB sınırını aşıyor.", "The Zebra print job exceeds 32 MB."},
    {"{0} etiket şu ZPL yazıcı kuyruğuna gönderilsin mi?\n\n{1}", "Send {0} labels to this ZPL print queue?\n\n{1}"},
    {"Baskı işi Windows kuyruğuna alındı. İş numarası {0}.", "The print job was queued in Windows. Job ID {0}."},
    {"Zebra baskı işi", "Zebra print job"},
    {"Windows baskı verisinin tamamını almadı.", "Windows did not receive all print data."},
    {"Bu adda bir tasarım zaten var.", "A design with this name already exists."},
    {"Yenileme iste", "Request renewal"},
    {"Yenileme talebiniz Ixbebex paneline iletildi.", "Your renewal request was sent to Ixbebex."},
    {"Doğrulamada yalnızca lisans numarası, etiket adedi ve ölçüsü paylaşılır.", "Verification shares only the license key, label counts and dimensions."},
    {"Ixbebex zaten açık. Dosyanızı açık penceredeki Aç düğmesiyle yükleyin.", "Ixbebex is already open. Use Open in the running application."}};
}
