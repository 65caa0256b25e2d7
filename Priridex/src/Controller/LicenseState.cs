/*
 * Lists the license key states, numbered from zero (valid) to three (unknown).
 */
namespace Priridex.Controller
{
    public enum LicenseState
    {
        KEY_VALID = 0,
        KEY_INVALID = 1,
        KEY_EXPIRED = 2,
        KEY_UNKNOWN = 3
    }
}
