namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi
{
    /// <summary>
    /// Interface expressing a package structure for deserialisation.
    /// </summary>
    internal interface ISwiInstallDescription
    {
        /// <summary>
        /// Gets the list of Packages.
        /// </summary>
        ISwiPackagesInfo PackagesInfo { get; }

        /// <summary>
        /// Gets the Version of the package.
        /// </summary>
        ISwiVersionInfo VersionInfo { get; }
    }
}
