/// <summary>
/// Names of challenge signals that the game sends from more than one place.
/// </summary>
public static class GameConfigChallenge
{
	/// <summary>
	/// The signal is the member's name (ToString). Both send a total reached, not an increment.
	/// </summary>
	public enum ChallengeType
	{
		/// <summary>
		/// The number of monster species in the bestiary.
		/// </summary>
		BestiaryObtained,
		/// <summary>
		/// The number of story chapters completed.
		/// </summary>
		CompletedChapter
	}
}
