using GALLANIX.Util.MailService;
using System;

// Prints the SMTP servers detected for each address given on the command line.
foreach (var address in args)
{
    Console.WriteLine(address + ":");
    foreach (var server in SmtpDetector.Detect(address))
    {
        Console.WriteLine($"  {server} SslOnConnect={server.SslOnConnect} StartTls={server.StartTls} Authentication={server.Authentication}");
    }
    Console.WriteLine("  ErrorMessage: " + SmtpDetector.ErrorMessage);
}
