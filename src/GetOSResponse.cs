using System.Collections.Generic;

namespace BRIVAZA
{
    /// <summary>
    /// Class defines the StandardResponse object. Contains Response and FaultItemList.
    /// </summary>
    internal class GetOSResponse
    {
        /// <summary>
        /// Gets or sets the response.
        /// </summary>
        /// <value>
        /// The response.
        /// </value>
        public string Response { get; set; }

        /// <summary>
        /// Gets or sets the fault item list.
        /// </summary>
        /// <value>
        /// The fault item list.
        /// </value>
        public IList<Fault> FaultItemList { get; set; } 
    }
}
