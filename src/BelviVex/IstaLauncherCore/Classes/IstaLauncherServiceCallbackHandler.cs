/*
 * Receives callbacks from the launcher service and forwards task messages, progress and state to
 * the listener registered for each service task id, dropping callbacks for ids with no listener.
 * Questions about file access go straight to the installation callback, and listeners are
 * registered and cleared through SetListener and ClearListener.
 */
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    /// <summary>
    /// Multiple lets callbacks arrive on several threads at once, so every access to listeners
    /// takes a lock on the dictionary. Listeners are called while that lock is held, so calls from
    /// this handler to listeners never overlap.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class IstaLauncherServiceCallbackHandler : IIstaLauncherServiceCallback
    {
        private readonly IInstallationProcessCallback installationProcessCallback;

        private readonly IDictionary<Guid, IServiceTaskListener> listeners = new Dictionary<Guid, IServiceTaskListener>();

        internal IstaLauncherServiceCallbackHandler(IInstallationProcessCallback installationProcessCallback)
        {
            if (installationProcessCallback == null)
            {
                throw new ArgumentNullException(nameof(installationProcessCallback));
            }
            this.installationProcessCallback = installationProcessCallback;
        }

        /// <summary>
        /// Drops every listener at once; later callbacks for any id are ignored until SetListener
        /// is called again.
        /// </summary>
        public void ClearListener()
        {
            lock (listeners)
            {
                listeners.Clear();
            }
        }

        public bool ContinueAfterErrorAccessingFile(string filePath)
        {
            return installationProcessCallback.ContinueAfterErrorAccessingFile(filePath);
        }

        public void OnMessageChanged(Guid serviceTaskId, string message)
        {
            lock (listeners)
            {
                if (listeners.ContainsKey(serviceTaskId))
                {
                    listeners[serviceTaskId].OnMessageChanged(message);
                }
            }
        }

        public void OnProgressChanged(Guid serviceTaskId, double progress)
        {
            lock (listeners)
            {
                if (listeners.ContainsKey(serviceTaskId))
                {
                    listeners[serviceTaskId].OnProgressChanged(progress);
                }
            }
        }

        public void OnStateChanged(Guid serviceTaskId, InstallationTaskState state)
        {
            lock (listeners)
            {
                if (listeners.ContainsKey(serviceTaskId))
                {
                    listeners[serviceTaskId].OnStateChanged(state);
                }
            }
        }

        /// <summary>
        /// A new id is added as given; for a known id, null removes its entry and any other
        /// listener replaces the old one.
        /// </summary>
        internal void SetListener(Guid serviceTaskId, IServiceTaskListener serviceTaskListener)
        {
            lock (listeners)
            {
                if (!listeners.ContainsKey(serviceTaskId))
                {
                    listeners.Add(serviceTaskId, serviceTaskListener);
                }
                else if (serviceTaskListener == null)
                {
                    listeners.Remove(serviceTaskId);
                }
                else
                {
                    listeners[serviceTaskId] = serviceTaskListener;
                }
            }
        }
    }
}
