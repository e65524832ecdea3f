/*
 * Lists the three results of opening a backup manager on a database.
 */
namespace Allevik.Client
{
    public enum BackupManagerOpenedResponse
    {
        NewDatabase,
        KnownDatabase,
        KnownDatabaseNewLocation
    }
}
