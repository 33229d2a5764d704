using System;
using System.Data;
using System.Globalization;
using Mellera.Sync.Common.Helpers;

namespace Mellera.Sync.Common.Utils
{
    public static class DaoHelper
    {
        /// <summary>
        /// Reads a column as T: NULL gives default(T), GUIDs may be stored as text or bytes, and
        /// other values (INTEGER as Int64, "yyyy-MM-dd HH:mm:ss" text) are converted.
        /// </summary>
        public static T GetValue<T>(IDataReader reader, string column)
        {
            var value = reader[column];
            if (value == null || value is DBNull)
            {
                return default(T);
            }
            if (value is T)
            {
                return (T)value;
            }
            if (typeof(T) == typeof(Guid))
            {
                var bytes = value as byte[];
                return (T)(object)(bytes != null ? new Guid(bytes) : new Guid(value.ToString()));
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Protects a text for the current Windows user, in the same way as EncryptionHelper.
        /// </summary>
        public static byte[] Protect(string value)
        {
            return Convert.FromBase64String(value.ToSecureString().EncryptString());
        }

        public static string Unprotect(byte[] value)
        {
            return Convert.ToBase64String(value).DecryptString().ToInsecureString();
        }

        public static bool TableExists(string name)
        {
            using (var command = ConnectionManager.GetConnection().CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @Name";
                command.Parameters.Add("@Name", DbType.String).Value = name;
                return Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }
    }
}
