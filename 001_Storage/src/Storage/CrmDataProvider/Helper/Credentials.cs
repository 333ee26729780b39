using System;
using System.Linq;

namespace Storage.CrmDataProvider.Helper
{
    public class Credentials
    {
        #region userName-property
        /// <summary>
        /// Username
        /// </summary>
        private string _userName;

        /// <summary>
        /// Username
        /// </summary>
        public string UserName
        { get { return _userName; } }

        /// <summary>
        /// Username
        /// </summary>
        /// <param name="value">Username</param>
        private void SetUserName(string  value)
        {
            _userName=value;
        }
        #endregion
        #region domain-property
        /// <summary>
        /// Domain
        /// </summary>
        private string _domain;

        /// <summary>
        /// Domain
        /// </summary>
        public string Domain
        { get { return _domain; } }

        /// <summary>
        /// Domain
        /// </summary>
        /// <param name="value">Domain</param>
        private void SetDomain(string  value)
        {
            _domain=value;
        }
        #endregion
        #region password-property
        /// <summary>
        /// Password
        /// </summary>
        private string _password;

        /// <summary>
        /// Password
        /// </summary>
        public string Password
        { get { return _password; } }

        /// <summary>
        /// Password
        /// </summary>
        /// <param name="value">Password</param>
        private void SetPassword(string  value)
        {
            _password=value;
        }
        #endregion

        /// <summary>
        /// If a domain is given, both values are kept unchanged. Otherwise the user name is split
        /// on a backslash or an at sign. The password is never set here and stays null.
        /// </summary>
        public Credentials(string username, string domain)
        {
            string uName = username;
            string uDomain = domain;
            
            // A null or empty domain triggers the split. A null user name then throws on Contains.
            if (string.IsNullOrEmpty(domain))
            {
                //Split UserName into Domain and rest.
                if (username.Contains(@"\"))
                {
                    //Domain\User
                    uName = username.Split(@"\".ToCharArray())[1];
                    // The first part becomes the domain and the second the user name: "A\b" gives
                    // domain "A" and name "b". Any parts after the second are dropped.
                    uDomain = username.Split(@"\".ToCharArray())[0];
                }
                else if (username.Contains("@"))
                {
                    //sAMAccountName@Domain
                    uDomain = username.Split("@".ToCharArray())[1];
                    // The part before the at sign becomes the name and the part after it the
                    // domain: "x@y" gives name "x" and domain "y".
                    uName = username.Split("@".ToCharArray())[0];
                }
            }
            else
            {
                uName = username;
                uDomain = domain;
            }
            // If neither separator is present, the name is the whole input and the domain stays
            // null or empty as it was passed.
            SetUserName(uName);
            SetDomain(uDomain);
        }      
    }
}
