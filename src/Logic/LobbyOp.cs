/*
 * An immutable value describing one lobby change: setting the lobby type, setting joinability, or
 * setting one key/value data entry. Each factory fills only the fields its kind uses and leaves
 * the rest at zero, false or null, so equality and hashing, which look at every field, treat two
 * operations of the same kind and arguments as equal.
 */
namespace Overtime.Logic
{
    public readonly struct LobbyOp : System.IEquatable<LobbyOp>
    {
        /// <summary>
        /// Private, so values are built only through the three factories below.
        /// </summary>
        private LobbyOp(LobbyOpKind kind, int lobbyType, bool joinable, string key, string value)
        {
            this.Kind = kind;
            this.LobbyType = lobbyType;
            this.Joinable = joinable;
            this.Key = key;
            this.Value = value;
        }

        public LobbyOpKind Kind { get; }
        public int LobbyType { get; }
        public bool Joinable { get; }
        public string Key { get; }
        public string Value { get; }

        public static LobbyOp Type(int lobbyType) =>
            new(LobbyOpKind.SetLobbyType, lobbyType, false, null, null);

        public static LobbyOp Joinability(bool joinable) =>
            new(LobbyOpKind.SetLobbyJoinable, 0, joinable, null, null);

        public static LobbyOp Data(string key, string value) =>
            new(LobbyOpKind.SetLobbyData, 0, false, key, value);

        /// <summary>
        /// Key and Value are compared by string content, not reference.
        /// </summary>
        public bool Equals(LobbyOp other) =>
            this.Kind == other.Kind &&
            this.LobbyType == other.LobbyType &&
            this.Joinable == other.Joinable &&
            this.Key == other.Key &&
            this.Value == other.Value;

        public override bool Equals(object obj) =>
            obj is LobbyOp op && this.Equals(op);

        /// <summary>
        /// Fields are folded in with multiply-by-397 and XOR; a null Key or Value contributes 0.
        /// </summary>
        public override int GetHashCode() =>
            (((((int)this.Kind * 397) ^ this.LobbyType) * 397 ^ (this.Joinable ? 1 : 0)) * 397 ^
            (this.Key?.GetHashCode() ?? 0)) * 397 ^ (this.Value?.GetHashCode() ?? 0);

        /// <summary>
        /// Any kind other than the two named ones prints as SetLobbyData.
        /// </summary>
        public override string ToString() => this.Kind switch
        {
            LobbyOpKind.SetLobbyType => $"SetLobbyType({this.LobbyType})",
            LobbyOpKind.SetLobbyJoinable => $"SetLobbyJoinable({(this.Joinable ? "true" : "false")})",
            _ => $"SetLobbyData({this.Key}, {this.Value})"
        };
    }
}
