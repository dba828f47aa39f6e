// Stand-in for the Plugin.Permissions package (Plugin.Permissions.Abstractions): the permission
// interface and the values the app names.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.Permissions.Abstractions
{
	public enum Permission
	{
		Location,
		Storage
	}

	public enum PermissionStatus
	{
		Granted
	}

	public interface IPermissions
	{
		Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission);
		Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission);
		Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions);
	}
}
