/*
 * Kind of contact a cached device stands for: none, reader, input or output.
 */
namespace Torvinix.ModelHelper.Models
{
    public enum CachedDeviceContactType
    {
        None,
        Reader,
        Input,
        Output
    }
}
