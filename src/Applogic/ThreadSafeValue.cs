namespace Garvotia.SGS.Applogic
{
	/// <summary>
	/// A value shared between threads; every read and write of Value takes the same lock.
	/// </summary>
	public class ThreadSafeValue<T>
	{
		private readonly object value_lock = new object();
		private T value;

		public ThreadSafeValue(T value)
		{
			this.value = value;
		}

		public T Value
		{
			get
			{
				lock (this.value_lock)
				{
					return this.value;
				}
			}
			set
			{
				lock (this.value_lock)
				{
					this.value = value;
				}
			}
		}
	}
}
