using System.Threading.Tasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace ObroTia.Utils
{
    public static class PermissionsUtils
    {
        /// <summary>
        /// Checks the permission and asks the user for it when it is not granted yet.
        /// </summary>
        public static async Task<bool> CheckPermissions(Permission permission)
        {
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(permission);
            if (status != PermissionStatus.Granted)
            {
                var results = await CrossPermissions.Current.RequestPermissionsAsync(permission);
                if (results.ContainsKey(permission))
                    status = results[permission];
            }
            return status == PermissionStatus.Granted;
        }
    }
}
