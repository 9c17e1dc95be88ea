/*
 * Sends HTTP/1.1 requests over a BouncyCastle TLS connection whose server certificate must match a
 * configured SHA-256 pin. Send returns a JSON-sized response body as text, and Download streams a
 * large binary body into a file. Both public methods check for the https scheme and a 64-character
 * pin, connect a TcpClient with a timeout, and run the handshake through LicensePinnedTlsClient.
 * They then write a hand-built request with Connection: close and parse the reply with
 * ReadHeaders. The body is read either by CopyChunked for chunked transfer encoding or by CopyBody
 * for a Content-Length or read-to-close body, each capped by a byte limit, and the TLS session is
 * closed in a finally block whatever happens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;

namespace PelmeVia.Licensing
{
    sealed class LicensePinnedHttpResponse
    {
        /// <summary>
        /// This is the HTTP status as parsed from the status line; Send returns non-2xx codes
        /// rather than throwing.
        /// </summary>
        public int StatusCode;
        public string Body;
    }

    static class LicensePinnedHttpsTransport
    {
        /// <summary>
        /// The limits are 64 KiB for the header block and for chunk trailer lines, 8 MiB for bodies
        /// kept in memory, and 1 GiB for downloaded files.
        /// </summary>
        const int MaximumHeaderBytes = 64 * 1024;
        const int MaximumJsonBytes = 8 * 1024 * 1024;
        const long MaximumDownloadBytes = 1024L * 1024L * 1024L;

        sealed class LicensePinnedResponseHeaders
        {
            public int StatusCode;
            /// <summary>
            /// This is null when the header is absent, unparsable or negative; the body then runs
            /// until the connection ends.
            /// </summary>
            public long? ContentLength;
            /// <summary>
            /// When this is true, callers read chunked framing and ignore ContentLength.
            /// </summary>
            public bool Chunked;
        }

        public static LicensePinnedHttpResponse Send(
            Uri target,
            string method,
            string body,
            string bearerToken,
            string certificateSha256)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (!string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Сервер лицензирования должен использовать HTTPS.");
            // After normalization the pin must be 64 characters, the length of a SHA-256 digest in
            // hex; for example, 32 colon-separated hex pairs with 31 colons normalize to 64
            // characters.
            string pin = NormalizePin(certificateSha256);
            if (pin.Length != 64)
                throw new InvalidOperationException(
                    "Не задан корректный SHA-256 сертификата сервера лицензирования.");
            // IsDefaultPort is true for port 443 on https, so both branches agree; the same flag
            // decides whether the Host header carries ":port".
            int port = target.IsDefaultPort ? 443 : target.Port;

            using (var client = new TcpClient())
            {
                var connecting = client.BeginConnect(target.Host, port, null, null);
                // The connect is waited on for at most 15 seconds; after that, reads and writes
                // each time out after 30 seconds.
                if (!connecting.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(15)))
                    throw new IOException("Истекло время подключения к серверу лицензирования.");
                client.EndConnect(connecting);
                client.ReceiveTimeout = 30000;
                client.SendTimeout = 30000;

                var protocol = new TlsClientProtocol(client.GetStream());
                try
                {
                    // Connect performs the handshake, so a certificate whose hash differs from the
                    // pin aborts here with a TLS alert before any request bytes are sent.
                    protocol.Connect(new LicensePinnedTlsClient(target.Host, pin));
                    Stream stream = protocol.Stream;
                    // A null body sends no Content-Type or Content-Length header, while an empty
                    // string sends Content-Length: 0.
                    byte[] content = body == null
                        ? new byte[0] : Encoding.UTF8.GetBytes(body);
                    var request = new StringBuilder();
                    request.Append(method).Append(' ')
                        .Append(string.IsNullOrEmpty(target.PathAndQuery)
                                ? "/" : target.PathAndQuery)
                        .Append(" HTTP/1.1\r\nHost: ").Append(target.Host);
                    if (!target.IsDefaultPort) request.Append(':').Append(port);
                    // Connection: close makes the server end the stream after its reply, and
                    // CopyBody relies on that when no Content-Length is given.
                    request.Append("\r\nAccept: application/json\r\nUser-Agent: PelmeVia-Licensing/1.1\r\nConnection: close\r\n");
                    if (!string.IsNullOrWhiteSpace(bearerToken))
                    {
                        // A CR or LF in the token would end the Authorization line and start
                        // another header, so such tokens are refused.
                        if (bearerToken.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                            throw new InvalidOperationException("Некорректный токен лицензии.");
                        request.Append("Authorization: Bearer ")
                            .Append(bearerToken).Append("\r\n");
                    }
                    if (body != null)
                        request.Append("Content-Type: application/json; charset=utf-8\r\n")
                            .Append("Content-Length: ").Append(content.Length).Append("\r\n");
                    request.Append("\r\n");

                    // The request head is encoded as ASCII while the body bytes are UTF-8, so
                    // Content-Length counts UTF-8 bytes, not characters.
                    byte[] headers = Encoding.ASCII.GetBytes(request.ToString());
                    stream.Write(headers, 0, headers.Length);
                    if (content.Length > 0) stream.Write(content, 0, content.Length);
                    stream.Flush();
                    // The response is read in full before the finally block closes the TLS
                    // session.
                    return ReadResponse(stream);
                }
                finally
                {
                    // Errors from Close are swallowed so they cannot replace the returned result
                    // or an exception already in flight.
                    try { protocol.Close(); } catch { }
                }
            }
        }

        /// <summary>Downloads an artifact over the same certificate-pinned HTTPS path.</summary>
        public static void Download(
            Uri target,
            string bearerToken,
            string certificateSha256,
            string destination)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (!string.Equals(target.Scheme, Uri.UriSchemeHttps,
                               StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Обновление должно загружаться по HTTPS.");
            string pin = NormalizePin(certificateSha256);
            if (pin.Length != 64)
                throw new InvalidOperationException(
                    "Не задан корректный SHA-256 сертификата сервера обновлений.");
            int port = target.IsDefaultPort ? 443 : target.Port;

            try
            {
                using (var client = new TcpClient())
                {
                    var connecting = client.BeginConnect(target.Host, port, null, null);
                    // Downloads wait up to 20 seconds to connect and allow 120 seconds for each
                    // read, to accommodate large bodies.
                    if (!connecting.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)))
                        throw new IOException(
                            "Истекло время подключения к серверу обновлений.");
                    client.EndConnect(connecting);
                    client.ReceiveTimeout = 120000;
                    client.SendTimeout = 30000;

                    var protocol = new TlsClientProtocol(client.GetStream());
                    try
                    {
                        protocol.Connect(new LicensePinnedTlsClient(target.Host, pin));
                        Stream stream = protocol.Stream;
                        var request = new StringBuilder();
                        request.Append("GET ")
                            .Append(string.IsNullOrEmpty(target.PathAndQuery)
                                    ? "/" : target.PathAndQuery)
                            .Append(" HTTP/1.1\r\nHost: ").Append(target.Host);
                        if (!target.IsDefaultPort) request.Append(':').Append(port);
                        request.Append("\r\nAccept: application/octet-stream\r\nUser-Agent: PelmeVia-Licensing/1.1\r\nConnection: close\r\n");
                        if (!string.IsNullOrWhiteSpace(bearerToken))
                        {
                            if (bearerToken.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                                throw new InvalidOperationException(
                                    "Некорректный токен лицензии.");
                            request.Append("Authorization: Bearer ")
                                .Append(bearerToken).Append("\r\n");
                        }
                        request.Append("\r\n");
                        byte[] requestBytes = Encoding.ASCII.GetBytes(request.ToString());
                        stream.Write(requestBytes, 0, requestBytes.Length);
                        stream.Flush();

                        LicensePinnedResponseHeaders response = ReadHeaders(stream);
                        // For a status outside 200–299, the error body is read (capped at 8 MiB)
                        // and put into the exception message; this branch creates no file.
                        if (response.StatusCode < 200 || response.StatusCode >= 300)
                        {
                            using (var statusBody = new MemoryStream())
                            {
                                if (response.Chunked)
                                    CopyChunked(stream, statusBody, MaximumJsonBytes);
                                else
                                    CopyBody(stream, statusBody, response.ContentLength,
                                             MaximumJsonBytes);
                                throw new IOException(
                                    "Сервер обновлений вернул HTTP " +
                                    response.StatusCode + ": " +
                                    Encoding.UTF8.GetString(statusBody.ToArray()));
                            }
                        }
                        // A declared length over 1 GiB is refused before the destination file is
                        // created; chunked or unbounded bodies are instead checked while they are
                        // copied.
                        if (response.ContentLength.HasValue &&
                            response.ContentLength.Value > MaximumDownloadBytes)
                            throw new IOException(
                                "Размер обновления превышает допустимый предел.");

                        // FileMode.Create truncates any existing file at the destination.
                        using (var output = new FileStream(
                            destination, FileMode.Create, FileAccess.Write,
                            FileShare.None))
                        {
                            if (response.Chunked)
                                CopyChunked(stream, output, MaximumDownloadBytes);
                            else
                                CopyBody(stream, output, response.ContentLength,
                                         MaximumDownloadBytes);
                            // Flush(true) asks the OS to write buffered data through to disk
                            // before the file is closed.
                            output.Flush(true);
                        }
                    }
                    finally
                    {
                        try { protocol.Close(); } catch { }
                    }
                }
            }
            catch
            {
                // On any failure the destination file is deleted if it exists, and the original
                // exception is rethrown; errors from the deletion are ignored.
                try { if (File.Exists(destination)) File.Delete(destination); }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Reads the headers, then the whole body into memory under the 8 MiB cap, and decodes it
        /// as UTF-8 whatever the Content-Type says.
        /// </summary>
        static LicensePinnedHttpResponse ReadResponse(Stream stream)
        {
            LicensePinnedResponseHeaders headers = ReadHeaders(stream);
            using (var bodyBytes = new MemoryStream())
            {
                if (headers.Chunked)
                    CopyChunked(stream, bodyBytes, MaximumJsonBytes);
                else
                    CopyBody(stream, bodyBytes, headers.ContentLength, MaximumJsonBytes);
                return new LicensePinnedHttpResponse {
                    StatusCode = headers.StatusCode,
                    Body = Encoding.UTF8.GetString(bodyBytes.ToArray())
                };
            }
        }

        static LicensePinnedResponseHeaders ReadHeaders(Stream stream)
        {
            // Bytes are read one at a time so that no body bytes are consumed past the blank line
            // that ends the headers.
            var headerBytes = new MemoryStream();
            int ending = 0;
            byte[] separator = { 13, 10, 13, 10 };
            while (headerBytes.Length < MaximumHeaderBytes)
            {
                int next = stream.ReadByte();
                if (next < 0)
                    throw new EndOfStreamException(
                        "Сервер закрыл соединение до получения HTTP-заголовков.");
                headerBytes.WriteByte((byte)next);
                // This tracks how much of CR LF CR LF has matched so far; on a mismatch a CR
                // restarts the match at 1. For example, the bytes CR LF CR CR LF CR LF give
                // 1,2,3,1,2,3,4 and stop at the last byte.
                if (next == separator[ending]) ending++;
                else ending = next == separator[0] ? 1 : 0;
                if (ending == separator.Length) break;
            }
            // If the loop reaches 64 KiB without finding the terminator, it ends with only a
            // partial match, and the headers are rejected.
            if (ending != separator.Length)
                throw new IOException(
                    "Сервер вернул некорректные HTTP-заголовки.");

            string headers = Encoding.ASCII.GetString(headerBytes.ToArray());
            string[] lines = headers.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The status line is split into at most three parts, so "HTTP/1.1 404 Not Found" puts
            // "404" in the second part.
            string[] status = lines[0].Split(new[] { ' ' }, 3);
            int statusCode;
            if (status.Length < 2 || !int.TryParse(status[1], out statusCode))
                throw new IOException("Сервер вернул некорректный HTTP-статус.");
            long? contentLength = null;
            bool chunked = false;
            for (int index = 1; index < lines.Length; index++)
            {
                int separatorIndex = lines[index].IndexOf(':');
                // Lines with no colon, or that start with one, are skipped; this includes the two
                // empty lines left by the trailing CR LF CR LF.
                if (separatorIndex <= 0) continue;
                string name = lines[index].Substring(0, separatorIndex).Trim();
                string value = lines[index].Substring(separatorIndex + 1).Trim();
                long parsed;
                if (string.Equals(name, "Content-Length",
                                  StringComparison.OrdinalIgnoreCase) &&
                    long.TryParse(value, out parsed) && parsed >= 0L) contentLength = parsed;
                if (string.Equals(name, "Transfer-Encoding",
                                  StringComparison.OrdinalIgnoreCase) &&
                    value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                    chunked = true;
            }
            return new LicensePinnedResponseHeaders {
                StatusCode = statusCode,
                ContentLength = contentLength,
                Chunked = chunked
            };
        }

        static void CopyBody(
            Stream input,
            Stream output,
            long? contentLength,
            long maximumBytes)
        {
            // A declared length over the cap is rejected before anything is read.
            if (contentLength.HasValue && contentLength.Value > maximumBytes)
                throw new IOException(
                    "Ответ сервера лицензирования превышает допустимый размер.");
            byte[] buffer = new byte[16 * 1024];
            long copied = 0L;
            while (!contentLength.HasValue || copied < contentLength.Value)
            {
                int size = buffer.Length;
                if (contentLength.HasValue)
                    size = (int)Math.Min(size, contentLength.Value - copied);
                int read;
                try { read = input.Read(buffer, 0, size); }
                catch (TlsNoCloseNotifyException)
                {
                    if (contentLength.HasValue)
                        throw new EndOfStreamException(
                            "Ответ сервера лицензирования получен не полностью.");
                    break;
                }
                // A zero read ends the body; with a declared length, the check after the loop then
                // reports a short body.
                if (read <= 0) break;
                copied += read;
                // The running total is checked after each read, and this is the only size limit
                // when no length was declared.
                if (copied > maximumBytes)
                    throw new IOException(
                        "Ответ сервера лицензирования превышает допустимый размер.");
                output.Write(buffer, 0, read);
            }
            if (contentLength.HasValue && copied != contentLength.Value)
                throw new EndOfStreamException(
                    "Ответ сервера лицензирования получен не полностью.");
        }

        static void CopyChunked(Stream input, Stream output, long maximumBytes)
        {
            long total = 0L;
            while (true)
            {
                // Each chunk begins with a hex size line of up to 128 bytes; any ";" extension is
                // dropped, so "1A;name=x" gives 26.
                string sizeLine = ReadAsciiLine(input, 128);
                int extensionStart = sizeLine.IndexOf(';');
                if (extensionStart >= 0) sizeLine = sizeLine.Substring(0, extensionStart);
                long chunkLength;
                if (!long.TryParse(sizeLine.Trim(), NumberStyles.HexNumber,
                                  CultureInfo.InvariantCulture, out chunkLength) ||
                    chunkLength < 0L)
                    throw new IOException(
                        "Сервер вернул некорректный размер блока ответа.");
                // A zero-size chunk ends the body, and the trailer lines are read and discarded up
                // to the empty line that ends them.
                if (chunkLength == 0L)
                {
                    while (ReadAsciiLine(input, MaximumHeaderBytes).Length != 0) { }
                    return;
                }
                // The total is checked against the cap before the chunk is copied, so an oversized
                // chunk is refused without being read.
                total += chunkLength;
                if (total > maximumBytes)
                    throw new IOException(
                        "Ответ сервера лицензирования превышает допустимый размер.");
                CopyExact(input, output, chunkLength);
                // Each chunk's data must be followed by exactly CR LF.
                if (input.ReadByte() != 13 || input.ReadByte() != 10)
                    throw new IOException(
                        "Сервер вернул некорректный разделитель блока ответа.");
            }
        }

        static void CopyExact(Stream input, Stream output, long length)
        {
            byte[] buffer = new byte[16 * 1024];
            long remaining = length;
            while (remaining > 0L)
            {
                // Each read asks for at most the remaining count, so bytes after the chunk stay in
                // the stream.
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                // Unlike in CopyBody, an early end here is always an error, because the chunk size
                // is known.
                if (read <= 0)
                    throw new EndOfStreamException(
                        "Ответ сервера лицензирования получен не полностью.");
                output.Write(buffer, 0, read);
                remaining -= read;
            }
        }

        static string ReadAsciiLine(Stream input, int maximum)
        {
            var bytes = new MemoryStream();
            int previous = -1;
            // The limit counts stored bytes including the CR, so with a maximum of 128 a line may
            // hold at most 126 characters before its CR LF.
            while (bytes.Length < maximum)
            {
                int next = input.ReadByte();
                if (next < 0)
                    throw new EndOfStreamException(
                        "Ответ сервера лицензирования оборван.");
                // The CR has already been stored when the LF arrives, so the last stored byte is
                // dropped; a bare LF not preceded by a CR is kept as data.
                if (previous == 13 && next == 10)
                {
                    byte[] raw = bytes.ToArray();
                    return Encoding.ASCII.GetString(
                        raw, 0, Math.Max(0, raw.Length - 1));
                }
                bytes.WriteByte((byte)next);
                previous = next;
            }
            throw new IOException(
                "Сервер вернул слишком длинную строку ответа.");
        }

        static string NormalizePin(string value)
        {
            // Removes colons, hyphens and spaces and uppercases the rest, so "ab-cd:ef" becomes
            // "ABCDEF"; other characters are kept, and callers check only the length.
            return (value ?? string.Empty).Replace(":", "").Replace("-", "")
                .Replace(" ", "").ToUpperInvariant();
        }

        /// <summary>
        /// Configures the BouncyCastle handshake: a crypto provider backed by a fresh SecureRandom,
        /// the target host as SNI, TLS 1.3 or 1.2, and the pin check as server authentication.
        /// </summary>
        sealed class LicensePinnedTlsClient : DefaultTlsClient
        {
            readonly string host;
            readonly string pin;
            public LicensePinnedTlsClient(string valueHost, string valuePin)
                : base(new Org.BouncyCastle.Tls.Crypto.Impl.BC.BcTlsCrypto(new SecureRandom()))
            { host = valueHost; pin = valuePin; }

            public override TlsAuthentication GetAuthentication()
            {
                return new LicensePinnedAuthentication(pin);
            }

            protected override System.Collections.Generic.IList<ServerName> GetSniServerNames()
            {
                // SNI carries the host name as ASCII bytes, so the server can choose the
                // certificate for that name.
                return new List<ServerName> {
                    new ServerName(NameType.host_name,
                                   Encoding.ASCII.GetBytes(host))
                };
            }

            public override ProtocolVersion[] GetProtocolVersions()
            {
                // Only TLS 1.3 and 1.2 are offered, so a server that supports neither fails the
                // handshake.
                return new[] { ProtocolVersion.TLSv13, ProtocolVersion.TLSv12 };
            }
        }

        /// <summary>
        /// Server authentication is decided by the pin: the first certificate in the server's
        /// chain, hashed over its DER encoding, must equal the expected hex value. As a
        /// ServerOnlyTlsAuthentication, it offers no client certificate.
        /// </summary>
        sealed class LicensePinnedAuthentication : ServerOnlyTlsAuthentication
        {
            readonly string expected;
            public LicensePinnedAuthentication(string value) { expected = value; }

            public override void NotifyServerCertificate(
                TlsServerCertificate serverCertificate)
            {
                // An absent or empty chain is rejected with bad_certificate.
                if (serverCertificate == null ||
                    serverCertificate.Certificate == null ||
                    serverCertificate.Certificate.IsEmpty)
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
                byte[] der = serverCertificate.Certificate
                    .GetCertificateAt(0).GetEncoded();
                using (SHA256 algorithm = SHA256.Create())
                {
                    // BitConverter renders the digest as "AB-CD-…"; removing the hyphens leaves 64
                    // hex characters, which are compared with the pin ignoring case.
                    string actual = BitConverter.ToString(
                        algorithm.ComputeHash(der)).Replace("-", "");
                    if (!string.Equals(actual, expected,
                                       StringComparison.OrdinalIgnoreCase))
                        throw new TlsFatalAlert(
                            AlertDescription.bad_certificate,
                            "SHA-256 сертификата сервера лицензирования не совпадает с доверенным значением.");
                }
            }

        }
    }
}
