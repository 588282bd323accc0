using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Utilities;

namespace Melmedex.Rsm.Utilities
{
	/// <summary>
	/// A utility lock around a directory to protect it from simulataneous access.
	/// </summary>
	[AutoLoad(typeof(LogService))]
	public class DirectoryLocker : IDisposable
	{
		const string DirectoryMutexName = "DirectoryLocker";
		readonly static object DictionaryLocker           = new object();
		/// <summary>
		/// One lock object per full path, shared by the threads of this process. Entries are never
		/// removed here, so the map grows with every distinct directory locked.
		/// </summary>
		readonly static Dictionary<string, object> DirectoryLockObjects = new Dictionary<string, object>();

		readonly string _description;
		readonly string _directory;

		bool              _hasLock            = false;
		FileBasedMutex    _directoryMutex     = null;
		bool              _disposed           = false;

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="directoryName"></param>
		public DirectoryLocker(String directoryName) : this(directoryName, true)
		{ }

		/// <summary>
		/// Constructor that determines whether or not to lock
		/// </summary>
		/// <param name="directoryName">Name of the directory.</param>
		/// <param name="doLock">indicates whether or not to lock.</param>
		public DirectoryLocker(String directoryName, bool doLock) : this(directoryName, doLock, "notProvided")
		{ }

		/// <summary>
		/// Constructor that takes a description about the lock for debugging purposes.
		/// </summary>
		/// <param name="directoryName">Name of the directory.</param>
		/// <param name="description">The description associated with this instance, for debugging purposes.</param>
		public DirectoryLocker(String directoryName, string description) : this(directoryName, true, description)
		{ }

		/// <summary>
		/// Constructor that determines whether or not to lock, and take a description about the lock.
		/// </summary>
		/// <param name="directoryName">Name of the directory.</param>
		/// <param name="doLock">indicates whether or not to lock.</param>
		/// <param name="description">The description associated with this instance, for debugging purposes.</param>
		public DirectoryLocker(String directoryName, bool doLock, string description)
		{
			_description = description;
			_directory = Path.GetFullPath(directoryName);
			if (!doLock)
			{
				// Without doLock, neither lock is taken and no mutex exists, so Dispose only marks
				// the instance disposed.
				return;
			}

			// Make or obtain another lock object based on provided directory name. Note that two locks can have
			// the same actual directory, so we convert that to full path name before using as a lock object.
			object directoryLockObject;
			lock (DictionaryLocker)
			{
				if (!DirectoryLockObjects.ContainsKey(_directory))
				{
					DirectoryLockObjects.AddWithErrorMessages(_directory, new object());
				}
				directoryLockObject = DirectoryLockObjects[_directory];
			}

			// Lock on that object directly via Monitor.Enter. We lock on object rather than the string because object is
			// faster to evaluate equality.
			while (!_hasLock)
			{
				// The in-process monitor is taken before the cross-process mutex, so only one
				// thread per process waits on the file mutex. A monitor belongs to its thread:
				// Dispose must run on the constructing thread or Monitor.Exit throws.
				Monitor.Enter(directoryLockObject, ref _hasLock);

				// Log the exceptional case where the directory lock object has thrown an exception. 
				if (!_hasLock)
				{
					LogService.Warn("Directory lock object for {0} has thrown an exception.", _directory);
				}
			}
			// Originally we had intended to use a Semaphore here but we are seeing some inconsistencies on how Windows handles globally named semaphores
			// with restricted user access. Additionally, there are some inconsistencies on how the grant is made and whether the semaphore provides some
			// extra access resulting in multiple threads being granted access when there should only be one. We have also found numerous race conditions
			// with the semaphore that are difficult to reproduce because they involved multiple processes with multiple threads all running clean up
			// methods.  So we are switching to a File Based Mutex as these prove to be much more deterministic.
			bool sharedFileCreated;
			try
			{
				_directoryMutex = new FileBasedMutex(true, DirectoryMutexName, _directory, out sharedFileCreated);
				// Creating the shared file already grants the lock. Otherwise the wait is retried
				// every 2 seconds with no overall timeout, so the constructor can block indefinitely.
				bool hasLock = sharedFileCreated;
				while (!hasLock)
				{
					hasLock = _directoryMutex.WaitOne(2000);
					if (!hasLock)
					{
						LogService.Debug("Waiting on '{0}' DirectoryMutex..... {1}.", description, directoryName);
					}
				}
			}
			catch
			{
				if (_directoryMutex != null)
				{
					_directoryMutex.Dispose();
					_directoryMutex = null;
				}
				Monitor.Exit(directoryLockObject);
				_hasLock = false;
				throw;
			}
		}

		/// <summary>
		/// Releases the directory lock.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the directory mutex and the in-process lock; when disposing, the mutex itself is disposed as well.
		/// </summary>
		/// <param name="disposing">(<c>true</c> if disposing).</param>
		public void Dispose(bool disposing)
		{
			if (_disposed)
				return;
			if (_directoryMutex != null)
			{
				// The file mutex is released first and the monitor last, the reverse of the order
				// in which they were taken.
				_directoryMutex.ReleaseMutex();
				
				// If we acquired a _lock for objects (in addition to the _directoryMutex), release it for other thread (and process) use
				if (_hasLock)
				{
					object directoryLockObject;
					lock (DictionaryLocker)
					{
						directoryLockObject = DirectoryLockObjects[_directory];
					}
					Monitor.Exit(directoryLockObject);
					_hasLock = false; 
				}

				// With disposing false, the mutex is released but not disposed. The instance is
				// still marked disposed, so a later Dispose() will not dispose it.
				if (disposing)
				{
					// Dispose the mutex so that is will know if any other processes are interested
					_directoryMutex.Dispose();
					_directoryMutex = null;
				}
			}
			_disposed = true;
		}
	}
}
