// Stand-in for the DALRITRO Windows service: the two configuration sections whose secrets
// EncryptConfigSections protects. The real service is another program.
using System.Configuration;

namespace DALRITRO.Server.WindowsService
{
    public class DatabaseSection : ConfigurationSection
    {
        [ConfigurationProperty("connectionString")]
        public string ConnectionString => (string)this["connectionString"];
    }

    public class MailSection : ConfigurationSection
    {
        [ConfigurationProperty("password")]
        public string Password => (string)this["password"];
    }
}
