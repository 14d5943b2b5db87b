/*
 * Holds the current UserContext in an AsyncLocal, so the value follows async calls across threads.
 */
using System.Threading;

namespace IxlaNo.IdentityModel
{
    public static class ThreadLocal
    {
        static readonly AsyncLocal<UserContext> _userContext = new AsyncLocal<UserContext>();

        public static UserContext UserContext
        {
            get { return _userContext.Value; }
            set { _userContext.Value = value; }
        }
    }
}
