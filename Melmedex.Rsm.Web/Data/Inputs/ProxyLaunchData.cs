/*
 * Holds the account, password and token for a proxy launch, serialized as JSON through the base
 * class like the other inputs.
 */
namespace Melmedex.Rsm.Web.Data.Inputs
{
    public class ProxyLaunchData : AbstractSerializableData
    {
		public ProxyLaunchData(string account, string password, string token)
		{
			Account = account;
			Password = password;
			Token = token;
		}

        public ProxyLaunchData()
        {
        }

		public string Account { get; set; }

		public string Password { get; set; }

		public string Token { get; set; }
    }
}
