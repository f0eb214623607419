/*
 * Permission checks per key for upload, delete and download, and one check for listing all keys.
 */
using PelreVel;

namespace KeyServer.Authentication
{
    public interface IAuthorisationInfo
    {
        bool MayUpload(PrimaryKey key);

        bool MayDelete(PrimaryKey key);

        bool MayDownload(PrimaryKey key);

        bool MayListAll();
    }
}
