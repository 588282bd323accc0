using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Rsm.Utilities;
using CookComputing.XmlRpc;
using LogService = Melmedex.Rsm.Utilities.LogService;
using Locale = Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Web.XmlRpc {
	public abstract class XmlRpcListener : XmlRpcHttpServerProtocol, IDisposable {

		/// <summary>
		/// Read once per process; it sets both the initial and maximum count of the semaphore, so
		/// it must be at least one.
		/// </summary>
		private static readonly int MaxConcurrentRequests = ApplicationConfiguration.AppSettingsConfiguration.LauncherServiceSettings.Get<int>("XmlRpcMaxConcurrentRequests");

		private bool Secure { get; set; }
		public int Port { get; set; }

		private Task _listenerTask;
		private HttpListener _listener;
		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
		private int _pendingContexts;

		protected abstract string ServiceIdentifier();
		protected abstract string FormatServicePrefix(string machine, int port, bool secure);
		protected abstract void ClearRequests(Uri url, int openContexts);

		public bool IsListening {
			get { return _listener != null && _listener.IsListening; }
		}

		/// <summary>
		/// Starts the XmlRpc listener and switches it to accepting and processing requests
		/// </summary>
		/// <exception cref="InvalidOperationException">Thrown if the listener has already been started</exception>
		public bool Start(int port, bool secure) {
			// A listener can be started only once, even after Stop, because the cancellation
			// source is never renewed.
			if (_listenerTask != null)
				throw new InvalidOperationException(Locale.Message.Format("Already listening"));
			Port = port;
			Secure = secure;

			// start a task that listens for incoming connections
			if (!StartHttpListener(Port))
				return false;
			LogService.Log(LogLevel.Info, "XmlRpc listening on port {0}...", Port);
			// The listener must be running before the loop starts, since the loop calls
			// BeginGetContext on it.
			_listenerTask = Task.Factory.StartNew(ProcessRequests, _cancellationTokenSource.Token);
			return true;
		}

		/// <summary>
		/// Stops the XmlRpc listener from accepting new incoming connection requests
		/// </summary>
		public void Stop() {
			if (_listenerTask == null) {
				LogService.Log(LogLevel.Info, Locale.Message.Format("XmlRpc Listener was not started"));
				return;
			}
			try {
				// request task cancellation and wait for the task to actually cancel
				_cancellationTokenSource.Cancel();
				// Waiting here lets the loop run ClearRequests for the outstanding contexts before
				// the HTTP listener is closed.
				_listenerTask.Wait();

				// stop the HTTP listener (needs to be after the task cancellation so that waiting requests are processed)
				_listener.Stop();
				_listener.Close();
				// Nulling makes IsListening report false after a stop.
				_listener = null; // need to null because it will not be restarted
				Port = 0; // need to reset because it will not be restarted

				LogService.Log(LogLevel.Info, Locale.Message.Format("XmlRpc Listener stopped."));
			} catch (AggregateException exception) {
				// if this is not caused by the task having been cancelled, rethrow
				if (!_listenerTask.IsCanceled) {
					LogService.Log(LogLevel.Error, exception.FullExceptionTrace());
					throw;
				}
			}
		}


		private bool StartHttpListener(int port) {
			try {
				_listener = new HttpListener();
				// The "+" host binds the prefix to all host names on the port.
				var urlPrefix = FormatServicePrefix("+", port, Secure);
				_listener.Prefixes.Add(urlPrefix);
				LogService.Log(LogLevel.Info, "XmlRpc URL: " + urlPrefix);
				_listener.Start();
				return _listener.IsListening;
			} catch (Exception exception) {
				LogService.Log(LogLevel.Error, Locale.SystemMessage.Format("{0} starting XmlRpc listener: {1}", exception.GetType().ToString(), exception.Message));
				return false;
			}
		}

		private void ProcessRequests() {
			LogService.Log(LogLevel.Info, "Processing XmlRpc requests...");
			// Each pending BeginGetContext holds one slot, so at most MaxConcurrentRequests
			// requests are waited on or processed at once.
			// Not disposed: a request still being processed when the loop ends releases its slot afterwards.
			var maxRequests = new Semaphore(MaxConcurrentRequests, MaxConcurrentRequests);
			var requestCount = 0;
			while (true) {
				// Index 0 is a free request slot and index 1 is cancellation; WaitAny returns
				// the lowest signalled index, so free slots are served before stopping.
				var handles = new WaitHandle[] { maxRequests, _cancellationTokenSource.Token.WaitHandle };
				var index = WaitHandle.WaitAny(handles);
				if (index == 1) {
					// One request for each context still pending on the listener (a request being processed holds a
					// slot but no context: a request more would wait for an answer that never comes).
					ClearRequests(new Uri(FormatServicePrefix("localhost", Port, Secure)), Volatile.Read(ref _pendingContexts));
					break; // time to stop processing requests
				}
				// The id travels in the async state but is not read by the callback.
				var nextId = ++requestCount;
				Interlocked.Increment(ref _pendingContexts);
				_listener.BeginGetContext(ProcessRequestCallback, new Tuple<HttpListener, Semaphore, int>(_listener, maxRequests, nextId));
			}
		}

		private void ProcessRequestCallback(IAsyncResult result) {
			Interlocked.Decrement(ref _pendingContexts);
			Semaphore semaphore = null;
			try {
				// The semaphore is taken from the state so the slot is released even when
				// EndGetContext or processing throws.
				var resultParameters = ((Tuple<HttpListener, Semaphore, int>) result.AsyncState);
				var listener = resultParameters.Item1;
				semaphore = resultParameters.Item2;
				var requestContext = listener.EndGetContext(result);
				ProcessRequest(requestContext);
			} catch (Exception exception) {
				LogService.Log(LogLevel.Error, "{0} processing XmlRpc request: {1}", exception.GetType().ToString(), exception.Message);
				LogService.Log(LogLevel.Error, exception.FullExceptionTrace());
				// The exception is logged and not rethrown, since nothing on the thread-pool thread
				// would handle it; the finally still releases the slot.
			} finally {
				// because of the async polling pattern, a semaphore is needed in order to 
				// have the ProcessRequestCallback require the same semaphore as the BeginGetContext.
				if (semaphore != null)
					semaphore.Release();
			}
		}


		private void ProcessRequest(HttpListenerContext requestContext) {
			try {
				var request = new XmlRpcListenerRequest(requestContext.Request);
				var response = new XmlRpcListenerResponse(requestContext.Response);
				HandleHttpRequest(request, response);
				// Closing the output stream sends the response; on failure the status is set
				// instead.
				requestContext.Response.OutputStream.Close();
			} catch (Exception exception) {
				LogService.Log(LogLevel.Error, "{0} generating XmlRpc response: {1}", exception.GetType().ToString(), exception.Message);
				LogService.Log(LogLevel.Error, exception.FullExceptionTrace());
				try {
					requestContext.Response.StatusCode = (int) HttpStatusCode.InternalServerError;
					requestContext.Response.StatusDescription = exception.Message;
				} catch (Exception statusException) {
					LogService.Log(LogLevel.Error, "{0} setting XmlRpc error status: {1}", statusException.GetType().ToString(), statusException.Message);
				} finally {
					requestContext.Response.Close();
				}
			}
		}



		// Dispose handling

		private bool _disposed; // From Dispose(bool disposing)

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			if (!_disposed) {
				if (_listenerTask != null)
					_listenerTask.Dispose();
				if (_listener != null)
					((IDisposable) _listener).Dispose();
				_cancellationTokenSource.Dispose();
			}
			// Dispose does not stop the listener; call Stop first to end the request loop.
			_disposed = true;
		}

	}
}
