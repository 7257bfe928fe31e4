using Jaw.Client.UI.Identity;
using Jaw.Core.Crypto;

namespace Jaw.Tests.ClientUI;

public class IdentityServiceTests
{
    // The cheapest vault the KDF takes, so the tests don't wait on key stretching.
    static readonly VaultParameters Fast = new(MemoryKiB: 8, Iterations: 1, Parallelism: 1);

    sealed class MemoryKeyStore : IKeyStore
    {
        public byte[]? Vault;
        public ValueTask<byte[]?> LoadAsync() => ValueTask.FromResult(Vault);
        public ValueTask SaveAsync(byte[] vault) { Vault = vault; return ValueTask.CompletedTask; }
        public ValueTask DeleteAsync() { Vault = null; return ValueTask.CompletedTask; }
        public ValueTask<bool> RequestPersistenceAsync() => ValueTask.FromResult(true);
    }

    // The twenty-four words and a wrong passphrase's refusal are HomeTests' (through the page).
    [Fact]
    public async Task TheRecoveryPhraseRestoresTheAccount()
    {
        using var created = new IdentityService(new MemoryKeyStore(), Fast);
        var words = await created.CreateAsync("correct horse battery", "Ana");
        Assert.Equal(IdentityState.Unlocked, created.State);

        using var restored = new IdentityService(new MemoryKeyStore(), Fast);
        Assert.True(await restored.RestoreAsync(string.Join(' ', words), "another passphrase"));
        Assert.Equal(created.UserId, restored.UserId);
    }

    [Fact]
    public async Task ThePassphraseUnlocksTheStoredIdentity()
    {
        var store = new MemoryKeyStore();
        using (var first = new IdentityService(store, Fast))
            await first.CreateAsync("correct horse battery");

        // The next start finds the sealed identity and asks for the passphrase.
        using var identity = new IdentityService(store, Fast);
        await identity.InitializeAsync();
        Assert.Equal(IdentityState.Locked, identity.State);
        Assert.Equal(UnlockResult.Unlocked, await identity.UnlockAsync("correct horse battery"));
        Assert.Equal(IdentityState.Unlocked, identity.State);
    }
}
