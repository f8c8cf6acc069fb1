/*
 * Names the two client connection events: a client connecting and a client disconnecting.
 */
namespace Evvovik.NGImagingServer
{
    public enum ServerNotifications
    {
        CLIENTCONNECT,
        CLIENTDISCONNECT
        
    }
    
}
