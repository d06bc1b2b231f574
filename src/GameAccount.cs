/*
 * Holds plain data records for sign-in: a game account with its access token and UTC expiry, a
 * stored refresh credential with identity and provider details, and a user error telling the
 * player to link a Microsoft account before playing.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO.Compression;
using Microsoft.Win32;
using System.Net.WebSockets;

namespace ObdeDex {
    public sealed class GameAccount { public string Name, Id, AccessToken, Xuid, ClientId; public DateTime ExpiresUtc; }
    public sealed class LoginSecret { public string ClientId { get; set; } public string RefreshToken { get; set; } public string Name { get; set; } public string Id { get; set; } public MicrosoftIdentity Microsoft { get; set; } public string Provider { get; set; } public string BrokerAccountId { get; set; } }
    public sealed class AccountRequired : UserError { public AccountRequired() : base("Microsoft hesabını sol alttaki hesap düğmesinden bağla; ardından Oyna'ya bas.") { } }
}
