/*
 * Wraps the Guids of entities to delete, copying the given sequence into a list that only this
 * class can replace.
 */
using System;
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{ 
    public class DeleteDeviceEntityRequest
    {   
        public List<Guid> Entities { get; private set; } = new List<Guid>();

        public DeleteDeviceEntityRequest(IEnumerable<Guid> entities)
        {
            this.Entities.AddRange(entities);

        }
    }
}
