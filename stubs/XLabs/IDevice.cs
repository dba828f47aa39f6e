// Stand-in for the XLabs.Platform package (XLabs.Platform.Device): the device, of which the app
// reads the unique Id. The platform (the host) registers its implementation with the resolver.
namespace XLabs.Platform.Device
{
	public interface IDevice
	{
		string Id { get; }
	}
}
