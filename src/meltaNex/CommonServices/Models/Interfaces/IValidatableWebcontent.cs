/*
 * Declares an internal check that returns a bool and passes back an exception through an out
 * parameter.
 */
namespace IXVIVAN.meltaNex.CommonServices.Models.Interfaces
{
    interface IValidatableWebcontent
    {
        bool Validate(out System.Exception exception);
    }
}
