// Update server: the launcher's and the checker's manifests (latest.json) and their files. The
// versions come from stubs/data/update-versions.json; the files served are
// stubs/data/update-SysaNia.exe and stubs/data/update-DorneRenChecker.exe, and each manifest's
// sha256 and sizeBytes are computed from its file on every request, so replacing a file (or
// editing the versions) shows at the next check.
using System.Security.Cryptography;
using System.Text.Json;

static partial class StandIn
{
    static partial void MapUpdate()
    {
        foreach (var (product, file) in new[] { ("launcher", "SysaNia.exe"), ("checker", "DorneRenChecker.exe") })
        {
            Routes[$"GET /{product}/latest.json"] = async context =>
            {
                byte[] bytes = await File.ReadAllBytesAsync(Data("update-" + file));
                using var versions = JsonDocument.Parse(await File.ReadAllTextAsync(Data("update-versions.json")));
                await Json(context, new
                {
                    version = versions.RootElement.GetProperty(product).GetString(),
                    sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                    sizeBytes = bytes.LongLength
                });
            };
            Routes[$"GET /{product}/{file}"] = async context =>
                await Reply(context, 200, "application/octet-stream", await File.ReadAllBytesAsync(Data("update-" + file)));
        }
    }
}
