using System.Security.Cryptography;
using Melrizo.Services.SaveSync;
using Xunit;

namespace Melrizo.Tests;

/// <summary>Jobs 45 and 46: pairing two PCs and reading where games keep their saves.</summary>
public class SaveSyncTests
{
    [Fact]
    public void Both_sides_of_a_pairing_compute_the_same_code_and_keys()
    {
        using var server = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var client = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] serverPublic = server.ExportSubjectPublicKeyInfo(), clientPublic = client.ExportSubjectPublicKeyInfo();
        byte[] serverNonce = SyncCrypto.Random(16), clientNonce = SyncCrypto.Random(16);

        var serverKey = SyncCrypto.PairKey(server, clientPublic, serverNonce, clientNonce, "pc-a", "pc-b");
        var clientKey = SyncCrypto.PairKey(client, serverPublic, serverNonce, clientNonce, "pc-a", "pc-b");

        Assert.Equal(serverKey, clientKey);
        Assert.Matches(@"^\d{3} \d{3}$", SyncCrypto.PairCode(serverPublic, clientPublic, serverNonce, clientNonce));
        Assert.NotEqual(serverKey, SyncCrypto.PairKey(server, clientPublic, serverNonce, clientNonce, "pc-b", "pc-a"));
        var (up, down) = SyncCrypto.SessionKeys(serverKey, clientNonce, serverNonce);
        Assert.NotEqual(up, down);
    }

    [Fact]
    public void A_save_location_manifest_entry_parses_into_nested_maps()
    {
        const string yaml = """
            ---
            Celeste:
              files:
                <base>/Saves:
                  tags:
                    - save
                  when:
                    - os: windows
              steam:
                id: 504230
            Hollow Knight:
              steam:
                id: 367520
            """;

        var blocks = MiniYaml.TopLevelBlocks(new StringReader(yaml)).ToList();
        var celeste = MiniYaml.ParseBlock(blocks[0]);

        Assert.Equal(2, blocks.Count);
        var game = Assert.IsType<Dictionary<string, object?>>(celeste["Celeste"]);
        var files = Assert.IsType<Dictionary<string, object?>>(game["files"]);
        var saves = Assert.IsType<Dictionary<string, object?>>(files["<base>/Saves"]);
        Assert.Equal("save", Assert.Single(Assert.IsAssignableFrom<IEnumerable<object?>>(saves["tags"])));
        Assert.Equal("504230", ((Dictionary<string, object?>)game["steam"]!)["id"]);
    }
}
