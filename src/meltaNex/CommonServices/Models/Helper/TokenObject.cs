/*
 * Holds a password and a token string as settable properties.
 */
namespace IXVIVAN.meltaNex.CommonServices.Models.Helper
{
    class TokenObject
    {
        public string Password { get; set; }
        public string Token { get; set; }  
    }
}
