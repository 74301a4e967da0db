using System.Threading.Tasks;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace CaldaDex.Services.DeepLink;

/// <summary>
/// Manages single-instance enforcement and deeplink passing between instances
/// </summary>
public static class SingleInstanceManager
{
	private const string MutexName = "CaldaDex_SingleInstance_Mutex";
	private const string PipeName = "CaldaDex_SingleInstance_Pipe";

	private static Mutex? _mutex;
	private static CancellationTokenSource? _pipeCts;
	private static Task? _pipeListenerTask;

	// Queue for deeplinks that arrive before the app is ready
	private static readonly List<string> _queuedDeepLinks = new();
	private static readonly object _queueLock = new();

	/// <summary>
	/// Event raised when a deeplink is received from another instance
	/// </summary>
	public static event Action<string>? DeepLinkReceived;

	/// <summary>
	/// Try to acquire the single-instance lock.
	/// Returns true if this is the first instance (should continue).
	/// Returns false if another instance exists (should exit).
	/// </summary>
	public static bool TryAcquireLock(string[] args)
	{
		// initiallyOwned is true, so the first instance owns the mutex from here until
		// ReleaseLock; createdNew tells the two cases apart because a second process opens the
		// same named mutex without getting ownership.
		_mutex = new Mutex(true, MutexName, out bool createdNew);

		if (createdNew)
		{
			// First instance - start listening for other instances
			StartPipeListener();
			return true;
		}
		else
		{
			// Another instance exists - send deeplink to it and exit
			string? deepLink = FindDeepLinkArg(args);
			// With no link argument the literal "activate" is sent, so the running instance gets
			// that text as an ordinary message through DeepLinkReceived or the queue.
			if (!string.IsNullOrEmpty(deepLink))
			{
				SendDeepLinkToExistingInstance(deepLink);
			}
			else
			{
				// No deeplink, just activate the existing window
				SendDeepLinkToExistingInstance("activate");
			}

			// Release our mutex handle (don't try to release ownership we don't have)
			_mutex.Dispose();
			// Nulling the field makes a later ReleaseLock skip this handle, which this process
			// never owned.
			_mutex = null;
			return false;
		}
	}

	/// <summary>
	/// Find an brilevo:// deeplink in the command line arguments
	/// </summary>
	public static string? FindDeepLinkArg(string[] args)
	{
		foreach (string arg in args)
		{
			if (arg.StartsWith("brilevo://", StringComparison.OrdinalIgnoreCase))
			{
				return arg;
			}
		}
		return null;
	}

	/// <summary>
	/// Get any deeplinks that were queued while the app was starting
	/// </summary>
	public static List<string> GetQueuedDeepLinks()
	{
		lock (_queueLock)
		{
			// The copy and the Clear share one lock, so a link queued by the listener thread lands
			// either in the returned list or in the queue, never in both and never lost.
			var links = new List<string>(_queuedDeepLinks);
			_queuedDeepLinks.Clear();
			return links;
		}
	}

	/// <summary>
	/// Release the single-instance lock (call on app exit)
	/// </summary>
	public static void ReleaseLock()
	{
		try
		{
			_pipeCts?.Cancel();
			// The wait is capped at two seconds so shutdown can't hang on the listener; a timeout
			// is not reported and cleanup carries on.
			_pipeListenerTask?.Wait(TimeSpan.FromSeconds(2));
			_pipeCts?.Dispose();
			_pipeCts = null;
			_pipeListenerTask = null;

			if (_mutex != null)
			{
				try
				{
					// ReleaseMutex throws ApplicationException when the calling thread doesn't own
					// the mutex, for example when the lock was taken on another thread.
					_mutex.ReleaseMutex();
				}
				catch (ApplicationException)
				{
					// Not owned by the calling thread
				}
				_mutex.Dispose();
				_mutex = null;
			}
		}
		catch
		{
			// Ignore errors during cleanup
		}
	}

	/// <summary>
	/// Start listening for messages from other instances
	/// </summary>
	private static void StartPipeListener()
	{
		_pipeCts = new CancellationTokenSource();
		_pipeListenerTask = Task.Run(() => PipeListenerLoop(_pipeCts.Token));
	}

	/// <summary>
	/// Main loop for receiving messages from other instances
	/// </summary>
	private static async Task PipeListenerLoop(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				// A new server stream is made each pass because it serves one client and is
				// disposed at the end of the iteration, and maxNumberOfServerInstances of 1 allows
				// just one at a time.
				using var pipeServer = new NamedPipeServerStream(
					PipeName,
					PipeDirection.In,
					1, // Only one connection at a time
					PipeTransmissionMode.Byte,
					PipeOptions.Asynchronous);

				await pipeServer.WaitForConnectionAsync(cancellationToken);

				if (cancellationToken.IsCancellationRequested)
					break;

				using var reader = new StreamReader(pipeServer);
				// Only the first line is read; the sender writes a single line per connection, so
				// anything after it is discarded.
				string? message = await reader.ReadLineAsync(cancellationToken);

				if (!string.IsNullOrEmpty(message))
				{
					HandleIncomingMessage(message);
				}
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch (IOException)
			{
				// Pipe closed, continue listening
			}
			catch (Exception ex)
			{
				Console.WriteLine($"Pipe listener error: {ex.Message}");
				// The delay takes the token, so a cancel during back-off throws
				// OperationCanceledException out of the loop rather than into the catch above.
				await Task.Delay(1000, cancellationToken); // Back off on errors
			}
		}
	}

	/// <summary>
	/// Handle a message received from another instance
	/// </summary>
	private static void HandleIncomingMessage(string message)
	{
		Console.WriteLine($"Received from another instance: {message}");

		// Messages are queued until DeepLinkReceived has a handler, and GetQueuedDeepLinks must be
		// called after subscribing to drain them. A message that arrives between the subscribe and
		// the drain goes straight to the handler, so it can be handled before older queued links.
		if (DeepLinkReceived != null)
		{
			// App is ready to handle it
			Task.Run(() => DeepLinkReceived?.Invoke(message));
		}
		else
		{
			// Queue it for later
			lock (_queueLock)
			{
				_queuedDeepLinks.Add(message);
			}
		}
	}

	/// <summary>
	/// Send a deeplink message to the existing instance via named pipe
	/// </summary>
	private static void SendDeepLinkToExistingInstance(string deepLink)
	{
		try
		{
			using var pipeClient = new NamedPipeClientStream(
				".", // Local machine
				PipeName,
				PipeDirection.Out,
				PipeOptions.None);

			// The two-second timeout keeps a second copy from hanging when the first is still
			// starting and hasn't opened the pipe yet; the link is then lost, only logged.
			pipeClient.Connect(timeout: 2000);

			using var writer = new StreamWriter(pipeClient) { AutoFlush = true };
			writer.WriteLine(deepLink);

			Console.WriteLine($"Sent deeplink to existing instance: {deepLink}");
		}
		catch (TimeoutException)
		{
			Console.WriteLine("Timeout connecting to existing instance");
		}
		catch (Exception ex)
		{
			Console.WriteLine($"Failed to send deeplink to existing instance: {ex.Message}");
		}
	}
}
