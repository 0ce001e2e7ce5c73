// Stand-in for the application server's SecurityManager library (not part of this project):
// the permissions a service operation needs, read by the host's security behaviour.
using System;

namespace SecurityManager
{
    [AttributeUsage(AttributeTargets.Method)]
    public class AuthorizePermissionsAttribute : Attribute
    {
        public string[] Permissions { get; }

        public AuthorizePermissionsAttribute(string[] permissions)
        {
            Permissions = permissions;
        }
    }
}
