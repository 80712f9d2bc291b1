/*
 * Numeric command codes for the gateway, grouped by the high four bits: 0x00 for connection and
 * state, 0x10 for reboot, 0x20/0x30 for network settings and 0x40/0x50 for device settings.
 */
namespace Selsatia.LanGateway
{
    public enum GatewayCommand
    {
        CLOSE_CONNECTION        = 0,
        WEATHERDATA_STATE       = 1,

        // system commands
        REBOOT                  = 16,
        REBOOT_IN_UPDATE_MODE   = 17,

        // get commands
        GET_USE_DHCP            = 32,
        GET_IP_ADDRESS          = 33,
        GET_SUBNET_MASK         = 34,
        GET_DEFAULT_GATEWAY     = 35,
        GET_DNS_SERVER          = 36,
        GET_ALT_DNS_SERVER      = 37,
        GET_HOSTNAME            = 38,
        GET_NTP_SERVER          = 39,

        // set commands
        SET_USE_DHCP            = 48,
        SET_IP_ADDRESS          = 49,
        SET_SUBNET_MASK         = 50,
        SET_DEFAULT_GATEWAY     = 51,
        SET_DNS_SERVER          = 52,
        SET_ALT_DNS_SERVER      = 53,
        SET_HOSTNAME            = 54,
        SET_NTP_SERVER          = 55,

        GET_ID                  = 64,
        GET_UTC_OFFSET          = 65,
        GET_TIMEZONE            = 66,
        /// <summary>
        /// The get-plus-16 pairing holds here as well: GET_TIMEZONE 66 goes with SET_TIMEZONE 82.
        /// </summary>
        SET_ID                  = 80,
        SET_UTC_OFFSET          = 81,
        SET_TIMEZONE            = 82
    }
}
