/*
 * Supplies certificates compiled into the assembly as manifest resources and turns them into DER
 * bytes whether they are stored as PEM or DER. Each accessor re-reads its resource on every call.
 * PemConverter accepts either form: text containing a PEM marker is base64-decoded by a small
 * local decoder, while input that already starts with a DER SEQUENCE tag is returned as is.
 */
using System.Text;
using DboCertSetup.Core.Errors;

namespace DboCertSetup.Core.Policy;

public static class EmbeddedCertificates
{
    public static byte[] BankRootPem() => Read("certs.tls-ca-dr-jsc-minenia.crt");
    public static byte[] ForbiddenServerPem() => Read("certs.dbo-minenia-ru.crt");

    // Минцифры / НУЦ РФ
    public static byte[] MincifryRoot() => Read("certs.mincifry.russian_trusted_root_ca.cer");
    public static byte[] MincifrySub() => Read("certs.mincifry.russian_trusted_sub_ca.cer");
    public static byte[] MincifrySub2024() => Read("certs.mincifry.russian_trusted_sub_ca_2024.cer");

    public static byte[] BankRootDer() => PemConverter.ToDer(BankRootPem());
    public static byte[] ForbiddenServerDer() => PemConverter.ToDer(ForbiddenServerPem());
    public static byte[] MincifryRootDer() => PemConverter.ToDer(MincifryRoot());
    public static byte[] MincifrySubDer() => PemConverter.ToDer(MincifrySub());
    public static byte[] MincifrySub2024Der() => PemConverter.ToDer(MincifrySub2024());

    /// <summary>
    /// A missing resource name throws InvalidOperationException rather than a coded AppException.
    /// </summary>
    private static byte[] Read(string name)
    {
        var asm = typeof(EmbeddedCertificates).Assembly;
        using var stream = asm.GetManifestResourceStream(name)
                           ?? throw new InvalidOperationException("Встроенный ресурс не найден: " + name);
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}

public static class PemConverter
{
    public static byte[] ToDer(ReadOnlySpan<byte> pemOrDer)
    {
        // The bytes are decoded as UTF-8 only to look for the PEM marker; DER input still reaches
        // the next branch even if that decoding garbles it.
        var text = Encoding.UTF8.GetString(pemOrDer).Trim();
        if (!text.Contains("BEGIN CERTIFICATE", StringComparison.Ordinal))
        {
            // 0x30 is the DER tag of a SEQUENCE, which every X.509 certificate starts with; empty
            // input or any other first byte is rejected.
            if (pemOrDer.Length > 0 && pemOrDer[0] == 0x30)
                return pemOrDer.ToArray();
            throw AppException.Coded("CERT_FORMAT", "Ожидался PEM или DER сертификата X.509.");
        }

        // Every line that does not start with five dashes is kept, so the BEGIN and END markers
        // drop out and the remaining lines are joined without separators.
        var body = string.Concat(text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Where(line => !line.StartsWith("-----", StringComparison.Ordinal)));
        return DecodeBase64(body);
    }

    /// <summary>
    /// Decodes four characters at a time into up to three bytes and stops at the first '=' or at
    /// the end of input, so a trailing partial group yields only the bytes it fully covers.
    /// Example: "TWE=" gives the values 19, 22 and 4. The first byte is
    /// (19&lt;&lt;2)|(22&gt;&gt;4)=77, and the second is the low eight bits of
    /// (22&lt;&lt;4)|(4&gt;&gt;2), that is 96|1=97, producing "Ma".
    /// </summary>
    internal static byte[] DecodeBase64(string input)
    {
        var clean = new string(input.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var output = new List<byte>(clean.Length * 3 / 4);
        var bytes = Encoding.ASCII.GetBytes(clean);
        for (var i = 0; i < bytes.Length; i += 4)
        {
            if (bytes[i] == '=')
                break;
            var a = Base64Value(bytes[i]) ?? throw AppException.Coded("CERT_FORMAT", "Повреждённый PEM.");
            if (i + 1 >= bytes.Length || bytes[i + 1] == '=')
                break;
            var b = Base64Value(bytes[i + 1]) ?? throw AppException.Coded("CERT_FORMAT", "Повреждённый PEM.");
            // The byte casts drop the high bits of the shifted values, keeping exactly the eight
            // bits that belong to each output byte.
            output.Add((byte)((a << 2) | (b >> 4)));
            if (i + 2 >= bytes.Length || bytes[i + 2] == '=')
                break;
            var c = Base64Value(bytes[i + 2]) ?? throw AppException.Coded("CERT_FORMAT", "Повреждённый PEM.");
            output.Add((byte)((b << 4) | (c >> 2)));
            if (i + 3 >= bytes.Length || bytes[i + 3] == '=')
                break;
            var d = Base64Value(bytes[i + 3]) ?? throw AppException.Coded("CERT_FORMAT", "Повреждённый PEM.");
            output.Add((byte)((c << 6) | d));
        }

        return output.ToArray();
    }

    /// <summary>
    /// Maps the standard base64 alphabet to 0..63. Any other byte, including the URL-safe '-' and
    /// '_', gives null, and the caller then throws CERT_FORMAT.
    /// </summary>
    internal static byte? Base64Value(byte c)
        => c is >= (byte)'A' and <= (byte)'Z' ? (byte)(c - 'A')
            : c is >= (byte)'a' and <= (byte)'z' ? (byte)(c - 'a' + 26)
            : c is >= (byte)'0' and <= (byte)'9' ? (byte)(c - '0' + 52)
            : c == (byte)'+' ? (byte)62
            : c == (byte)'/' ? (byte)63
            : null;
}
