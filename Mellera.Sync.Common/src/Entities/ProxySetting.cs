/*
 * Holds one proxy configuration: a mode, a server and port, whether the proxy needs credentials,
 * and a username and password. Fields start at AutoDetect, empty strings and port 80, so a new
 * instance has no null strings until a setter stores one. Equality is by value over all six
 * properties, and the hash code mixes the same six values, so two instances with identical
 * settings compare equal and hash alike.
 */
namespace Mellera.Sync.Common.Entities
{
    public class ProxySetting
	{
		#region Fields

		public ProxySetting()
		{
		}

		private bool m_ProxyRequiresAuth;
		private ProxySettingMode m_ProxySettingMode = ProxySettingMode.AutoDetect;
		private string m_Server = string.Empty;
		private int m_ServerPort = 80;
		private string m_Username = string.Empty;
		private string m_Password = string.Empty;
		#endregion Fields

		#region Properties

		/// <summary>
		/// Gets/sets proxy setting mode
		/// </summary>
		public ProxySettingMode ProxySettingMode
		{
			get { return m_ProxySettingMode; }
			set { m_ProxySettingMode = value; }
		}

		/// <summary>
		/// Gets/sets server ip or hostname
		/// </summary>
		public string Server
		{
			get { return m_Server; }
			set { m_Server = value; }
		}

		/// <summary>
		/// Gets/sets webserver port
		/// </summary>
		public int ServerPort
		{
			get { return m_ServerPort; }
			set { m_ServerPort = value; }
		}

		/// <summary>
		/// Gest/sets Proxy auth required
		/// </summary>
		public bool ProxyRequiresAuth
		{
			get { return m_ProxyRequiresAuth; }
			set { m_ProxyRequiresAuth = value; }
		}

		/// <summary>
		/// Gets/sets username
		/// </summary>
		public string Username
		{
			get { return m_Username; }
			set { m_Username = value; }
		}

		/// <summary>
		/// Gets/sets password
		/// </summary>
		public string Password
		{
			get { return m_Password; }
			set { m_Password = value; }
		}

		#endregion Properties

		#region Methods

		public bool IsValid()
		{
			return true;
		}

		#endregion Methods

		#region Overriden Methods

		/// <summary>
		/// Two settings are equal only when every property matches; strings compare by ordinal
		/// value, two nulls count as equal, and a differing password alone makes them unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			ProxySetting set = obj as ProxySetting;
			if (set == null) return false;

			if (this.ProxySettingMode != set.ProxySettingMode) return false;
			if (Server != set.Server) return false;
			if (ServerPort != set.ServerPort) return false;
			if (ProxyRequiresAuth != set.ProxyRequiresAuth) return false;
			if (Username != set.Username) return false;
			if (Password != set.Password) return false;

			return true;
		}

		/// <summary>
		/// Each field's hash is multiplied by its own large constant and the products are summed;
		/// int arithmetic wraps on overflow in the default unchecked context. Null strings add
		/// nothing, which stays consistent with Equals because equal instances have the same nulls.
		/// </summary>
		public override int GetHashCode()
		{
			// Using prime numbers according to http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode
			int result = 0;

			result = result + (1000000007 * m_ProxySettingMode.GetHashCode());

			if (m_Server != null)
			{
				result = result + (1000000009 * m_Server.GetHashCode());
			}

			result = result + (1000000021 * m_ServerPort.GetHashCode());
			result = result + (1000000033 * m_ProxyRequiresAuth.GetHashCode());

			if (m_Username != null)
			{
				result = result + (1000000087 * m_Username.GetHashCode());
			}

			if (m_Password != null)
			{
				result = result + (1000000093 * m_Password.GetHashCode());
			}

			return result;
		}

		#endregion Overriden Methods
	}
}
