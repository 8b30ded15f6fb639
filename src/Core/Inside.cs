namespace Overtime.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Overtime.Logic;

// Puts a marker around every method the mods have patched, so which of them is running can be asked of the game
// instead of guessed, and reports every call on the main thread that runs for SlowMilliseconds or longer.
internal static class Inside {
	public const long SlowMilliseconds = 50;
	/// <summary>
	/// Passed to SlowCalls together with the threshold.
	/// </summary>
	private const long SlowQuietMilliseconds = 30000;

	/// <summary>
	/// The marker id for the method being patched right now, read by Transpiler while Patch runs,
	/// and set back to 0 afterwards.
	/// </summary>
	[ThreadStatic] private static int _wrappingId;
	private static readonly MarkerStack Stack = new MarkerStack();
	private static readonly MarkerNames Names = new MarkerNames();
	private static readonly SlowCalls Slow = new SlowCalls(SlowMilliseconds, SlowQuietMilliseconds, Names.Name);
	private static bool _settled;
	/// <summary>
	/// Every method ever offered, skipped ones included, so each is tried once; WrappedCount
	/// subtracts the skipped.
	/// </summary>
	private static readonly HashSet<MethodBase> Wrapped = new HashSet<MethodBase>();
	private static readonly MethodInfo EnterMethod = AccessTools.Method(typeof(Inside), nameof(Enter));
	private static readonly MethodInfo ExitMethod = AccessTools.Method(typeof(Inside), nameof(Exit));

	private static int _mainThread = -1;
	private static Harmony _harmony;
	private static int _skipped;
	private static long _wrapTicks;

	public static bool On { get; private set; }

	/// <summary>
	/// For example 40 methods offered with 3 skipped gives 37 wrapped.
	/// </summary>
	public static int WrappedCount => Wrapped.Count - _skipped;
	public static int SkippedCount => _skipped;
	/// <summary>
	/// Converts Stopwatch ticks to milliseconds; at a frequency of 10,000,000, 25,000,000 ticks is
	/// 2,500 ms.
	/// </summary>
	public static double WrapMilliseconds => _wrapTicks * 1000.0 / Stopwatch.Frequency;

	public static void Start() {
		_mainThread = Environment.CurrentManagedThreadId;
		_harmony ??= new Harmony("Calsatro.Overtime.Inside");
		On = true;
	}

	public static int Register(string name) {
		return Names.Register(name);
	}

	public static void FrameStart() {
		// The main thread is captured again every frame, so Enter and Exit track whichever thread
		// is running frames.
		_mainThread = Environment.CurrentManagedThreadId;
		// A method that was entered and never left would keep its mark open, so each frame starts from an empty stack.
		if (Stack.Depth != 0) Stack.Reset();
	}

	public static IReadOnlyList<InsideFrame> Now() {
		return Names.Describe(Stack.Snapshot(Environment.TickCount64));
	}

	// Called at the start and the end of every wrapped method; only the main thread is tracked.
	public static void Enter(int id) {
		if (Environment.CurrentManagedThreadId != _mainThread) return;
		Stack.Enter(id, Environment.TickCount64);
	}

	public static void Exit() {
		if (Environment.CurrentManagedThreadId != _mainThread) return;
		var now = Environment.TickCount64;
		var took = Stack.Exit(now, out var id);
		// The id is the one popped off the stack, so the slow report names the method that just
		// returned.
		if (took >= SlowMilliseconds) TellSlow(id, took, now);
	}

	public static IReadOnlyList<string> SlowSummary() {
		return Slow.Summary();
	}

	public static int SlowTotal => Slow.Total;
	public static long SlowWorst => Slow.Worst;

	// Only a call that was actually slow gets here, so the common path stays short.
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static void TellSlow(int id, long took, long now) {
		// Slow calls are settled once, the first time one is reported after the Game scene is
		// active.
		if (!_settled && GameRefs.ActiveSceneName == "Game") {
			_settled = true;
			Slow.Settle();
		}
		var slow = Slow.Note(id, took, now);
		if (slow == null) return;
		if (slow.Loud) Log.For("Watchdog").Warning("slow: " + slow.Text);
		else Log.For("Watchdog").Info("slow: " + slow.Text);
	}

	// Every method a mod declares as a patch, read back off the class so that nothing in the mods has to know about this.
	public static void WrapPatches(Type patchClass, string module) {
		if (!On || patchClass == null) return;
		foreach (var method in PatchMethods(patchClass))
			WrapMethod(method, module);
	}

	public static void WrapMethod(MethodInfo method, string module) {
		// Add both records the method and refuses a second patch of it; wrapping only starts once
		// Start has set On.
		if (!On || method == null || !Wrapped.Add(method)) return;
		var start = Stopwatch.GetTimestamp();
		try {
			if (!CanWrap(method)) {
				_skipped++;
				return;
			}
			_wrappingId = Names.Register(module + ": " + MarkerNames.Short(method.DeclaringType?.FullName, method.Name));
			// Harmony runs the transpiler during Patch, which is why _wrappingId has to be set
			// just before this call.
			_harmony.Patch(method, transpiler: new HarmonyMethod(AccessTools.Method(typeof(Inside), nameof(Transpiler))));
		} catch (Exception error) {
			_skipped++;
			Diagnostics.Marker("could not mark " + method.DeclaringType?.Name + "." + method.Name + ": " + error.Message);
		} finally {
			_wrappingId = 0;
			_wrapTicks += Stopwatch.GetTimestamp() - start;
		}
	}

	// Prefixes, postfixes and finalizers, by name or by attribute; generic definitions are left out.
	private static IEnumerable<MethodInfo> PatchMethods(Type patchClass) {
		foreach (var method in patchClass.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly)) {
			if (method.IsGenericMethodDefinition) continue;
			var patch = method.Name is "Prefix" or "Postfix" or "Finalizer"
				|| method.IsDefined(typeof(HarmonyPrefix), false)
				|| method.IsDefined(typeof(HarmonyPostfix), false)
				|| method.IsDefined(typeof(HarmonyFinalizer), false);
			if (patch) yield return method;
		}
	}

	// A by-ref return, a localloc, a tail call or a jmp cannot sit inside the try block the wrap adds.
	private static bool CanWrap(MethodInfo method) {
		if (method.ReturnType.IsByRef) return false;
		// The method's IL is read before it is patched, so an opcode that cannot go inside a try
		// stops the wrap.
		foreach (var instruction in PatchProcessor.GetOriginalInstructions(method)) {
			if (instruction.opcode == OpCodes.Localloc || instruction.opcode == OpCodes.Tailcall || instruction.opcode == OpCodes.Jmp) return false;
		}
		return true;
	}

	// Enter is called first, then the original body runs inside a try whose finally calls Exit. Every ret becomes a
	// leave to the end, with the result kept in a local, so Exit is reached however the method finishes.
	private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original) {
		var returnType = original is MethodInfo info ? info.ReturnType : typeof(void);
		// A void method needs no local, because its leave carries no value out.
		var result = returnType == typeof(void) ? null : generator.DeclareLocal(returnType);
		var end = generator.DefineLabel();
		// Enter comes before the try, so a method that fails inside Enter never reaches the Exit
		// call.
		yield return new CodeInstruction(OpCodes.Ldc_I4, _wrappingId);
		yield return new CodeInstruction(OpCodes.Call, EnterMethod);
		var first = true;
		foreach (var instruction in instructions) {
			if (first) {
				// The try begins on the original first instruction, so branches that target it
				// still land inside the block.
				instruction.blocks.Insert(0, new ExceptionBlock(ExceptionBlockType.BeginExceptionBlock));
				first = false;
			}
			if (instruction.opcode != OpCodes.Ret) {
				yield return instruction;
				continue;
			}
			var leave = new CodeInstruction(OpCodes.Leave, end);
			if (result != null) {
				var store = new CodeInstruction(OpCodes.Stloc, result);
				// The ret's labels and blocks move to the instruction that takes its place, so
				// branches to the ret still resolve.
				store.labels.AddRange(instruction.labels);
				store.blocks.AddRange(instruction.blocks);
				yield return store;
			} else {
				leave.labels.AddRange(instruction.labels);
				leave.blocks.AddRange(instruction.blocks);
			}
			yield return leave;
		}
		// The exit call runs in the finally block, whatever the original threw.
		var exit = new CodeInstruction(OpCodes.Call, ExitMethod);
		// Exit's call begins the finally and also closes it, making the finally a single call.
		exit.blocks.Add(new ExceptionBlock(ExceptionBlockType.BeginFinallyBlock));
		exit.blocks.Add(new ExceptionBlock(ExceptionBlockType.EndExceptionBlock));
		yield return exit;
		// The leave target sits after the finally; the result is loaded again there, just before
		// the single ret.
		var ret = new CodeInstruction(OpCodes.Nop);
		ret.labels.Add(end);
		yield return ret;
		if (result != null) yield return new CodeInstruction(OpCodes.Ldloc, result);
		yield return new CodeInstruction(OpCodes.Ret);
	}
}
