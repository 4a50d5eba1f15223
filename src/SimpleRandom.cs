/// <summary>
/// A small deterministic random generator with two seeds (Marsaglia's multiply-with-carry): the
/// same seeds give the same draws on every device, so a PvP fight is replayed from the server's
/// seeds.
/// </summary>
public class SimpleRandom
{
	private uint _w = 521288629;
	private uint _z = 362436069;

	/// <summary>
	/// Starts over from the seeds; a zero seed keeps the default one.
	/// </summary>
	public void Init(uint seedA, uint seedB)
	{
		_w = seedA != 0 ? seedA : 521288629;
		_z = seedB != 0 ? seedB : 362436069;
	}

	/// <summary>
	/// The current state, to tell in logs where two replays part.
	/// </summary>
	public string SeedStr
	{
		get { return _w + ":" + _z; }
	}

	private uint GetUint()
	{
		_z = 36969 * (_z & 65535) + (_z >> 16);
		_w = 18000 * (_w & 65535) + (_w >> 16);
		return (_z << 16) + _w;
	}

	/// <summary>
	/// A draw in ]0, 1[.
	/// </summary>
	public double GetUniform()
	{
		return (GetUint() + 1.0) * 2.328306435454494e-10;
	}

	/// <summary>
	/// A draw in [0, max[ (0 when max is 0 or less).
	/// </summary>
	public int GetUniform(int max)
	{
		if (max <= 0)
		{
			return 0;
		}
		int value = (int)(GetUniform() * max);
		return value < max ? value : max - 1;
	}
}
