/*
 * Stand-in for Windows' account broker (tests only): an interactive acquire signs in the network's
 * one player, a silent acquire for a known account gives a fresh grant and for an unknown one
 * throws AccountRequired, and RemoveAsync forgets the account. Its access tokens are issued by, and
 * its ID tokens signed with the key of, the StandInNetwork it is given. A test may set ProviderError
 * to a provider code, which every acquire then turns into AccountSetup.ProviderError as Broker does.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeDex {
public sealed class StandInBroker : IMicrosoftBroker {
    readonly StandInNetwork network;
    readonly HashSet<string> accounts = new HashSet<string>();
    public IntPtr LastWindow;
    public string ProviderError;
    public StandInBroker(StandInNetwork network) { this.network = network; }
    public bool Knows(string accountId) { lock (accounts) return accounts.Contains(accountId); }
    public Task<BrokerGrant> AcquireAsync(string clientId, string accountId, bool interactive, IntPtr window, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        if (ProviderError != null) throw AccountSetup.ProviderError(ProviderError, clientId);
        const string id = "stand-in-account";
        lock (accounts) {
            if (interactive) { LastWindow = window; accounts.Add(id); }
            else if (accountId != id || !accounts.Contains(id)) throw new AccountRequired();
        }
        return Task.FromResult(new BrokerGrant { AccessToken = network.Issue(network.Player.Subject), IdToken = network.IdToken(clientId), AccountId = id, Username = network.Player.Email });
    }
    public Task RemoveAsync(string clientId, string accountId) { lock (accounts) accounts.Remove(accountId); return Task.FromResult(0); }
}
}
