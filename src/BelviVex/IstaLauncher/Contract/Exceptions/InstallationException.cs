/*
 * Package exception that can also carry a free error text. The text travels with the package
 * through serialization under its own entry.
 */
using System;
using System.Runtime.Serialization;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions
{
    [Serializable]
    public class InstallationException : PackageExceptionBase
    {
        /// <summary>
        /// Stays null when the single-argument constructor is used.
        /// </summary>
        public string ErrorText { get; private set; }

        public InstallationException(IIstaPackage package)
                : base(package)
        {
        }

        public InstallationException(IIstaPackage package, string errorText)
                : base(package)
        {
            this.ErrorText = errorText;
        }

        public InstallationException(SerializationInfo info, StreamingContext context)
                : base(info, context)
        {
            // The key must match the one written in GetObjectData, or the text is lost on
            // deserialization.
            this.ErrorText = info.GetString("errorText");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            info.AddValue("errorText", ErrorText);
            // The base call adds the "package" entry and Exception's own fields after the error
            // text.
            base.GetObjectData(info, context);
        }
    }
}
