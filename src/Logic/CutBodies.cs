/*
 * Lists a fixed set of named bodies, each with a pair of 64-bit ids, and caches whatever a
 * caller-supplied loader returns for each name. Resolve walks every body on each call, reloading
 * names that are absent or that the optional liveness check rejects, and returns the cache
 * dictionary itself.
 */
using System.Collections.Generic;

namespace Overtime.Logic {
    public sealed class CutBody {
        public CutBody(string name, ulong guid0, ulong guid1) {
            Name = name;
            // The cast keeps all 64 bits. In the default unchecked context a value above
            // long.MaxValue, such as the first id below, comes out negative.
            Guid0 = (long)guid0;
            Guid1 = (long)guid1;
        }

        public string Name { get; }

        public long Guid0 { get; }
        public long Guid1 { get; }

        public override string ToString() {
            return Name;
        }
    }

    public static class CutBodies {
        public static readonly IReadOnlyList<CutBody> All = new CutBody[] {
            new CutBody("Doug Kramer", 10722283202956573810UL, 8568145293194301018UL),
            new CutBody("Aaliyah Johnson 1", 7249802125212887727UL, 1768670127230482553UL),
            new CutBody("Marjorie Cole 2", 17636849594716883408UL, 1730244106239090075UL),
            new CutBody("Diana Volkov 2", 17582744999146931620UL, 9036159801894220696UL),
            new CutBody("Karen Whitfield Doppel", 2641058598417248914UL, 6020815929244132187UL),
            new CutBody("Dimitri Markou 1", 1456853363801300287UL, 9000513230893896635UL),
        };
    }

    public sealed class CutBodyLookup<T> where T : class {
        private readonly System.Func<CutBody, T> _load;
        private readonly System.Func<T, bool> _stillThere;
        private readonly Dictionary<string, T> _found = new Dictionary<string, T>(System.StringComparer.Ordinal);

        public CutBodyLookup(System.Func<CutBody, T> load, System.Func<T, bool> stillThere = null) {
            _load = load;
            _stillThere = stillThere;
        }

        // A miss is retried, not cached.
        public IReadOnlyDictionary<string, T> Resolve(List<string> missing) {
            foreach (CutBody body in CutBodies.All) {
                T found;
                // An entry is fetched again when it was never cached or when stillThere now
                // rejects it. The stale entry is removed first, so a failed reload leaves no
                // entry. The name is then appended to missing, which is never cleared here.
                if (!_found.TryGetValue(body.Name, out found) || (_stillThere != null && !_stillThere(found))) {
                    _found.Remove(body.Name);
                    T loaded = _load(body);
                    if (loaded == null || (_stillThere != null && !_stillThere(loaded))) { if (missing != null) missing.Add(body.Name); }
                    else _found[body.Name] = loaded;
                }
            }

            return _found;
        }
    }
}
