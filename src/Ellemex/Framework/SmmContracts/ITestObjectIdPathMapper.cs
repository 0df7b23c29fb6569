namespace Ellemex.Framework.SmmContracts
{
	/// <summary>
	/// What only tests may call on a path mapper.
	/// </summary>
	public interface ITestObjectIdPathMapper
	{
		void ClearDatabase();
	}
}
