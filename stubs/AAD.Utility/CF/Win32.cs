// Stand-in for the maker's AAD.Utility library, which can't be had: the system events a program can be run at.
namespace AAD.Utility.CF.Win32
{
	public enum NotificationEvent
	{
		RS232Detected,
		NetConnect
	}
}
