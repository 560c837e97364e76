/*
 * Request and response shapes for operations on a cloud link unit, which is identified by a Guid
 * with host, user name and password strings. Requests may name device Guids. Responses return a
 * success flag, error text, the unit and the devices found.
 */
using System;
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
    public class CloudLinkModel
    {
        public Guid unitguid { get; set; }
        public string unithost { get; set; }
        public string unituname { get; set; }
        public string unitpwd { get; set; }
    }
    public class CloudLinkOperationRequest
    {
        public string operationtype { get; set; }
        public CloudLinkModel unit { get; set; }
        public List<Guid> torvinixdeviceguid
        {
            get; set;
        }
    }

    public class CloudLinkOperationResponse
    {
        public string operationtype { get; set; }
        public bool isSuccess { get; set; }
        public string errorDesc { get; set; }
        public List<AvailableDevices> torvinixdevices { get; set; }
        public CloudLinkModel unit { get; set; }
    }
}
