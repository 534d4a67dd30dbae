/*
 * Keeps a license key, its expiry, the time of the last server check and a queue of print records
 * in a file encrypted for the current Windows user. Synchronize posts the key with up to 200
 * queued records per request through the transport and rewrites that state from each reply. Active
 * judges printing from the stored dates alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class IxbebexLicense {
  internal const string Endpoint = "https://licensing.example/lisans/api.php";
  internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(
      Environment.SpecialFolder.LocalApplicationData), "Ixbebex");
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  readonly string path;
  /// <summary>
  /// A caller can supply its own; null falls back to Send, the HTTP call.
  /// </summary>
  readonly Func<object, Reply> transport;
  readonly State state;
  DateTime nextAttempt;

  internal IxbebexLicense() : this(Path.Combine(Folder, "license.dat"), null) { }
  internal IxbebexLicense(string path, Func<object, Reply> transport) {
    this.path = path;
    this.transport = transport ?? Send;
    state = File.Exists(path)
        ? json.Deserialize<State>(Encoding.UTF8.GetString(ProtectedData.Unprotect(
            File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))) : new State();
  }

  internal string Key { get { return state.key; } }
  internal DateTime Expiry { get { return state.expires; } }
  internal bool Active(DateTime utc) {
    // A check on day 0 with expiry on day 30 allows printing until day 8; a clock set before the
    // last check also fails.
    return state.key.Length > 0 && utc >= state.checkedAt && utc < state.expires
        && utc < state.checkedAt.AddDays(8);
  }
  internal void Require() {
    if (!Active(DateTime.UtcNow)) throw new InvalidOperationException(IxbebexLanguage.Text(
        "Baskı için geçerli bir lisans gerekli. Lisans menüsünden doğrulayın veya Ixbebex’dan yenileme isteyin."));
  }
  internal void CheckDue() {
    DateTime now = DateTime.UtcNow;
    // Refreshes after seven days, a day before Active lapses, and at most hourly, since
    // nextAttempt is set before the call and kept only in memory.
    if (state.key.Length == 0 || now < state.checkedAt.AddDays(7) || now < nextAttempt) return;
    nextAttempt = now.AddHours(1);
    // Only network errors are ignored; an unusable reply still throws.
    try { Synchronize(state.key); }
    catch (WebException) { }
  }
  internal void Activate(string value) {
    string key = value.Trim().ToUpperInvariant();
    if (!Regex.IsMatch(key, @"\ALBL-[A-F0-9]{32}\z"))
      throw new InvalidOperationException(IxbebexLanguage.Text("Lisans numarası biçimi geçersiz."));
    // Queued records belong to the stored key, so they are flushed under it first, and any that
    // remain block the switch.
    if (state.key != key && state.jobs.Count > 0) {
      Synchronize(state.key);
      if (state.jobs.Count > 0) throw new InvalidOperationException(
          IxbebexLanguage.Text("Lisansı değiştirmeden önce bekleyen baskı kayıtlarını eşitleyin."));
    }
    // For the same key an expired or disabled reply does not throw in Synchronize, so Require
    // reports it.
    Synchronize(key); Require();
  }
  internal void RequestRenewal(string value) {
    string key = value.Trim().ToUpperInvariant();
    if (!Regex.IsMatch(key, @"\ALBL-[A-F0-9]{32}\z"))
      throw new InvalidOperationException(IxbebexLanguage.Text("Lisans numarası biçimi geçersiz."));
    var answer = transport(new { key = key, action = "renew" });
    if (answer == null || answer.status != "requested")
      throw new InvalidOperationException(IxbebexLanguage.Text("Lisans doğrulanamadı."));
  }

  internal void Record(float width, float height, int count) {
    state.jobs.Add(new PrintEvent { id = Guid.NewGuid().ToString("N"),
        width = (int)Math.Round(width * 100), height = (int)Math.Round(height * 100), count = count });
    Save();
  }
  void Synchronize(string key) {
    // A new key starts with an empty batch, so its first request only verifies it.
    var batch = state.key == key
        ? state.jobs.GetRange(0, Math.Min(200, state.jobs.Count)) : new List<PrintEvent>();
    do {
      var answer = transport(new { key = key, jobs = batch });
      DateTime expires;
      if (answer == null || (answer.status != "active" && answer.status != "expired"
          && answer.status != "disabled") || !DateTime.TryParseExact(answer.expires, "yyyy-MM-dd",
          CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
          out expires)) throw new InvalidOperationException(
          IxbebexLanguage.Text("Lisans doğrulanamadı."));
      if (state.key != key && answer.status != "active") throw new InvalidOperationException(
          IxbebexLanguage.Text("Lisans doğrulanamadı."));
      state.key = key; state.checkedAt = DateTime.UtcNow;
      // A status other than active sets expiry to the check time, making Active false at once.
      state.expires = answer.status == "active" ? expires : state.checkedAt;
      // Saving each round means accepted records are not resent if a later round fails; 450
      // records go as 200, 200 and 50.
      state.jobs.RemoveRange(0, batch.Count); Save();
      batch = state.jobs.GetRange(0, Math.Min(200, state.jobs.Count));
    } while (batch.Count > 0);
  }

  Reply Send(object payload) {
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    var request = (HttpWebRequest)WebRequest.Create(Endpoint);
    request.Method = "POST"; request.ContentType = "application/json";
    request.Timeout = 6500; request.ReadWriteTimeout = 6500; request.AllowAutoRedirect = false;
    byte[] body = Encoding.UTF8.GetBytes(json.Serialize(payload));
    request.ContentLength = body.Length;
    using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
    using (var response = request.GetResponse())
    using (var reader = new StreamReader(response.GetResponseStream())) {
      char[] buffer = new char[2048];
      int count = reader.ReadBlock(buffer, 0, buffer.Length);
      // A reply that fills the 2048-character buffer is rejected; this is not a WebException, so
      // CheckDue passes it on.
      if (count == buffer.Length) throw new InvalidDataException(
          IxbebexLanguage.Text("Lisans doğrulanamadı."));
      return json.Deserialize<Reply>(new string(buffer, 0, count));
    }
  }
  void Save() {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(state)), null,
        DataProtectionScope.CurrentUser);
    // The new state goes to a temporary file that then replaces the old one.
    string temp = path + ".tmp"; File.WriteAllBytes(temp, data);
    if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
  }

  public sealed class State {
    public string key = ""; public DateTime expires; public DateTime checkedAt;
    public List<PrintEvent> jobs = new List<PrintEvent>();
  }
  public sealed class PrintEvent { public string id; public int width, height, count; }
  public sealed class Reply { public string status { get; set; } public string expires { get; set; } }
}
