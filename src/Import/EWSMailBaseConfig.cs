/*
 * Holds connection settings for the Exchange classes and fills them from command-line arguments.
 * Passwords are stored as given and decrypted each time they are read when Utils reports them as
 * encrypted. ReadArgs is virtual, so subclasses can add their own keys.
 */
using System;
using Belveza.Security;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Import
{
    public class EWSMailBaseConfig
    {
        private string userName;
        private string password;
        /// <summary>
        /// The default endpoint is used unless setEwsURL or the "ewsurl" argument replaces it.
        /// </summary>
        private string ewsURL = "https://outlook.office365.com/EWS/Exchange.asmx";
        private string ixUser = null;
        private string ixPass = null;
        private string ixUrl = null;
        private string mailboxAddress;
        private string userDomain;
        private bool impersonate;
        private bool sso;
        private bool sslV3;

        public bool isSSO()
        {
            return sso;
        }
        public void setSSO(bool sso)
        {
            this.sso = sso;
        }

        public bool isSSLV3()
        {
            return sslV3;
        }
        public void setSSLV3(bool sslv3)
        {
            this.sslV3 = sslv3;
        }
        public bool isImpersonate()
        {
            return impersonate;
        }
        public void setImpersonate(bool impersonate)
        {
            this.impersonate = impersonate;
        }
        public string getMailboxAddress()
        {
            return mailboxAddress;
        }
        public void setMailboxAddress(string mailboxAddress)
        {
            this.mailboxAddress = mailboxAddress;
        }
        public string getUserName()
        {
            return userName;
        }
        public void setUserName(string userName)
        {
            this.userName = userName;
        }
        public string getPassword()
        {
            // The setter stores the value unchanged, so plain and encrypted passwords are both
            // accepted; decryption happens on every read.
            string pwd = password;
            if (Utils.IsEncrypted(pwd)) pwd = Utils.DecryptPassword(pwd);
            return pwd;
        }
        public void setPassword(string password)
        {
            this.password = password;
        }

        public string getEwsURL()
        {
            return ewsURL;
        }
        public void setEwsURL(string ewsURL)
        {
            this.ewsURL = ewsURL;
        }
        public string getIxUser()
        {
            return ixUser;
        }
        public void setIxUser(string ixUser)
        {
            this.ixUser = ixUser;
        }
        public string getIxPass()
        {
            // Read the same way as getPassword: decrypted on each read when Utils reports it as
            // encrypted.
            string pwd = ixPass;

            if (Utils.IsEncrypted(pwd)) pwd = Utils.DecryptPassword(pwd);
            return pwd;
        }

        public void setIxPass(string ixPass)
        {
            this.ixPass = ixPass;
        }
        public string getIxUrl()
        {
            return ixUrl;
        }
        public void setIxUrl(string ixUrl)
        {
            this.ixUrl = ixUrl;
        }
        public string getUserDomain()
        {
            return userDomain;
        }

        public void setUserDomain(string userDomain)
        {
            this.userDomain = userDomain;
        }

        /// <summary>
        /// One leading "/" and up to two leading "-" are removed, so "/sso", "-sso" and "--sso" are
        /// the same key, matched without regard to case. Value keys take the next argument, e.g.
        /// "--userdomain", "CORP" sets userDomain to "CORP". Flag keys only set true, and unknown
        /// keys are skipped.
        /// </summary>
        public virtual void ReadArgs(string[] args)
        {
            EWSMailBaseConfig cfg = this;
            for (int i = 0; i < args.Length; i++)
            {
                string key = args[i];
                if (key.StartsWith("/")) key = key.Substring(1);
                if (key.StartsWith("-")) key = key.Substring(1);
                if (key.StartsWith("-")) key = key.Substring(1);

                if (key.equalsIgnoreCase("username")) cfg.setUserName(args[++i]);
                else if (key.equalsIgnoreCase("password")) cfg.setPassword(args[++i]);
                else if (key.equalsIgnoreCase("mailbox")) cfg.setMailboxAddress(args[++i]);
                else if (key.equalsIgnoreCase("ewsurl")) cfg.setEwsURL(args[++i]);
                else if (key.equalsIgnoreCase("userdomain")) cfg.setUserDomain(args[++i]);
                else if (key.equalsIgnoreCase("ixuser")) cfg.setIxUser(args[++i]);
                else if (key.equalsIgnoreCase("ixpass")) cfg.setIxPass(args[++i]);
                else if (key.equalsIgnoreCase("ixurl")) cfg.setIxUrl(args[++i]);
                else if (key.equalsIgnoreCase("impersonate")) cfg.setImpersonate(true);
                else if (key.equalsIgnoreCase("sso")) cfg.setSSO(true);
                else if (key.equalsIgnoreCase("sslv3")) cfg.setSSLV3(true);
            }
        }
    }
}
