/*
 * Record of version data whose internal constructor lets only this assembly create instances.
 */
using LorroRo.Versioning;

namespace ZalnoRix.VersionAPI;

public sealed record AppVersions {
    internal AppVersions() {
    }

    public SimpleVersion Version {
        get; init;
    } = new(0, 1, 0);

    public PreviewVersion LatestExperimental {
        get; init;
    }

    public SimpleVersion OldestAccepted {
        get; init;
    }
}
