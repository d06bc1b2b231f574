/*
 * Declares asynchronous service contracts; every call that can wait takes a CancellationToken
 * except RemoveAsync, and only IAccountSession exposes state, through Account and Identity.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObdeDex
{
    public interface IFileSource
    {
        Task<string> ResolveAsync(PackFile file, CancellationToken token);
    }

    public interface IGamePreparer
    {
        Task<PreparedGame> PrepareAsync(Settings settings, PackManifest pack, System.Action<string, double> progress, CancellationToken token);
    }

    public interface IMicrosoftBroker
    {
        /// <summary>
        /// The window handle travels alongside the interactive flag, so an implementation has a
        /// parent window to use for any prompt.
        /// </summary>
        Task<BrokerGrant> AcquireAsync(string clientId, string accountId, bool interactive, System.IntPtr window, CancellationToken token);
        /// <summary>
        /// With no token parameter, a removal cannot be cancelled through this contract.
        /// </summary>
        Task RemoveAsync(string clientId, string accountId);
    }

    public interface IAccountSession
    {
        GameAccount Account { get; }
        MicrosoftIdentity Identity { get; }
        Task<GameAccount> SignInAsync(CancellationToken token);
        Task<GameAccount> EnsureAsync(CancellationToken token);
        void SignOut();
    }
}
