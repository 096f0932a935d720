/*
 * Pairs with PCs, saves them in the store and sends them commands. Both pairing paths build a
 * KnownPc from the PC's answer and the address that was used, then upsert it. The generic
 * SendAsync retries once after an unreachable error: RelocateAsync runs a short discovery, merges
 * the result through UpdateFromDiscovery and reads the updated record back from the store.
 */
namespace BraleRa.Core;

public sealed class RemoteControl
{
    private readonly BraleRaClient _client;
    /// <summary>
    /// Caps the merged wake-address list. Announced addresses come first in the merge, so they are
    /// the ones kept when Take cuts the list.
    /// </summary>
    private const int MaxMacs = 6;

    public RemoteControl(KnownPcStore store, BraleRaClient client)
    {
        _client = client;
        Store = store;
    }

    public KnownPcStore Store { get; }

    public async Task<KnownPc> PairAsync(
        string address,
        int port,
        string clientName,
        string code,
        CancellationToken cancellationToken = default)
    {
        var response = await _client.PairAsync(address, port, clientName, code, cancellationToken);
        var pc = new KnownPc
        {
            Id = response.Id,
            Name = response.Name,
            Address = address,
            Port = port,
            Macs = response.Macs.ToList(),
            ClientId = response.ClientId,
            Secret = response.Secret,
        };
        Store.Upsert(pc);
        return pc;
    }

    /// <summary>
    /// Pairs through the first of the offer's addresses that can be reached. An
    /// unreachable candidate is skipped; an answer that does not open under the
    /// offer's secret, or a refusal, ends the attempt.
    /// </summary>
    public async Task<QrPaired> PairQrAsync(
        QrOffer offer,
        string clientName,
        CancellationToken cancellationToken = default)
    {
        // Holds the last unreachable error so the final throw reports it. If the offer lists no
        // addresses, a fresh "unreachable" error is thrown instead.
        BraleRaException? lastError = null;
        foreach (var address in offer.Addresses)
        {
            QrMessage answer;
            try
            {
                // The request is sealed under the offer's secret with scope "request". The answer
                // must then open under scope "answer", so a reply sealed for the other direction
                // is rejected.
                var body = ProtocolJson.Serialize(QrCrypto.Seal(
                    offer.Secret, "request", new QrRequest(clientName)));
                answer = await _client.PostAsync<QrMessage>(address, offer.Port, "/qr", body, cancellationToken);
            }
            catch (BraleRaException exception) when (exception.Error == "unreachable")
            {
                lastError = exception;
                continue;
            }
            var result = QrCrypto.Open<QrAnswer>(offer.Secret, "answer", answer);
            // An answer that fails to open yields null, and so does one without a Pair. Either
            // case throws at once rather than moving on to the next address, because only
            // unreachable errors are skipped.
            if (result?.Pair is not { } response)
                throw new BraleRaException("invalid_response");
            var pc = new KnownPc
            {
                Id = response.Id,
                Name = response.Name,
                Address = address,
                Port = offer.Port,
                Macs = response.Macs.ToList(),
                ClientId = response.ClientId,
                Secret = response.Secret,
            };
            Store.Upsert(pc);
            // The sign-in key is derived from the offer's secret, so the caller needs no second
            // exchange to get it.
            return new QrPaired(pc, QrCrypto.SignInKey(offer.Secret), result.Account, result.SignIn, result.HelloOnly);
        }
        throw lastError ?? new BraleRaException("unreachable");
    }

    public Task WakeAsync(KnownPc pc, CancellationToken cancellationToken = default) =>
        WakeOnLan.SendAsync(pc.Macs, cancellationToken);

    public Task<CommandResponse> SendAsync(KnownPc pc, string action, CancellationToken cancellationToken = default) =>
        SendAsync<CommandResponse>(pc, action, cancellationToken);

    public async Task<T> SendAsync<T>(KnownPc pc, string action, CancellationToken cancellationToken = default)
        where T : class
    {
        try
        {
            return await _client.SendAsync<T>(pc.Address, pc.Port, pc.ClientId, pc.Secret, action, cancellationToken);
        }
        catch (BraleRaException exception) when (exception.Error == "unreachable")
        {
            // Only an unreachable error leads to relocation; any other BraleRaException propagates
            // unchanged. If no new address is found, the original exception is rethrown.
            var relocated = await RelocateAsync(pc, cancellationToken);
            if (relocated is null)
                throw;
            return await _client.SendAsync<T>(
                relocated.Address, relocated.Port, relocated.ClientId, relocated.Secret, action, cancellationToken);
        }
    }

    public async Task<bool> IsOnlineAsync(KnownPc pc, CancellationToken cancellationToken = default)
    {
        try
        {
            // Calls the client directly, without relocation, so a PC that moved reads as offline
            // until discovery updates its address.
            await _client.SendAsync(pc.Address, pc.Port, pc.ClientId, pc.Secret, PowerActions.Status, cancellationToken);
            return true;
        }
        catch (BraleRaException)
        {
            return false;
        }
    }

    public async Task<bool> IsOnWifiAsync(KnownPc pc, CancellationToken cancellationToken = default)
    {
        try
        {
            // Goes through SendAsync, so this check can relocate the PC. A reply without a Wifi
            // value counts as false.
            return (await SendAsync(pc, PowerActions.Status, cancellationToken)).Wifi ?? false;
        }
        catch (BraleRaException)
        {
            return false;
        }
    }

    /// <summary>
    /// Follows PCs that moved to another address while keeping their saved id and
    /// secret, and learns the wake address they announce. A renamed or re-routed PC
    /// is saved again so the remote list and its auto-connect name follow the
    /// announcement, unless its name was chosen in this app.
    /// </summary>
    public void UpdateFromDiscovery(IEnumerable<DiscoveredPc> discovered)
    {
        foreach (var candidate in discovered)
        {
            var known = Store.Find(candidate.Info.Id);
            if (known is null)
                continue;
            var address = candidate.Address.ToString();
            // Example: announced [A,B] and saved [B,C] give [A,B,C]. Duplicates are removed and
            // the list keeps at most six entries.
            var macs = candidate.Info.Macs.Concat(known.Macs).Distinct().Take(MaxMacs).ToList();
            // For a renamed PC the announced name is ignored, so a name change alone does not
            // cause a save.
            var unchanged = known.Address == address
                && known.Port == candidate.Info.Port
                && (known.Renamed || known.Name == candidate.Info.Name)
                && known.Macs.SequenceEqual(macs);
            if (unchanged)
                continue;
            // Keeps the saved id, ClientId, Secret and Renamed flag, so the PC stays paired at its
            // new address.
            Store.Upsert(new KnownPc
            {
                Id = known.Id,
                Name = known.Renamed ? known.Name : candidate.Info.Name,
                Address = address,
                Port = candidate.Info.Port,
                Macs = macs,
                ClientId = known.ClientId,
                Secret = known.Secret,
                Renamed = known.Renamed,
            });
        }
    }

    private async Task<KnownPc?> RelocateAsync(KnownPc pc, CancellationToken cancellationToken)
    {
        // Discovery listens for 1.5 seconds and takes the first entry that matches the saved id.
        var found = (await BraleRaClient.DiscoverAsync(TimeSpan.FromSeconds(1.5), cancellationToken: cancellationToken))
            .FirstOrDefault(d => d.Info.Id == pc.Id);
        // When the PC is found at the address and port already saved, a retry would reach the same
        // unreachable endpoint, so null makes the caller rethrow.
        if (found is null || (found.Address.ToString() == pc.Address && found.Info.Port == pc.Port))
            return null;
        UpdateFromDiscovery([found]);
        return Store.Find(pc.Id);
    }
}
