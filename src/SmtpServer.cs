/*
 * Holds one SMTP candidate endpoint and what a probe learned about it; as a struct it is copied on
 * assignment and when passed by value, so SmtpDetector passes it by ref to keep probe results.
 */
namespace GALLANIX.Util.MailService
{
    public struct SmtpServer
    {
        public SmtpServer(string hostName, int port, bool sslOnConnect = false)
        {
            this.HostName = hostName;
            this.Port = port;
            this.SslOnConnect = sslOnConnect;
            this.StartTls = false;
            this.Authentication = "";
        }
        public string HostName { get; set; }
        public int Port { get; set; }
        public bool StartTls { get; set; }
        public bool SslOnConnect { get; set; }
        public string Authentication { get; set; }

        public override string ToString()
        {
            return this.HostName + ":" + this.Port;
        }
    }
}
