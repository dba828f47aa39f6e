/*
 * Names the kinds of connection; Bluetooth is its only member.
 */
namespace ParkByAgent
{
	public enum ConnectionType
	{
		Bluetooth
	}
}
