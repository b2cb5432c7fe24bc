// Stand-in for Windows' PackageManager, Package and AppListEntry (WinRT, Windows.Management.Deployment,
// Windows.ApplicationModel(.Core)): this machine has no Store packages, so none is found.
namespace Windows.ApplicationModel.Core
{
    public sealed class AppListEntry
    {
        private AppListEntry() { }

        /// Whether Windows took the launch request: there is no app here to start.
        public Task<bool> LaunchAsync() => Task.FromResult(false);
    }
}

namespace Windows.ApplicationModel
{
    using Windows.ApplicationModel.Core;

    public sealed class PackageId
    {
        private PackageId(string name) => Name = name;

        public string Name { get; }
    }

    public sealed class Package
    {
        private Package() { }

        public PackageId Id { get; } = null!;

        public Task<IReadOnlyList<AppListEntry>> GetAppListEntriesAsync() => Task.FromResult<IReadOnlyList<AppListEntry>>([]);
    }
}

namespace Windows.Management.Deployment
{
    using Windows.ApplicationModel;

    public sealed class PackageManager
    {
        /// The user's installed packages: none on this machine.
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId) => [];
    }
}
