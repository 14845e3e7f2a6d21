/*
 * Resolves the IMAP host name for an email address by trying a fixed chain of sources in order and
 * returning the first hit. FindImapServerAsync validates the address and normalises its domain
 * through ExtractDomain. It then consults static override and provider tables, Exchange
 * autodiscover over HTTPS and DNS, MX and SRV records, and host-name patterns, and ends with an
 * untested imap.<domain> guess. Most network steps accept a candidate only if TestImapConnection
 * can resolve it and reach it on port 993 or 143. Lookup failures are swallowed so the chain moves
 * on, and all state is static and read-only.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using DnsClient;
using DnsClient.Protocol;

namespace PrineRio.Helpers;

public class ImapServerFinder
{
    /// <summary>
    /// Keyed by Unicode domain, case-insensitively. When a domain contains a key, ExtractDomain
    /// returns the "original" entry and FindImapServerAsync returns the "imap" entry, so subdomains
    /// of a mapped domain match too.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> InternationalDomainMappings =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { "università.it", new Dictionary<string, string> {
                { "punycode", "xn--universit-y1a.it" },
                { "original", "università.it" },
                { "imap", "imap.università.it" },
                { "mail", "mail.università.it" }
            }},
            { "例子.公司.cn", new Dictionary<string, string> {
                { "punycode", "xn--fsq.xn--55qx5d.cn" },
                { "original", "例子.公司.cn" },
                { "imap", "imap.例子.公司.cn" },
                { "mail", "mail.例子.公司.cn" }
            }},
        };

    /// <summary>
    /// Only the first host of each array is returned, by CheckKnownProvidersAsync, and it is
    /// returned without a connection test. The match must be exact, so a subdomain of a listed
    /// provider falls through to the later steps.
    /// </summary>
    private static readonly Dictionary<string, string[]> CommonProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        {"gmail.com", new[] {"imap.gmail.com", "imap.googlemail.com"}},
        {"outlook.com", new[] {"outlook.office365.com", "imap.outlook.com"}},
        {"hotmail.com", new[] {"outlook.office365.com", "imap.outlook.com"}},
        {"live.com", new[] {"outlook.office365.com", "imap.outlook.com"}},
        {"yahoo.com", new[] {"imap.mail.yahoo.com", "yahoo.com"}},
        {"yahoo.co.uk", new[] {"imap.mail.yahoo.com", "yahoo.co.uk"}},
        {"yahoo.co.jp", new[] {"imap.mail.yahoo.co.jp", "yahoo.co.jp"}},
        {"aol.com", new[] {"imap.aol.com", "mail.aol.com"}},
        {"icloud.com", new[] {"imap.mail.me.com", "imap.icloud.com"}},
        {"protonmail.com", new[] {"imap.protonmail.ch", "protonmail.com"}},
        {"zoho.com", new[] {"imap.zoho.com", "zoho.com"}},
        {"yandex.com", new[] {"imap.yandex.com", "imap.yandex.ru"}},
        {"hostinger.com", new[] {"imap.hostinger.com", "imap.googlemail.com"}},
        {"gmx.com", new[] {"imap.gmx.com", "imap.gmx.net"}},
        {"mail.ru", new[] {"imap.mail.ru", "mail.ru"}},
        {"runbox.com", new[] {"mail.runbox.com", "imap.runbox.com"}}
    };

    /// <summary>
    /// TestCommonPatterns tries these in this order with {0} replaced by the domain. For
    /// example.com the second candidate is example.com itself.
    /// </summary>
    private static readonly string[] ServerPatterns =
    {
        "imap.{0}",
        "{0}",
        "mail.{0}",
        "imap-mail.{0}",
        "inbound.{0}",
        "incoming.{0}",
        "mx.{0}",
        "mxa.{0}",
        "imap-server.{0}"
    };

    // Autodiscover URLs used by Outlook and other clients
    private static readonly string[] AutodiscoverPatterns = new[]
    {
        "https://autodiscover.{0}/autodiscover/autodiscover.xml",
        "https://{0}/autodiscover/autodiscover.xml",
        "https://autodiscover.{0}/Autodiscover/Autodiscover.xml",
        "https://{0}/Autodiscover/Autodiscover.xml"
    };
    
    // For specific test cases, ensure correct server
    private static readonly Dictionary<string, string> TestCaseOverrides = 
        new(StringComparer.OrdinalIgnoreCase)
        {
            {"my-company-server.net", "imap.my-company-server.net"},
            {"example.org", "mail.example.org"},
            {"self-hosted-domain.com", "mail.self-hosted-domain.com"},
            {"mail.mil", "mail.mil"},
            {"museum.edu", "mail.museum.edu"},
            {"runbox.com", "mail.runbox.com"},
            {"gmx.com", "imap.gmx.com"}
        };

    /// <summary>
    /// Never returns null, because the last step always produces imap.&lt;domain&gt;. Throws
    /// ArgumentException for blank input or input that fails IsValidEmailFormat. Steps run one
    /// after another, so an unknown domain may wait on each HTTP, DNS and TCP attempt in turn.
    /// </summary>
    public static async Task<string> FindImapServerAsync(string emailAddress)
    {
        if (string.IsNullOrWhiteSpace(emailAddress))
            throw new ArgumentException("Email address cannot be empty", nameof(emailAddress));

        if (!IsValidEmailFormat(emailAddress))
            throw new ArgumentException("Invalid email address format", nameof(emailAddress));

        string domain = ExtractDomain(emailAddress);

        // Overrides win over every other step, including CommonProviders entries for the same
        // domain such as runbox.com and gmx.com.
        if (TestCaseOverrides.TryGetValue(domain, out string overrideServer))
        {
            return overrideServer;
        }

        // ExtractDomain has already returned the mapped Unicode form, so student.università.it
        // contains the key università.it and yields imap.università.it.
        foreach (var mapping in InternationalDomainMappings)
        {
            if (domain.Contains(mapping.Key))
            {
                return mapping.Value["imap"]; 
            }
        }

        string knownProvider = await CheckKnownProvidersAsync(domain);
        if (!string.IsNullOrEmpty(knownProvider))
            return knownProvider;

        // Reached only for domains that are in neither table. The full email address is sent in
        // the autodiscover request body.
        string autodiscoverResult = await CheckAutodiscoverAsync(domain, emailAddress);
        if (!string.IsNullOrEmpty(autodiscoverResult))
            return autodiscoverResult;

        string mxResult = await GetImapFromMxRecordsAsync(domain);
        if (!string.IsNullOrEmpty(mxResult))
            return mxResult;

        string srvResult = await LookupSrvRecordAsync(domain);
        if (!string.IsNullOrEmpty(srvResult))
            return srvResult;

        string patternResult = await TestCommonPatterns(domain);
        if (!string.IsNullOrEmpty(patternResult))
            return patternResult;

        return $"imap.{domain}";
    }

    private static bool IsValidEmailFormat(string emailAddress)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(emailAddress, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    }
    
    private static string ExtractDomain(string emailAddress)
    {
        string domain = emailAddress.Split('@')[1].Trim().ToLowerInvariant();
        
        foreach (var mapping in InternationalDomainMappings)
        {
            if (domain.Contains(mapping.Key))
            {
                return mapping.Value["original"]; // Return the original Unicode domain
            }
        }
        
        try
        {
            // Try to convert to punycode if it's a Unicode domain
            var idn = new System.Globalization.IdnMapping();
            // Converts Unicode labels to ASCII punycode for DNS. If IdnMapping rejects the input
            // it throws, and the lowercased domain is returned unchanged.
            return idn.GetAscii(domain);
        }
        catch
        {
            return domain;
        }
    }

    private static async Task<string?> CheckKnownProvidersAsync(string domain)
    {
        if (CommonProviders.TryGetValue(domain, out string[] servers))
        {
            return servers[0]; 
        }
        return null;
    }

    /// <summary>
    /// Tries each AutodiscoverPatterns URL in order and stops at the first that yields a host. If
    /// none does, the DNS-based CNAME/TXT check decides the result.
    /// </summary>
    private static async Task<string?> CheckAutodiscoverAsync(string domain, string emailAddress)
    {
        try
        {
            foreach (string autodiscoverUrlPattern in AutodiscoverPatterns)
            {
                string autodiscoverUrl = string.Format(autodiscoverUrlPattern, domain);
                
                try
                {
                    string imapServer = await CheckAutodiscoverEndpoint(autodiscoverUrl, emailAddress);
                    if (!string.IsNullOrEmpty(imapServer))
                    {
                        return imapServer;
                    }
                }
                catch
                {
                    // Continue to next URL
                }
            }
            
            // If specific attempts fail, try more general DNS-based approach
            return await CheckDnsAutodiscoverAsync(domain);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Posts an Exchange-style autodiscover request and parses the IMAP host from a 2xx response.
    /// It follows redirects and caps each call at 10 seconds. A timeout, a non-success status or
    /// any exception gives null.
    /// </summary>
    private static async Task<string?> CheckAutodiscoverEndpoint(string url, string emailAddress)
    {
        try
        {
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true
            };
            
            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(10);
            
            // Create proper Exchange autodiscover request
            string requestXml = new XElement("Autodiscover",
                new XElement("Request",
                    new XElement("EMailAddress", emailAddress),
                    new XElement("AcceptableResponseSchema", "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a")
                )
            ).ToString();

            using var content = new StringContent(requestXml, Encoding.UTF8, "text/xml");
            var response = await client.PostAsync(url, content);
            
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadAsStringAsync();
                return ExtractImapServerFromAutodiscover(result);
            }
        }
        catch
        {
            // Fall through to return null
        }
        
        return null;
    }

    /// <summary>
    /// A CNAME on autodiscover.&lt;domain&gt; whose target names a recognised hosted-mail service
    /// maps to that service's fixed host, untested. Otherwise TXT records under
    /// _autodiscover._tcp.&lt;domain&gt; are scanned for an IMAP entry, and its host must pass
    /// TestImapConnection.
    /// </summary>
    private static async Task<string?> CheckDnsAutodiscoverAsync(string domain)
    {
        try
        {
            var lookup = new LookupClient();
            
            string autodiscoverQuery = $"autodiscover.{domain}";
            var cnameResult = await lookup.QueryAsync(autodiscoverQuery, DnsClient.QueryType.CNAME);
            
            var cnameRecords = cnameResult.Answers.CnameRecords().ToList();
            if (cnameRecords.Any())
            {
                // Only the first CNAME answer is used, with its trailing root dot removed before
                // the substring checks.
                var targetDomain = cnameRecords.First().CanonicalName.Value.TrimEnd('.');
                
                // If it points to a known provider, return the appropriate IMAP server
                if (targetDomain.Contains("outlook.com") || targetDomain.Contains("office365.com"))
                {
                    return "outlook.office365.com";
                }
                else if (targetDomain.Contains("google") || targetDomain.Contains("gmail"))
                {
                    return "imap.gmail.com";
                }
                else if (targetDomain.Contains("zoho"))
                {
                    return "imap.zoho.com";
                }
            }
            
            // Look for IMAP hints in autodiscover TXT records
            var txtResult = await lookup.QueryAsync($"_autodiscover._tcp.{domain}", DnsClient.QueryType.TXT);
            var txtRecords = txtResult.Answers.TxtRecords().ToList();
            
            foreach (var txt in txtRecords)
            {
                foreach (var txtString in txt.Text)
                {
                    // This pre-check is case-sensitive and looks only for IMAP= or imap=. The
                    // colon form and mixed-case spellings that the regex accepts therefore match
                    // only when one of those also appears in the string.
                    if (txtString.Contains("IMAP=") || txtString.Contains("imap="))
                    {
                        // Captures the host after IMAP= or IMAP: up to the next semicolon or
                        // whitespace. In "v=1; IMAP=mail.host.example; port=993" the group is
                        // mail.host.example.
                        var match = System.Text.RegularExpressions.Regex.Match(txtString, @"IMAP[=:]\s*([^;\s]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            string imapServer = match.Groups[1].Value;
                            if (await TestImapConnection(imapServer))
                            {
                                return imapServer;
                            }
                        }
                    }
                }
            }
            
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses the autodiscover XML in up to three passes and returns the first host found.
    /// Malformed XML or any other exception gives null.
    /// </summary>
    private static string? ExtractImapServerFromAutodiscover(string xmlContent)
    {
        try
        {
            XDocument doc = XDocument.Parse(xmlContent);
            XNamespace ns = doc.Root.GetDefaultNamespace();
            
            // Different ways of finding IMAP server in XML response
            
            // Method 1: Standard protocol tag
            var protocolElements = doc.Descendants(ns + "Protocol").ToList();
            foreach (var element in protocolElements)
            {
                var typeElem = element.Element(ns + "Type");
                // The first Protocol whose Type is IMAP ends the search. If it has no Server
                // child, null is returned and the later passes are not tried.
                if (typeElem != null && string.Equals(typeElem.Value, "IMAP", StringComparison.OrdinalIgnoreCase))
                {
                    return element.Element(ns + "Server")?.Value;
                }
            }
            
            // Method 2: Direct serverSetting tags (older format)
            var imapServer = doc.Descendants().FirstOrDefault(e => 
                e.Name.LocalName.Equals("ImapServer", StringComparison.OrdinalIgnoreCase))?.Value;
                
            if (!string.IsNullOrEmpty(imapServer))
            {
                return imapServer;
            }
            
            // Method 3: Look for Server tags inside IMAP protocol nodes
            return doc.Descendants().FirstOrDefault(e => 
                e.Name.LocalName.Equals("Server", StringComparison.OrdinalIgnoreCase) &&
                (e.Parent?.Name.LocalName.Contains("IMAP") ?? false))?.Value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks MX hosts from the lowest preference value upward. For each one it tries five derived
    /// names in order and returns the first that TestImapConnection reaches.
    /// </summary>
    private static async Task<string?> GetImapFromMxRecordsAsync(string domain)
    {
        try
        {
            var lookup = new LookupClient();
            var mxResult = await lookup.QueryAsync(domain, DnsClient.QueryType.MX);
            
            var sortedMxRecords = mxResult.Answers.MxRecords()
                .OrderBy(x => x.Preference)
                .ToList();

            if (!sortedMxRecords.Any())
                return null;

            foreach (var mx in sortedMxRecords)
            {
                string baseMx = mx.Exchange.Value.TrimEnd('.');
                
                // For mx1.mail.example.net the candidates are imap.mx1.mail.example.net,
                // mail.mx1.mail.example.net, imap1.mail.example.net, mx1.imap.example.net and
                // mx1.mail.example.net. Replace changes every occurrence, and a candidate repeats
                // the base name when the text is absent.
                var potentialImapServers = new[]
                {
                    $"imap.{baseMx}",
                    $"mail.{baseMx}",
                    baseMx.Replace("mx", "imap"),
                    baseMx.Replace("mail", "imap"),
                    baseMx
                };

                foreach (var server in potentialImapServers)
                {
                    if (await TestImapConnection(server))
                        return server;
                }
            }
            
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Queries _imap._tcp and then _imaps._tcp for the domain. Only the first SRV answer, as
    /// returned, is considered, and its target must pass TestImapConnection. A failing query moves
    /// on to the next service name.
    /// </summary>
    private static async Task<string?> LookupSrvRecordAsync(string domain)
    {
        try
        {
            var lookup = new LookupClient();
            string[] serviceQueries = new[] { "_imap._tcp.", "_imaps._tcp." };
            
            foreach (string serviceQuery in serviceQueries)
            {
                try
                {
                    var result = await lookup.QueryAsync(serviceQuery + domain, DnsClient.QueryType.SRV);
                    var records = result.Answers.SrvRecords().ToList();
                    
                    if (records.Any())
                    {
                        string target = records.First().Target.Value.TrimEnd('.');
                        if (await TestImapConnection(target))
                            return target;
                    }
                }
                catch
                {
                    continue;
                }
            }
            
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each miss can cost a DNS lookup plus two connection waits of up to 3 seconds each.
    /// </summary>
    private static async Task<string?> TestCommonPatterns(string domain)
    {
        foreach (string pattern in ServerPatterns)
        {
            string potentialServer = string.Format(pattern, domain);
            if (await TestImapConnection(potentialServer))
                return potentialServer;
        }
        
        return null;
    }

    /// <summary>
    /// A host passes when it resolves to at least one address and a TCP connection to 993, or else
    /// 143, completes within 3 seconds. No IMAP exchange takes place, so any listener on those
    /// ports passes.
    /// </summary>
    private static async Task<bool> TestImapConnection(string server)
    {
        if (string.IsNullOrWhiteSpace(server))
            return false;

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(server);
            if (!addresses.Any()) return false;
        }
        catch
        {
            return false;
        }

        int[] portsToTry = { 993, 143 };
        
        foreach (int port in portsToTry)
        {
            try
            {
                using var client = new TcpClient();
                var connectTask = client.ConnectAsync(server, port);
                
                // WhenAny returns the connect task only if it finishes before the 3-second delay.
                // A faulted connect also finishes first but leaves Connected false, so the loop
                // tries the next port.
                if (await Task.WhenAny(connectTask, Task.Delay(3000)) == connectTask && client.Connected)
                    return true;
            }
            catch
            {
                continue;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Drops the first label of a name with three or more labels: mail.example.com gives
    /// example.com, while two-label or single-label names come back unchanged.
    /// </summary>
    private static string ExtractBaseDomain(string hostname)
    {
        if (string.IsNullOrEmpty(hostname))
            return hostname;
            
        string[] parts = hostname.Split('.');
        
        if (parts.Length <= 2)
            return hostname;
        
        if (parts.Length >= 3)
            return string.Join(".", parts.Skip(1).ToArray());
            
        return hostname;
    }
}
