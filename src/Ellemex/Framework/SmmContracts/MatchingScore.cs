namespace Ellemex.Framework.SmmContracts
{
	/// <summary>
	/// How closely two volumes or two media paths match, from no match to a complete one.
	/// </summary>
	public enum MatchingScore
	{
		NoMatch,
		FuzzyMatch,
		DeviceMatch,
		CompleteMatch
	}
}
