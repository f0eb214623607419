/*
 * Answers every permission question with the single boolean given at construction, whatever the
 * key.
 */
using PelreVel;

namespace KeyServer.Authentication
{
    public class FixedAuthorisationInfo : IAuthorisationInfo
    {
        /// <summary>
        /// True allows every operation and false denies every one.
        /// </summary>
        private readonly bool _allow;

        public FixedAuthorisationInfo(bool allow)
        {
            _allow = allow;
        }

        public bool MayUpload(PrimaryKey key)
        {
            return _allow;
        }

        public bool MayUpdate(PrimaryKey key)
        {
            return _allow;
        }

        public bool MayDelete(PrimaryKey key)
        {
            return _allow;
        }

        public bool MayDownload(PrimaryKey key)
        {
            return _allow;
        }

        public bool MayListAll()
        {
            return _allow;
        }
    }
}
