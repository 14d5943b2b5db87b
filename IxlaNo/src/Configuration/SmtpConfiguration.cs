/*
 * Holds SMTP settings read from XML: the server's address, port, SSL and default-credentials flags
 * as attributes of a Host element, and the sending account's address, user name and password under
 * Account.
 */
using System.Xml.Serialization;

namespace IxlaNo.Configuration
{
    public class SmtpConfiguration
    {
        public SmtpHostConfiguration Host { get; set; }
        public SmtpAccountConfiguration Account { get; set; }
    }

    public class SmtpHostConfiguration
    {
        [XmlAttribute("Address")] public string Address { get; set;}

        [XmlAttribute("Port")] public int Port { get; set; }

        [XmlAttribute("UseSsl")] public bool UseSsl { get; set;}

        [XmlAttribute("UseDefaultCredentials")]
        public bool UseDefaultCredentials { get; set; }
    }

    public class SmtpAccountConfiguration
    {
        [XmlAttribute("Address")] public string Address { get; set;}
        [XmlAttribute("UserName")] public string UserName { get; set; }
        [XmlAttribute("Password")] public string Password { get; set; }
    }
}
