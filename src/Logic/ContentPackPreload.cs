using System;
using System.Threading.Tasks;

namespace Overtime.Logic
{
    /// <summary>
    /// Loads the pack in the background once a language is known, and hands
    /// that copy out when it is finished and asked for in the same language.
    /// Otherwise the pack is loaded on the spot.
    /// </summary>
    public sealed class ContentPackPreload
    {
        private readonly Func<string, ContentPack> _load;
        private string _language;
        private Task<ContentPack> _loading;

        public ContentPackPreload(Func<string, ContentPack> load) =>
            _load = load ?? throw new ArgumentNullException(nameof(load));

        /// <summary>
        /// The background load, or a completed task when none has been started.
        /// </summary>
        public Task Loading => _loading ?? Task.CompletedTask;

        public void Start(string language)
        {
            // A later Start replaces the earlier task and language; the earlier load is not
            // cancelled, and its result is simply never handed out.
            _language = language;
            _loading = Task.Run(() => _load(language));
        }

        /// <summary>
        /// The preloaded copy if one is finished for this language, otherwise a
        /// load done now.
        /// </summary>
        public ContentPack Get(string language, out ContentPackOrigin origin)
        {
            var loading = _loading;
            // A load that failed, is still running, gave null or was for another language falls
            // through to a load on the calling thread, so Get never waits on the background task.
            if (loading != null && loading.IsCompletedSuccessfully &&
                loading.Result != null && string.Equals(_language, language, StringComparison.Ordinal))
            {
                origin = ContentPackOrigin.Preloaded;
                return loading.Result;
            }

            origin = ContentPackOrigin.LoadedNow;
            return _load(language);
        }
    }
}
