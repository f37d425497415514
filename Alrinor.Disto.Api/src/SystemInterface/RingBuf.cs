using System;
using System.Threading;
using Alrinor.Disto.Api.Logging;

namespace Alrinor.Disto.Api.SystemInterface
{
	/// <summary>
	/// Thread-safe producer-consumer buffer for large data.
	/// </summary>
	internal class RingBuf<T>
	{
		#region Private attributes
		/// <summary>
		/// m_Empty counts free slots and m_Filled counts stored items. m_Mutex guards the indices
		/// and the array.
		/// </summary>
		private Mutex m_Mutex;
		private Semaphore m_Empty;
		private Semaphore m_Filled;
		private int m_WriteTimeout;

		/// <summary>
		/// m_i is the next slot to write and m_j the next slot to read. Both wrap modulo m_Size.
		/// </summary>
		private int m_i;
		private int m_j;
		private T[] m_Buffer;
		private int m_Size;
		#endregion

		#region Constructor
		public RingBuf(int buffer_size, int write_timeout)
		{
			m_i = 0;
			m_j = 0;
			m_Size = buffer_size;
			m_WriteTimeout = write_timeout;

			m_Empty = new Semaphore(buffer_size, buffer_size);
			m_Filled = new Semaphore(0, buffer_size);
			m_Mutex = new Mutex();

			m_Buffer = new T[m_Size];
		}
		#endregion

		#region Public Methods
		public T Get()
		{
			// Does not block: an empty buffer throws ExceptionEmptyImageBuffer at once.
			if (!m_Filled.WaitOne(0))
				throw new ExceptionEmptyImageBuffer();

			m_Mutex.WaitOne();  // acquire mutex

			T _res = m_Buffer[m_j++];
			m_j %= m_Size;

			m_Mutex.ReleaseMutex(); // release mutex

			m_Empty.Release();
			return _res;
		}

		public void Put(T data)
		{
			// With no free slot after m_WriteTimeout, slot m_i is written without advancing or
			// signalling. When the buffer is full m_i equals m_j, so the item Get would return
			// next is replaced.
			if (m_Empty.WaitOne(m_WriteTimeout))
			{
				m_Mutex.WaitOne();  // acquire mutex

				m_Buffer[m_i++] = data;
				m_i %= m_Size;

				m_Mutex.ReleaseMutex(); // release mutex

				m_Filled.Release();
			}
			else
			{
				// just overwrite last entry
				m_Mutex.WaitOne();  // acquire mutex

				m_Buffer[m_i] = data;

				m_Mutex.ReleaseMutex(); // release mutex
			}
		}

		public T NextWritable()
		{
			m_Mutex.WaitOne();  // acquire mutex
			T _res = m_Buffer[m_i];
			m_Mutex.ReleaseMutex(); // release mutex

			return _res;
		}

		public T this[int index]
		{
			get
			{
				m_Mutex.WaitOne();  // acquire mutex
				if ((index < 0) || (index >= m_Size))
				{
					m_Mutex.ReleaseMutex(); // release mutex
					throw new IndexOutOfRangeException();
				}

				// The index counts from the write position. With m_Size 4 and m_i 3, index 2 reads
				// slot 1.
				int _i = (m_i + index) % m_Size;
				T _res = m_Buffer[_i];
				m_Mutex.ReleaseMutex(); // release mutex
				return _res;
			}
			set
			{
				m_Mutex.WaitOne();  // acquire mutex
				// Counts from the write position, as the getter does.
				m_Buffer[(m_i + index) % m_Size] = value;
				m_Mutex.ReleaseMutex(); // release mutex
			}
		}
		#endregion
	}
}
