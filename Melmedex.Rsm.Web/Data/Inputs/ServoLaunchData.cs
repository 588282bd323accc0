/*
 * Launch settings for a servo process: credentials, Java paths for Linux and Windows, Java
 * options, jar path, URL and workspace locations.
 */
namespace Melmedex.Rsm.Web.Data.Inputs
{
    public class ServoLaunchData : AbstractSerializableData
    {
        /// <summary>
        /// Sets only the three credentials; the remaining settings stay null, and Verbose stays
        /// false, until assigned.
        /// </summary>
        public ServoLaunchData(string account, string password, string token)
        {
            Account = account;
            Password = password;
            Token = token;
        }

        public ServoLaunchData() { }

        public string Account { get; set; }

        public string Password { get; set; }

        public string Token { get; set; }

        public string JavaPathLinux { get; set; }

        public string JavaPathWindows { get; set; }

        public string JavaOptions { get; set; }

        public string JarPath { get; set; }

        public string EkmUrl { get; set; }

        public string Workspace { get; set; }

        public string WorkspaceRoot { get; set; }

        public bool Verbose { get; set; }
    }
}
