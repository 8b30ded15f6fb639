namespace Overtime.Core;

using System;
using System.Collections.ObjectModel;
using System.Diagnostics.Tracing;
using System.IO;
using Overtime.Logic;

// Every method that gets compiled while the game runs, with where it sits in memory, written to jit-map.txt so that
// a profiler's bare addresses can be given a name. The runtime reports each compiled method through its own event
// source; this listens to its JIT events and writes one line per MethodLoadVerbose, up to a size limit.
internal sealed class JitMap : EventListener {
	public const string FileName = "jit-map.txt";

	// The fields the runtime sends, picked out by name; the position they come in varies with the runtime's version.
	private int _size, _namespace, _name, _flags, _start = -1;

	/// <summary>
	/// One lock guards the writer, the line count and the dirty flag, since the runtime can raise
	/// events from any thread.
	/// </summary>
	private static readonly object Gate = new object();
	private static StreamWriter _writer;
	private static JitMap _listener;
	private static bool _dirty;
	private static long _lines;

	private const string RuntimeSource = "Microsoft-Windows-DotNETRuntime";
	/// <summary>
	/// Only the JIT keyword of the runtime source is turned on, so loader, GC and other events
	/// never reach this listener.
	/// </summary>
	private const EventKeywords JitKeyword = (EventKeywords)0x10L;
	private const int MethodLoadVerbose = 143;
	/// <summary>
	/// Once the file passes 64 MB further lines are dropped; the check runs before each write, so
	/// the file may end up one line over.
	/// </summary>
	private const long MostBytes = 64L * 1024 * 1024;
	public static long Lines => _lines;
	public static string Path { get; private set; }

	public static void Start(string folder) {
		// A second Start while a listener is running does nothing; without a folder there is
		// nowhere to write.
		if (_listener != null || string.IsNullOrEmpty(folder)) return;
		try {
			Path = System.IO.Path.Combine(folder, FileName);
			// The file is shared for reading, writing and deleting so another tool can open or
			// remove it while the game runs.
			_writer = new StreamWriter(new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete));
			_listener = new JitMap();
			Diagnostics.Marker("JIT map on: " + Path);
		} catch (Exception error) {
			// Stop clears whatever was set up before the failure, leaving a later Start free to
			// try again.
			Stop();
			Diagnostics.Marker("JIT map off, could not start: " + error.Message);
		}
	}

	public static void Flush() {
		lock (Gate) {
			// A flush with nothing written since the last one is skipped.
			if (!_dirty || _writer == null) return;
			_dirty = false;
			try {
				_writer.Flush();
			} catch (Exception) {
			}
		}
	}

	public static void Stop() {
		// The listener is taken and cleared first, so a repeated Stop does not dispose it twice.
		var listener = _listener;
		_listener = null;
		try {
			listener?.Dispose(); // disposing a listener turns its sources back off again
		} catch (Exception) {
		}
		lock (Gate) {
			try {
				_writer?.Dispose();
			} catch (Exception) {
			}
			_writer = null;
		}
	}

	protected override void OnEventSourceCreated(EventSource source) {
		if (source.Name == RuntimeSource)
			EnableEvents(source, EventLevel.Verbose, JitKeyword);
	}

	protected override void OnEventWritten(EventWrittenEventArgs data) {
		if (data.EventId != MethodLoadVerbose || data.Payload == null) return;
		try {
			// Field positions are looked up from the first event only and then reused for every
			// later one.
			if (_start < 0) Find(data.PayloadNames);
			ReadOnlyCollection<object> args = data.Payload;
			var line = JitMapLine.Format(
				Convert.ToUInt64(args[_start]),
				Convert.ToUInt32(args[_size]),
				args[_namespace] as string,
				args[_name] as string,
				_flags >= 0 && JitMapLine.IsTierOne(Convert.ToInt32(args[_flags])));
			lock (Gate) {
				if (_writer == null || _writer.BaseStream.Position > MostBytes) return;
				_writer.WriteLine(line);
				_lines++;
				_dirty = true;
			}
		} catch (Exception) {
			// An event whose fields cannot be read or written is skipped.
		}
	}

	private void Find(ReadOnlyCollection<string> names) {
		_size = names.IndexOf("MethodSize");
		_namespace = names.IndexOf("MethodNamespace");
		_name = names.IndexOf("MethodName");
		_flags = names.IndexOf("MethodFlags");
		_start = names.IndexOf("MethodStartAddress");
		// MethodFlags may be absent; the other four fields are needed, and throwing leaves _start
		// negative, so the next event looks again.
		if (_start < 0 || _size < 0 || _namespace < 0 || _name < 0)
			throw new InvalidOperationException("MethodLoadVerbose without the expected fields");
	}
}
