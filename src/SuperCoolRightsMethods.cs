/*
 * Extension methods for CalmebexRights flags. HasPermissions is true only when every bit of the
 * tested value is set, so testing a combination of two flags needs both; AssertPermissions throws
 * UnauthorizedAccessException otherwise.
 */
using System;

namespace Calmebex.ServiceLibrary
{
    public static class SuperCoolRightsMethods
    {
        public static bool HasPermissions(this CalmebexRights permissions, CalmebexRights testPermission)
        {
            return (permissions & testPermission) == testPermission;
        }

        public static void AssertPermissions(this CalmebexRights permissions, CalmebexRights testPermission)
        {
            bool hasPerms = permissions.HasPermissions(testPermission);
            if (!hasPerms) throw new UnauthorizedAccessException();
        }
    }
}
