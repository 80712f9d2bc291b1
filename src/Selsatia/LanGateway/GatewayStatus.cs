/*
 * Result codes from the gateway: 0 is success, 1 to 4 name specific errors and 0xff a timeout.
 */
namespace Selsatia.LanGateway
{
    public enum GatewayStatus : int
    {
        STATUS_OK       = 0x00,
        ERROR_INV_ID    = 0x01,
        ERROR_INV_STRING = 0x02,
        ERROR_INV_DISPLAY = 0x03,
        ERROR_PORTAL    = 0x04,
        ERROR_TIMEOUT   = 0xff
    }
}
