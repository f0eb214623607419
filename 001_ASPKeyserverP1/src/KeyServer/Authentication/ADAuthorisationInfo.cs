/*
 * Answers permission questions from the access levels in ConfigHelper. Each operation maps its
 * configured level to allow, deny or a check that the principal is in the configured roles. The
 * key argument is never consulted, so a permission applies to all keys alike. Listing all keys
 * always needs that role membership.
 */
using System;
using System.Security.Principal;
using ASPKeyserverP1.Helpers;
using PelreVel;

namespace KeyServer.Authentication
{
    public class ADAuthorisationInfo : IAuthorisationInfo
    {
        private ConfigHelper _config;
        private IPrincipal _user;

        /// <summary>
        /// Without a config the shared ConfigHelper.Instance is used, and its levels are read anew
        /// on every check.
        /// </summary>
        public ADAuthorisationInfo(IPrincipal user, ConfigHelper config = null)
        {
            if (config == null)
                _config = ConfigHelper.Instance;
            else
                _config = config;
            _user = user;
        }

        public bool MayUpload(PrimaryKey key)
        {
            return AllowanceFromLevel(_config.UploadAccessLevel);
        }

        public bool MayDelete(PrimaryKey key)
        {
            return AllowanceFromLevel(_config.DeleteAccessLevel);
        }

        public bool MayDownload(PrimaryKey key)
        {
            return AllowanceFromLevel(_config.DownloadAccessLevel);
        }

        public bool MayListAll()
        {
            return AllowanceFromLevel(ConfigHelper.AccessLevel.AdminOnly);
        }

        private bool AllowanceFromLevel(ConfigHelper.AccessLevel level)
        {
            if (level == ConfigHelper.AccessLevel.Everyone)
                return true;
            if (level == ConfigHelper.AccessLevel.AdminOnly)
                return _user.IsInRole(_config.AllowedRoles);
            if (level == ConfigHelper.AccessLevel.NoAccess)
                return false;
            // Any level beyond the three handled here throws instead of allowing or denying.
            throw new ArgumentOutOfRangeException("Invalid AccessLevel. (Someone forgot to update the Code)");
        }
    }
}
