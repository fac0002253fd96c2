/*
 * Plain data classes with public fields that describe the messages exchanged about drives. A scan
 * lists resources, and each resource has its actions and payloads. A request names an operation, a
 * resource and an action, with loose arguments. A return carries the resulting payload and any
 * further actions. Payload and action arguments are string-keyed dictionaries of object, so
 * whoever fills them decides what they hold. The classes have no behaviour and no checks, so an
 * unset field stays null, zero or false.
 */
using System;
using System.Collections.Generic;

namespace TalvoNo
{
    class MessageSchema
    {
        public class VolumeInfo
        {
            public string name;
            public string driveLetter;
            public string mountPoint;
            /// <summary>
            /// No unit is fixed for capacity or used here; the code that fills them sets it.
            /// </summary>
            public Double capacity;
            public Double used;
        }

        public class VolumeArgs
        {
            public List<VolumeInfo> volumes;
        }

        public class DeviceArgs
        {
            public string serial;
            public string model;
            public string firmware;
            public string deviceInterface;
            public string type;
            public bool isBootDrive;
            public bool isRaid;
            public bool isUsb;
            public string vidpid;
            public bool enableWriteCaching;
            public bool disableWriteCacheBufferFlushing;
            public Dictionary<string, object> controllerInfo;
            /// <summary>
            /// Same unsigned 32-bit width as the ieee_oui field in the native interface-detail
            /// structures, so it can be copied across without conversion.
            /// </summary>
            public UInt32 ieeeOui;
        }

        public class PayloadIdentifyField
        {
            public string description;
            public string path;
            public string value;
        }

        public class PayloadSmartAttribute
        {
            public string name;
            public string value;
        }

        /// <summary>
        /// Adds the SATA threshold, health, id, normalized and worst values to the base name/value
        /// pair, so a list of the base type can hold either form.
        /// </summary>
        public class PayloadSataSmartAttribute : PayloadSmartAttribute
        {
            public string health;
            public string threshold;
            public Int32 id;
            public Int32 normalizedValue;
            public Int32 worstValue;
        }

        public class IdentifyResult
        {
            public List<PayloadIdentifyField> fields;
        }

        public class SmartResult
        {
            /// <summary>
            /// These two mirror the matching fields of the SATA native SMART structure; the NVMe
            /// and SCSI native SMART structures have no such fields.
            /// </summary>
            public Int32 lifeRemainingId;
            public bool smartReturnThresholdExceeded;
            public List<PayloadSmartAttribute> attributes;
        }

        public class ResourcePayload
        {
            public string payloadId;
            public Dictionary<string, object> args;
        }
        
        public class ResourceAction
        {
            public string actionId;
            public Dictionary<string, object> args;
        }

        public class Resource
        {
            public string resourceId;
            public List<ResourceAction> actions;
            public List<ResourcePayload> payloads;
        }

        public class ScanPayload
        {
            public string operationId;
            public List<Resource> resources;
        }

        public class RequestPayload
        {
            public string operationId;
            public string resourceId;
            public string actionId;
            public Dictionary<string, object> args;
        }

        public class ReturnPayload
        {
            public string operationId;
            public string actionId;
            public bool asynchronous;
            public ResourcePayload payload;
            public List<ResourceAction> actions;
        }

        public class GenericReturn
        {
            public string operationId;
        }
    }
}
