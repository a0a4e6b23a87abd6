/*
 * Adapts a meltaNex DataPackage to IILeanPackage as a read-only view. Instances come only from
 * FromDataPackage. Each property reads the matching member of the wrapped package on every access,
 * so nothing is copied at construction and changes to the package show through.
 */
using System;
using System.Runtime.Serialization;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    [DataContract]
    public class MeltaNexPackage : IILeanPackage
    {
        private readonly meltaNex.CommonServices.Models.DataPackage dataPackage;

        private MeltaNexPackage(meltaNex.CommonServices.Models.DataPackage dataPackage)
        {
            this.dataPackage = dataPackage;
        }

        /// <summary>
        /// The package is not checked for null. With null, construction succeeds, but every
        /// property getter then throws NullReferenceException.
        /// </summary>
        internal static IILeanPackage FromDataPackage(meltaNex.CommonServices.Models.DataPackage dataPackage)
        {
            return new MeltaNexPackage(dataPackage);
        }

        #region Public Porperties

        public string Availability
        {
            get{ return dataPackage.Availability; }
        }

        public string BasedUpon
        {
            get{ return dataPackage.BasedUpon; }
        }

        public string CheckSum
        {
            get{ return dataPackage.CheckSum; }
        }

        public string FileName
        {
            get{ return dataPackage.FileName; }
        }

        public long FileSize
        {
            get{ return dataPackage.FileSize; }
        }

        public bool IsForced
        {
            get{ return dataPackage.IsForced; }
        }

        public string Name
        {
            get{ return dataPackage.Name; }
        }

        public string Requires
        {
            get{ return dataPackage.Requires; }
        }

        public string System
        {
            get{ return dataPackage.System; }
        }

        /// <summary>
        /// The raw integer held by the data package is passed on as it is, with no mapping to an
        /// enumeration.
        /// </summary>
        public int FileType
        {
            get{ return dataPackage.FileType; }
        }

        public Uri Url
        {
            get{ return dataPackage.Url; }
        }

        public string Version
        {
            get{ return dataPackage.Version; }
        }

        public bool FieldVerification
        {
            get
            {
                return dataPackage.FieldVerification;
            }
        }

        #endregion Public Porperties
    }
}
