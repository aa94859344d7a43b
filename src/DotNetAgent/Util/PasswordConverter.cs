using System;
using System.Text;

namespace DotNetAgent.Util
{
    /// <summary>
    ///     The conf stores a password Base64-encoded (UTF-8); this gives the plain password.
    /// </summary>
    public static class PasswordConverter
    {
        public static String DecryptPassword(String password)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(password));
        }
    }
}
