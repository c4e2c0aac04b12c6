using System;
using System.Threading;

namespace RaltaBex.Utility
{
	/// <summary>
	/// Holds at most one named mutex for the life of the process.
	/// </summary>
	internal static class EEMutex
	{
		private static Mutex _mutex = null;

		internal static void Release()
		{
			if (_mutex == null)
				return;

			// Only the thread that took the mutex can give it up; on any other thread, such as the
			// finalizer's at exit, ReleaseMutex throws and closing the handle is all that is left.
			try
			{
				_mutex.ReleaseMutex();
			}
			catch (ApplicationException)
			{
			}
			_mutex.Dispose();
			_mutex = null;
		}

		// Check mutex and return false if one already exists
		internal static bool CheckSingleInstance(string mutexName)
		{
			Mutex loMutex = new Mutex(false, mutexName);
			// The instance is kept in _mutex after a successful check; that reference is what
			// keeps it from being collected.
			GC.KeepAlive(loMutex);
			bool loResult = false;
			try
			{
				loResult = loMutex.WaitOne(0, false);
			}
			catch (AbandonedMutexException)
			{
				// An abandoned mutex is handed to this thread on the wait, so it is released and
				// waited for again.
				loMutex.ReleaseMutex();
				loResult = loMutex.WaitOne(0, false);
			}

			if (!loResult)
			{
				loMutex.Dispose();
				return false;
			}

			// A mutex held from an earlier check is disposed before the new one is stored.
			Release();
			_mutex = loMutex;
			return true;
		}
	}
}
