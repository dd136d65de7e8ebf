using System.Collections.Generic;

namespace DBBackupManager
{
    // Destination distante (FTP/FTPS, WebDAV, Dropbox) : dossier RemoteDir de la configuration.
    interface IRemoteConnector
    {
        void EnsureDir();
        void Upload(string localFile, string remoteName);
        // Sauvegardes de ce programme (RemoteFactory.IsBackup(Name, prefix)) ; Date = RemoteFactory.StampFromName(Name).
        List<RemoteItem> List(string prefix);
        void Delete(string name);
    }
}
