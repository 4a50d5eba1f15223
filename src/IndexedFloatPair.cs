using Newtonsoft.Json;

/// <summary>
/// A value of the game config for one index (a rarity name, a star count...), as
/// {"index": ..., "value": ...}.
/// </summary>
public class IndexedFloatPair<T>
{
	[JsonProperty("index")]
	public T Index;

	[JsonProperty("value")]
	public float Value;

	/// <summary>
	/// The value for index in the pairs; 0 when none has that index.
	/// </summary>
	public static float GetValueForIndex(IndexedFloatPair<T>[] pairs, T index)
	{
		if (pairs != null)
		{
			foreach (IndexedFloatPair<T> pair in pairs)
			{
				if (Equals(pair.Index, index))
				{
					return pair.Value;
				}
			}
		}
		return 0f;
	}
}
