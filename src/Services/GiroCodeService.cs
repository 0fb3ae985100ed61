/*
 * Builds a Girocode payment QR symbol as SVG. The settings and amount are checked first, then
 * turned into a newline-separated payment text of at most 210 UTF-8 bytes, and that text is
 * encoded as a fixed version 10 QR matrix. EncodeQr packs the bytes as byte-mode bits, splits them
 * into five blocks with Reed–Solomon check bytes, interleaves them, and draws the fixed patterns
 * before the data. Drawing the patterns first lets DrawCodewords skip every module marked in the
 * shared functions array. ToSvg renders the finished matrix with a white border.
 */
using System.Globalization;
using System.Text;
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Erstellt eine bankseitig lesbare Girocode-QR-Zahlung als eingebettete SVG-Grafik.
/// </summary>
public static class GiroCodeService
{
    /// <summary>
    /// Version 10 gives a 57×57 grid (4 × 10 + 17). The block layout below is tied to this version.
    /// </summary>
    private const int QrVersion = 10;
    private const int QrSize = 57;
    /// <summary>
    /// 216 data codewords are four blocks of 43 plus one of 44. Each block gets 26 check bytes, so
    /// 216 + 5 × 26 = 346 codewords fill the symbol.
    /// </summary>
    private const int DataCodewords = 216;
    private static readonly int[] DataBlockLengths = [43, 43, 43, 43, 44];
    private const int ErrorCorrectionCodewordsPerBlock = 26;

    /// <summary>
    /// Erstellt die vollständige Girocode-SVG für eine bestätigte Rechnung.
    /// </summary>
    public static bool TryCreateSvg(AppSettingItem settings, decimal amount, string documentNumber, out string svg, out string payload)
    {
        svg = "";
        // On failure svg stays empty, but payload keeps whatever TryCreateMatrix left. When the
        // final size check fails, that is the last oversized text.
        if (!TryCreateMatrix(settings, amount, documentNumber, out bool[,] modules, out payload))
        {
            return false;
        }

        svg = ToSvg(modules);
        return true;
    }

    /// <summary>
    /// Liefert die QR-Matrix als Modulraster. True bedeutet: das Modul ist schwarz.
    /// </summary>
    public static bool TryCreateMatrix(AppSettingItem settings, decimal amount, string documentNumber, out bool[,] modules, out string payload)
    {
        // Out values are set up front so that every early return leaves an empty matrix and an
        // empty payload.
        modules = new bool[0, 0];
        payload = "";
        if (!settings.ShowGiroCodeOnInvoices || !string.Equals(settings.CurrencyCode, "EUR", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var iban = NormalizeAlphaNumeric(settings.Iban);
        var bic = NormalizeAlphaNumeric(settings.Bic);
        // The company name is preferred and the owner is used only when the name is blank. The
        // result is cut to 70 characters.
        var recipient = CleanLine(string.IsNullOrWhiteSpace(settings.CompanyName) ? settings.CompanyOwner : settings.CompanyName, 70);
        // A BIC is optional. After normalization it may be empty; otherwise it must have exactly 8
        // or 11 characters. The amount limits apply to the rounded value.
        if (!IsValidIban(iban)
            || string.IsNullOrWhiteSpace(recipient)
            || MoneyMath.RoundMoney(amount) is <= 0m or > 999999999.99m
            || (bic is { Length: not (0 or 8 or 11) }))
        {
            return false;
        }

        var reference = CleanLine(documentNumber, 140);
        payload = BuildPayload(bic, recipient, iban, MoneyMath.RoundMoney(amount), reference);
        // The reference is shortened one character at a time until the UTF-8 size fits, so
        // multi-byte characters count fully. 210 bytes plus the 20 header bits come to 1700 bits,
        // which fits within the 1728 data bits.
        while (Encoding.UTF8.GetByteCount(payload) > 210 && reference.Length > 1)
        {
            reference = reference[..^1];
            payload = BuildPayload(bic, recipient, iban, MoneyMath.RoundMoney(amount), reference);
        }

        // This is reached when the text is still too large with a one-character reference, for
        // example because of a long recipient.
        if (Encoding.UTF8.GetByteCount(payload) > 210)
        {
            return false;
        }

        modules = EncodeQr(Encoding.UTF8.GetBytes(payload));
        return true;
    }

    /// <summary>
    /// Prüft IBAN-Länge, Ziffern/Buchstaben und die ISO-7064-Prüfsumme.
    /// </summary>
    public static bool IsValidIban(string? value)
    {
        var iban = NormalizeAlphaNumeric(value);
        if (iban.Length is < 15 or > 34 || iban.Any(character => !char.IsLetterOrDigit(character)))
        {
            return false;
        }

        // The first four characters move to the end, so "DE89…" becomes "…DE89" before the mod-97
        // check.
        var rearranged = iban[4..] + iban[..4];
        var remainder = 0;
        foreach (var character in rearranged)
        {
            if (char.IsDigit(character))
            {
                // The remainder is reduced after every digit, so even a 34-character IBAN never
                // overflows an int.
                remainder = (remainder * 10 + character - '0') % 97;
            }
            else
            {
                // Letters count as two digits with A = 10. For example, D = 13 feeds the digit 1
                // and then the digit 3.
                var letterValue = character - 'A' + 10;
                remainder = (remainder * 10 + letterValue / 10) % 97;
                remainder = (remainder * 10 + letterValue % 10) % 97;
            }
        }

        return remainder == 1;
    }

    /// <summary>
    /// The fields are joined by single line feeds. The reference goes into the eleventh line and
    /// the last line stays empty. An amount of 12.5 becomes "EUR12.50" in every culture.
    /// </summary>
    private static string BuildPayload(string bic, string recipient, string iban, decimal amount, string reference) => string.Join('\n',
    [
        "BCD", "002", "1", "SCT", bic, recipient, iban,
        "EUR" + amount.ToString("0.00", CultureInfo.InvariantCulture),
        "", "", reference, ""
    ]);

    /// <summary>
    /// Drops every character that is not a letter or digit and uppercases the rest, so "de89
    /// 3704-00" becomes "DE89370400".
    /// </summary>
    private static string NormalizeAlphaNumeric(string? value) =>
        new((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string CleanLine(string? value, int maximumLength)
    {
        // Line breaks become spaces and repeated spaces are collapsed step by step. For example,
        // "A\r\n B" becomes "A   B", then "A  B", then "A B".
        var cleaned = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        while (cleaned.Contains("  ", StringComparison.Ordinal)) cleaned = cleaned.Replace("  ", " ", StringComparison.Ordinal);
        return cleaned.Length <= maximumLength ? cleaned : cleaned[..maximumLength];
    }

    private static bool[,] EncodeQr(byte[] payloadBytes)
    {
        // 1728 bits = 216 data codewords × 8.
        var bits = new List<bool>(1728);
        // Byte-mode indicator followed by a 16-bit length, the count width that byte mode uses
        // from version 10 on.
        AppendBits(bits, 0b0100, 4);
        AppendBits(bits, payloadBytes.Length, 16);
        foreach (var value in payloadBytes) AppendBits(bits, value, 8);
        var capacityBits = DataCodewords * 8;
        // The terminator of up to four zero bits is shortened if less room is left. After it, the
        // bits are padded to a byte boundary.
        AppendBits(bits, 0, Math.Min(4, capacityBits - bits.Count));
        while (bits.Count % 8 != 0) bits.Add(false);
        // Filler bytes 0xEC and 0x11 alternate until the capacity is reached exactly, because both
        // counts are multiples of 8.
        for (var paddingIndex = 0; bits.Count < capacityBits; paddingIndex++) AppendBits(bits, paddingIndex % 2 == 0 ? 0b11101100 : 0b00010001, 8);

        var data = new byte[DataCodewords];
        for (var index = 0; index < bits.Count; index++)
        {
            // Bits are packed most significant first: bit index 9 sets 0x40 in byte 1.
            if (bits[index]) data[index >> 3] |= (byte)(0x80 >> (index & 7));
        }

        var dataBlocks = new List<byte[]>();
        var errorBlocks = new List<byte[]>();
        var offset = 0;
        foreach (var length in DataBlockLengths)
        {
            // The blocks are taken in order, so the last block holds bytes 172 to 215.
            var block = data[offset..(offset + length)];
            offset += length;
            dataBlocks.Add(block);
            errorBlocks.Add(ReedSolomonRemainder(block, ErrorCorrectionCodewordsPerBlock));
        }

        var finalCodewords = new List<byte>(346);
        // The data is interleaved column-wise. Index 43 exists only in the 44-byte block, so that
        // byte comes last.
        for (var index = 0; index < DataBlockLengths.Max(); index++)
        {
            foreach (var block in dataBlocks)
            {
                if (index < block.Length) finalCodewords.Add(block[index]);
            }
        }
        for (var index = 0; index < ErrorCorrectionCodewordsPerBlock; index++)
        {
            foreach (var block in errorBlocks) finalCodewords.Add(block[index]);
        }

        var modules = new bool[QrSize, QrSize];
        var functions = new bool[QrSize, QrSize];
        // Fixed patterns must be marked before DrawCodewords runs, because it places data only in
        // unmarked modules.
        DrawFunctionPatterns(modules, functions);
        DrawCodewords(modules, functions, finalCodewords.ToArray());
        return modules;
    }

    private static void DrawFunctionPatterns(bool[,] modules, bool[,] functions)
    {
        for (var index = 0; index < QrSize; index++)
        {
            // Timing lines at row 6 and column 6 alternate dark and light. The finders drawn next
            // overwrite their ends.
            SetFunction(modules, functions, 6, index, index % 2 == 0);
            SetFunction(modules, functions, index, 6, index % 2 == 0);
        }

        // Each finder covers a 9×9 area around its center, including the light separator ring.
        // Parts that fall outside the grid are dropped by SetFunction.
        DrawFinder(modules, functions, 3, 3);
        DrawFinder(modules, functions, 53, 3);
        DrawFinder(modules, functions, 3, 53);

        // Alignment centers are combined in pairs; the three pairs that would sit on a finder are
        // skipped, leaving six patterns.
        int[] alignment = [6, 28, 50];
        foreach (var y in alignment)
        {
            foreach (var x in alignment)
            {
                var overlapsFinder = (x == 6 && y == 6) || (x == 6 && y == 50) || (x == 50 && y == 6);
                if (!overlapsFinder) DrawAlignment(modules, functions, x, y);
            }
        }

        // Mask 0 is passed and EncodeQr applies the same mask in DrawCodewords. With data 0 the
        // check bits stay 0, so the drawn word is 0x5412.
        DrawFormatBits(modules, functions, 0);
        DrawVersionBits(modules, functions);
    }

    private static void DrawFinder(bool[,] modules, bool[,] functions, int centerX, int centerY)
    {
        for (var yOffset = -4; yOffset <= 4; yOffset++)
        {
            for (var xOffset = -4; xOffset <= 4; xOffset++)
            {
                var distance = Math.Max(Math.Abs(xOffset), Math.Abs(yOffset));
                SetFunction(modules, functions, centerX + xOffset, centerY + yOffset, distance != 2 && distance != 4);
            }
        }
    }

    private static void DrawAlignment(bool[,] modules, bool[,] functions, int centerX, int centerY)
    {
        for (var yOffset = -2; yOffset <= 2; yOffset++)
        {
            for (var xOffset = -2; xOffset <= 2; xOffset++)
            {
                SetFunction(modules, functions, centerX + xOffset, centerY + yOffset, Math.Max(Math.Abs(xOffset), Math.Abs(yOffset)) != 1);
            }
        }
    }

    private static void DrawFormatBits(bool[,] modules, bool[,] functions, int mask)
    {
        var data = mask;
        var value = data;
        // A 10-bit BCH remainder with generator 0x537 is computed by shifting in one bit at a
        // time.
        for (var index = 0; index < 10; index++) value = (value << 1) ^ ((value >> 9) * 0x537);
        var bits = ((data << 10) | value) ^ 0x5412;
        // The 15 format bits are placed twice: once around the top-left finder, and once split
        // between the top-right and bottom-left corners.
        for (var index = 0; index <= 5; index++) SetFunction(modules, functions, 8, index, GetBit(bits, index));
        SetFunction(modules, functions, 8, 7, GetBit(bits, 6));
        SetFunction(modules, functions, 8, 8, GetBit(bits, 7));
        SetFunction(modules, functions, 7, 8, GetBit(bits, 8));
        for (var index = 9; index < 15; index++) SetFunction(modules, functions, 14 - index, 8, GetBit(bits, index));
        for (var index = 0; index < 8; index++) SetFunction(modules, functions, QrSize - 1 - index, 8, GetBit(bits, index));
        for (var index = 8; index < 15; index++) SetFunction(modules, functions, 8, QrSize - 15 + index, GetBit(bits, index));
        // Fixed dark module next to the bottom-left finder, at row 49 and column 8.
        SetFunction(modules, functions, 8, QrSize - 8, true);
    }

    private static void DrawVersionBits(bool[,] modules, bool[,] functions)
    {
        var remainder = QrVersion;
        // An 18-bit version word is formed from version 10 and a 12-bit BCH remainder with
        // generator 0x1F25.
        for (var index = 0; index < 12; index++) remainder = (remainder << 1) ^ ((remainder >> 11) * 0x1F25);
        var bits = (QrVersion << 12) | remainder;
        for (var index = 0; index < 18; index++)
        {
            var value = GetBit(bits, index);
            // Bits fill a 3-wide, 6-high block at columns 46–48 in rows 0–5. The swapped call
            // mirrors this block to the bottom-left.
            var x = QrSize - 11 + index % 3;
            var y = index / 3;
            SetFunction(modules, functions, x, y, value);
            SetFunction(modules, functions, y, x, value);
        }
    }

    private static void DrawCodewords(bool[,] modules, bool[,] functions, byte[] codewords)
    {
        var bitIndex = 0;
        var upward = true;
        // Two-module columns are walked from the right edge in a zigzag that changes direction
        // with each pair.
        for (var right = QrSize - 1; right >= 1; right -= 2)
        {
            // Column 6 holds the vertical timing line, so the pair is shifted to columns 5 and 4
            // from there on.
            if (right == 6) right = 5;
            for (var vertical = 0; vertical < QrSize; vertical++)
            {
                var y = upward ? QrSize - 1 - vertical : vertical;
                for (var offset = 0; offset < 2; offset++)
                {
                    var x = right - offset;
                    if (functions[y, x]) continue;
                    // Bits are read most significant first. Free modules beyond the last codeword
                    // get a false bit.
                    var bit = bitIndex < codewords.Length * 8 && GetBit(codewords[bitIndex >> 3], 7 - (bitIndex & 7));
                    // Mask 0 inverts every module where x + y is even. This matches the mask
                    // announced in the format bits.
                    var masked = ((x + y) % 2 == 0);
                    modules[y, x] = bit ^ masked;
                    bitIndex++;
                }
            }
            upward = !upward;
        }
    }

    private static void SetFunction(bool[,] modules, bool[,] functions, int x, int y, bool value)
    {
        // Coordinates outside the grid are ignored, which lets the finders be drawn as full 9×9
        // squares at the edges.
        if (x < 0 || y < 0 || x >= QrSize || y >= QrSize) return;
        modules[y, x] = value;
        functions[y, x] = true;
    }

    private static byte[] ReedSolomonRemainder(byte[] data, int degree)
    {
        // Builds the generator polynomial as the product of (x − 2^i) for i from 0 to degree − 1.
        // Coefficients run highest first, with the leading 1 left implicit.
        var generator = new byte[degree];
        generator[^1] = 1;
        byte root = 1;
        for (var index = 0; index < degree; index++)
        {
            for (var coefficientIndex = 0; coefficientIndex < generator.Length; coefficientIndex++)
            {
                generator[coefficientIndex] = GaloisMultiply(generator[coefficientIndex], root);
                if (coefficientIndex + 1 < generator.Length) generator[coefficientIndex] ^= generator[coefficientIndex + 1];
            }
            root = GaloisMultiply(root, 2);
        }

        var result = new byte[degree];
        foreach (var value in data)
        {
            // Polynomial long division: each data byte plus the leading remainder sets the factor,
            // the remainder shifts left, and the scaled generator is added in.
            var factor = (byte)(value ^ result[0]);
            Array.Copy(result, 1, result, 0, result.Length - 1);
            result[^1] = 0;
            for (var index = 0; index < result.Length; index++) result[index] ^= GaloisMultiply(generator[index], factor);
        }
        return result;
    }

    /// <summary>
    /// Multiplication in GF(256) with reduction by 0x11D. For example, 0x80 × 2 shifts out the top
    /// bit and yields 0x1D.
    /// </summary>
    private static byte GaloisMultiply(byte left, byte right)
    {
        var result = 0;
        var addend = left;
        var multiplicand = right;
        for (var bit = 0; bit < 8; bit++)
        {
            if ((multiplicand & 1) != 0) result ^= addend;
            var carry = (addend & 0x80) != 0;
            addend = (byte)((addend << 1) & 0xFF);
            if (carry) addend ^= 0x1D;
            multiplicand >>= 1;
        }
        return (byte)result;
    }

    private static void AppendBits(List<bool> bits, int value, int length)
    {
        // Writes the lowest length bits, most significant first. For example, value 0b0100 with
        // length 4 adds false, true, false, false.
        for (var index = length - 1; index >= 0; index--) bits.Add(((value >> index) & 1) != 0);
    }

    private static bool GetBit(int value, int index) => ((value >> index) & 1) != 0;

    private static string ToSvg(bool[,] modules)
    {
        var size = modules.GetLength(0);
        // A four-module quiet zone on each side turns the 57-module grid into a 65-unit viewBox.
        var quietZone = 4;
        var full = size + quietZone * 2;
        var builder = new StringBuilder();
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Each dark module becomes its own 1×1 square subpath, so the whole symbol is a
                // single path element.
                if (modules[y, x]) builder.Append($"M{x + quietZone} {y + quietZone}h1v1h-1z");
            }
        }

        return "<svg xmlns='http://www.w3.org/2000/svg' " +
               $"viewBox='0 0 {full} {full}' " +
               "shape-rendering='crispEdges'>" +
               $"<rect width='100%' height='100%' fill='white'/>" +
               $"<path d='{builder}' fill='black'/></svg>";
    }
}
