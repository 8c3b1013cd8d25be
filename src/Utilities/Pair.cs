namespace BelsaLio.Utilities
{
	/// <summary>
	/// Two values kept together; both can be changed after creation.
	/// </summary>
	public class Pair<T1, T2>
	{
		public T1 First { get; set; }
		public T2 Second { get; set; }

		public Pair(T1 first, T2 second)
		{
			this.First = first;
			this.Second = second;
		}
	}
}
