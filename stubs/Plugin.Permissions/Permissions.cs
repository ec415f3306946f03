// Stand-in for Plugin.Permissions (the phone's permission prompts): the user grants whatever is asked.
// A permission is Unknown until it has been requested, and Granted from then on for the rest of the run.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Camera, Location, LocationAlways, Storage }

    public enum PermissionStatus { Unknown, Denied, Granted }
}

namespace Plugin.Permissions
{
    public class CrossPermissions
    {
        public static CrossPermissions Current { get; } = new CrossPermissions();

        readonly ConcurrentDictionary<Permission, bool> granted = new ConcurrentDictionary<Permission, bool>();

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission) =>
            Task.FromResult(granted.ContainsKey(permission) ? PermissionStatus.Granted : PermissionStatus.Unknown);

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var result = new Dictionary<Permission, PermissionStatus>();
            foreach (var p in permissions)
            {
                granted[p] = true;
                result[p] = PermissionStatus.Granted;
            }
            return Task.FromResult(result);
        }
    }
}
