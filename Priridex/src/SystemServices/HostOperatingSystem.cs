/*
 * Lists host OS versions; each _64 member is its base value plus one, so bit 0 flags 64-bit.
 */
using System.Management;

namespace Priridex.SystemServices
{
    public enum HostOperatingSystem
    {
        UNKNOWN = 0x00,
        UNKNOWN_64 = 0x01,

        XP = 0x02,
        XP_64 = 0x03,

        VISTA = 0x04,
        VISTA_64 = 0x05,

		SEVEN = 0x06,
		SEVEN_64 = 0x07,

		EIGHT = 0x08,
		EIGHT_64 = 0x09
	};
}
