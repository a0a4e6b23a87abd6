/*
 * Undoes the effect of an inline package by its type; only the ExecutionBreak type has an action,
 * so any other type completes doing nothing.
 */
using System;
using System.Threading;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks
{
    class UninstallInlinePackageTask : IstaInstallationTask
    {
        private readonly InlinePackageType type;

        public UninstallInlinePackageTask(
            InlinePackageType type,IIstaInstallationsRequirements installReq)
            : base(InstallationTaskAction.Cleanup,
                null,
                installReq,
                new CancellationTokenSource())
        {
            this.type = type;
        }

        protected override void DoTaskAction()
        {
            TricLogger.Info("IstaInstallationService.UninstallIsta()", "called. ");
            try
            {
                if (type == InlinePackageType.ExecutionBreak)
                {
                    InlinePackageUninstallHelper.RemoveExecutionBreak();
                }

            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                // After the error is written to the console it is rethrown, so the underlying task
                // faults and the base class marks it Failed.
                throw;
            }
        }
    }
}
