/*
 * Lists the three HTTP verbs Get, Post and Put, with the values 0 to 2.
 */
using IXVIVAN.meltaNex.CommonServices.Models.Interfaces;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    public enum HttpMethod
    {
        Get,
        Post,
        Put
    }
}
