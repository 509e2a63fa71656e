// random number maintainer
// make sure random is in a range [0,1]
public class DeterministicRandomGenerator
{
	/// <summary>
	/// Linear congruential state; values stay in [0, M) only for non-negative seeds.
	/// </summary>
	int next;
	int A = 106;
	int C = 1283;
	int M = 6075;

	public DeterministicRandomGenerator(int seed)
	{
		this.next = seed;
	}

	public float RandGen()
	{
		// Seed 0 gives (0*106+1283)%6075 = 1283, so the first value is about 0.211.
		next = (next * A + C) % M;
		// Results lie in [0, 1), never reaching 1, since next is below M.
		return 1.0f * next / M;
	}

	public float RandomRange(float a, float b)
	{
		// make sure a < b
		if (a > b)
		{
			float c = a;
			a = b;
			b = c;
		}

		// Arguments given in either order yield the same range.
		return a + (b - a) * RandGen();
	}
}
