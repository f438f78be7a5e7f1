using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace FastShare;

/// A rolling log for the things that can go wrong silently: the startup item, the port mapping,
/// the firewall call and crashes.
///
/// <para>The catch block around each of those is what keeps the app going, so it has to write
/// the <em>reason</em> somewhere. The log lives in the same folder as the settings and is moved
/// aside to <c>.old</c> once it grows past its size limit.</para>
///
/// <para>Debug mode puts the same output on the console as well, and into a second file beside
/// the executable. The app has no console of its own, so one is allocated the first time Debug is
/// turned on.</para>
///
/// <para><see cref="Written"/> fires for every line. It is never called with the file lock held,
/// so a listener is free to block or to read the file.</para>
public static class Diagnostics
{
	/// <summary>
	/// 2 * 1024 * 1024 = 2,097,152 bytes. The size is checked before each append, so the live file
	/// can pass this by one line before it is rotated.
	/// </summary>
	const long MaxBytes = 2 * 1024 * 1024;
	/// <summary>
	/// This is true only for a console this process allocated, so FreeConsole is called only on one
	/// it created.
	/// </summary>
	static bool _consoleOpen;

	public enum PortState
	{
		Unknown,

		/// The connection was accepted.
		Open,

		/// The connection failed at the socket level — refused, or no route to the host.
		Closed
	}

	public static string FilePath => Path.Combine(AppConfig.Dir, "log.txt");

	public static string DebugFilePath => Path.Combine(
		Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory,
		"fastshare-debug.log");

	public static bool Verbose { get; private set; }

	public static void SetVerbose(bool on)
	{
		// Repeat calls would otherwise log duplicate on/off lines.
		if(on == Verbose) return;

		Verbose = on;

		try
		{
			if(on)
			{
				// A windowed process has no standard handles, so a console is allocated only
				// when debug mode is asked for, and released again when it is turned off.
				if(!_consoleOpen && AllocConsole())
				{
					_consoleOpen = true;

					// Console.Out is rebound to the new console's output, with AutoFlush so each
					// line shows at once.
					Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
					Console.Title = "FastShare — debug";
				}

				// Verbose is already true here, so this line also reaches the console and the
				// debug file.
				Log("debug", "debug mode on — also logging to " + DebugFilePath);
			}
			else
			{
				// Verbose is already false, so this line goes only to the main log.
				Log("debug", "debug mode off");

				if(_consoleOpen && FreeConsole()) _consoleOpen = false;
			}
		}
		catch(Exception ex)
		{
			Log("debug", "could not attach a console", ex);
		}
	}

	public static event Action<string>? Written;

	/// Never throws.
	public static void Log(string category, string message, Exception? error = null)
	{
		try
		{
			StringBuilder sb = new StringBuilder()
				.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
				.Append("  [").Append(category).Append("]  ").Append(message);

			if(error is not null)
			{
				// An AggregateException is unwrapped so the line names the underlying failure
				// rather than the wrapper.
				Exception inner = error is AggregateException agg ? agg.GetBaseException() : error;

				sb.Append("  || ").Append(inner.GetType().Name).Append(": ").Append(inner.Message);

				// A crash with a message and no stack is a dead end for anybody reading the
				// file afterwards.
				if(category == "crash" && error.StackTrace is not null)
					sb.AppendLine().Append(error);
			}

			// Listeners and files all receive the same complete line, terminator included.
			string line = sb.AppendLine().ToString();

			// Outside the lock: a listener may read the same file.
			try { Written?.Invoke(line); } catch { }

			// Rotation and append run as one step, so two threads cannot both move the file or
			// write into the one being moved.
			lock(Gate)
			{
				// The folder is recreated on every write in case it was removed while the app
				// runs.
				Directory.CreateDirectory(AppConfig.Dir);

				// Only one old generation is kept: each rotation overwrites the previous .old.
				// Before the first write there is no file to measure.
				try { if(new FileInfo(FilePath).Length > MaxBytes) File.Move(FilePath, FilePath + ".old", true); }
				catch(FileNotFoundException) { }

				File.AppendAllText(FilePath, line);

				// Without verbose logging there is no console to write to.
				if(!Verbose) return;

				// Once the console has been freed, a write to it may fail. That must not stop the
				// debug file.
				try { Console.Write(line); } catch { }

				// Verbose logging is asked for by somebody who expects a file they can send.
				try { File.AppendAllText(DebugFilePath, line); }
				catch { }
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Whether a TCP connection to the shared address and port succeeds.
	/// </summary>
	/// <remarks>
	/// Never throws. A timeout or an unexpected failure reads as <see cref="PortState.Unknown"/>;
	/// only a socket error reads as <see cref="PortState.Closed"/>.
	/// </remarks>
	public static async Task<PortState> CheckPortAsync(
		string publicHost,
		int port,
		CancellationToken ct = default
	)
	{
		// A blank host is reported as Unknown without a probe and without a log line.
		if(string.IsNullOrWhiteSpace(publicHost))
			return PortState.Unknown;

		try
		{
			// Bounded, so a probe that gets no answer gives up instead of hanging.
			using TcpClient client = new TcpClient();
			using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// This covers only the connect. A caller's cancellation still wins through the linked
			// token.
			timeout.CancelAfter(TimeSpan.FromSeconds(5));

			await client.ConnectAsync(publicHost, port, timeout.Token);

			Log("port", $"{publicHost}:{port} reachable");

			return PortState.Open;
		}
		catch(OperationCanceledException)
		{
			// Timed out, or cancelled by the caller: either way there is no answer to give.
			Log("port", $"{publicHost}:{port} timed out");

			return PortState.Unknown;
		}
		catch(SocketException ex)
		{
			Log("port", $"{publicHost}:{port} refused ({ex.SocketErrorCode})");

			return PortState.Closed;
		}
		catch(Exception ex)
		{
			// Unexpected, so it is recorded with the exception.
			Log("port", $"{publicHost}:{port} check failed", ex);

			return PortState.Unknown;
		}
	}

	[DllImport("kernel32.dll")]
	static extern bool AllocConsole();

	[DllImport("kernel32.dll")]
	static extern bool FreeConsole();

	/// <summary>
	/// Used only by Log, to serialise rotation and appends.
	/// </summary>
	static readonly Lock Gate = new Lock();
}
