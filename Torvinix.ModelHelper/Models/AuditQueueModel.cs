/*
 * Pairs an entity Guid and SDK entity type with an untyped local object.
 */
using System;

namespace Torvinix.ModelHelper.Models
{
    internal class AuditQueueModel
    {
        public Guid entityguid { get; set; }
        public Genetec.Sdk.EntityType entitytype { get; set; }
        public object entitylocalobj { get; set; }
    }
}
