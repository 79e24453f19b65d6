/*
 * Plain settable description of one serial device: caption, class GUID, device ID, service, name
 * and description.
 */
namespace CefTools.CefModel
{
    public class SerialConfig
    {
        public string Caption { get; set; }
        public string ClassGuid { get; set; }

        public string DeviceID { get; set; }
        
        public string Service { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }
}
