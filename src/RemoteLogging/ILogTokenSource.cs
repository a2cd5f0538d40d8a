using System;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Supplies the bearer token for the next batch. Keeping token provenance here means
    /// acquisition stays entirely inside the caller's existing authentication stack.
    /// </summary>
    public interface ILogTokenSource
    {
        /// <summary>
        /// Returns the nonempty token for the next batch, or <c>null</c> to defer: the
        /// batch stays queued and this is asked again on the next dispatch.
        ///
        /// Should rarely happen - maybe at startup.
        /// </summary>
        /// <param name="forceRefresh">
        /// True after the service answered 401, meaning the previous token was rejected
        /// and its cached copy must be treated as stale.
        /// </param>
        string GetToken(bool forceRefresh);
    }

    /// <summary>Adapts a delegate to <see cref="ILogTokenSource"/>.</summary>
    public sealed class DelegateLogTokenSource : ILogTokenSource
    {
        private readonly Func<bool, string> _getToken;

        public DelegateLogTokenSource(Func<bool, string> getToken)
        {
            // Checked at construction, so a missing delegate fails here and not at the first
            // dispatch.
            _getToken = getToken ?? throw new ArgumentNullException(nameof(getToken));
        }

        public string GetToken(bool forceRefresh) => _getToken(forceRefresh);
    }
}
