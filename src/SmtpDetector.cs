/*
 * Finds SMTP endpoints that accept a connection for the domain of an e-mail address. Detect takes
 * the part after '@' and asks DNS for its MX hosts, adding mail. and smtp. fallbacks. It turns
 * each host into three candidates on ports 587, 25 and 465 and probes them all in parallel. Each
 * probe connects with MailKit and records the server's STARTTLS and authentication capabilities on
 * its copy of the candidate. Failures are written to the console and reported through the static
 * ErrorMessage, with an empty or partial list returned rather than an exception thrown.
 */
using DnsClient;
using MailKit.Net.Smtp;
using MailKit.Security;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALLANIX.Util.MailService
{
    static public class SmtpDetector
    {
        const int SMTP_SUBMISSION_PORT = 587;
        const int SMTP_PORT = 25;
        const int SMTPS_PORT = 465;
        /// <summary>
        /// Returns only the candidates whose connection succeeded, in no fixed order because they
        /// come out of a ConcurrentBag. Example: two MX hosts plus both fallbacks give four hosts
        /// and twelve probes.
        /// </summary>
        static public List<SmtpServer> Detect(string smtpAddr)
        {
            var supportedSmtpServers = new List<SmtpServer>();
            ErrorMessage = string.Empty;
            try
            {
                //(1) Extract domain name from the address (e.g. user@example.com => example.com)
                var smtpDomainName = SmtpToDomainName(smtpAddr);
                // Reached for an address ending in '@'; an address without '@' instead throws from
                // SmtpToDomainName and lands in the catch below.
                if (string.IsNullOrEmpty(smtpDomainName))
                {
                    ErrorMessage = "Cannot get smtp domain from smtp address: " + smtpAddr;
                    Console.WriteLine(ErrorMessage);
                    return supportedSmtpServers; // return empty list
                }

                //(2) DNS query to find mail exchangers (MX hosts)
                var mxHosts = DetectMxHosts(smtpDomainName);

                //(3) Expand each host => host:587, host:25, host:465
                var finalSmtpServers = new List<SmtpServer>();
                foreach (var mxHost in mxHosts)
                {
                    finalSmtpServers.Add(new SmtpServer(mxHost, SMTP_SUBMISSION_PORT, false));
                    finalSmtpServers.Add(new SmtpServer(mxHost, SMTP_PORT, false));
                    finalSmtpServers.Add(new SmtpServer(mxHost, SMTPS_PORT, true));
                }

                //(4) probe
                var smtpBag = new ConcurrentBag<SmtpServer>();
                Parallel.ForEach(finalSmtpServers, s =>
                {
                    // s is the lambda's own copy of the struct, so ref lets ProbeSmtp's StartTls
                    // and Authentication settings reach the value added to the bag;
                    // finalSmtpServers keeps the defaults.
                    if (ProbeSmtp(ref s))
                    {
                        smtpBag.Add(s);
                        Console.WriteLine($"{s} probing succeeded.");
                    }
                    else
                    {
                        Console.WriteLine($"{s} probing failed.");
                    }
                });
                supportedSmtpServers = smtpBag.ToList();
            }
            catch (Exception ex)
            {
                ErrorMessage = "Smtp server detection error: " + ex.Message;
                Console.WriteLine(ErrorMessage);
            }
            return supportedSmtpServers;
        }

        /// <summary>
        /// Shared by all callers; cleared when Detect starts and set on failure.
        /// </summary>
        static public string ErrorMessage { get; set; }
        
        static string SmtpToDomainName(string smtpAddr)
        {
            var domainName = string.Empty;
            //find domain name
            var domainNameStart = smtpAddr.IndexOf('@');
            // The first '@' splits the address, so "a@b@c" yields "b@c".
            if (domainNameStart != -1)
            {
                domainName = smtpAddr.Substring(domainNameStart + 1);
            }
            else
            {
                throw new ArgumentException("Invalide smtp address.");
            }

            return domainName;
        }

        static List<string> DetectMxHosts(string smtpDomainName)
        {
            var mxHosts = new List<string>();
            // A DNS failure is only logged, so the fallback hosts below are still returned and
            // probed.
            try
            {
                var lookup = new LookupClient();
                var result = lookup.Query(smtpDomainName, DnsClient.QueryType.MX, QueryClass.IN);
                // An alias query answers with the CNAME record before the MX records; only the MX
                // records name hosts.
                foreach (var answer in result.Answers.MxRecords())
                {
                    // Exchange names come back fully qualified with a trailing dot, e.g.
                    // "mx.example.com." becomes "mx.example.com".
                    mxHosts.Add(answer.Exchange.Value.Trim('.'));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Get exception from DetectMxHosts: " + ex.Message);
            }
            
            //add 'mail.host' and 'smtp.host' in case the DNS service not working
            var mailHost = "mail." + smtpDomainName;
            var smtpHost = "smtp." + smtpDomainName;
            // A fallback is skipped when DNS already returned the same name in any letter case;
            // the MX names themselves are not de-duplicated.
            if (!mxHosts.Contains(mailHost, StringComparer.OrdinalIgnoreCase))
            {
                mxHosts.Add(mailHost);
            }
            if (!mxHosts.Contains(smtpHost, StringComparer.OrdinalIgnoreCase))
            {
                mxHosts.Add(smtpHost);
            }
            return mxHosts;
        }


        /// <summary>
        /// Success means only that Connect completed; no message or login is attempted, and the
        /// using declaration disposes the client on both paths.
        /// </summary>
        static bool ProbeSmtp(ref SmtpServer server)
        {
            using var client = new SmtpClient();
            try
            {
                if (server.SslOnConnect)
                {
                    client.Connect(server.HostName, server.Port, SecureSocketOptions.SslOnConnect);
                }
                else
                {
                    // Ports 587 and 25 connect in plain text; STARTTLS is only recorded as
                    // offered, never negotiated here.
                    client.Connect(server.HostName, server.Port, SecureSocketOptions.None);
                }
                //authentication mechanisms supported by the SMTP server
                if (client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                {
                    // Mechanisms are joined comma-separated, e.g. "PLAIN, LOGIN"; without the
                    // capability the field stays empty.
                    server.Authentication = string.Join(", ", client.AuthenticationMechanisms);
                }
                //Start TLS
                if (client.Capabilities.HasFlag(SmtpCapabilities.StartTLS)) 
                {
                    server.StartTls = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Probe Smtp Exception: {0}", ex);
                return false;
            }
        }
    }
}
