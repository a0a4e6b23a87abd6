/*
 * Defines a duplex WCF service contract for installing and removing packages and for writing
 * settings, along with the task, callback, registry and enum types it uses. Because of
 * SessionMode.Required and the callback contract, the binding must support both sessions and
 * duplex calls. A client gets task objects from GetServiceTasks or UninstallServiceTasks and
 * passes them to PerformServiceTasks, which returns an InstallationResult or one of the declared
 * faults. The callback methods carry a task Guid of the same type as TaskId, so updates can be
 * matched to the tasks the client holds. Three callbacks are one-way, while
 * ContinueAfterErrorAccessingFile is request-reply, so its caller waits for the client's bool.
 */
namespace IXVIVAN.BelviVex.IstaLauncher.Contract
{
    using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
    using IXVIVAN.BelviVex.TricPackaging.Classes;
    using IXVIVAN.BelviVex.TricPackaging.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    /// <exclude/>
    public interface IIstaLauncherServiceTask
    {
        /// <summary>
        /// Identifies the task, and callback methods pass a Guid of this type so a state, progress
        /// or message update can be tied back to its task.
        /// </summary>
        Guid TaskId { get; }
        /// <summary>
        /// Done is the first enum member, so an unset or default InstallationTaskState reads as
        /// Done rather than Queued.
        /// </summary>
        InstallationTaskState State { get; }
        /// <summary>
        /// Likewise, a default InstallationTaskAction reads as Downloading.
        /// </summary>
        InstallationTaskAction Action { get; }
        /// <summary>
        /// The contract sets no range for this value, and OnProgressChanged carries it as the same
        /// double type.
        /// </summary>
        double Progress { get; }
        /// <summary>
        /// This is typed as an interface, so the concrete package object sent over the channel must
        /// be one of the ServiceKnownType entries on the service contract, or the data contract
        /// serializer cannot write it.
        /// </summary>
        IIstaPackage Package { get; }
    }

    /// <exclude/>
    [ServiceContract(SessionMode = SessionMode.Required,
           CallbackContract = typeof(IIstaLauncherServiceCallback))]
    [ServiceKnownType(typeof(IstaPackage))]
    [ServiceKnownType(typeof(IstaInstallationMetaFile))]
    [ServiceKnownType(typeof(IncludedXMLDependency))]
    [ServiceKnownType(typeof(IstaPackageGroup))]
    [ServiceKnownType(typeof(IstaDependencyPackage))]
    [ServiceKnownType(typeof(IstaLauncherServiceTask))]
    public interface IIstaLauncherService
    {
        /// <exclude/>
        [OperationContract]
        IEnumerable<IIstaLauncherServiceTask> GetServiceTasks(IEnumerable<IIstaPackage> istaPackages);

        /// <exclude/>
        [OperationContract]
        [FaultContract(typeof(MissingFileException))]
        [FaultContract(typeof(InstallationAbortedException))]
        [FaultContract(typeof(FileIntegrityException))]
        [FaultContract(typeof(DeltaDbUpdateFailedException))]
        [FaultContract(typeof(MissingPackageException))]
        [FaultContract(typeof(ExtractingPackageException))]
        [FaultContract(typeof(InvalidPackageSignatureException))]
        [FaultContract(typeof(InstallationException))]
        [FaultContract(typeof(DeltaDbUpdateArgumentException))]
        [FaultContract(typeof(CorruptIstaPackageException))]
        InstallationResult PerformServiceTasks(IEnumerable<IIstaLauncherServiceTask> tasks, string downloadLocation, string extractionLocation, bool repairMode, bool isInstallationLogRequired);

        /// <exclude/>
        [OperationContract]
        void SaveSharedStorageCredentials(string username, string encryptedPassword);

        /// <exclude/>
        [OperationContract]
        void SaveUpdateSchedulerSettings(int hour, int minute, IEnumerable<DayOfWeek> days, bool? isAutoUpdateEnabled);

        /// <exclude/>
        [OperationContract]
        void SetProgrammingEnabled(bool value);

        /// <exclude/>
        [OperationContract]
        void RemoveSwiData(PackageTypeBase packageType);

        /// <exclude/>
        [OperationContract]
        IEnumerable<IIstaLauncherServiceTask> UninstallServiceTasks(IEnumerable<IIstaPackage> istaPackages);

        /// <exclude/>
        [OperationContract]
        void SetBetaTestEnabled(bool value);

        /// <exclude/>
        [OperationContract]
        void SetUninstallablePackagesInRegistry(List<string> notAvailablePackageNames, List<string> notPublishedPackageNames);

        /// <exclude/>
        [OperationContract]
        void SetIstaUpdateAvailability(string updateValue);

        /// <summary>
        /// This call is request-reply with no arguments, no result and no declared fault contract,
        /// so the caller blocks until it returns, and any service error arrives as an undeclared
        /// fault.
        /// </summary>
        [OperationContract]
        void WriteISTALockFile();

        /// <exclude/>
        [OperationContract]
        void SetInstallationStatus(string value);

        /// <summary>
        /// The URL arrives as a plain string, and the contract does no format check on it and
        /// declares no fault for it.
        /// </summary>
        [OperationContract]
        void RegisterURL(string urlStr);
    }

    /// <exclude/>
    public interface IIstaLauncherServiceCallback
    {

        /// <exclude/>
        [OperationContract(IsOneWay = true)]
        void OnStateChanged(Guid serviceTaskId, InstallationTaskState state);

        /// <exclude/>
        [OperationContract(IsOneWay = true)]
        void OnProgressChanged(Guid serviceTaskId, double progress);

        /// <exclude/>
        [OperationContract(IsOneWay = true)]
        void OnMessageChanged(Guid serviceTaskId, string message);

        /// <exclude/>
        [OperationContract]
        bool ContinueAfterErrorAccessingFile(string filePath);
    }

    /// <exclude/>
    public interface IIstaRegistryBase
    {
        /// <exclude/>
        string GetIstaInstallationLocation();

        /// <exclude/>
        bool? GetProgrammingEnabled();

        /// <summary>
        /// IIstaRegistryBase has no ServiceContract or OperationContract attributes, so this lookup
        /// is a local interface call and cannot be reached over the WCF channel.
        /// </summary>
        string GetInstallationLocation(InlinePackageType type);
    }

    /// <exclude/>
    public enum InstallationTaskState
    {
        /// <exclude/>
        Done,

        /// <exclude/>
        Canceled,

        /// <exclude/>
        Failed,

        /// <exclude/>
        Queued,

        /// <exclude/>
        InProgress
    }

    /// <exclude/>
    public enum InstallationTaskAction
    {
        /// <exclude/>
        Downloading,

        /// <exclude/>
        Installing,

        /// <exclude/>
        Extracting,

        /// <exclude/>
        Cleanup,

        /// <exclude/>
        Deinstalling
    }
}
