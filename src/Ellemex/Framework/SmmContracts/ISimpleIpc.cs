namespace Ellemex.Framework.SmmContracts
{
	/// <summary>
	/// Notifies other clients. The host hands an implementation in; this library holds none.
	/// </summary>
	public interface ISimpleIpc
	{
		void Broadcast(SimpleIpcMessage message);
	}
}
