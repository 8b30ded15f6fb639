namespace Overtime.Logic
{
	/// <summary>A single recorded Scene Toggle invocation: which toggle, plus any arguments it needs.</summary>
	public readonly struct SceneToggleEntry : System.IEquatable<SceneToggleEntry>
	{
		/// <summary>
		/// Private so only the factories build entries; they zero unused arguments, which equality
		/// and hashing compare anyway.
		/// </summary>
		private SceneToggleEntry(byte id, int index, float speed, bool flag)
		{
			this.Id = id;
			this.Index = index;
			this.Speed = speed;
			this.Flag = flag;
		}

		/// <summary>The toggle's stable id (its <see cref="SceneToggle.Id"/>).</summary>
		public byte Id { get; }

		/// <summary>Numeric argument (e.g. Veedom laser pair index, firetruck index). 0 if unused.</summary>
		public int Index { get; }

		/// <summary>Numeric argument for FirePole SetSpeed. 0 if unused.</summary>
		public float Speed { get; }

		/// <summary>Boolean argument (e.g. SetPermaOn). false if unused.</summary>
		public bool Flag { get; }

		/// <summary>Entry for a toggle with no additional argument (GodRay On/Off, Vease Assemble).</summary>
		public static SceneToggleEntry WithoutArguments(byte id) => new SceneToggleEntry(id, index: 0, speed: 0f, flag: false);

		/// <summary>Entry for a toggle driven by an integer index (e.g. Veedom laser pair).</summary>
		public static SceneToggleEntry WithIndex(byte id, int index) => new SceneToggleEntry(id, index, speed: 0f, flag: false);

		/// <summary>Entry for a toggle driven by a boolean flag (e.g. FiretruckSetPermaOn).</summary>
		public static SceneToggleEntry WithFlag(byte id, bool flag) => new SceneToggleEntry(id, index: 0, speed: 0f, flag: flag);

		/// <summary>Entry for a toggle driven by an index and a speed (e.g. FirePoleSetSpeed).</summary>
		public static SceneToggleEntry WithIndexAndSpeed(byte id, int index, float speed) => new SceneToggleEntry(id, index, speed: speed, flag: false);

		/// <summary>
		/// Speed uses Equals rather than ==, so a NaN speed still equals itself and equality stays
		/// consistent with the hash.
		/// </summary>
		public bool Equals(SceneToggleEntry other) => this.Id == other.Id &&
		                                              this.Index == other.Index &&
		                                              this.Speed.Equals(other.Speed) &&
		                                              this.Flag == other.Flag;

		public override bool Equals(object obj) => obj is SceneToggleEntry other && this.Equals(other);

		public override int GetHashCode()
		{
			// Multiplying by 397 overflows quickly; unchecked makes it wrap instead of throwing
			// under checked builds.
			unchecked
			{
				var hash = this.Id.GetHashCode();
				hash = (hash * 397) ^ this.Index;
				// Speed's hash is doubled and the flag fills the low bit, folding both fields into
				// one term.
				hash = (hash * 397) ^ ((this.Speed.GetHashCode() * 2) + (this.Flag ? 1 : 0));
				return hash;
			}
		}

		public override string ToString()
		{
			var toggle = SceneToggleCatalog.Find(this.Id);
			var name = toggle is not null ? toggle.Method : $"toggle {this.Id}";
			// An unknown id leaves Args null, so the default arm prints the name without
			// arguments.
			return toggle?.Args switch
			{
				SceneToggleArgs.Index         => $"{name}({this.Index})",
				SceneToggleArgs.Flag          => $"{name}({this.Flag})",
				SceneToggleArgs.IndexAndSpeed => $"{name}({this.Index}, {this.Speed})",
				_                             => name
			};
		}
	}
}
