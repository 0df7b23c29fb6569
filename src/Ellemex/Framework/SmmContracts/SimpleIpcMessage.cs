namespace Ellemex.Framework.SmmContracts
{
	/// <summary>
	/// Messages broadcast through <see cref="ISimpleIpc"/>.
	/// </summary>
	public enum SimpleIpcMessage
	{
		DatabaseChanged
	}
}
