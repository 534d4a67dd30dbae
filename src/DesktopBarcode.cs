/*
 * Turns a barcode value into a string of modules, 1 for bar and 0 for space, with blank margins on
 * both sides. Encode uses EAN-13 only when the type is exactly "ean13" and Code 128 for any other
 * type. On the Code 128 path, each symbol code is drawn from a width table built once in the
 * static constructor.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal static class DesktopBarcode {
  static readonly string[] Patterns;
  static readonly string[] Left = {"0001101", "0011001", "0010011", "0111101", "0100011",
    "0110001", "0101111", "0111011", "0110111", "0001011"};
  /// <summary>
  /// Indexed by the first EAN-13 digit, which is not drawn itself but selects L or G codes for the
  /// next six digits.
  /// </summary>
  static readonly string[] Parity = {"LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG",
    "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"};
  internal static string Encode(string type, ref string value) {
    if (type != "ean13") return Code128(value);
    if (!Regex.IsMatch(value, @"\A[0-9]{12,13}\z"))
      throw new InvalidDataException(IxbebexLanguage.Text("EAN-13 için 12 veya 13 rakam girin."));
    int sum = 0;
    for (int index = 0; index < 12; index++) sum += (value[index] - '0') * (index % 2 == 0 ? 1 : 3);
    // Weights alternate 1 and 3 from the left: for 123456789012 the sum is 92, so the check digit
    // is (10 - 2) % 10 = 8.
    char check = (char)('0' + (10 - sum % 10) % 10);
    if (value.Length == 13 && value[12] != check) throw new InvalidDataException(
        string.Format(IxbebexLanguage.Text("EAN-13 kontrol rakamı {0} olmalıdır."), check));
    // Hands the completed 13-digit number back through ref so the caller sees the check digit.
    value = value.Substring(0, 12) + check;
    var bits = new StringBuilder("00000000000101");
    string parity = Parity[value[0] - '0'];
    for (int index = 1; index <= 6; index++) {
      string code = Left[value[index] - '0'];
      // A G code is the inverted L code read backwards; right-half digits below use the inversion
      // alone.
      bits.Append(parity[index - 1] == 'L' ? code : new string(Invert(code).Reverse().ToArray()));
    }
    bits.Append("01010");
    for (int index = 7; index <= 12; index++) bits.Append(Invert(Left[value[index] - '0']));
    return bits.Append("1010000000").ToString();
  }
  static string Invert(string value) { return new string(value.Select(c => c == '0' ? '1' : '0').ToArray()); }
  static string Code128(string value) {
    if (!Regex.IsMatch(value, @"\A[ -~]{1,80}\z")) throw new InvalidDataException(
      IxbebexLanguage.Text("Code 128 için 1–80 yazdırılabilir ASCII karakteri girin."));
    // Only an even number of digits switches to the numeric start code, with two digits per
    // symbol.
    bool numeric = Regex.IsMatch(value, @"\A(?:[0-9]{2})+\z");
    int start = numeric ? 105 : 104, sum = start, step = numeric ? 2 : 1;
    var bits = new StringBuilder("0000000000");
    Append(bits, start);
    for (int index = 0; index < value.Length; index += step) {
      int code = numeric ? int.Parse(value.Substring(index, 2), CultureInfo.InvariantCulture)
        : value[index] - 32;
      // Symbols are weighted by position: for AB the sum is 104 + 33*1 + 34*2 = 205, so the check
      // symbol is 205 % 103 = 102.
      sum += code * (index / step + 1);
      Append(bits, code);
    }
    Append(bits, sum % 103); Append(bits, 106);
    return bits.Append("0000000000").ToString();
  }
  static void Append(StringBuilder bits, int code) {
    // Digits are alternating bar and space widths starting with a bar, so a pattern 2131 appends
    // 1101110.
    string pattern = Patterns[code];
    for (int index = 0; index < pattern.Length; index++)
      bits.Append(index % 2 == 0 ? '1' : '0', pattern[index] - '0');
  }

  static DesktopBarcode() {
    Patterns = "212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 122231 113222 123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 212123 212321 232121 111323 131123 131321 112313 132113 132311 211313 231113 231311 112133 112331 132131 113123 113321 133121 313121 211331 231131 213113 213311 213131 311123 311321 331121 312113 312311 332111 314111 221411 431111 111224 111422 121124 121421 141122 141221 112214 112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 111242 121142 121241 114212 124112 124211 411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 114311 411113 411311 113141 114131 311141 411131 211412 211214 211232 2331112".Split(' ');
  }
}
