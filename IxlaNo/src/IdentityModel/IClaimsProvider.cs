/*
 * Checks user name and password pairs, and returns a user's claims looked up either by user name
 * or by GUID.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;

namespace IxlaNo.IdentityModel
{
    public interface IClaimsProvider
    {
        bool IsValidLogin(string userName, string password);
        List<UserClaim> GetClaims(string userName);
        List<UserClaim> GetClaims(Guid userId);
    }
}
