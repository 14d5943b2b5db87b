/*
 * How a user authenticated: by password, by certificate, or None.
 */
#region
#endregion

namespace IxlaNo.IdentityModel
{
    public enum AuthenticationMethod
    {
        Password,
        Certificate,
        None
    }
}
