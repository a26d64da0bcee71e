/*
 * Gets notified when a connection opens, and with a reason when it closes.
 */
namespace Locus.NetMessage
{
	public interface INetListener
	{
		void OnConnected();

		void OnDisconnected(string reason);
	}
}
