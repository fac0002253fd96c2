using System.Collections.Generic;

using Newtonsoft.Json;

// This resource class is the same as the Nvme resource class, however
// it uses the YadlScsi libraries to support and implement the USB interface
namespace TalvoNo.Resources
{
    class AsmediaResource : NvmeResource
    {
        private string wwn;
        public string WWN
        {
            get { return this.wwn; }
        }
        #region Constructor(s)
        public AsmediaResource(string identifier, Dictionary<string, object> data) : base(identifier, data)
        {
            // getting our interface-specific details, not the standard Nvme details
            this.GetInterfaceSpecificDetails();
        }
        #endregion

        #region Interface-Specific Details
        public void GetInterfaceSpecificDetails()
        {
            YadlScsi.InterfaceDetails interfaceDetails = new YadlScsi.InterfaceDetails();
            YadlScsi.GetScsiInterfaceDetails(this.identifier, ref interfaceDetails);

            this.model = interfaceDetails.model;
            this.serial = interfaceDetails.serial;
            this.firmware = interfaceDetails.firmware;
            this.max_lba = interfaceDetails.max_lba;
            this.total = interfaceDetails.total;
            this.media_type = interfaceDetails.media_type;
            this.ieee_oui = interfaceDetails.ieee_oui;
            this.deviceInterface = interfaceDetails.device_interface;
            this.wwn = interfaceDetails.wwn;
        }
        #endregion
    }
}
