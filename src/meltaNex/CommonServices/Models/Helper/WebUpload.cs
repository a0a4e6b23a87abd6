using System;
using System.Net;

namespace IXVIVAN.meltaNex.CommonServices.Models.Helper
{
    /// <summary>
    /// Web client with a configurable request timeout.
    /// </summary>
    class WebUpload : WebClient
    {
        /// <summary>
        /// Gets or sets the timeout.
        /// </summary>
        /// <value>
        /// The timeout.
        /// </value>
        public int Timeout { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:WebUpload"/> class.
        /// </summary>
        public WebUpload()
            : this(600000)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:WebUpload"/> class.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        public WebUpload(int timeout)
        {
            // Milliseconds. The parameterless constructor passes 600000, i.e. 10 minutes.
            this.Timeout = timeout;
        }

        /// <summary>
        /// Returns a <see cref="T:System.Net.WebRequest"/> object for the specified resource.
        /// </summary>
        /// <param name="address">A <see cref="T:System.Uri"/> that represents the resource to request.</param>
        /// <returns>
        /// A new <see cref="T:System.Net.WebRequest"/> object for the specified resource.
        /// </returns>
        protected override WebRequest GetWebRequest(Uri address)
        {
            // WebClient has no timeout setting of its own, so the value is applied to every
            // request it creates.
            var result = base.GetWebRequest(address);
            if (result != null)
            {
                // Read at request creation, so a change to Timeout affects only later requests.
                result.Timeout = this.Timeout;
            }
            return result;
        }
    }
}
