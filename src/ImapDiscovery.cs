/*
 * Finds a working IMAP host for an email address. The address's domain is converted to ASCII.
 * Candidate host/port/TLS triples are then gathered lazily from several sources in a fixed order:
 * a built-in table, MX records, SRV records, two kinds of autoconfig XML, and guessed subdomains.
 * Each candidate is probed live until one completes a TLS-protected IMAP exchange. A candidate
 * counts only if its certificate passes strict checks, either over TLS from the start or after
 * STARTTLS. Every failure along the way is swallowed and turns into "no candidate" or "not
 * verified", so the public method returns a host name or an empty string and does not throw from
 * these steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DnsClient;
using DnsClient.Protocol;

namespace PrineRio
{
    public static class ImapDiscovery
    {
        /// <summary>
        /// Domain-to-host table used as the first candidate source; lookups ignore case. Entries
        /// are only used on port 993 with TLS, and only if the host resolves.
        /// </summary>
        private static readonly Dictionary<string, string> KnownServers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"gmail.com","imap.gmail.com"},
            {"outlook.com","outlook.office365.com"},
            {"hotmail.com","outlook.office365.com"},
            {"live.com","outlook.office365.com"},
            {"yahoo.com","imap.mail.yahoo.com"},
            {"aol.com","imap.aol.com"},
            {"icloud.com","imap.mail.me.com"},
            {"zoho.com","imap.zoho.com"},
            {"gmx.com","imap.gmx.com"},
            {"gmx.de","imap.gmx.net"},
            {"mail.com","imap.mail.com"},
            {"protonmail.com","imap.protonmail.com"},
            {"yandex.com","imap.yandex.com"},
            {"yandex.ru","imap.yandex.ru"},
            {"fastmail.com","imap.fastmail.com"},
            {"tutanota.com","imap.tutanota.com"},
            {"mail.ru","imap.mail.ru"},
            {"inbox.ru","imap.mail.ru"},
            {"list.ru","imap.mail.ru"},
            {"bk.ru","imap.mail.ru"},
            {"rediffmail.com","imap.rediffmailpro.com"},
            {"rambler.ru","imap.rambler.ru"},
            {"qq.com","imap.qq.com"},
            {"163.com","imap.163.com"},
            {"126.com","imap.126.com"},
            {"yeah.net","imap.yeah.net"},
            {"naver.com","imap.naver.com"},
            {"daum.net","imap.daum.net"},
            {"hanmail.net","imap.daum.net"},
            {"seznam.cz","imap.seznam.cz"},
            {"centrum.cz","imap.centrum.cz"},
            {"wp.pl","imap.wp.pl"},
            {"o2.pl","imap.o2.pl"},
            {"interia.pl","imap.interia.pl"},
            {"libero.it","imapmail.libero.it"},
            {"virgilio.it","imap.virgilio.it"},
            {"tiscali.it","imap.tiscali.it"},
            {"orange.fr","imap.orange.fr"},
            {"free.fr","imap.free.fr"},
            {"sfr.fr","imap.sfr.fr"},
            {"btinternet.com","imap.mail.yahoo.com"},
            {"cox.net","imap.cox.net"},
            {"comcast.net","imap.comcast.net"},
            {"verizon.net","imap.aol.com"},
            {"att.net","imap.mail.att.net"},
            {"bellsouth.net","imap.mail.att.net"},
            {"shaw.ca","imap.shaw.ca"},
            {"rogers.com","imap.mail.yahoo.com"},
            {"sympatico.ca","imap.mail.yahoo.com"},
            {"bigpond.com","imap.telstra.com"},
            {"optusnet.com.au","mail.optusnet.com.au"},
            {"xtra.co.nz","imap.xtra.co.nz"},
            {"hotmail.co.uk","outlook.office365.com"},
            {"outlook.co.uk","outlook.office365.com"},
        };

        /// <summary>
        /// Returns the host of the first candidate that verifies, or an empty string for malformed
        /// input or when nothing verifies. The port and TLS mode of the winning candidate are not
        /// returned.
        /// </summary>
        public static async Task<string> GetImapServerAsync(string email, CancellationToken cancellationToken = default)
        {
            // Input without '@' is rejected before splitting.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return string.Empty;
            var parts = email.Split('@');
            // Only the text between the first and second '@' is used, so "a@b@c" yields the domain
            // "b".
            var rawDomain = parts[1].Trim();
            if (string.IsNullOrEmpty(rawDomain)) return string.Empty;

            // An empty result means the IDN conversion failed.
            var domain = ToAsciiDomain(rawDomain);
            if (string.IsNullOrEmpty(domain)) return string.Empty;

            // Candidates are consumed one at a time, so sources after the first verified candidate
            // are never queried, and an early success skips later DNS and HTTP work.
            await foreach (var candidate in DiscoverCandidatesAsync(domain, cancellationToken))
            {
                if (await VerifyImapServerAsync(candidate, cancellationToken).ConfigureAwait(false))
                    return candidate.Host;
            }

            return string.Empty;
        }

        /// <summary>
        /// One endpoint to probe; Ssl true means TLS from connect, false means plain connect
        /// followed by STARTTLS. Source only labels where the candidate came from.
        /// </summary>
        private record Candidate(string Host, int Port, bool Ssl, string Source);

        /// <summary>
        /// Deduplication key that ignores Source, so the same endpoint from two sources is probed
        /// once; e.g. "imap.example.org:993:True".
        /// </summary>
        private static string KeyOf(Candidate c) => $"{c.Host}:{c.Port}:{c.Ssl}";

        /// <summary>
        /// Yields candidates in priority order; the shared emitted set drops any endpoint already
        /// yielded by an earlier source.
        /// </summary>
        private static async IAsyncEnumerable<Candidate> DiscoverCandidatesAsync(
            string domain,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Case-insensitive so hosts differing only in letter case count as one endpoint.
            var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (KnownServers.TryGetValue(domain, out var knownHost))
            {
                // A table entry is skipped when its host name does not resolve, instead of being
                // left for verification to reject.
                if (await IsHostResolvableAsync(knownHost, cancellationToken).ConfigureAwait(false))
                {
                    var c = new Candidate(knownHost, 993, true, "Known");
                    if (emitted.Add(KeyOf(c)))
                        yield return c;
                }
            }

            foreach (var candidate in await DiscoverFromMxAsync(domain, cancellationToken).ConfigureAwait(false))
            {
                if (emitted.Add(KeyOf(candidate)))
                    yield return candidate;
            }

            foreach (var candidate in await DiscoverImapSrvAsync(domain, cancellationToken).ConfigureAwait(false))
            {
                if (emitted.Add(KeyOf(candidate)))
                    yield return candidate;
            }

            foreach (var candidate in await DiscoverFromAutoconfigAsync(domain, cancellationToken).ConfigureAwait(false))
            {
                if (emitted.Add(KeyOf(candidate)))
                    yield return candidate;
            }

            foreach (var candidate in await DiscoverFromWellKnownAutoconfigAsync(domain, cancellationToken).ConfigureAwait(false))
            {
                if (emitted.Add(KeyOf(candidate)))
                    yield return candidate;
            }

            // Last resort: common mail subdomains, each tried only when it resolves in DNS.
            var subCandidates = new[] { $"imap.{domain}", $"mail.{domain}", $"mailbox.{domain}", $"imapmail.{domain}" };
            foreach (var h in subCandidates)
            {
                // Cancellation here ends the sequence quietly instead of throwing.
                if (cancellationToken.IsCancellationRequested) yield break;
                if (!await IsHostResolvableAsync(h, cancellationToken).ConfigureAwait(false)) continue;

                var cSsl = new Candidate(h, 993, true, "Pattern");
                var cInsecure = new Candidate(h, 143, false, "Pattern");

                // The TLS variant on 993 is yielded before the STARTTLS variant on 143, so port
                // 993 is probed first for each host.
                if (emitted.Add(KeyOf(cSsl))) yield return cSsl;
                if (emitted.Add(KeyOf(cInsecure))) yield return cInsecure;
            }
        }

        /// <summary>
        /// Collects SRV targets for implicit-TLS IMAP first, then for plain IMAP. Any DNS failure
        /// returns whatever was collected before it, possibly an empty list.
        /// </summary>
        private static async Task<List<Candidate>> DiscoverImapSrvAsync(string domain, CancellationToken cancellationToken)
        {
            var results = new List<Candidate>();
            try
            {
                var lookup = new LookupClient();

                var imapsAnswers = await lookup.QueryAsync("_imaps._tcp." + domain, QueryType.SRV, QueryClass.IN, cancellationToken).ConfigureAwait(false);
                // Records are ordered by ascending priority, then higher weight first. The
                // trailing root dot of each target is removed so keys and TLS host names match
                // plain host names.
                results.AddRange(imapsAnswers.Answers.SrvRecords().OrderBy(r => r.Priority).ThenByDescending(r => r.Weight).Select(r => new Candidate(r.Target.Value.TrimEnd('.'), r.Port, true, "SRV-imaps")));

                var imapAnswers = await lookup.QueryAsync("_imap._tcp." + domain, QueryType.SRV, QueryClass.IN, cancellationToken).ConfigureAwait(false);
                results.AddRange(imapAnswers.Answers.SrvRecords().OrderBy(r => r.Priority).ThenByDescending(r => r.Weight).Select(r => new Candidate(r.Target.Value.TrimEnd('.'), r.Port, false, "SRV-imap")));

                // The result of this query is discarded, and its failure is ignored.
                try { _ = await lookup.QueryAsync("_imaps._tcp." + domain, QueryType.TLSA, QueryClass.IN, cancellationToken).ConfigureAwait(false); } catch { }
            }
            catch { }

            return results;
        }

        /// <summary>
        /// Tries the autoconfig subdomain over HTTPS, then over HTTP, then a public autoconfig
        /// database. It stops at the first URL whose XML yields at least one IMAP server.
        /// </summary>
        private static async Task<List<Candidate>> DiscoverFromAutoconfigAsync(string domain, CancellationToken cancellationToken)
        {
            var candidates = new List<Candidate>();
            try
            {
                // Each request is limited to 4 seconds, and gzip/deflate responses are
                // decompressed automatically.
                using var http = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate }) { Timeout = TimeSpan.FromSeconds(4) };
                var urls = new[]
                {
                    $"https://autoconfig.{domain}/mail/config-v1.1.xml",
                    $"http://autoconfig.{domain}/mail/config-v1.1.xml",
                    $"https://autoconfig.thunderbird.net/v1.1/{domain}"
                };

                foreach (var url in urls)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    // A failed fetch or unparsable XML only skips this URL.
                    try
                    {
                        var xml = await http.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(xml)) continue;
                        var doc = XDocument.Parse(xml);
                        ExtractImapServersFromAutoconfig(doc, url, candidates);
                        // A response that parses but has no usable IMAP entry lets the next URL be
                        // tried.
                        if (candidates.Count > 0) break;
                    }
                    catch { }
                }
            }
            catch { }

            return candidates;
        }

        /// <summary>
        /// Same flow as the autoconfig lookup, but against the domain's own well-known path, HTTPS
        /// before HTTP.
        /// </summary>
        private static async Task<List<Candidate>> DiscoverFromWellKnownAutoconfigAsync(string domain, CancellationToken cancellationToken)
        {
            var candidates = new List<Candidate>();
            try
            {
                using var http = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate }) { Timeout = TimeSpan.FromSeconds(4) };
                var urls = new[]
                {
                    $"https://{domain}/.well-known/autoconfig/mail/config-v1.1.xml",
                    $"http://{domain}/.well-known/autoconfig/mail/config-v1.1.xml"
                };

                foreach (var url in urls)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    try
                    {
                        var xml = await http.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(xml)) continue;
                        var doc = XDocument.Parse(xml);
                        ExtractImapServersFromAutoconfig(doc, url, candidates);
                        if (candidates.Count > 0) break;
                    }
                    catch { }
                }
            }
            catch { }

            return candidates;
        }

        /// <summary>
        /// Appends one candidate per IMAP incomingServer entry that has a host name and a numeric
        /// port. Element names are matched by local name, so XML namespaces are ignored.
        /// </summary>
        private static void ExtractImapServersFromAutoconfig(XDocument doc, string source, List<Candidate> dest)
        {
            var imapEntries = doc.Descendants()
                                 .Where(e => string.Equals(e.Name.LocalName, "incomingServer", StringComparison.OrdinalIgnoreCase))
                                 .Where(e => (string?)e.Attribute("type") == "imap");

            foreach (var entry in imapEntries)
            {
                // The first matching descendant wins. These names are compared with case, unlike
                // incomingServer.
                var host = entry.Descendants().FirstOrDefault(x => x.Name.LocalName == "hostname")?.Value?.Trim();
                var portText = entry.Descendants().FirstOrDefault(x => x.Name.LocalName == "port")?.Value?.Trim();
                var socket = entry.Descendants().FirstOrDefault(x => x.Name.LocalName == "socketType")?.Value?.Trim();

                if (!string.IsNullOrWhiteSpace(host) && int.TryParse(portText, out var port))
                {
                    // TLS from connect is assumed for socketType SSL or port 993. For example,
                    // socketType STARTTLS on port 143 gives Ssl false, so verification takes the
                    // STARTTLS path.
                    var ssl = string.Equals(socket, "SSL", StringComparison.OrdinalIgnoreCase) || port == 993;
                    // The source URL is kept in the label to show which response produced the
                    // entry.
                    dest.Add(new Candidate(host, port, ssl, "Autoconfig:" + source));
                }
            }
        }

        /// <summary>
        /// Maps MX exchange hosts to known IMAP hosts by substring match. MX hosts that match no
        /// rule add nothing.
        /// </summary>
        private static async Task<List<Candidate>> DiscoverFromMxAsync(string domain, CancellationToken cancellationToken)
        {
            var results = new List<Candidate>();
            try
            {
                var lookup = new LookupClient();
                var mx = await lookup.QueryAsync(domain, QueryType.MX, QueryClass.IN, cancellationToken).ConfigureAwait(false);
                // Lowest preference first. Names are lowercased and trailing dots are removed so
                // the substring tests and Distinct work on normalized names.
                var mxHosts = mx.Answers.MxRecords().OrderBy(r => r.Preference).Select(r => r.Exchange.Value.TrimEnd('.').ToLowerInvariant()).Distinct().ToList();

                foreach (var mxHost in mxHosts)
                {
                    // Rules are tested in order and the first match wins. Several MX hosts mapping
                    // to the same IMAP host add repeated entries, which the emitted set later
                    // removes.
                    if (mxHost.Contains("google") || mxHost.Contains("aspmx.l.google.com"))
                        results.Add(new Candidate("imap.gmail.com", 993, true, "MX:Google"));
                    else if (mxHost.Contains("outlook.com") || mxHost.Contains("protection.outlook.com") || mxHost.Contains("office365"))
                        results.Add(new Candidate("outlook.office365.com", 993, true, "MX:O365"));
                    else if (mxHost.Contains("yahoodns") || mxHost.Contains("yahoo"))
                        results.Add(new Candidate("imap.mail.yahoo.com", 993, true, "MX:Yahoo"));
                    else if (mxHost.Contains("zoho"))
                        results.Add(new Candidate("imap.zoho.com", 993, true, "MX:Zoho"));
                    else if (mxHost.Contains("secureserver.net") || mxHost.Contains("godaddy"))
                        results.Add(new Candidate("imap.secureserver.net", 993, true, "MX:GoDaddy"));
                    else if (mxHost.Contains("yandex"))
                        results.Add(new Candidate("imap.yandex.com", 993, true, "MX:Yandex"));
                    else if (mxHost.Contains("fastmail"))
                        results.Add(new Candidate("imap.fastmail.com", 993, true, "MX:Fastmail"));
                }
            }
            catch { }

            return results;
        }

        /// <summary>
        /// Resolves the candidate host and tries each address in turn until one passes the IMAP
        /// handshake. Any exception means not verified.
        /// </summary>
        private static async Task<bool> VerifyImapServerAsync(Candidate candidate, CancellationToken cancellationToken)
        {
            try
            {
                // The cancellation token is not passed to this lookup, so it is only honoured
                // between address attempts.
                var addrs = await Dns.GetHostAddressesAsync(candidate.Host).ConfigureAwait(false);
                if (addrs == null || addrs.Length == 0) return false;

                foreach (var addr in addrs)
                {
                    if (cancellationToken.IsCancellationRequested) return false;
                    if (await TryVerifyOnAddressAsync(addr, candidate, cancellationToken).ConfigureAwait(false))
                        return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs one probe against a single address. The linked source caps connect, TLS and every
        /// read and write at 5 seconds in total, and also ends when the caller cancels.
        /// </summary>
        private static async Task<bool> TryVerifyOnAddressAsync(IPAddress ip, Candidate candidate, CancellationToken cancellationToken)
        {
            try
            {
                using var client = new TcpClient(ip.AddressFamily) { NoDelay = true };
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(5));

                await client.ConnectAsync(ip, candidate.Port, cts.Token).ConfigureAwait(false);
                if (!client.Connected) return false;

                using var net = client.GetStream();
                // Socket-level timeouts for any synchronous reads or writes on the network stream.
                net.ReadTimeout = 5000;
                net.WriteTimeout = 5000;
                Stream stream = net;

                if (candidate.Ssl)
                {
                    // Implicit TLS: the server greeting is only read after the certificate has
                    // passed, so an untrusted server never counts as verified.
                    stream = await CreateAndAuthenticateStrictSslStreamAsync(net, candidate.Host, cts.Token).ConfigureAwait(false);
                    var greetingLine = await ReadLineAsync(stream, cts.Token).ConfigureAwait(false);
                    return IsImapGreeting(greetingLine);
                }
                else
                {
                    var greetingLine = await ReadLineAsync(stream, cts.Token).ConfigureAwait(false);
                    // STARTTLS path: the server must first greet in plain text.
                    if (!IsImapGreeting(greetingLine)) return false;

                    var starttls = Encoding.ASCII.GetBytes("A1 STARTTLS\r\n");
                    await stream.WriteAsync(starttls.AsMemory(0, starttls.Length), cts.Token).ConfigureAwait(false);
                    await stream.FlushAsync(cts.Token).ConfigureAwait(false);

                    var response = await ReadLineAsync(stream, cts.Token).ConfigureAwait(false);
                    // Only a tagged OK for the STARTTLS command allows the upgrade. An untagged or
                    // error reply fails the probe.
                    if (string.IsNullOrWhiteSpace(response) || !response.Trim().StartsWith("A1 OK", StringComparison.OrdinalIgnoreCase))
                        return false;

                    // The TLS layer is built over the raw network stream, which replaces the plain
                    // stream for all further traffic.
                    stream = await CreateAndAuthenticateStrictSslStreamAsync(net, candidate.Host, cts.Token).ConfigureAwait(false);

                    var capa = Encoding.ASCII.GetBytes("A2 CAPABILITY\r\n");
                    await stream.WriteAsync(capa.AsMemory(0, capa.Length), cts.Token).ConfigureAwait(false);
                    await stream.FlushAsync(cts.Token).ConfigureAwait(false);

                    // Success here depends on the TLS handshake and the writes, not on the
                    // CAPABILITY reply; the line is read and not inspected.
                    await ReadLineAsync(stream, cts.Token).ConfigureAwait(false);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps the stream in TLS 1.2 or 1.3 with online revocation checking. Disposing the
        /// returned stream also disposes the inner stream.
        /// </summary>
        private static async Task<SslStream> CreateAndAuthenticateStrictSslStreamAsync(Stream inner, string host, CancellationToken cancellationToken)
        {
            var callback = new RemoteCertificateValidationCallback((sender, cert, chain, errors) =>
            {
                if (cert == null) return false;
                // Any error reported by the platform's own validation, such as a name mismatch or
                // an untrusted chain, rejects the certificate outright.
                if (errors != SslPolicyErrors.None)
                {
                    return false;
                }

                var cert2 = cert as X509Certificate2 ?? new X509Certificate2(cert);

                // A second chain build with online revocation over the whole chain and a 5-second
                // URL fetch limit. It must also succeed.
                using var chainEval = new X509Chain();
                chainEval.ChainPolicy = new X509ChainPolicy
                {
                    RevocationMode = X509RevocationMode.Online,
                    RevocationFlag = X509RevocationFlag.EntireChain,
                    VerificationFlags = X509VerificationFlags.NoFlag,
                    VerificationTime = DateTime.UtcNow,
                    UrlRetrievalTimeout = TimeSpan.FromSeconds(5)
                };

                // Chain building is additionally restricted to this application-policy OID.
                chainEval.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));

                if (!chainEval.Build(cert2))
                {
                    return false;
                }

                try
                {
                    // RSA or DSA keys under 2048 bits are rejected. If reading the key throws,
                    // this check is skipped and does not reject.
                    if (cert2.PublicKey.Key is System.Security.Cryptography.RSA rsa && rsa.KeySize < 2048) return false;
                    if (cert2.PublicKey.Key is System.Security.Cryptography.DSA dsa && dsa.KeySize < 2048) return false;
                }
                catch { }

                var now = DateTime.UtcNow;
                // Explicit validity window check in UTC.
                if (now < cert2.NotBefore.ToUniversalTime() || now > cert2.NotAfter.ToUniversalTime()) return false;

                return true;
            });

            var ssl = new SslStream(inner, leaveInnerStreamOpen: false, userCertificateValidationCallback: callback);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host, EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13, CertificateRevocationCheckMode = X509RevocationMode.Online }, cancellationToken).ConfigureAwait(false);
            return ssl;
        }

        /// <summary>
        /// Accepts an untagged OK or PREAUTH greeting in any letter case after trimming. An
        /// untagged BYE, for example, fails.
        /// </summary>
        private static bool IsImapGreeting(string? line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            var ln = line.Trim().ToUpperInvariant();
            return ln.StartsWith("* OK") || ln.StartsWith("* PREAUTH");
        }
        /// <summary>
        /// Reads bytes one at a time up to a line feed and drops carriage returns. Each byte
        /// becomes one character, so non-ASCII text is not decoded as UTF-8.
        /// </summary>
        private static async Task<string?> ReadLineAsync(Stream s, CancellationToken cancellationToken)
        {
            var sb = new StringBuilder();
            var buffer = new byte[1];
            var start = DateTime.UtcNow;

            // The 5-second limit is measured from the start of this call, independent of the
            // caller's token.
            while (DateTime.UtcNow - start < TimeSpan.FromSeconds(5))
            {
                try
                {
                    var read = await s.ReadAsync(buffer.AsMemory(0, 1), cancellationToken).ConfigureAwait(false);
                    // A zero-byte read waits 10 ms and retries until the time limit.
                    if (read == 0)
                    {
                        await Task.Delay(10, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    var c = (char)buffer[0];
                    if (c == '\n') break;
                    if (c == '\r') continue;
                    sb.Append(c);
                }
                catch (IOException) { break; }
                catch (OperationCanceledException) { break; }
            }

            // A line that is empty or never started comes back as null, which the greeting check
            // treats as failure.
            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// Resolvable here means the lookup did not throw a SocketException, even if it returned no
        /// addresses. Other exception types propagate.
        /// </summary>
        private static async Task<bool> IsHostResolvableAsync(string host, CancellationToken cancellationToken)
        {
            try
            {
                await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                return true;
            }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// Converts Unicode labels to their ASCII form (Punycode) so DNS and URL building get an
        /// ASCII name. Invalid input yields an empty string, which makes the caller give up.
        /// </summary>
        private static string ToAsciiDomain(string domain)
        {
            try
            {
                var idn = new IdnMapping();
                return idn.GetAscii(domain);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
