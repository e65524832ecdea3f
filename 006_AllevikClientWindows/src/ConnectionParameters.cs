/*
 * Plain carrier for what opening a database needs: the client proxy, file accessor and any
 * accessor error, password, local path, and whether the database is new.
 */
using Allevik.Platform;
using System.Security;

namespace Allevik.Client.Windows
{
    public class ConnectionParameters
    {
        public IClientProxy ClientProxy { get; set; }
        public SecureString DatabasePassword { get; set; }
        public FileAccessor FileAccessor { get; set; }
        public FileAccessorError FileAccessorError { get; set; }
        public bool IsNew { get; set; }
        public string LocalDatabasePath { get; set; }
    }
}
