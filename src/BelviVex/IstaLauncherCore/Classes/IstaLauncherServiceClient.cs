/*
 * Forwards launcher-service operations from the client to the service over WCF duplex channels.
 * One factory is built in the constructor, and each operation opens a fresh channel from it, calls
 * the service and closes that channel in a finally block. Typed faults are unwrapped into their
 * contract exceptions before they reach callers. Service callbacks on every channel reach the one
 * callbackHandler, and the two listener methods change that handler directly without calling the
 * service.
 */
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal class IstaLauncherServiceClient : IIstaLauncherServiceClient, IIstaLauncherService
    {
        /// <summary>
        /// The same instance is handed to the factory, so every channel it creates delivers its
        /// callbacks here, and the listener methods reach it without opening a channel.
        /// </summary>
        private readonly IstaLauncherServiceCallbackHandler callbackHandler;

        /// <summary>
        /// Created once and kept for the client's lifetime; every service call builds its own
        /// channel from it, so the factory must stay open after each channel is closed.
        /// </summary>
        private readonly DuplexChannelFactory<IIstaLauncherService> duplexChannelFactory;

        public IstaLauncherServiceClient(IInstallationProcessCallback installationProcessCallback)
        {
            callbackHandler = new IstaLauncherServiceCallbackHandler(installationProcessCallback);
            // The binding (unbounded timeouts, raised message size) fits the configured address.
            var address = IstaLauncherServiceEndpoint.Address;
            duplexChannelFactory = new DuplexChannelFactory<IIstaLauncherService>(callbackHandler, IstaLauncherServiceEndpoint.CreateBinding(address), new EndpointAddress(address));
            // Known types must be added before the first CreateChannel call, because the factory
            // opens on that call and its endpoint description can no longer be changed afterwards.
            IstaLauncherServiceEndpoint.AddKnownTypes(duplexChannelFactory.Endpoint);
        }

        public IEnumerable<IIstaLauncherServiceTask> GetServiceTasks(IEnumerable<IIstaPackage> istaPackages)
        {
            // The result is returned only after the finally block in CallFunction has closed the
            // channel it came through.
            return CallFunction(service => service.GetServiceTasks(istaPackages));
        }
        public void SaveSharedStorageCredentials(string username, string encryptedPassword)
        {
            CallMethod(service => service.SaveSharedStorageCredentials(username, encryptedPassword));
        }

        public void SaveUpdateSchedulerSettings(int hour, int minute, IEnumerable<DayOfWeek> days, bool? isAutoUpdateEnabled)
        {
            CallMethod(service => service.SaveUpdateSchedulerSettings(hour, minute, days, isAutoUpdateEnabled));
        }

        public void SetProgrammingEnabled(bool value)
        {
            CallMethod(service => service.SetProgrammingEnabled(value));
        }

        public void RemoveSwiData(PackageTypeBase packageType)
        {
            CallMethod(service => service.RemoveSwiData(packageType));
        }

        public InstallationResult PerformServiceTasks(IEnumerable<IIstaLauncherServiceTask> tasks, string downloadLocation, string extractionLocation,
                                                      bool repairMode, bool isInstallationLogRequired)
        {
            return CallFunction(service => service.PerformServiceTasks(tasks, downloadLocation, extractionLocation, repairMode, isInstallationLogRequired));
        }

        public void SetServiceTaskListener(Guid serviceTaskId, IServiceTaskListener listener)
        {
            // Only the local callback handler changes here; no channel is created and nothing is
            // sent to the service.
            callbackHandler.SetListener(serviceTaskId, listener);
        }

        public void ClearServiceTaskListener()
        {
            callbackHandler.ClearListener();
        }

        public IEnumerable<IIstaLauncherServiceTask> UninstallServiceTasks(IEnumerable<IIstaPackage> istaPackages)
        {
            return CallFunction(service => service.UninstallServiceTasks(istaPackages));
        }

        public void SetBetaTestEnabled(bool value)
        {
            CallMethod(service => service.SetBetaTestEnabled(value));
        }

        public void SetIstaUpdateAvailability(string updateValue)
        {
            CallMethod(service => service.SetIstaUpdateAvailability(updateValue));
        }

        public void SetUninstallablePackagesInRegistry(List<string> notAvailablePackageNames, List<string> notPublishedPackageNames)
        {
            CallMethod(service => service.SetUninstallablePackagesInRegistry(notAvailablePackageNames, notPublishedPackageNames));
        }

        public void WriteISTALockFile()
        {
            CallMethod(service => service.WriteISTALockFile());
        }

        public void SetInstallationStatus(string value)
        {
            CallMethod(service => service.SetInstallationStatus(value));
        }
        public void RegisterURL(string urlStr)
        {
            CallMethod(service => service.RegisterURL(urlStr));
        }

        #region private helper methods

        /// <summary>
        /// Creates a channel, runs the delegate on it and returns its value. A FaultException
        /// carrying one of the ten listed contract exceptions is replaced by that detail exception,
        /// so callers catch the contract type and not the WCF wrapper. Any other exception, such as
        /// an untyped fault or a communication error, passes through unchanged. Because the ten
        /// catch types are distinct generic types, their order has no effect.
        /// </summary>
        protected TResult CallFunction<TResult>(Func<IIstaLauncherService, TResult> func)
        {
            // Starts as null so that CloseChannel in the finally block can tell when CreateChannel
            // itself threw.
            IIstaLauncherService channel = null;
            try
            {
                channel = duplexChannelFactory.CreateChannel();
                return func(channel);
            }
            catch (FaultException<InstallationException> faultException)
            {
                // The detail is thrown in place of the fault, so the caller sees
                // InstallationException and never the wrapper.
                throw faultException.Detail;
            }
            catch (FaultException<InstallationAbortedException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<FileIntegrityException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<DeltaDbUpdateFailedException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<MissingPackageException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<ExtractingPackageException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<DeltaDbUpdateArgumentException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<CorruptIstaPackageException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<InvalidPackageSignatureException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<MissingFileException> faultException)
            {
                throw faultException.Detail;
            }
            finally
            {
                // This runs on every path, including after a catch has thrown, so the channel is
                // closed or aborted before any exception reaches the caller.
                CloseChannel(channel);
            }
        }

        /// <summary>
        /// Uses the same scheme as CallFunction for delegates without a result. Its catch clauses
        /// list the same ten fault types in a different order, which changes nothing because each
        /// type is distinct.
        /// </summary>
        protected void CallMethod(Action<IIstaLauncherService> func)
        {
            IIstaLauncherService channel = null;
            try
            {
                channel = duplexChannelFactory.CreateChannel();
                func(channel);
            }

            catch (FaultException<InstallationException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<InstallationAbortedException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<ExtractingPackageException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<FileIntegrityException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<MissingPackageException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<DeltaDbUpdateFailedException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<DeltaDbUpdateArgumentException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<CorruptIstaPackageException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<InvalidPackageSignatureException> faultException)
            {
                throw faultException.Detail;
            }
            catch (FaultException<MissingFileException> faultException)
            {
                throw faultException.Detail;
            }
            finally
            {
                CloseChannel(channel);
            }
        }

        private void CloseChannel(IIstaLauncherService channel)
        {
            // A channel that was never created is null here, so the cast also gives null and the
            // method returns without doing anything.
            var communicationObject = channel as ICommunicationObject;
            if (communicationObject == null)
            {
                return;
            }
            // A faulted channel cannot be closed gracefully, because Close would throw, so it is
            // torn down with Abort instead.
            if (communicationObject.State == CommunicationState.Faulted)
            {
                communicationObject.Abort();
            }
            else
            {
                try
                {
                    // The binding's close timeout is passed on, as Mono's duplex channel takes
                    // none from it; there a close always runs that time out and then throws.
                    communicationObject.Close(duplexChannelFactory.Endpoint.Binding.CloseTimeout);
                }
                catch (Exception exception) when (exception is TimeoutException || exception is ArgumentOutOfRangeException)
                {
                    // By then Mono has closed the channel's connection; it reports a close that ran
                    // past its timeout as either. Abort is not called: there it would also abort the
                    // channel factory that the next call needs.
                }
            }
        }

        #endregion private helper methods
    }
}
