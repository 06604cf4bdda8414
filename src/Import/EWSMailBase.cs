/*
 * Wraps an Exchange Web Services connection: init builds the ExchangeService from an
 * EWSMailBaseConfig once, and resolveFolder walks a slash-separated path to a FolderId, creating
 * missing levels when asked. resolveFolder uses the service, so init must have run first.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Reflection;


namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Import
{
    public class EWSMailBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Null until init has run; subclasses share this one instance.
        /// </summary>
        protected ExchangeService service;
        private bool isInitialized = false;
        EWSMailBaseConfig baseConfig;

        public EWSMailBase(EWSMailBaseConfig baseConfig)
        {
            this.baseConfig = baseConfig;
        }

        /// <summary>
        /// Resolves a Folder object by path. If create is true, the folder is created if not existing
        /// </summary>
        public FolderId resolveFolder(string folderPath, Mailbox mb, bool create)
        {
            // The first part must be the exact, case-sensitive name of a WellKnownFolderName
            // member. The later parts are matched case-insensitively against the display names of
            // the current folder's direct children, and the first match wins, e.g.
            // "Inbox/Archive/Old".
            string[] folderNames = folderPath.Split('/');
            FolderId targetFolderId = null;

            FolderView targetFolderView = new FolderView(Int32.MaxValue);

            for (int i = 0; i < folderNames.Length; i++)
            {

                if (i == 0)
                {
                    WellKnownFolderName fol = (WellKnownFolderName)Enum.Parse(typeof(WellKnownFolderName), folderNames[i]);

                    // With a mailbox the root folder is bound to that mailbox; without one it is
                    // bound to the account the service acts as.
                    if (mb != null) targetFolderId = new FolderId(fol, mb);
                    else targetFolderId = new FolderId(fol);
                }
                else
                {
                    FindFoldersResults folResults = service.FindFolders(targetFolderId, targetFolderView);
                    bool found = false;
                    foreach (Folder fol in folResults)
                    {

                        if (string.Compare(fol.DisplayName, folderNames[i], true) == 0)
                        {
                            targetFolderId = fol.Id;
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        //Folder cannot be found
                        //create it
                        if (create)
                        {
                            Folder newFolder = new Folder(service);
                            newFolder.DisplayName = folderNames[i];
                            // The new folder is saved under the current parent and the walk goes
                            // on from it, so a missing chain is created one level at a time.
                            newFolder.Save(targetFolderId);
                            targetFolderId = newFolder.Id;
                        }
                        else
                        {
                            throw new Exception("Cannot find folder " + folderNames[i]);
                        }
                    }
                }
            }
            return targetFolderId;
        }
        protected void init()
        {
            // Later calls return at once, so the service and credentials are built only once per
            // instance.
            if (isInitialized) return;

            bool userDomainExists = ((baseConfig.getUserDomain() != null) && baseConfig.getUserDomain().Length > 0);
            // This branch only logs; the credentials built below are the same either way.
            if (baseConfig.getUserName() != null && baseConfig.getUserName().Contains("\\"))
            {
                if (log.IsInfoEnabled) log.Info("Using NTLM auth for user " + baseConfig.getUserName());
            }
              
            service = new ExchangeService(ExchangeVersion.Exchange2015);
            ExchangeCredentials credentials  = null; 
            //domain
            if (userDomainExists)
            {
                if (log.IsInfoEnabled) log.Info("Using WebCredentials for domain " + baseConfig.getUserDomain());
                credentials = new WebCredentials(baseConfig.getUserName(), baseConfig.getPassword(),
                    baseConfig.getUserDomain());
            }
            else credentials = new WebCredentials(baseConfig.getUserName(), baseConfig.getPassword());
            // When no mailbox is set, a user name containing "@" is taken as the mailbox address,
            // which impersonation below then uses.
            if (baseConfig.getMailboxAddress() == null && baseConfig.getUserName().Contains("@"))
            {
                baseConfig.setMailboxAddress(baseConfig.getUserName());
            }
            if (baseConfig.isImpersonate())
            {
                ImpersonatedUserId impersonateAccount = new ImpersonatedUserId();
                impersonateAccount.IdType = ConnectingIdType.SmtpAddress;
                impersonateAccount.Id = baseConfig.getMailboxAddress();
                service.ImpersonatedUserId = impersonateAccount;
            }

            service.Credentials = credentials;
            
            // If the URL cannot be parsed, Uri throws before isInitialized is set, so a later init
            // call starts again from the top.
            service.Url = new Uri(baseConfig.getEwsURL());
            isInitialized = true;
        }
    }
}
